/*
 * Builds database-ready detail from an already parsed CfdiLeido: a header, one row per concept
 * with its tax sums, and the tax rows declared at comprobante level. Extraer locates Emisor,
 * Receptor, Impuestos, the complement, the timbre and the local-tax node. Attributes on missing
 * nodes come back null. Num turns null into 0, and Recortar leaves it null. Comprobante-level
 * taxes are collected before the header is built, so the header's sums can read them.
 */
using System.Globalization;
using System.Xml.Linq;
using Core.Storage.Empresa;

namespace Core.Cfdi;

/// <summary>
/// Detalle por concepto (para la BD): encabezado, conceptos con sus impuestos
/// y la lista de impuestos a nivel comprobante.
/// </summary>
public static class ExtractorDetalle
{
    /// <summary>
    /// The local-tax node lives in its own namespace rather than the comprobante's, so its lookup
    /// must be qualified with this one.
    /// </summary>
    private static readonly XNamespace ImpLocal = "http://www.sat.gob.mx/implocal";

    public static Detalle Extraer(CfdiLeido cfdi)
    {
        // Sums Importe over the given elements whose Impuesto matches. For example, two traslados
        // with code "002" and Importe 16.00 and 8.00 give 24.00. A missing or unparsable Importe
        // counts as 0.
        decimal De(IEnumerable<XElement> xs, string impuesto)
            => xs.Where(x => Atr(x, "Impuesto") == impuesto).Sum(x => Num(Atr(x, "Importe")));

        var comprobante = cfdi.Documento.Root!;
        // Child lookups use the root's own namespace, so they match whatever namespace the
        // document declares.
        var ns = comprobante.Name.Namespace;
        var emisor = comprobante.Element(ns + "Emisor");
        var receptor = comprobante.Element(ns + "Receptor");
        var complemento = LectorCfdi.Complemento(comprobante);
        var timbre = complemento?.Element(LectorCfdi.Tfd + "TimbreFiscalDigital");
        var impuestos = comprobante.Element(ns + "Impuestos");
        var implocal = complemento?.Element(ImpLocal + "ImpuestosLocales");

        var listaImpuestos = new List<ImpuestoCfdi>();

        // Reads listaImpuestos at call time. It is only meaningful after both loops below have
        // filled the list, and it is only called from the header initializer.
        decimal Suma(string tipo, string impuesto)
            => listaImpuestos.Where(u => u.Tipo == tipo && u.Impuesto == impuesto).Sum(v => v.Importe);

        // A missing Impuestos or Traslados node gives an empty sequence through ?? [], so the loop
        // just does not run.
        foreach (var t in impuestos?.Element(ns + "Traslados")?.Elements(ns + "Traslado")
                          ?? [])
        {
            listaImpuestos.Add(Impuesto(cfdi.Uuid, "Traslado", t));
        }

        foreach (var r in impuestos?.Element(ns + "Retenciones")?.Elements(ns + "Retencion")
                          ?? [])
        {
            listaImpuestos.Add(Impuesto(cfdi.Uuid, "Retencion", r));
        }

        var conceptos = new List<Concepto>();
        var indice = 0;
        // indice starts at 0 and is pre-incremented, so concepts get 1-based positions in document
        // order.
        foreach (var c in comprobante.Element(ns + "Conceptos")?.Elements(ns + "Concepto") ?? [])
        {
            // Materialized once because De walks ts and rs twice each.
            var ts = c.Element(ns + "Impuestos")?.Element(ns + "Traslados")?.Elements(ns + "Traslado").ToList()
                     ?? [];
            var rs = c.Element(ns + "Impuestos")?.Element(ns + "Retenciones")?.Elements(ns + "Retencion")
                         .ToList()
                     ?? [];
            conceptos.Add(new Concepto
            {
                Uuid = cfdi.Uuid,
                Indice = ++indice,
                ClaveProdServ = Recortar(Atr(c, "ClaveProdServ"), 10),
                NoIdentificacion = Recortar(Atr(c, "NoIdentificacion"), 100),
                Cantidad = Num(Atr(c, "Cantidad")),
                ClaveUnidad = Recortar(Atr(c, "ClaveUnidad"), 5),
                Unidad = Recortar(Atr(c, "Unidad"), 50),
                Descripcion = Recortar(Atr(c, "Descripcion"), 1000) ?? "",
                ValorUnitario = Num(Atr(c, "ValorUnitario")),
                Importe = Num(Atr(c, "Importe")),
                Descuento = Num(Atr(c, "Descuento")),
                ObjetoImp = Recortar(Atr(c, "ObjetoImp"), 2),
                Iva = De(ts, "002"),
                Ieps = De(ts, "003"),
                IvaRetenido = De(rs, "002"),
                IsrRetenido = De(rs, "001"),
            });
        }

        var encabezado = new EncabezadoCfdi
        {
            Uuid = cfdi.Uuid,
            UsoCfdi = Recortar(Atr(receptor, "UsoCFDI"), 4),
            RegimenFiscalEmisor = Recortar(Atr(emisor, "RegimenFiscal"), 3),
            RegimenFiscalReceptor = Recortar(Atr(receptor, "RegimenFiscalReceptor"), 3),
            DomicilioFiscalReceptor = Recortar(Atr(receptor, "DomicilioFiscalReceptor"), 5),
            LugarExpedicion = Recortar(Atr(comprobante, "LugarExpedicion"), 5),
            Exportacion = Recortar(Atr(comprobante, "Exportacion"), 2),
            NoCertificado = Recortar(Atr(comprobante, "NoCertificado"), 20),
            NoCertificadoSat = Recortar(Atr(timbre, "NoCertificadoSAT"), 20),
            RfcProvCertif = Recortar(Atr(timbre, "RfcProvCertif"), 13),
            TotalTraslados = Num(Atr(impuestos, "TotalImpuestosTrasladados")),
            TotalRetenciones = Num(Atr(impuestos, "TotalImpuestosRetenidos")),
            IvaRetenido = Suma("Retencion", "002"),
            IsrRetenido = Suma("Retencion", "001"),
            Ieps = Suma("Traslado", "003"),
            LocalesTrasladados = Num(Atr(implocal, "TotaldeTraslados")),
            LocalesRetenidos = Num(Atr(implocal, "TotaldeRetenciones")),
            NumConceptos = conceptos.Count,
            Complementos = Recortar(string.Join(", ",
                (complemento?.Elements() ?? [])
                .Where(e => e.Name != LectorCfdi.Tfd + "TimbreFiscalDigital")
                .Select(e => e.Name.LocalName).Distinct()), 300)
        };

        return new Detalle(encabezado, conceptos, listaImpuestos);
    }

    private static ImpuestoCfdi Impuesto(Guid uuid, string tipo, XElement e) => new()
    {
        Uuid = uuid,
        Tipo = tipo,
        Impuesto = Recortar(Atr(e, "Impuesto"), 3) ?? "",
        TipoFactor = Recortar(Atr(e, "TipoFactor"), 10),
        TasaOCuota = Atr(e, "TasaOCuota") is { } ts ? Num(ts) : null,
        Base = Atr(e, "Base") is { } b ? Num(b) : null,
        Importe = Num(Atr(e, "Importe")),
    };

    /// <summary>
    /// An empty attribute is treated like a missing one, and a null element also yields null.
    /// </summary>
    private static string? Atr(XElement? e, string nombre)
        => e?.Attribute(nombre)?.Value is { Length: > 0 } v ? v : null;

    /// <summary>
    /// Parses with the invariant culture, so "1,234.50" gives 1234.50 on any machine locale. Failed
    /// parses give 0.
    /// </summary>
    private static decimal Num(string? s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v
            : 0;

    /// <summary>
    /// Keeps the first largo characters, so "ABCDEFG" with largo 5 becomes "ABCDE". Null and
    /// shorter strings pass through unchanged.
    /// </summary>
    private static string? Recortar(string? s, int largo)
        => s is { } v && v.Length > largo ? v[..largo] : s;

    public sealed record Detalle(
        EncabezadoCfdi Encabezado,
        List<Concepto> Conceptos,
        List<ImpuestoCfdi> Impuestos);
}
