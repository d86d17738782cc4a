using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;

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
    }

    /// <summary>
    /// El CFDI timbrado de nuevo con un certificado de timbrado que el programa no tiene y que el repositorio
    /// del SAT sustituto entrega por su número.
    /// </summary>
    public static Cfdi TimbradoDelSat(Cfdi cfdi, string noCertificado)
    {
        var sat = Cfdis.Certificado("CN=SAT TIMBRADO RDC,2.5.4.45=SAT970701NN3", noCertificado, Cfdis.Ac, false);
        Directory.CreateDirectory(Path.Combine(Carpeta, "certificados"));
        File.WriteAllBytes(Path.Combine(Carpeta, "certificados", noCertificado + ".cer"), sat.Cert.GetEncoded());

        var documento = XDocument.Parse(Encoding.UTF8.GetString(cfdi.Xml));
        var timbre = documento.Descendants(Cfdis.Tfd + "TimbreFiscalDigital").Single();
        timbre.SetAttributeValue("NoCertificadoSAT", noCertificado);
        timbre.SetAttributeValue("SelloSAT", null);
        timbre.SetAttributeValue("SelloSAT", Cfdis.Firmar(sat.Llave, Cfdis.Cadena(new XDocument(timbre), "cadenaoriginal_TFD_1_1.xslt")));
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

    private static int _efirmas;

    /// <summary>
    /// Los archivos .cer y .key (PKCS#8 cifrado con <see cref="Contrasena"/>) de una e.firma del RFC, o de un
    /// sello digital si <paramref name="sello"/> (el SAT les pone unidad organizacional).
    /// </summary>
    public static (string Cer, string Key) EFirma(string rfc, bool sello = false)
    {
        var (cer, llave) = Cfdis.Certificado($"CN=CONTRIBUYENTE {rfc},O=CONTRIBUYENTE {rfc}," +
            $"2.5.4.45={rfc} / XEXX010101HNEXXXA4{(sello ? ",OU=SUCURSAL 1" : "")}",
            "3000100000040" + Interlocked.Increment(ref _efirmas).ToString("0000000"), null, false);
        var key = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc,
            Contrasena.ToCharArray(), Guid.NewGuid().ToByteArray(), 2048, llave);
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
