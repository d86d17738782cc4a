// Parte del sustituto de los servicios web del SAT: lo que se baja por GET (el listado 69-B y los certificados del rdc).
using System.Text.RegularExpressions;

namespace ServidorSat;

/// <summary>Lo que se baja por GET: el listado 69-B (un .csv de la carpeta, por su nombre) y los certificados del rdc.</summary>
internal static class Archivos
{
    /// <summary>rdc.sat.gob.mx/rccf/{6}/{6}/{2}/{2}/{2}/{número de 20 dígitos}.cer</summary>
    private static readonly Regex Rdc = new(@"/rccf/(\d{6})/(\d{6})/(\d{2})/(\d{2})/(\d{2})/(\d{20})\.cer$", RegexOptions.IgnoreCase);

    public static Respuesta Servir(Datos datos, string ruta)
    {
        if (ruta.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var archivo = Path.Combine(datos.Carpeta, Path.GetFileName(ruta));
            return File.Exists(archivo)
                ? new Respuesta(200, "text/csv", File.ReadAllBytes(archivo), Path.GetFileName(archivo))
                : Respuesta.Nada(404, "No hay " + Path.GetFileName(ruta));
        }

        var m = Rdc.Match(ruta);
        var numero = m.Success ? m.Groups[6].Value : "";
        if (m.Success)
        {
            var carpeta = Path.Combine(datos.Carpeta, "certificados");
            var cer = Directory.Exists(carpeta)
                ? Directory.GetFiles(carpeta, "*.cer").Select(f => (Ruta: f, Bytes: File.ReadAllBytes(f)))
                    .FirstOrDefault(f => Numero(f.Bytes) == numero)
                : default;
            if (cer.Bytes is not null) return new Respuesta(200, "application/pkix-cert", cer.Bytes, "certificado " + numero);
        }
        return Respuesta.Nada(404, "No existe " + ruta);
    }

    /// <summary>El número de un certificado del SAT: su número de serie leído como texto ASCII; null si no se puede leer.</summary>
    private static string? Numero(byte[] cer)
    {
        try
        {
            var serie = new System.Security.Cryptography.X509Certificates.X509Certificate2(cer).SerialNumber;
            if (serie.Length % 2 == 1) serie = "0" + serie;
            return string.Concat(Enumerable.Range(0, serie.Length / 2).Select(i => (char)Convert.ToByte(serie.Substring(i * 2, 2), 16)));
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
