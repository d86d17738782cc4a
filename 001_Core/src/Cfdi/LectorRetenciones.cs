/*
 * Parses CFDI retention documents (versions 1.0 and 2.0) into one RetencionLeida record. The byte
 * overload loads the XML, turns XML syntax errors into CfdiInvalidoException and checks the root
 * before passing it to the XElement overload. That overload takes the namespace from the root and
 * uses the local function Atr to read each attribute under its 1.0 or 2.0 name, so both versions
 * fill the same fields. Missing required nodes, an invalid stamp UUID, a missing issuer RFC or an
 * unreadable date throw CfdiInvalidoException, while missing amounts and months fall back to 0.
 * Two switch helpers turn tax codes and retention keys into display labels.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Core.Cfdi;

/// <summary>
/// Lee comprobantes de RETENCIONES (RetencionesE / RetencionesP) en sus dos versiones y los
/// normaliza a una <see cref="RetencionLeida"/> única.
/// </summary>
public static class LectorRetenciones
{
    /// <summary>
    /// Leer(XElement) uses 2.0 attribute names only when the root is in this namespace; any other
    /// namespace gets the 1.0 names.
    /// </summary>
    public static readonly XNamespace Ret1 = "http://www.sat.gob.mx/esquemas/retencionpago/1";
    public static readonly XNamespace Ret2 = "http://www.sat.gob.mx/esquemas/retencionpago/2";

    /// <summary>True si la raíz es un CFDI de retenciones (1.0 o 2.0).</summary>
    public static bool EsRetencion(XElement raiz)
        => raiz.Name.LocalName == "Retenciones" && (raiz.Name.Namespace == Ret1 || raiz.Name.Namespace == Ret2);

    /// <summary>Lee las retenciones de un contenido ya persistido.</summary>
    public static RetencionLeida Leer(byte[] contenido)
    {
        // Only XmlException is converted here, and any other exception from loading reaches the
        // caller unchanged.
        XDocument doc;
        try
        {
            // The stream only feeds the load and is disposed when the try block ends, while the
            // parsed tree lives on in doc.
            using var ms = new MemoryStream(contenido);
            doc = XDocument.Load(ms);
        }
        catch (XmlException ex)
        {
            // The line number from the parser tells the user where the broken markup is.
            throw new CfdiInvalidoException($"No es un XML bien formado (línea {ex.LineNumber}).");
        }
        var root = doc.Root ?? throw new CfdiInvalidoException("El XML está vacío.");
        if (!EsRetencion(root))
            throw new CfdiInvalidoException("No es un CFDI de retenciones 1.0 ni 2.0.");
        // The root is known to be a Retenciones element in one of the two namespaces before it
        // reaches the element overload.
        return Leer(root);
    }

    /// <summary>
    /// The root is not checked here, so callers that skip EsRetencion get the 1.0 attribute names
    /// for any namespace other than Ret2.
    /// </summary>
    public static RetencionLeida Leer(XElement raiz)
    {
        // Child nodes are looked up in the root's own namespace, so a 1.0 document reads only 1.0
        // elements.
        var ns = raiz.Name.Namespace;
        var v2 = ns == Ret2;

        // Descendants searches the whole tree, so the stamp is found inside Complemento, and only
        // the first one is used.
        var timbre = raiz.Descendants(LectorCfdi.Tfd + "TimbreFiscalDigital").FirstOrDefault()
            ?? throw new CfdiInvalidoException("No trae el Timbre Fiscal Digital: no está timbrado.");
        // A missing UUID attribute casts to null, TryParse fails on it, and the document is
        // rejected.
        if (!Guid.TryParse((string?)timbre.Attribute("UUID"), out var uuid))
            throw new CfdiInvalidoException("El UUID del timbre no es válido.");

        var emisor = raiz.Element(ns + "Emisor")          ?? throw new CfdiInvalidoException("No trae el nodo Emisor.");
        var receptor = raiz.Element(ns + "Receptor")      ?? throw new CfdiInvalidoException("No trae el nodo Receptor.");
        // Nacional and Extranjero may both be absent; Atr accepts a null element, so the receptor
        // fields that come from them end up null.
        var nacional = receptor.Element(ns + "Nacional");
        var extranjero = receptor.Element(ns + "Extranjero");
        var periodo = raiz.Element(ns + "Periodo")        ?? throw new CfdiInvalidoException("No trae el nodo Periodo.");
        var totales = raiz.Element(ns + "Totales")        ?? throw new CfdiInvalidoException("No trae el nodo Totales.");

        // In 1.0 this reads RFCEmisor, in 2.0 RfcE; the value is trimmed and uppercased when the
        // record is built.
        string rfcEmisor = Atr(emisor, "RFCEmisor", "RfcE") ?? throw new CfdiInvalidoException("Al emisor le falta el RFC.");

        // Each ImpRetenidos under Totales becomes one entry, and a document with none gives an
        // empty list.
        var impuestos = totales.Elements(ns + "ImpRetenidos").Select(LeerImpuesto).ToList();

        var relacionados = new List<(string, Guid)>();
        // Element returns only the first CfdiRetenRelacionados node, so at most one relation is
        // kept.
        var rel = raiz.Element(ns + "CfdiRetenRelacionados");
        // A relation with a missing or malformed UUID is skipped without an error, and a missing
        // TipoRelacion becomes an empty string.
        if (rel != null && Guid.TryParse((string?)rel.Attribute("UUID"), out var uuidRel))
            relacionados.Add(((string?)rel.Attribute("TipoRelacion") ?? "", uuidRel));

        // Missing or unparseable totals become 0. Complementos joins the child names of
        // Complemento without the stamp, so children A, TimbreFiscalDigital and B give "A, B", and
        // no Complemento gives an empty string.
        return new RetencionLeida(
            Uuid: uuid,
            Version: (string?)raiz.Attribute("Version") ?? (v2 ? "2.0" : "1.0"),

            RfcEmisor: rfcEmisor.Trim().ToUpperInvariant(),
            NombreEmisor: Atr(emisor, "NomDenRazSocE", "NomDenRazSocE") ?? "",

            // Se deduce por el nodo que vino; si no vino ninguno, del atributo del Receptor.
            Nacionalidad: nacional != null ? "Nacional"
                        : extranjero != null ? "Extranjero"
                        : (Atr(receptor, "Nacionalidad", "NacionalidadR") ?? ""),
            RfcReceptor: Atr(nacional, "RFCRecep", "RfcR")?.Trim().ToUpperInvariant(),
            NumRegIdTrib: Atr(extranjero, "NumRegIdTrib", "NumRegIdTribR"),
            NombreReceptor: Atr(nacional, "NomDenRazSocR", "NomDenRazSocR")
                         ?? Atr(extranjero, "NomDenRazSocR", "NomDenRazSocR") ?? "",

            FechaExp: Fecha((string?)raiz.Attribute("FechaExp"), "FechaExp"),
            FechaTimbrado: Fecha((string?)timbre.Attribute("FechaTimbrado"), "FechaTimbrado"),

            CveRetenc: (string?)raiz.Attribute("CveRetenc") ?? "",
            DescRetenc: (string?)raiz.Attribute("DescRetenc"),

            // Ejercicio y meses, del nodo Periodo.
            Ejercicio: Entero(Atr(periodo, "Ejerc", "Ejercicio")),
            MesIni: Entero((string?)periodo.Attribute("MesIni")),
            MesFin: Entero((string?)periodo.Attribute("MesFin")),

            // 1.0 los escribe con minúscula inicial (montoTotRet); 2.0 no.
            MontoTotOperacion: Decimal(Atr(totales, "montoTotOperacion", "MontoTotOperacion")) ?? 0,
            MontoTotGrav: Decimal(Atr(totales, "montoTotGrav", "MontoTotGrav")) ?? 0,
            MontoTotExent: Decimal(Atr(totales, "montoTotExent", "MontoTotExent")) ?? 0,
            MontoTotRet: Decimal(Atr(totales, "montoTotRet", "MontoTotRet")) ?? 0,

            FolioInt: (string?)raiz.Attribute("FolioInt"),

            // Los complementos son los hijos de Complemento, sin contar el timbre.
            Complementos: string.Join(", ", (raiz.Element(ns + "Complemento")?.Elements()
                            .Select(e => e.Name.LocalName) ?? [])
                            .Where(n => n != "TimbreFiscalDigital")),

            Impuestos: impuestos,
            Relacionados: relacionados
        );

        // El nombre del atributo depende de la versión.
        string? Atr(XElement? e, string nombreV1, string nombreV2)
            => (string?)e?.Attribute(v2 ? nombreV2 : nombreV1);

        // A missing or unparseable base stays null, but a missing amount becomes 0. The tax code
        // goes through Impuesto, so "01" and "1" both map to ISR.
        ImpuestoRetenidoLeido LeerImpuesto(XElement i)
            => new(
                Impuesto: Impuesto(Atr(i, "Impuesto", "ImpuestoRet")),
                Base: Decimal(Atr(i, "BaseRet", "BaseRet")),
                Monto: Decimal(Atr(i, "montoRet", "MontoRet")) ?? 0,
                TipoPago: Atr(i, "TipoPagoRet", "TipoPagoRet"));
    }

    // Los ImpRetenidos traen la clave numérica del impuesto; puede venir con ceros a la izquierda ("01").
    private static string Impuesto(string? clave) => (clave?.TrimStart('0')) switch
    {
        "1" => "ISR",
        "2" => "IVA",
        "3" => "IEPS",
        _ => clave ?? ""
    };

    /// <summary>Etiqueta de un tipo de retención del SAT, para mostrarla en pantalla.</summary>
    public static string NombreTipo(string clave, string? descripcion) => clave switch
    {
        "01" => "Servicios profesionales",
        "02" => "Regalías por derechos de autor",
        "03" => "Autotransporte terrestre de carga",
        "04" => "Servicios prestados por comisionistas",
        "05" => "Arrendamiento",
        "06" => "Enajenación de acciones",
        "07" => "Enajenación de bienes objeto de IEPS",
        "08" => "Enajenación de bienes inmuebles (escritura pública)",
        "09" => "Enajenación de otros bienes",
        "10" => "Adquisición de desperdicios industriales",
        "11" => "Adquisición de bienes (escritura pública)",
        "12" => "Adquisición de otros bienes",
        "13" => "Otros retiros de AFORE",
        "14" => "Dividendos o utilidades distribuidas",
        "15" => "Remanente distribuible",
        "16" => "Intereses",
        "17" => "Arrendamiento en fideicomiso",
        "18" => "Pagos a residentes en el extranjero",
        "19" => "Enajenación de acciones en bolsa de valores",
        "20" => "Obtención de premios",
        "21" => "Fideicomisos que no realizan actividades empresariales",
        "22" => "Planes personales de retiro",
        "23" => "Intereses reales deducibles por créditos hipotecarios",
        "24" => "Operaciones financieras derivadas de capital",
        "25" => string.IsNullOrWhiteSpace(descripcion) ? "Otro tipo de retención" : descripcion.Trim(),
        "26" => "Servicios mediante plataformas tecnológicas",
        _ => string.IsNullOrWhiteSpace(descripcion) ? "Clave " + clave : descripcion.Trim()
    };

    // ---------------- helpers ----------------

    private static decimal? Decimal(string? s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// A missing or non-numeric value reads as 0, so a Periodo without MesIni gives month 0 instead
    /// of an error.
    /// </summary>
    private static int Entero(string? s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static DateTime Fecha(string? s, string campo)
    {
        // AssumeLocal applies only to text without an offset; a null or malformed value fails
        // TryParse and throws with the field name.
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var f))
            throw new CfdiInvalidoException($"La fecha {campo} no es válida (\"{s}\").");
        // DateTime keeps the clock time as written and drops the offset, so a value with any
        // offset returns the same wall-clock time.
        return f.DateTime;
    }
}
