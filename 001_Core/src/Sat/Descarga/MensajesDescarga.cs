/*
 * Builds the signed SOAP envelopes for the SAT mass-download service as plain strings, and parses
 * its replies. Autenticacion signs a WS-Security timestamp. Solicitud, Verificacion and Descarga
 * all go through Sobre, which signs the body's inner element and places the signature inside it.
 * Both paths hash a hand-written canonical string with SHA-1 and sign the resulting SignedInfo
 * through EFirma. The Leer methods find elements and attributes by local name, ignoring case and
 * namespaces, and turn missing values into "" or 0.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Core.Sat.Descarga;

public sealed record RespuestaVerificacion(int CodEstatus, string Mensaje, int EstadoSolicitud, int CodigoEstadoSolicitud, int NumeroCfdis, IReadOnlyList<string> Paquetes);
public sealed record RespuestaDescarga(int CodEstatus, string Mensaje, byte[] Paquete);

public static class MensajesDescarga {
    public const string NsDescarga = "http://DescargaMasivaTerceros.sat.gob.mx";
    const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    const string NsUtil = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    const string NsSecExt = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    /// <summary>
    /// The token expires five minutes after creadoUtc. The digest is taken over canonico, so it
    /// must match, character for character, the canonical form of the Timestamp written into the
    /// envelope below. Changing one without the other breaks the signature.
    /// </summary>
    public static string Autenticacion(EFirma efirma, DateTime creadoUtc, string? idToken = null) {
        // The Reference URI "#id" in KeyInfo must name the BinarySecurityToken's u:Id. The default
        // id has the form "uuid-<guid>-1".
        var id = idToken ?? $"uuid-{Guid.NewGuid()}-1";
        var creado = FechaSat(creadoUtc);
        var expira = FechaSat(creadoUtc.AddMinutes(5));
        var canonico = $"<u:Timestamp xmlns:u=\"{NsUtil}\" u:Id=\"_0\"><u:Created>{creado}</u:Created><u:Expires>{expira}</u:Expires></u:Timestamp>";
        var keyInfo = $"<KeyInfo><o:SecurityTokenReference><o:Reference URI=\"#{id}\" ValueType=\"{X509v3}\"/></o:SecurityTokenReference></KeyInfo>";
        var firma = Firma(efirma, canonico, "#_0", keyInfo);
        return $"<s:Envelope xmlns:s=\"{NsSoap}\" xmlns:u=\"{NsUtil}\"><s:Header>" +
               $"<o:Security xmlns:o=\"{NsSecExt}\" s:mustUnderstand=\"1\">" +
               $"<u:Timestamp u:Id=\"_0\"><u:Created>{creado}</u:Created><u:Expires>{expira}</u:Expires></u:Timestamp>" +
               $"<o:BinarySecurityToken u:Id=\"{id}\" ValueType=\"{X509v3}\" EncodingType=\"{Base64Binary}\">{efirma.CertificadoBase64}</o:BinarySecurityToken>" +
               firma + "</o:Security></s:Header><s:Body><Autentica xmlns=\"http://DescargaMasivaTerceros.gob.mx\"/></s:Body></s:Envelope>";
    }

    /// <summary>
    /// A folio takes precedence over Tipo; Tipo is only consulted when Folio is null.
    /// </summary>
    public static string Operacion(PeticionDescarga p) => p.Folio is not null ? "SolicitaDescargaFolio"
        : p.Tipo == TipoDescarga.Emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";

    public static string Solicitud(EFirma efirma, PeticionDescarga p) {
        var rfc = efirma.Rfc;
        // A folio request carries only Folio and RfcSolicitante. The ordinal-sorted dictionary
        // writes attributes in name order, which is the order canonicalization uses for unprefixed
        // attributes.
        if (p.Folio is { } folio) return Sobre(efirma, Operacion(p), "solicitud", new(StringComparer.Ordinal) {
            ["Folio"] = folio.ToString(), ["RfcSolicitante"] = rfc });
        var atributos = new SortedDictionary<string, string>(StringComparer.Ordinal) {
            ["RfcSolicitante"] = rfc,
            ["TipoSolicitud"] = p.Contenido == ContenidoDescarga.CFDI ? "CFDI" : "Metadata",
            ["FechaInicial"] = FechaPeriodo(p.Desde), ["FechaFinal"] = FechaPeriodo(p.Hasta),
            ["EstadoComprobante"] = p.EstadoComprobante };
        // Adds the requester's own RFC as issuer or receiver. For Emitidos the ordinal attribute
        // order is EstadoComprobante, FechaFinal, FechaInicial, RfcEmisor, RfcSolicitante,
        // TipoSolicitud.
        atributos[p.Tipo == TipoDescarga.Emitidos ? "RfcEmisor" : "RfcReceptor"] = rfc;
        return Sobre(efirma, Operacion(p), "solicitud", atributos);
    }

    public static string Verificacion(EFirma efirma, string idSolicitud) =>
        Sobre(efirma, "VerificaSolicitudDescarga", "solicitud", new(StringComparer.Ordinal) { ["IdSolicitud"] = idSolicitud, ["RfcSolicitante"] = efirma.Rfc });

    public static string Descarga(EFirma efirma, string idPaquete) =>
        Sobre(efirma, "PeticionDescargaMasivaTercerosEntrada", "peticionDescarga", new(StringComparer.Ordinal) { ["IdPaquete"] = idPaquete, ["RfcSolicitante"] = efirma.Rfc });

    static string Sobre(EFirma efirma, string operacion, string nodo, SortedDictionary<string, string> atributos) {
        // Values are XML-escaped, keys are not. Both the canonical string and the envelope use
        // this same attrs text, so the digest matches the sent body.
        var atrs = string.Join(" ", atributos.Select(a => $"{a.Key}=\"{System.Security.SecurityElement.Escape(a.Value)}\""));
        // This is the body element without its Signature child, with des declared on the operation
        // element as it would be after canonicalizing it alone. The envelope copy declares des on
        // Envelope instead and embeds the signature inside nodo.
        var canonico = $"<des:{operacion} xmlns:des=\"{NsDescarga}\"><des:{nodo} {atrs}></des:{nodo}></des:{operacion}>";
        var firma = Firma(efirma, canonico, "", KeyInfoX509(efirma));
        return $"<s:Envelope xmlns:s=\"{NsSoap}\" xmlns:des=\"{NsDescarga}\" xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\"><s:Header/><s:Body>" +
               $"<des:{operacion}><des:{nodo} {atrs}>{firma}</des:{nodo}></des:{operacion}></s:Body></s:Envelope>";
    }

    /// <summary>
    /// Steps: hash canonico, build SignedInfo carrying that digest, then sign SignedInfo's bytes.
    /// Signing happens while SignedInfo still declares its namespace, which is its canonical
    /// standalone form.
    /// </summary>
    static string Firma(EFirma efirma, string canonico, string uri, string keyInfo) {
        var digest = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(canonico)));
        var signedInfo = SignedInfo(digest, uri);
        var valor = Convert.ToBase64String(efirma.FirmarSha1(Encoding.UTF8.GetBytes(signedInfo)));
        // The declaration is dropped after signing because the enclosing Signature declares the
        // same default namespace. The emitted XML is therefore equivalent to the signed bytes.
        signedInfo = signedInfo.Replace("<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", "<SignedInfo>");
        return $"<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">{signedInfo}<SignatureValue>{valor}</SignatureValue>{keyInfo}</Signature>";
    }

    /// <summary>
    /// Empty elements are written as start/end pairs, as canonical XML requires. This keeps the
    /// signed bytes equal to their canonical form.
    /// </summary>
    internal static string SignedInfo(string digest, string uri) =>
        "<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
        "<CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></CanonicalizationMethod>" +
        "<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\"></SignatureMethod>" +
        $"<Reference URI=\"{uri}\"><Transforms><Transform Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></Transform></Transforms>" +
        $"<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\"></DigestMethod><DigestValue>{digest}</DigestValue></Reference></SignedInfo>";

    /// <summary>
    /// The issuer name is escaped because it can contain XML-special characters. The serial number
    /// is written in decimal.
    /// </summary>
    static string KeyInfoX509(EFirma efirma) =>
        "<KeyInfo><X509Data><X509IssuerSerial><X509IssuerName>" + System.Security.SecurityElement.Escape(efirma.NombreEmisorCertificado) + "</X509IssuerName><X509SerialNumber>" + efirma.SerieDecimal + "</X509SerialNumber></X509IssuerSerial>" +
        "<X509Certificate>" + efirma.CertificadoBase64 + "</X509Certificate></X509Data></KeyInfo>";

    /// <summary>
    /// Performs no time-zone conversion, so callers must pass UTC. Milliseconds are always written
    /// as .000 followed by Z.
    /// </summary>
    static string FechaSat(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes the local date and time as given, with no zone suffix and no fractional seconds.
    /// </summary>
    static string FechaPeriodo(DateTime f) => f.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty or absent AutenticaResult throws. Invalid XML throws XmlException from the parser.
    /// </summary>
    public static string LeerToken(string respuesta) {
        var token = Elemento(Leer(respuesta), "AutenticaResult")?.Value;
        if (token is null || token.Length <= 0) throw new InvalidOperationException("El SAT no devolvió la autorización.");
        return token;
    }

    public static RespuestaSolicitud LeerSolicitud(string respuesta) {
        var xml = Leer(respuesta);
        // Tries the emitted, received and folio result names in that order; the first one found
        // wins.
        var r = Elemento(xml, "SolicitaDescargaEmitidosResult") ?? Elemento(xml, "SolicitaDescargaRecibidosResult")
            ?? Elemento(xml, "SolicitaDescargaFolioResult") ?? throw new InvalidOperationException("Respuesta de solicitud sin resultado.");
        var codigo = Entero(r, "CodEstatus");
        var mensaje = Texto(r, "Mensaje");
        var id = Texto(r, "IdSolicitud");
        // An empty IdSolicitud becomes null rather than "".
        return new(codigo, mensaje, id.Length > 0 ? id : null);
    }

    public static RespuestaVerificacion LeerVerificacion(string respuesta) {
        var r = Elemento(Leer(respuesta), "VerificaSolicitudDescargaResult") ?? throw new InvalidOperationException("Respuesta de verificación sin resultado.");
        // Takes every IdsPaquetes child in document order, trims each one, and drops empty
        // entries.
        var paquetes = r.Elements().Where(e => e.Name.LocalName == "IdsPaquetes").Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
        // Missing or non-numeric attributes all read as 0.
        return new(Entero(r, "CodEstatus"), Texto(r, "Mensaje"), Entero(r, "EstadoSolicitud"), Entero(r, "CodigoEstadoSolicitud"), Entero(r, "NumeroCFDIs"), paquetes);
    }

    public static RespuestaDescarga LeerDescarga(string respuesta) {
        var xml = Leer(respuesta);
        var r = Elemento(xml, "respuesta");
        var b64 = Elemento(xml, "Paquete")?.Value ?? "";
        // With no respuesta element the code is 0 and the message is "". A missing or empty
        // Paquete gives an empty array; non-base64 text throws FormatException.
        return new(r is null ? 0 : Entero(r, "CodEstatus"), r is null ? "" : Texto(r, "Mensaje"), b64.Length == 0 ? [] : Convert.FromBase64String(b64));
    }

    /// <summary>
    /// Returns null both when there is no Fault element and when the text is not XML. Otherwise it
    /// returns the trimmed faultstring, or the Fault element's whole text if faultstring is absent.
    /// </summary>
    public static string? LeerFalla(string respuesta) {
        try {
            var falla = Elemento(XDocument.Parse(respuesta), "Fault");
            return falla is null ? null : (Elemento(falla, "faultstring")?.Value ?? falla.Value).Trim();
        } catch (System.Xml.XmlException) { return null; }
    }

    static XDocument Leer(string respuesta) => XDocument.Parse(respuesta);
    /// <summary>
    /// Searches all descendants in document order and returns the first match.
    /// </summary>
    static XElement? Elemento(XContainer xml, string nombre) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(nombre, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Finds an attribute by local name, ignoring case; returns "" when it is absent.
    /// </summary>
    static string Texto(XElement e, string atributo) => e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(atributo, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
    static int Entero(XElement e, string atributo) => int.TryParse(Texto(e, atributo), out var v) ? v : 0;
}
