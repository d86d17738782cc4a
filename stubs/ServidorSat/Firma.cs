// Parte del sustituto de los servicios web del SAT: la firma XML de los sobres de la descarga masiva.
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;

namespace ServidorSat;

/// <summary>
/// La firma XML de los sobres de la descarga masiva: canonicalización exclusiva (xml-exc-c14n, sin comentarios),
/// resumen SHA-1 de lo referido y firma RSA-SHA1 de SignedInfo, comprobada con el certificado que trae el sobre.
/// </summary>
internal static class Firma
{
    public const string NsFirma = "http://www.w3.org/2000/09/xmldsig#";
    private const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";
    private const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
    private const string Sha1 = "http://www.w3.org/2000/09/xmldsig#sha1";

    /// <summary>
    /// Revisa la firma <paramref name="firma"/> sobre <paramref name="referido"/> (la firma misma, si está dentro,
    /// no cuenta). Null si es buena; si no, por qué no.
    /// </summary>
    public static string? Revisar(XmlElement firma, XmlElement referido, X509Certificate2 certificado)
    {
        var signedInfo = Hijo(firma, "SignedInfo");
        var referencia = Hijo(signedInfo, "Reference");
        if (signedInfo is null || referencia is null) return "La firma no trae SignedInfo con su Reference.";
        if (Hijo(signedInfo, "CanonicalizationMethod")?.GetAttribute("Algorithm") != ExcC14n
            || Hijo(signedInfo, "SignatureMethod")?.GetAttribute("Algorithm") != RsaSha1
            || Hijo(referencia, "DigestMethod")?.GetAttribute("Algorithm") != Sha1)
            return "La firma no es RSA-SHA1 con canonicalización exclusiva.";

        using (var sha1 = SHA1.Create())
        {
            var resumen = Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(Canonico(referido, firma))));
            if (resumen != Hijo(referencia, "DigestValue")?.InnerText.Trim())
                return "El resumen (DigestValue) no corresponde a lo firmado.";
        }

        byte[] valor;
        try { valor = Convert.FromBase64String(Hijo(firma, "SignatureValue")?.InnerText.Trim() ?? ""); }
        catch (FormatException) { return "SignatureValue no es base64."; }
        using var rsa = certificado.GetRSAPublicKey();
        if (rsa is null) return "El certificado no tiene llave RSA.";
        return rsa.VerifyData(Encoding.UTF8.GetBytes(Canonico(signedInfo, null)), valor, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
            ? null
            : "La firma no corresponde al certificado.";
    }

    /// <summary>El primer hijo con ese nombre local.</summary>
    public static XmlElement? Hijo(XmlNode? e, string nombre) =>
        e?.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == nombre);

    /// <summary>El primer descendiente con ese nombre local.</summary>
    public static XmlElement? Descendiente(XmlNode? e, string nombre) =>
        e is null ? null : e.ChildNodes.OfType<XmlElement>().Select(x => x.LocalName == nombre ? x : Descendiente(x, nombre)).FirstOrDefault(x => x is not null);

    /// <summary>El elemento y su contenido en forma canónica exclusiva, sin <paramref name="sin"/>.</summary>
    public static string Canonico(XmlElement e, XmlElement? sin)
    {
        var sb = new StringBuilder();
        Escribir(e, sin, new Dictionary<string, string>(), sb);
        return sb.ToString();
    }

    private static void Escribir(XmlElement e, XmlElement? sin, Dictionary<string, string> vistos, StringBuilder sb)
    {
        // Solo los espacios de nombres que el elemento y sus atributos usan, y que no se escribieron ya arriba.
        var usados = new SortedDictionary<string, string>(StringComparer.Ordinal) { [e.Prefix] = e.NamespaceURI };
        var atributos = e.Attributes.Cast<XmlAttribute>()
            .Where(a => a.Prefix != "xmlns" && !(a.Prefix.Length == 0 && a.LocalName == "xmlns")).ToList();
        foreach (var a in atributos.Where(a => a.Prefix.Length > 0)) usados[a.Prefix] = a.NamespaceURI;
        var propios = new Dictionary<string, string>(vistos);

        sb.Append('<').Append(e.Name);
        foreach (var (prefijo, uri) in usados)
        {
            var antes = vistos.TryGetValue(prefijo, out var u) ? u : prefijo.Length == 0 ? "" : null;
            if (antes == uri) continue;
            sb.Append(prefijo.Length == 0 ? " xmlns" : " xmlns:" + prefijo).Append("=\"").Append(EscaparAtributo(uri)).Append('"');
            propios[prefijo] = uri;
        }
        foreach (var a in atributos.OrderBy(a => a.NamespaceURI, StringComparer.Ordinal).ThenBy(a => a.LocalName, StringComparer.Ordinal))
            sb.Append(' ').Append(a.Name).Append("=\"").Append(EscaparAtributo(a.Value)).Append('"');
        sb.Append('>');

        foreach (XmlNode hijo in e.ChildNodes)
        {
            if (hijo is XmlElement h)
            {
                if (!ReferenceEquals(h, sin)) Escribir(h, sin, propios, sb);
            }
            else if (hijo is XmlText or XmlWhitespace or XmlSignificantWhitespace or XmlCDataSection)
            {
                sb.Append(hijo.Value!.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#xD;"));
            }
        }
        sb.Append("</").Append(e.Name).Append('>');
    }

    private static string EscaparAtributo(string v) =>
        v.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;").Replace("\t", "&#x9;").Replace("\n", "&#xA;").Replace("\r", "&#xD;");

    /// <summary>Un certificado en base64 (DER), o null si no lo es.</summary>
    public static X509Certificate2? Certificado(string? base64)
    {
        try { return base64 is null ? null : new X509Certificate2(Convert.FromBase64String(base64.Trim())); }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }

    /// <summary>
    /// El RFC de una e.firma (atributo 2.5.4.45 del sujeto, antes de la «/» de la CURP), o null si no lo trae o si es un
    /// sello digital (CSD, que trae unidad organizacional): la descarga solo acepta la e.firma.
    /// </summary>
    public static string? RfcDeEFirma(X509Certificate2 certificado)
    {
        var sujeto = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificado.RawData).SubjectDN;
        if (sujeto.GetValueList(X509Name.OU).Count > 0) return null;
        var rfc = sujeto.GetValueList(X509Name.UniqueIdentifier).FirstOrDefault()?.Split('/')[0].Trim().ToUpperInvariant();
        return rfc is { Length: 12 or 13 } ? rfc : null;
    }

    /// <summary>El número de serie del certificado en decimal, como lo escribe X509SerialNumber.</summary>
    public static string SerieDecimal(X509Certificate2 certificado) =>
        new BigInteger(certificado.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString();
}
