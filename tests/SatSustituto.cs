using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Core.Revision;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace Pruebas;

/// <summary>
/// Lo que las pruebas del SAT ponen en la carpeta de datos del SAT sustituto (stubs/ServidorSat) y leen
/// de ella, y las e.firmas y certificados que hacen para él.
/// </summary>
public static class Sat
{
    public const string Contrasena = "Prueba.12345";

    public static string Carpeta => Environment.GetEnvironmentVariable("XMLAUDITOR_SAT_DATOS")
        ?? throw new InvalidOperationException("Corre las pruebas con: bash stubs/entorno.sh dotnet test Program.sln");

    /// <summary>El contribuyente del listado 69-B que las pruebas usan como proveedor definitivo.</summary>
    public const string Definitivo = "EFO000001AB1";

    /// <summary>
    /// Antes de cualquier prueba, el listado 69-B que el SAT sirve (si una prueba lo pide sin él, el
    /// programa no lo vuelve a intentar en seis horas).
    /// </summary>
    [ModuleInitializer]
    internal static void PonerLista69B()
    {
        if (Environment.GetEnvironmentVariable("XMLAUDITOR_SAT_DATOS") is not null) Lista69B(1200);
        // Una raíz del SAT más, que el programa lee una sola vez: firma los certificados de timbrado que
        // solo el SAT tiene (TimbradoDelSat).
        Directory.CreateDirectory(CertificadosSat.Carpeta);
        File.WriteAllText(Path.Combine(CertificadosSat.Carpeta, "pruebas-rdc.crt"), "-----BEGIN CERTIFICATE-----\n"
            + Convert.ToBase64String(Raiz.Value.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
    }

    private static readonly Lazy<X509Certificate> Raiz = new(() =>
        Certificado("CN=AC DEL RDC DE PRUEBAS,O=SERVICIO DE ADMINISTRACION TRIBUTARIA", BigInteger.One, ac: true));

    /// <summary>
    /// El CFDI timbrado de nuevo con un certificado de timbrado que el programa no tiene y que el repositorio
    /// del SAT sustituto entrega por su número.
    /// </summary>
    public static Cfdi TimbradoDelSat(Cfdi cfdi, string noCertificado)
    {
        var cer = Certificado("CN=SAT TIMBRADO RDC,2.5.4.45=SAT970701NN3", new BigInteger(1, Encoding.ASCII.GetBytes(noCertificado)), Raiz.Value);
        Directory.CreateDirectory(Path.Combine(Carpeta, "certificados"));
        File.WriteAllBytes(Path.Combine(Carpeta, "certificados", noCertificado + ".cer"), cer.GetEncoded());

        var documento = XDocument.Parse(Encoding.UTF8.GetString(cfdi.Xml));
        var timbre = documento.Descendants(Cfdis.Tfd + "TimbreFiscalDigital").Single();
        timbre.SetAttributeValue("NoCertificadoSAT", noCertificado);
        timbre.SetAttributeValue("SelloSAT", null);
        var xslt = new XslCompiledTransform();
        xslt.Load(Path.Combine(ValidadorSello.CarpetaXslt, "cadenaoriginal_TFD_1_1.xslt"), new XsltSettings(false, false), new XmlUrlResolver());
        using var cadena = new StringWriter();
        using (var lector = new XDocument(timbre).CreateReader()) xslt.Transform(lector, null, cadena);
        var firmador = SignerUtilities.GetSigner("SHA256WITHRSA");
        firmador.Init(true, Llaves.Value.Private);
        var bytes = Encoding.UTF8.GetBytes(cadena.ToString());
        firmador.BlockUpdate(bytes, 0, bytes.Length);
        timbre.SetAttributeValue("SelloSAT", Convert.ToBase64String(firmador.GenerateSignature()));
        return cfdi with { Xml = Encoding.UTF8.GetBytes(documento.Declaration + documento.ToString(SaveOptions.DisableFormatting)) };
    }

    /// <summary>Escribe el listado 69-B con ese número de contribuyentes, como lo publica el SAT.</summary>
    public static void Lista69B(int renglones)
    {
        var situaciones = new[] { "Definitivo", "Presunto", "Desvirtuado", "Sentencia Favorable" };
        var csv = new StringBuilder("\"INFORMACIÓN ACTUALIZADA AL 1 DE ENERO\",,,\r\n")
            .Append("No,RFC,Nombre del Contribuyente,Situación del contribuyente\r\n");
        for (var i = 1; i <= renglones; i++)
            csv.Append($"{i},EFO{i:000000}AB1,\"CONTRIBUYENTE {i}, S.A. DE C.V.\",{situaciones[(i - 1) % 4]}\r\n");
        File.WriteAllText(Path.Combine(Carpeta, "Listado_Completo_69-B.csv"), csv.ToString(), new UTF8Encoding(true));
    }

    private static readonly SecureRandom Azar = new();
    private static readonly Lazy<AsymmetricCipherKeyPair> Llaves = new(() =>
    {
        var generador = new RsaKeyPairGenerator();
        generador.Init(new KeyGenerationParameters(Azar, 2048));
        return generador.GenerateKeyPair();
    });

    /// <summary>
    /// Un certificado firmado por <paramref name="emisor"/> (o por sí mismo), con la llave de las pruebas.
    /// </summary>
    private static X509Certificate Certificado(string sujeto, BigInteger serie, X509Certificate? emisor = null, bool ac = false)
    {
        var g = new X509V3CertificateGenerator();
        g.SetSerialNumber(serie);
        g.SetSubjectDN(new X509Name(sujeto));
        g.SetIssuerDN(emisor?.SubjectDN ?? new X509Name(sujeto));
        g.SetNotBefore(DateTime.UtcNow.AddDays(-30));
        g.SetNotAfter(DateTime.UtcNow.AddYears(4));
        g.SetPublicKey(Llaves.Value.Public);
        if (ac) g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Llaves.Value.Private));
    }

    /// <summary>
    /// Los archivos .cer y .key (PKCS#8 cifrado con <see cref="Contrasena"/>) de una e.firma del RFC, o de un
    /// sello digital si <paramref name="sello"/> (el SAT les pone unidad organizacional).
    /// </summary>
    public static (string Cer, string Key) EFirma(string rfc, bool sello = false)
    {
        var cer = Certificado($"CN=CONTRIBUYENTE {rfc},O=CONTRIBUYENTE {rfc}," +
            $"2.5.4.45={rfc} / XEXX010101HNEXXXA4{(sello ? ",OU=SUCURSAL 1" : "")}", new BigInteger(64, Azar));
        var key = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc,
            Contrasena.ToCharArray(), Guid.NewGuid().ToByteArray(), 2048, Llaves.Value.Private);
        var carpeta = Cfdis.Carpeta();
        var rutas = (Path.Combine(carpeta, rfc + ".cer"), Path.Combine(carpeta, rfc + ".key"));
        File.WriteAllBytes(rutas.Item1, cer.GetEncoded());
        File.WriteAllBytes(rutas.Item2, key.GetEncoded());
        return rutas;
    }

    /// <summary>Guarda la e.firma de la empresa abierta como lo hace la página.</summary>
    public static void GuardarEFirma(Escenario e, string rfc)
    {
        var (cer, key) = EFirma(rfc);
        e.Datos("descargas", "GuardarEFirma", cer, key, Contrasena, false);
    }

    /// <summary>Escribe ajustes.txt del SAT sustituto; al desecharlo lo quita.</summary>
    public static IDisposable Ajustes(params string[] renglones)
    {
        var archivo = Path.Combine(Carpeta, "ajustes.txt");
        File.WriteAllLines(archivo, renglones);
        return new Quitar(archivo);
    }

    private sealed class Quitar(string archivo) : IDisposable
    {
        public void Dispose() => File.Delete(archivo);
    }

    /// <summary>Los renglones de la bitácora del SAT sustituto que traen <paramref name="texto"/>.</summary>
    public static List<string> Llamadas(string texto)
    {
        var archivo = Path.Combine(Carpeta, "bitacora.txt");
        return File.Exists(archivo) ? File.ReadAllLines(archivo).Where(l => l.Contains(texto)).ToList() : [];
    }

    /// <summary>Pone en el SAT una factura sellada (1,160 con IVA) del emisor al receptor.</summary>
    public static Cfdi Timbrar(string emisor, string receptor, DateTime fecha, string tipo = "I")
    {
        var cfdi = Cfdis.Sellar(Cfdis.Factura(emisor, receptor, 1000m, fecha, tipo));
        cfdi.En(Path.Combine(Carpeta, emisor), cfdi.Uuid + ".xml");
        return cfdi;
    }

    /// <summary>Anota en el SAT la cancelación del CFDI (o su solicitud, con el estatus «En proceso»).</summary>
    public static void Cancelar(Guid uuid, DateTime fecha, string estatus = "Cancelado sin aceptación") =>
        File.AppendAllText(Path.Combine(Carpeta, "cancelados.txt"), $"{uuid}|{fecha:yyyy-MM-ddTHH:mm:ss}|{estatus}\n");
}
