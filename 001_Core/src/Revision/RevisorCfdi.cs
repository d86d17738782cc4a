using System.Globalization;
using System.Xml.Linq;
using Core.Cfdi;

namespace Core.Revision;

/// <summary>Un hallazgo de la revisión: regla, gravedad y mensaje.</summary>
public sealed record HallazgoRevision(string Regla, string Gravedad, string Mensaje);

/// <summary>
/// Revisión de la consistencia interna del CFDI: método de pago, sumas de conceptos,
/// impuestos y total, y notas de crédito que no relacionan la factura que acreditan.
/// </summary>
public static class RevisorCfdi
{
    public const string NotaCreditoHuerfana = "NotaCreditoHuerfana";
    public const string MensajeNotaHuerfana =
        "Nota de crédito huérfana: no relaciona ninguna factura (falta el nodo CfdiRelacionados con el UUID de la factura que acredita, tipo de relación 01).";

    public static List<HallazgoRevision> Revisar(CfdiLeido cfdi)
    {
        var hallazgos = new List<HallazgoRevision>();

        // Only income invoices are checked for a payment method.
        if (cfdi.Tipo == "I" && cfdi.MetodoPago is null)
            hallazgos.Add(new HallazgoRevision("SinMetodoPago", "Advertencia",
                "Factura sin método de pago (PUE o PPD): no se puede saber si lleva complemento."));

        // Los totales solo se revisan en ingresos (I) y egresos (E).
        if (cfdi.Tipo is "I" or "E")
            RevisarTotales(cfdi, hallazgos);

        // Una nota de crédito debe relacionar la factura que acredita.
        if (cfdi.Tipo is "E" && cfdi.Relaciones.Count == 0)
            hallazgos.Add(new HallazgoRevision(NotaCreditoHuerfana, "Grave", MensajeNotaHuerfana));

        return hallazgos;
    }

    private static void RevisarTotales(CfdiLeido cfdi, List<HallazgoRevision> hallazgos)
    {
        // Un valor ausente o ilegible cuenta como 0.
        decimal D(string t) => decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        var root = cfdi.Documento.Root!;
        XNamespace c = root.Name.Namespace;
        // A missing Conceptos node gives an empty list. The subtotal check is then skipped and the
        // tolerance stays at 0.02.
        var conceptos = root.Element(c + "Conceptos")?.Elements(c + "Concepto").ToList() ?? [];
        var impuestos = root.Element(c + "Impuestos");

        // Tolerancia de redondeo: 0.02 más 0.005 por concepto.
        decimal margen = 0.02m + 0.005m * conceptos.Count;

        // With 4 conceptos the tolerance is 0.02 + 4 × 0.005 = 0.04.
        decimal suma = 0, trasladados = 0;
        foreach (var concepto in conceptos)
        {
            suma += D(A(concepto, "Importe"));
            foreach (var traslado in concepto.Element(c + "Impuestos")?.Element(c + "Traslados")?.Elements(c + "Traslado") ?? [])
            {
                trasladados += D(A(traslado, "Importe"));
                // Base 100.00 × TasaOCuota 0.160000 gives 16.00, so a declared Importe of 16.03 is
                // off by 0.03 and is flagged. This fixed 0.02 tolerance does not grow with the
                // number of conceptos. Only Tasa transfers with a non-empty Importe are compared.
                var teorico = Math.Round(D(A(traslado, "Base")) * D(A(traslado, "TasaOCuota")), 2, MidpointRounding.AwayFromZero);
                if (A(traslado, "TipoFactor") == "Tasa" && A(traslado, "Importe") != "" && Math.Abs(teorico - D(A(traslado, "Importe"))) > 0.02m)
                    hallazgos.Add(new HallazgoRevision("TrasladoMalCalculado", "Advertencia",
                        $"Concepto \"{Corto(A(concepto, "Descripcion"))}\": traslado de {D(A(traslado, "Importe")):N2} pero Base × Tasa da {teorico:N2}."));
            }

            // En 4.0, ObjetoImp 02 (sí objeto de impuesto) exige desglosar impuestos en el concepto.
            if (cfdi.Version == "4.0" && A(concepto, "ObjetoImp") == "02" && concepto.Element(c + "Impuestos") == null)
                hallazgos.Add(new HallazgoRevision("ObjetoImpSinImpuestos", "Advertencia",
                    $"Concepto \"{Corto(A(concepto, "Descripcion"))}\" dice que es objeto de impuesto (02) y no desglosa impuestos."));
        }

        decimal totalTrasladados = D(A(impuestos, "TotalImpuestosTrasladados"));
        decimal totalRetenidos = D(A(impuestos, "TotalImpuestosRetenidos"));

        // Los traslados y retenciones locales (ImpuestosLocales) son parte del Total aunque no se sumen en conceptos.
        var implocal = LectorCfdi.Complemento(root)?.Element(ImpLocal + "ImpuestosLocales");
        // Local transfers add and local withholdings subtract. An absent complement yields 0.
        decimal locales = D(A(implocal, "TotaldeTraslados")) - D(A(implocal, "TotaldeRetenciones"));

        if (conceptos.Count > 0 && Math.Abs(suma - cfdi.SubTotal) > margen)
            hallazgos.Add(new HallazgoRevision("SubTotal", "Advertencia",
                $"SubTotal {cfdi.SubTotal:N2} distinto de la suma de los conceptos {suma:N2}."));

        // This check runs only when the document has a global Impuestos node.
        if (impuestos is not null && Math.Abs(trasladados - totalTrasladados) > margen)
            hallazgos.Add(new HallazgoRevision("TotalTrasladados", "Advertencia",
                $"Impuestos trasladados {totalTrasladados:N2} distintos de la suma de los conceptos {trasladados:N2}."));

        // SubTotal 1000 − Descuento 100 + Trasladados 144 − Retenidos 0 + locales 0 gives 1044.
        decimal total = cfdi.SubTotal - cfdi.Descuento + totalTrasladados - totalRetenidos + locales;
        if (Math.Abs(total - cfdi.Total) > margen)
            hallazgos.Add(new HallazgoRevision("Total", "Advertencia",
                $"Total {cfdi.Total:N2} distinto de SubTotal − Descuento + Trasladados − Retenidos = {total:N2} (diferencia {cfdi.Total - total:N2})."));
    }

    /// <summary>
    /// Descriptions over 60 characters become 57 characters plus an ellipsis.
    /// </summary>
    private static string Corto(string s) => s.Length > 60 ? s[..57] + "…" : s;

    private static readonly XNamespace ImpLocal = "http://www.sat.gob.mx/implocal";
    /// <summary>
    /// A missing element or attribute reads as an empty string, which D turns into 0.
    /// </summary>
    internal static string A(XElement? e, string n) => e?.Attribute(n)?.Value ?? "";
}
