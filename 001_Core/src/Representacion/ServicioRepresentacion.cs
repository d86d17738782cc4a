using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Core.Cargas;
using Core.Cfdi;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using QRCoder;

namespace Core.Representacion;

/// <summary>
/// Arma la representación oficial de un CFDI que ya está en el sistema: lee el
/// <c>.xml</c> guardado, toma el estatus SAT más reciente y genera el código QR con el
/// <c>URL</c> de consulta ante el SAT. No toca Internet ni modifica nada en la base.
/// </summary>
public static class ServicioRepresentacion
{
    /// <summary>
    /// Representación del CFDI <paramref name="uuid"/>. Lanza <see cref="InvalidOperationException"/>
    /// si ese CFDI no tiene el <c>.xml</c> almacenado.
    /// </summary>
    /// <param name="logoDataUri">
    ///   Logo de la empresa como <c>data URI</c> (<c>data:image/png;base64,…</c>) o
    ///   <see langword="null"/> si no hay. Sólo se usa en comprobantes emitidos.
    /// </param>
    public static RepresentacionDto Armar(string baseDatos, Guid uuid, string? logoDataUri = null)
    {
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // Read-only lookup, so nothing is tracked. A CFDI without a stored XML row stops here
            // before any file is opened.
            var xml = (db.Xmls.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid)
                ?? throw new InvalidOperationException("No está el XML de ese CFDI."));
            var bytes = AlmacenXml.Abrir(baseDatos, xml.Contenido);
            // Yields null when no status row exists for this UUID; the null is passed through to
            // the DTO unchanged.
            var estatusSat = db.EstatusSat.AsNoTracking().Where(s => s.Uuid == uuid)
                .Select(s => s.Estado).FirstOrDefault();
            // With no matching Comprobante row this is false, so the logo is dropped.
            var emitido = db.Comprobantes.AsNoTracking().Where(c => c.Uuid == uuid)
                .Select(c => c.Emitido).FirstOrDefault();
            // El logo es de la empresa: sólo viaja en un comprobante EMITIDO por ella.
            // Uno recibido de un proveedor va sin logo, o saldría el de otra empresa.
            return Armar(LectorCfdi.Leer(bytes), estatusSat, emitido ? logoDataUri : null);
        }
    }

    /// <summary>
    /// Representación armada a partir de datos ya leídos; separado del acceso a la base
    /// para que se pueda probar el ensamblado y el QR sin necesidad de la operación.
    /// </summary>
    public static RepresentacionDto Armar(CfdiLeido cfdi, string? estatusSat, string? logoDataUri)
    {
        // Assumes the parsed document always has a root element.
        var root = cfdi.Documento.Root!;
        var ns = root.Name.Namespace;
        var emisor = root.Element(ns + "Emisor");
        var receptor = root.Element(ns + "Receptor");
        // May be null when there is no complement or stamp. A() accepts a null element, so every
        // stamp field then reads as null.
        var timbre = LectorCfdi.Complemento(root)?.Element(LectorCfdi.Tfd + "TimbreFiscalDigital");
        var detalle = ExtractorDetalle.Extraer(cfdi);

        // A CFDI without Conceptos yields an empty list. Missing numeric attributes become 0 and a
        // missing description becomes "".
        var conceptos = (root.Element(ns + "Conceptos")?.Elements(ns + "Concepto")
            ?? Enumerable.Empty<XElement>())
            .Select(c => new ConceptoDto(
                A(c, "ClaveProdServ"),
                A(c, "NoIdentificacion"),
                N(A(c, "Cantidad")),
                A(c, "ClaveUnidad"),
                A(c, "Unidad"),
                A(c, "Descripcion") ?? "",
                N(A(c, "ValorUnitario")),
                N(A(c, "Importe")),
                N(A(c, "Descuento")),
                CatalogosSat.Con(CatalogosSat.ObjetoImp, A(c, "ObjetoImp")),
                ImpuestosDe(c.Element(ns + "Impuestos"), ns)))
            .ToList();

        var pagos = cfdi.Pagos.Select(p => new PagoDto(
            p.FechaPago,
            CatalogosSat.Con(CatalogosSat.FormaPago, p.FormaPago),
            p.Moneda, p.TipoCambio, p.Monto,
            p.Documentos.Select(d =>
            {
                // Upper-cased like the main UUID so every UUID on the page has the same form.
                var uuid = d.UuidFactura.ToString().ToUpperInvariant();
                // Joins only the non-empty parts: Serie "A" and Folio "15" give "A-15", Folio
                // alone gives "15", and neither gives null.
                var folio = string.Join("-", new[] { d.Serie, d.Folio }.Where(x => !string.IsNullOrEmpty(x)));
                return new DoctoPagoDto(uuid, folio.Length > 0 ? folio : null, d.MonedaDR,
                    d.NumParcialidad, d.ImpSaldoAnt, d.ImpPagado, d.ImpSaldoInsoluto);
            }).ToList()))
            .ToList();

        var uuidHex = cfdi.Uuid.ToString().ToUpperInvariant();
        // Prefers the seal copied into the stamp and falls back to the comprobante's own seal.
        var sello = A(timbre, "SelloCFD") ?? cfdi.Sello;
        // Kept as "" rather than null so the field still occupies its slot in the chain.
        var fechaTim = A(timbre, "FechaTimbrado") ?? "";
        var leyenda = A(timbre, "Leyenda");

        // Cadena original del complemento de timbre; la "Leyenda" va antes del sello
        // sólo cuando viene en el timbre.
        var cadenaSat = $"||{A(timbre, "Version") ?? "1.1"}|{uuidHex}|{fechaTim}|{A(timbre, "RfcProvCertif")}|"
                      + (leyenda is null ? "" : leyenda + "|")
                      + sello + "|" + A(timbre, "NoCertificadoSAT") + "||";

        // El QR codifica la URL de consulta ante el SAT.
        var totalQr = cfdi.Total.ToString("0.000000", CultureInfo.InvariantCulture);
        // Takes the last 8 characters of the comprobante seal, not the stamp's. A shorter seal is
        // used whole.
        var sello8 = cfdi.Sello.Length < 8 ? cfdi.Sello : cfdi.Sello[^8..];
        // The total goes in with six decimals and invariant culture, so 1160.5 becomes
        // "1160.500000".
        var urlQr = "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx"
                  + $"?id={uuidHex}"
                  + $"&re={Uri.EscapeDataString(cfdi.RfcEmisor)}"
                  + $"&rr={Uri.EscapeDataString(cfdi.RfcReceptor)}"
                  + $"&tt={totalQr}"
                  + $"&fe={Uri.EscapeDataString(sello8)}";

        // Corrección de errores nivel M.
        using var gen = new QRCodeGenerator();
        // ECC level M applies to this encoding.
        using var datos = gen.CreateQrCode(urlQr, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn 6 pixels wide.
        var png = new PngByteQRCode(datos).GetGraphic(6);
        var qrDataUri = "data:image/png;base64," + Convert.ToBase64String(png);

        // Any Tipo other than "Retencion" is labelled as a transfer. A tax code missing from the
        // catalog is shown raw.
        var impuestos = detalle.Impuestos.Select(i => new ImpuestoDto(
            i.Tipo == "Retencion" ? "Retención" : "Traslado",
            CatalogosSat.Impuesto.GetValueOrDefault(i.Impuesto, i.Impuesto),
            Tasa(i.TipoFactor, i.TasaOCuota), i.Base, i.Importe)).ToList();

        // An unknown comprobante type falls back to its raw code. LugarExpedicion serves both as
        // the document field and as the issuer's address.
        return new RepresentacionDto(
            CatalogosSat.Con(CatalogosSat.TipoComprobante, cfdi.Tipo) ?? cfdi.Tipo,
            cfdi.Serie, cfdi.Folio, cfdi.Fecha,
            A(root, "LugarExpedicion"), cfdi.Version, cfdi.Moneda, cfdi.TipoCambio,
            CatalogosSat.Con(CatalogosSat.FormaPago, cfdi.FormaPago),
            CatalogosSat.Con(CatalogosSat.MetodoPago, cfdi.MetodoPago),
            cfdi.CondicionesDePago,
            CatalogosSat.Con(CatalogosSat.Exportacion, A(root, "Exportacion")),
            new ParteDto(cfdi.RfcEmisor, cfdi.NombreEmisor,
                CatalogosSat.Con(CatalogosSat.RegimenFiscal, A(emisor, "RegimenFiscal")),
                A(root, "LugarExpedicion"), null),
            new ParteDto(cfdi.RfcReceptor, cfdi.NombreReceptor,
                CatalogosSat.Con(CatalogosSat.RegimenFiscal, A(receptor, "RegimenFiscalReceptor")),
                A(receptor, "DomicilioFiscalReceptor"),
                CatalogosSat.Con(CatalogosSat.UsoCfdi, A(receptor, "UsoCFDI"))),
            conceptos,
            cfdi.SubTotal, cfdi.Descuento,
            impuestos,
            detalle.Encabezado.LocalesTrasladados, detalle.Encabezado.LocalesRetenidos,
            cfdi.Total,
            // Los comprobantes de pago no llevan el importe con letra.
            cfdi.Tipo == "P" ? "" : NumeroALetra.Convertir(cfdi.Total, cfdi.Moneda),
            cfdi.Relaciones.Select(((string Tipo, Guid Uuid) r) => new RelacionadoDto(
                CatalogosSat.Con(CatalogosSat.TipoRelacion, r.Tipo) ?? r.Tipo,
                r.Uuid.ToString().ToUpperInvariant())).ToList(),
            pagos,
            new TimbreDto(uuidHex, cfdi.FechaTimbrado,
                A(timbre, "RfcProvCertif"), A(timbre, "NoCertificadoSAT"),
                A(root, "NoCertificado"), sello, A(timbre, "SelloSAT") ?? "", cadenaSat),
            qrDataUri, urlQr, estatusSat,
            logoDataUri);
    }

    // ---- helpers locales ----

    /// <summary>Impuestos por concepto (<c>cfdi:Impuestos</c> dentro del <c>Concepto</c>).</summary>
    private static List<ImpuestoDto> ImpuestosDe(XElement? impuestos, XNamespace ns)
    {
        // Transfers are listed before withholdings, in document order within each group.
        var lista = new List<ImpuestoDto>();
        foreach (var t in impuestos?.Element(ns + "Traslados")?.Elements(ns + "Traslado")
                          ?? Enumerable.Empty<XElement>())
        {
            // Rate and base use NO, so an absent value stays null (exempt rows have no rate). A
            // missing amount becomes 0.
            lista.Add(new ImpuestoDto("Traslado",
                CatalogosSat.Impuesto.GetValueOrDefault(A(t, "Impuesto") ?? "", A(t, "Impuesto") ?? ""),
                Tasa(A(t, "TipoFactor"), NO(A(t, "TasaOCuota"))),
                NO(A(t, "Base")), N(A(t, "Importe"))));
        }
        foreach (var r in impuestos?.Element(ns + "Retenciones")?.Elements(ns + "Retencion")
                          ?? Enumerable.Empty<XElement>())
        {
            lista.Add(new ImpuestoDto("Retención",
                CatalogosSat.Impuesto.GetValueOrDefault(A(r, "Impuesto") ?? "", A(r, "Impuesto") ?? ""),
                Tasa(A(r, "TipoFactor"), NO(A(r, "TasaOCuota"))),
                NO(A(r, "Base")), N(A(r, "Importe"))));
        }
        return lista;
    }

    /// <summary>
    /// Lo que se imprime en la columna <c>Tasa</c>: el porcentaje con <c>%</c>
    /// (<c>0.160000</c> → <c>16 %</c>) y la cuota con hasta seis decimales.
    /// </summary>
    private static string? Tasa(string? factor, decimal? tasa)
    {
        // Exempt is reported even when no rate is present.
        if (factor == "Exento") return "Exento";
        if (tasa is null) return null;
        // Cuota 1.5 gives "1.50". Any other factor, including null, is a percentage: 0.106667
        // gives "10.67 %".
        return factor == "Cuota"
            ? tasa.Value.ToString("0.00####", CultureInfo.InvariantCulture)
            : $"{tasa.Value * 100m:0.##} %";
    }

    private static string? A(XElement? e, string n)
    {
        // An empty attribute counts as absent, so the ?? fallbacks also apply to "".
        var v = e?.Attribute(n)?.Value;
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>
    /// Missing or unparsable text becomes 0. NumberStyles.Number accepts "1,000.50".
    /// </summary>
    private static decimal N(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Returns null instead of 0 so an absent value can be told apart from a real zero.
    /// </summary>
    private static decimal? NO(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
}
