/*
 * Parses raw CFDI 3.3/4.0 XML bytes into a CfdiLeido and rejects anything that is not a stamped
 * Comprobante. Leer loads the bytes with a reader that prohibits DTDs. If the XML is malformed, it
 * retries once after cutting the first Addenda block out of the raw bytes. It then checks the
 * root, type, timbre UUID, Emisor and Receptor, fills header fields through the Num, NumOpc, Vacio
 * and Fecha helpers, collects related UUIDs and, for types P and N, reads the payment or payroll
 * complement. Unparsable amounts quietly become 0 or null, while unparsable header and payment
 * dates throw CfdiInvalidoException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Core.Cfdi;

/// <summary>
/// Lee los datos fiscales de un CFDI 3.3/4.0 directamente del XML.
/// </summary>
public static class LectorCfdi
{
    /// <summary>
    /// Matched exactly against element namespaces; only Cfdi33 and Cfdi40 are accepted for the
    /// root, the rest select complement nodes.
    /// </summary>
    public static readonly XNamespace Cfdi33 = "http://www.sat.gob.mx/cfd/3";
    public static readonly XNamespace Cfdi40 = "http://www.sat.gob.mx/cfd/4";
    public static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    public static readonly XNamespace Pago10 = "http://www.sat.gob.mx/Pagos";
    public static readonly XNamespace Pago20 = "http://www.sat.gob.mx/Pagos20";
    public static readonly XNamespace Nomina12 = "http://www.sat.gob.mx/nomina12";

    /// <summary>
    /// Compared as a prefix of the root namespace, so any namespace beginning with this text counts
    /// as a retenciones document.
    /// </summary>
    private const string NsRetenciones = "http://www.sat.gob.mx/esquemas/retencionpago";

    /// <summary>
    /// Runs once before any member is used, so XmlReader can decode documents that declare a legacy
    /// code-page encoding such as windows-1252.
    /// </summary>
    static LectorCfdi() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Complemento fiscal, uniendo los que el estándar permite más de uno.</summary>
    /// <remarks>
    /// Si el comprobante trae varios nodos Complemento, sus hijos se juntan en uno solo
    /// para que ninguno quede fuera del análisis.
    /// </remarks>
    public static XElement? Complemento(XElement raiz)
    {
        // Uses the root's own namespace, so a 3.3 root finds cfd/3 Complemento nodes and a 4.0
        // root finds cfd/4 ones. With two or more, a new element is built that is not attached to
        // raiz and holds all their children in document order.
        var nodos = raiz.Elements(raiz.Name.Namespace + "Complemento").ToList();
        return nodos.Count switch
        {
            0 => null,
            1 => nodos[0],
            _ => new XElement(raiz.Name.Namespace + "Complemento",
                     nodos.SelectMany(n => n.Elements())),
        };
    }

    /// <summary>
    /// XmlReader con DTD prohibido y sin resolver de entidades externas.
    /// </summary>
    private static readonly XmlReaderSettings Ajustes = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
    };

    /// <summary>
    /// Throws XmlException on malformed input; Leer catches it to try the Addenda fallback, and
    /// Intentar turns it into null.
    /// </summary>
    private static XDocument Cargar(byte[] contenido)
    {
        using var raw = new MemoryStream(contenido);
        using var lector = XmlReader.Create(raw, Ajustes);
        return XDocument.Load(lector, LoadOptions.None);
    }

    /// <summary>El documento de <paramref name="contenido"/> si parsea; <c>null</c> si no.</summary>
    private static XDocument? Intentar(byte[] contenido)
    {
        // Only XmlException is swallowed; any other exception still reaches the caller of Leer.
        try { return Cargar(contenido); }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// Quita el bloque de Addenda sin deserializar el resto del archivo.
    /// <c>Encoding.Latin1</c> lee byte a byte y regresa a la misma cadena, así que la
    /// coincidencia corresponde a offsets válidos sobre <paramref name="contenido"/>.
    /// </summary>
    private static byte[]? SinAddenda(byte[] contenido)
    {
        // Matches the first Addenda element with any prefix or none. The captured prefix must
        // repeat in the closing tag, and the character after Addenda must be whitespace, > or /,
        // so a tag such as AddendaX is not taken.
        var m = Regex.Match(
            Encoding.Latin1.GetString(contenido),
            @"<((?:\w+:)?)Addenda[\s>/][\s\S]*?</\1Addenda\s*>");
        // A null result tells Leer there was nothing to strip, so it reports the original parse
        // error.
        if (!m.Success) return null;

        // Match offsets are char positions, and Latin1 maps one char to one byte, so they cut the
        // byte array directly. For example, 100 bytes with a match at 40 of length 25 yield 40 +
        // 35 = 75 bytes.
        var antes = contenido.AsSpan(0, m.Index);
        var despues = contenido.AsSpan(m.Index + m.Length);
        var salida = new byte[antes.Length + despues.Length];
        var posicion = 0;
        antes.CopyTo(salida.AsSpan(posicion, antes.Length)); posicion += antes.Length;
        despues.CopyTo(salida.AsSpan(posicion, despues.Length)); posicion += despues.Length;
        return salida;
    }

    /// <summary>
    /// Returns a filled CfdiLeido, or throws CfdiInvalidoException for unusable input and
    /// CfdiIgnoradoException for retenciones documents.
    /// </summary>
    public static CfdiLeido Leer(byte[] contenido)
    {
        XDocument doc;
        try { doc = Cargar(contenido); }
        catch (XmlException ex)
        {
            // If the stripped copy also fails, or there was no Addenda, the error names the line
            // from the first attempt.
            byte[]? sin = SinAddenda(contenido);
            if (sin is not null && Intentar(sin) is { } intento)
                doc = intento;
            else
                throw new CfdiInvalidoException(
                    $"No es un XML bien formado (línea {ex.LineNumber}).");
        }

        XElement raiz = doc.Root
            ?? throw new CfdiInvalidoException("El XML está vacío.");

        // Checked before the Comprobante test, so retenciones documents are ignored instead of
        // being reported as invalid.
        if (raiz.Name.NamespaceName.StartsWith(NsRetenciones, StringComparison.Ordinal))
            throw new CfdiIgnoradoException(
                "CFDI de retenciones: no forma parte de la conciliación.");

        XNamespace ns = raiz.Name.Namespace;
        if (raiz.Name.LocalName != "Comprobante"
            || (ns != Cfdi33 && ns != Cfdi40))
            throw new CfdiInvalidoException(
                "No es un CFDI versión 3.3 ni 4.0.");

        // Missing attributes become empty strings. An empty tipo fails the type check below, but
        // an empty version passes unless the lowercase attribute is present.
        string version = (string?)raiz.Attribute("Version") ?? "";
        string tipo = (string?)raiz.Attribute("TipoDeComprobante") ?? "";

        // El 3.2 viejo traía el atributo `version` en minúsculas.
        if (version.Length == 0 && raiz.Attribute("version") is not null)
            throw new CfdiInvalidoException(
                $"CFDI {raiz.Attribute("version")!.Value}: esa versión ya no la soporta el SAT ni XML Auditor Pro (solo 3.3 y 4.0).");

        // Only I, E, P, N and T are accepted; P and N trigger the complement readers at the end of
        // Leer.
        if (tipo is not ("I" or "E" or "P" or "N" or "T"))
            throw new CfdiInvalidoException($"Tipo de comprobante desconocido \"{tipo}\".");

        var complemento = Complemento(raiz);
        // Only the children of the possibly merged Complemento are searched, so a timbre placed
        // anywhere else is not found.
        if (complemento?.Element(Tfd + "TimbreFiscalDigital") is not { } t)
            throw new CfdiInvalidoException("No trae el Timbre Fiscal Digital: no está timbrado.");

        // A missing UUID attribute also fails here, because TryParse returns false on null.
        if (!Guid.TryParse((string?)t.Attribute("UUID"), out Guid uuid))
            throw new CfdiInvalidoException("El UUID del timbre no es válido.");

        // El emisor y receptor son obligatorios en cualquier versión, pero venir como elementos
        // hijos es regla del estándar; si esto falla el documento no es un CFDI 3.3/4.0.
        XElement emisor = raiz.Element(ns + "Emisor")
            ?? throw new CfdiInvalidoException("No trae el nodo Emisor.");
        XElement receptor = raiz.Element(ns + "Receptor")
            ?? throw new CfdiInvalidoException("No trae el nodo Receptor.");

        // RFCs are trimmed and upper-cased, while names are kept as written. Fecha throws on a bad
        // date, but Num turns a missing or bad amount into 0. IvaTrasladado sums only root-level
        // Traslado entries with Impuesto 002 and is 0 when Traslados is absent.
        var c = new CfdiLeido
        {
            Documento = doc,
            Version = version,
            Tipo = tipo,
            Uuid = uuid,
            RfcEmisor = ((string?)emisor.Attribute("Rfc") ?? "").Trim().ToUpperInvariant(),
            NombreEmisor = (string?)emisor.Attribute("Nombre") ?? "",
            RfcReceptor = ((string?)receptor.Attribute("Rfc") ?? "").Trim().ToUpperInvariant(),
            NombreReceptor = (string?)receptor.Attribute("Nombre") ?? "",
            Fecha = Fecha((string?)raiz.Attribute("Fecha"), "Fecha"),
            FechaTimbrado = Fecha((string?)t.Attribute("FechaTimbrado"), "FechaTimbrado"),
            Serie = Vacio((string?)raiz.Attribute("Serie")),
            Folio = Vacio((string?)raiz.Attribute("Folio")),
            SubTotal = Num((string?)raiz.Attribute("SubTotal")),
            Descuento = Num((string?)raiz.Attribute("Descuento")),
            Total = Num((string?)raiz.Attribute("Total")),
            IvaTrasladado = raiz.Element(ns + "Impuestos")?.Element(ns + "Traslados") is { } trasl
                ? trasl.Elements(ns + "Traslado")
                       .Where(t => (string?)t.Attribute("Impuesto") == "002")
                       .Sum(t => Num((string?)t.Attribute("Importe")))
                : 0m,
            Moneda = (string?)raiz.Attribute("Moneda") ?? "MXN",
            TipoCambio = NumOpc((string?)raiz.Attribute("TipoCambio")),
            MetodoPago = Vacio((string?)raiz.Attribute("MetodoPago")),
            FormaPago = Vacio((string?)raiz.Attribute("FormaPago")),
            CondicionesDePago = Vacio((string?)raiz.Attribute("CondicionesDePago")),
            // El Sello del PROPIO comprobante, no el del Timbre Fiscal Digital.
            Sello = (string?)raiz.Attribute("Sello") ?? "",
        };

        // Each CfdiRelacionados group carries its own TipoRelacion, and every UUID is stored with
        // its group's type. Entries whose UUID does not parse are skipped without error.
        foreach (XElement grupo in raiz.Elements(ns + "CfdiRelacionados"))
        {
            var tipoRel = (string?)grupo.Attribute("TipoRelacion") ?? "";
            foreach (XElement r in grupo.Elements(ns + "CfdiRelacionado"))
                if (Guid.TryParse((string?)r.Attribute("UUID"), out Guid uref))
                    c.Relaciones.Add((tipoRel, uref));
        }

        // The ! is justified because the timbre check above would already have thrown if
        // complemento were null.
        if (tipo == "P")
            LeerPagos(complemento!, c);

        // Nomina stays null when the complement has no nomina12 Nomina node.
        if (tipo == "N")
            c.Nomina = LeerNomina(complemento);

        return c;
    }

    /// <summary>
    /// General and receptor data come from the first Nomina node only, while every total is summed
    /// over all nodes. For example, two nodes with TotalPercepciones 1000 and 500 give 1500 and
    /// Nodos = 2.
    /// </summary>
    private static NominaLeida? LeerNomina(XElement? complemento)
    {
        var nodos = complemento?.Elements(Nomina12 + "Nomina").ToList() ?? [];
        decimal Suma(Func<XElement, decimal> f) => nodos.Sum(f);

        if (nodos.Count == 0) return null;
        XElement p = nodos[0]; // los datos generales y del receptor se toman del primer nodo
        XElement? rec = p.Element(Nomina12 + "Receptor");

        // SubsidioEntregado counts only OtroPago entries with TipoOtroPago 002, while
        // SubsidioCausado sums SubsidioAlEmpleo across every OtroPago, whatever its type.
        return new NominaLeida
        {
            TipoNomina = (string?)p.Attribute("TipoNomina") ?? "",
            FechaPago = FechaDia((string?)p.Attribute("FechaPago")),
            FechaInicialPago = FechaDia((string?)p.Attribute("FechaInicialPago")),
            FechaFinalPago = FechaDia((string?)p.Attribute("FechaFinalPago")),
            NumDiasPagados = Num((string?)p.Attribute("NumDiasPagados")),

            Curp = Vacio((string?)rec?.Attribute("Curp")),
            NumSeguridadSocial = Vacio((string?)rec?.Attribute("NumSeguridadSocial")),
            NumEmpleado = Vacio((string?)rec?.Attribute("NumEmpleado")),
            Departamento = Vacio((string?)rec?.Attribute("Departamento")),
            Puesto = Vacio((string?)rec?.Attribute("Puesto")),
            TipoRegimen = Vacio((string?)rec?.Attribute("TipoRegimen")),
            PeriodicidadPago = Vacio((string?)rec?.Attribute("PeriodicidadPago")),
            SalarioDiarioIntegrado = NumOpc((string?)rec?.Attribute("SalarioDiarioIntegrado")),

            TotalPercepciones = Suma(x => Num((string?)x.Attribute("TotalPercepciones"))),
            TotalGravado = Suma(x => Num((string?)x.Element(Nomina12 + "Percepciones")?.Attribute("TotalGravado"))),
            TotalExento = Suma(x => Num((string?)x.Element(Nomina12 + "Percepciones")?.Attribute("TotalExento"))),
            TotalSeparacionIndemnizacion =
                Suma(x => Num((string?)x.Element(Nomina12 + "Percepciones")?.Attribute("TotalSeparacionIndemnizacion"))),
            TotalDeducciones = Suma(x => Num((string?)x.Attribute("TotalDeducciones"))),
            IsrRetenido = Suma(x => Num((string?)x.Element(Nomina12 + "Deducciones")?.Attribute("TotalImpuestosRetenidos"))),
            TotalOtrosPagos = Suma(x => Num((string?)x.Attribute("TotalOtrosPagos"))),
            SubsidioEntregado = Suma(x => x.Element(Nomina12 + "OtrosPagos") is { } ops
                ? ops.Elements(Nomina12 + "OtroPago")
                     .Where(o => (string?)o.Attribute("TipoOtroPago") == "002")
                     .Sum(o => Num((string?)o.Attribute("Importe")))
                : 0m),
            SubsidioCausado = Suma(x => x.Element(Nomina12 + "OtrosPagos") is { } ops
                ? ops.Elements(Nomina12 + "OtroPago").Sum(o =>
                      Num((string?)o.Element(Nomina12 + "SubsidioAlEmpleo")?.Attribute("SubsidioCausado")))
                : 0m),
            Nodos = nodos.Count,
        };
    }

    /// <summary>
    /// Pagos 2.0 wins when both versions are present, and the chosen namespace n is then used for
    /// every child lookup.
    /// </summary>
    private static void LeerPagos(XElement complemento, CfdiLeido cfdi)
    {
        XElement? p20 = complemento.Element(Pago20 + "Pagos");
        XElement bloque;
        XNamespace n;
        if (p20 is not null) { bloque = p20; n = Pago20; }
        else if (complemento.Element(Pago10 + "Pagos") is { } p10) { bloque = p10; n = Pago10; }
        else throw new CfdiInvalidoException("Es un CFDI de pago sin complemento de Pagos.");

        // Indice numbers payments from 1 in document order.
        int indice = 0;
        foreach (XElement pago in bloque.Elements(n + "Pago"))
        {
            var p = new PagoLeido
            {
                Indice = ++indice,
                FechaPago = Fecha((string?)pago.Attribute("FechaPago"), "FechaPago"),
                FormaPago = Vacio((string?)pago.Attribute("FormaDePagoP")),
                Moneda = (string?)pago.Attribute("MonedaP") ?? "MXN",
                TipoCambio = NumOpc((string?)pago.Attribute("TipoCambioP")),
                Monto = Num((string?)pago.Attribute("Monto")),
            };
            foreach (XElement d in pago.Elements(n + "DoctoRelacionado"))
            {
                // Unlike related CFDIs, which are skipped, a bad IdDocumento here aborts the whole
                // read.
                if (!Guid.TryParse((string?)d.Attribute("IdDocumento"), out Guid uuid))
                {
                    throw new CfdiInvalidoException(
                        "Un documento relacionado del pago tiene un IdDocumento que no es UUID: \""
                        + (string?)d.Attribute("IdDocumento") + "\".");
                }
                // A missing or non-integer NumParcialidad is taken as 1.
                int npar = int.TryParse((string?)d.Attribute("NumParcialidad"), out int ip) ? ip : 1;

                p.Documentos.Add(new DoctoLeido(
                    uuid,
                    Vacio((string?)d.Attribute("Serie")),
                    Vacio((string?)d.Attribute("Folio")),
                    (string?)d.Attribute("MonedaDR") ?? "MXN",
                    // Pagos 2.0 dice EquivalenciaDR; Pagos 1.0, TipoCambioDR.
                    NumOpc((string?)d.Attribute("EquivalenciaDR") ?? (string?)d.Attribute("TipoCambioDR")),
                    npar,
                    Num((string?)d.Attribute("ImpSaldoAnt")),
                    Num((string?)d.Attribute("ImpPagado")),
                    Num((string?)d.Attribute("ImpSaldoInsoluto"))));
            }

            // Si el único documento relacionado no trae ImpPagado, no tiene equivalencia y
            // está en la misma moneda del pago, se le aplica el monto completo del pago.
            if (p.Documentos.Count == 1
                && pago.Elements(n + "DoctoRelacionado").Single()
                      .Attribute("ImpPagado") is null
                && !p.Documentos[0].Equivalencia.HasValue
                && p.Documentos[0].MonedaDR == p.Moneda)
            {
                // Count 1 means exactly one DoctoRelacionado element exists, so Single above
                // cannot throw. The record copy replaces the list entry; for example, a 1500 MXN
                // payment with one MXN document lacking ImpPagado gets ImpPagado 1500 instead of
                // the 0 that Num produced.
                p.Documentos[0] = p.Documentos[0] with { ImpPagado = p.Monto };
            }

            cfdi.Pagos.Add(p);
        }
    }

    private static string? Atr(XElement? e, string nombre) => (string?)e?.Attribute(nombre);

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else.
    /// </summary>
    private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Invariant culture with NumberStyles.Number accepts a dot decimal separator, a sign and comma
    /// group separators, but no exponent. Null or failed parses give 0, whereas NumOpc gives null
    /// so an absent rate stays distinct from zero.
    /// </summary>
    private static decimal Num(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;

    private static decimal? NumOpc(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : null;

    /// <summary>
    /// AssumeLocal applies the machine offset only when the text has no zone.
    /// </summary>
    private static DateTime Fecha(string? s, string campo)
    {
        // DateTimeOffset porque algunas fechas pueden traer zona horaria.
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                     DateTimeStyles.AssumeLocal, out var d))
            throw new CfdiInvalidoException($"La fecha {campo} no es válida (\"{s}\").");
        // DateTime drops the offset, so the result is the clock time as written whether or not a
        // zone was present.
        return d.DateTime;
    }

    /// <summary>Fecha de nómina sin hora; <c>null</c> si no se puede leer.</summary>
    internal static DateTime? FechaDia(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : null;
}
