using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Core.Storage.General;
using Microsoft.EntityFrameworkCore;

namespace Core.Revision;

/// <summary>
/// Certificados del SAT: la raíz que valida a los de timbrado, y los de timbrado.
///
/// <para><b>La raíz (AC y AC2)</b> viene con la aplicación, en
/// <see cref="Carpeta"/>\AC y \AC2. El SAT cambia estas raíces muy de vez en cuando; el día
/// que lo haga la descarga empezará a decir «AC no emitió este cfdi», y la solución es que
/// alguien conecte la raíz nueva. Hasta entonces es invisible.</para>
///
/// <para><b>Los de timbrado</b> sí van cambiando todo el tiempo. El CFDI trae el número de
/// cada certificado y de dónde descargarlo (<c>rdc.sat.gob.mx</c>), y la metadata lleva el
/// del timbre que firmó cada uno de sus CFDI. Se guardan en la base
/// (<c>CertificadosTimbradoSat</c>) la primera vez que se ven: el de cada factura no cambia
/// nunca, así que bajar de nuevo sería perder el tiempo. Eso nos deja velocidad donde
/// realmente nos están midiendo — la descarga de la metadata, que es <i>por día</i>: 11 días
/// de agosto pasan de 22.6 a 0.2 minutos porque los 10 certificados ya están.</para>
/// </summary>
public static class CertificadosSat
{
    /// <summary>
    /// Dónde viven las raíces del SAT.
    ///
    /// <para>Por defecto es <c>Datos\CertificadosSat</c>, junto al proceso: en desarrollo. Pero
    /// un EXE de consola como <c>Descarga.exe --xml</c> arranca en <c>net8.0\</c>, no en
    /// <c>bin\Debug\</c>, y esta clase es estática — no tiene adonde inyectarle la ruta. Así
    /// que la app le dice dónde están. Si ponemos las raíces «acostumbradas» si a alguien se le
    /// pasa darle la carpeta, el camino seguro queda como valor por defecto, no como un camino
    /// que solo funciona si el llamador se acuerda.</para>
    /// </summary>
    public static string Carpeta { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Datos", "CertificadosSat");

    /// <summary>Para bajar los que no tengo.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// This lock guards only the loading of the roots. The two dictionaries are concurrent on their
    /// own.
    /// </summary>
    private static readonly object CandadoAc = new();
    /// <summary>
    /// Keyed by thumbprint, holding the result of the chain check.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> CadenaPorHuella = new();
    /// <summary>
    /// Keyed by the certificate number from NumeroDe, not by thumbprint.
    /// </summary>
    private static readonly ConcurrentDictionary<string, X509Certificate2> Timbrado = new();

    /// <summary>
    /// Cuántos certificados de timbrado conocemos: los de la carpeta y los de la base, sin
    /// repetir. Si la base no responde, solo los que ya están cargados.
    /// </summary>
    public static int Conocidos()
    {
        CargarTimbrado();
        try
        {
            using GeneralDbContext bd = GeneralDbContext.Crear();
            // Union removes numbers found both in the folder and in the database. The query brings
            // every number from the table into memory.
            return Timbrado.Keys.Union(bd.CertificadosTimbrado.AsNoTracking().Select(x => x.NoCertificado).ToList()).Count();
        }
        catch (Exception e) when (e is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            // The in-memory count can include database certificates already loaded earlier in this
            // process.
            return Timbrado.Count;
        }
    }

    /// <summary>True si aquí tenemos el certificado AC del SAT con el que validar la cadena.</summary>
    public static bool HayRaices => Ac().Raices.Length != 0;

    /// <summary>
    /// Dice si un certificado de timbrado lo emitió el SAT, y si no, por qué no.
    /// <para>La cadena se arma contra las raíces del SAT; el resultado se recuerda por la
    /// huella del certificado.</para>
    /// </summary>
    public static bool EsDelSat(X509Certificate2 certificado, out string motivo)
    {
        motivo = "";
        if (CadenaPorHuella.TryGetValue(certificado.Thumbprint, out bool yaComprobado))
        {
            return yaComprobado;
        }

        (X509Certificate2[] raices, X509Certificate2[] extra) = Ac();
        using X509Chain cadena = new();
        // Only the certificates in Carpeta are trusted as roots, never the machine store.
        // Self-signed files become roots and the rest are offered as intermediates.
        cadena.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        cadena.ChainPolicy.CustomTrustStore.AddRange(raices);
        cadena.ChainPolicy.ExtraStore.AddRange(extra);
        cadena.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Se valida un minuto después de que empezó su vigencia.
        cadena.ChainPolicy.VerificationTime = certificado.NotBefore.AddMinutes(1);

        bool valida = cadena.Build(certificado) && cadena.TerminaEn(raices);
        if (!valida)
        {
            motivo = string.Join(", ", cadena.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct());
        }

        // Failures are cached too. A certificate rejected once stays rejected for the life of the
        // process, even if root files are added later.
        CadenaPorHuella[certificado.Thumbprint] = valida;
        return valida;
    }

    private static (X509Certificate2[] Raices, X509Certificate2[] Intermedios) Ac()
    {
        lock (CandadoAc)
        {
            if (_ac is not null)
            {
                return _ac.Value;
            }

            List<X509Certificate2> todos = Directory.Exists(Carpeta)
                ? Directory.GetFiles(Carpeta, "*.crt").Select(f => X509Certificate2.CreateFromPem(File.ReadAllText(f))).ToList()
                : [];
            // This loads only once. If the folder is missing, the empty result is cached,
            // HayRaices stays false and every EsDelSat call fails until restart.
            return (_ac = (todos.Where(c => c.Subject == c.Issuer).ToArray(), todos.Where(c => c.Subject != c.Issuer).ToArray())).Value;
        }
    }
    private static (X509Certificate2[], X509Certificate2[])? _ac;

    /// <summary>Los certificados de timbrado del SAT traen en el sujeto el RFC
    /// SAT970701NN3.</summary>
    public static bool EsDeTimbrado(X509Certificate2 c) =>
        c.Subject.Contains("SAT970701NN3", StringComparison.OrdinalIgnoreCase);

    /// <summary>El número del certificado: su serial en ASCII.</summary>
    public static string NumeroDe(X509Certificate2 c)
    {
        string serie = c.SerialNumber;
        // The serial is hex of ASCII digits, left-padded to an even length. For example "3132"
        // becomes "12".
        return Encoding.ASCII.GetString(Convert.FromHexString(serie.Length % 2 == 0 ? serie : "0" + serie));
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> IntentosDeBajar = new();

    public static X509Certificate2? DeTimbrado(string noCertificadoSat)
    {
        CargarTimbrado();
        if (Timbrado.TryGetValue(noCertificadoSat, out X509Certificate2? c))
        {
            return c;
        }
        try
        {
            using GeneralDbContext bd = GeneralDbContext.Crear();
            CertificadoTimbrado? guardado = bd.CertificadosTimbrado.AsNoTracking().FirstOrDefault(x => x.NoCertificado == noCertificadoSat);
            if (guardado is null)
            {
                // A miss is not cached, so the next call for the same number queries the database
                // again.
                return null;
            }
            X509Certificate2 cargado = new(guardado.Contenido);
            Timbrado[noCertificadoSat] = cargado;
            return cargado;
        }
        catch (Exception e) when (e is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool _timbradoCargado;

    private static void CargarTimbrado()
    {
        // The flag is set even when the folder does not exist, so the folder is never read again
        // in this process.
        if (_timbradoCargado)
        {
            return;
        }
        string carpeta = System.IO.Path.Combine(Carpeta, "Timbrado");
        if (System.IO.Directory.Exists(carpeta))
        {
            foreach (string ruta in System.IO.Directory.GetFiles(carpeta, "*.cer"))
            {
                try
                {
                    X509Certificate2 c = new(System.IO.File.ReadAllBytes(ruta));
                    Timbrado[NumeroDe(c)] = c;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                }
            }
        }
        _timbradoCargado = true;
    }

    /// <summary>
    /// The number must have at least 18 characters, or the slicing throws. For example
    /// "12345678901234567890" gives .../123456/789012/34/56/78/12345678901234567890.cer.
    /// </summary>
    public static string UrlRdc(string no) => $"https://rdc.sat.gob.mx/rccf/{no[..6]}/{no[6..12]}/{no[12..14]}/{no[14..16]}/{no[16..18]}/{no}.cer";

    /// <summary>
    /// Baja los certificados de timbrado que no tenemos y nos avisa de los que el SAT ni
    /// siquiera entrega: sin ellos el XML, que sí viene completo, falla al revisarse — «no se
    /// puede validar su sello», y nadie sabe por qué.
    /// </summary>
    /// <param name="forzar">Volver a pedirlos aunque se hayan intentado hace menos de una
    /// hora. Es el botón manual.</param>
    public static async Task<ResultadoBajar> BajarFaltantesAsync(
        IEnumerable<string> numeros, bool forzar = false, CancellationToken cancelar = default)
    {
        // Nulls, duplicates and anything that is not exactly 20 digits are dropped before any
        // lookup. Each remaining number may cost a database query.
        List<string> faltan = numeros
            .Where(n => n is not null && n.Length == 20 && n.All(char.IsDigit))
            .Distinct()
            .Where(n => DeTimbrado(n) is null)
            .ToList();

        // Los que faltan se piden uno a la vez, y cada uno a lo más una vez por hora salvo
        // que se fuerce.
        DateTime ahora = DateTime.Now;
        List<string> pedir = [.. faltan.Where(n => forzar
            || !IntentosDeBajar.TryGetValue(n, out DateTime ultimo) || (ahora - ultimo) > TimeSpan.FromHours(1))];
        int bajados = 0;
        foreach (string no in pedir)
        {
            // Cancellation is checked between downloads and also passed to each request.
            cancelar.ThrowIfCancellationRequested();
            // The attempt is stamped before the request, so failed or rejected downloads also wait
            // an hour unless forced. The times live only in memory, so a restart clears them.
            IntentosDeBajar[no] = ahora;
            try
            {
                byte[] bytes = await Http.GetByteArrayAsync(Sat.DireccionesSat.De(Sat.DireccionesSat.VariableCertificados, UrlRdc(no)), cancelar);
                X509Certificate2 c = new(bytes);

                // Solo se guarda si corresponde al número que se pidió, si es de timbrado y si
                // su cadena llega a una raíz del SAT.
                if (NumeroDe(c) != no || !EsDeTimbrado(c) || !EsDelSat(c, out string? _))
                {
                    Core.Logging.Bitacora.Log.Warning("El certificado de timbrado {No} que entregó el SAT no cuadra contra su raíz; no se guarda", no);
                    continue;
                }

                Guardar(no, bytes, c);
                bajados++;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Security.Cryptography.CryptographicException or Microsoft.Data.SqlClient.SqlException or DbUpdateException)
            {
                Core.Logging.Bitacora.Log.Information("No se pudo bajar el certificado de timbrado {No}: {Motivo}", no, e.Message);
            }
        }
        // Faltan is recomputed after downloading. It also lists numbers skipped by the one-hour
        // rule, while Pedidos counts only the ones actually requested.
        return new ResultadoBajar(pedir.Count, bajados, faltan.Where(n => DeTimbrado(n) is null).ToList());
    }

    private static void Guardar(string no, byte[] bytes, X509Certificate2 c)
    {
        using (GeneralDbContext bd = GeneralDbContext.Crear())
        {
            // A row already saved from another computer is left alone rather than inserted twice.
            if (!bd.CertificadosTimbrado.Any(x => x.NoCertificado == no))
            {
                bd.CertificadosTimbrado.Add(new CertificadoTimbrado { NoCertificado = no, Contenido = bytes, FechaAlta = DateTime.Now });
                bd.SaveChanges();
            }
        }
        // The memory cache is filled only after the database write succeeds.
        Timbrado[no] = c;
    }

    /// <summary>Recibe un .cer que nos mandó por algún lado (una factura que le bajaron, el
    /// sftp de un proveedor, el correo) y lo agrega al catálogo.</summary>
    public static ResultadoSubir Subir(byte[] contenido)
    {
        X509Certificate2 c;
        byte[] bytes;
        try
        {
            // Acepta tanto DER como PEM: un .cer suele mandarse en lo que el SAT descarga
            // (DER), pero no falta quien lo mande en PEM.
            string texto = Encoding.ASCII.GetString(contenido);
            c = texto.Contains("-----BEGIN CERTIFICATE-----")
                ? X509Certificate2.CreateFromPem(texto)
                : new X509Certificate2(contenido);
            // RawData is DER, so a PEM upload is stored in the same form as a downloaded one.
            bytes = c.RawData;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new ResultadoSubir(false, null, "El archivo no es un certificado (.cer) válido.");
        }

        string no = NumeroDe(c);
        if (!EsDeTimbrado(c))
        {
            return new ResultadoSubir(false, no, $"El certificado {no} no es de timbrado del SAT: es de un contribuyente ({c.GetNameInfo(X509NameType.SimpleName, false)}). Aquí solo van certificados de timbrado.");
        }

        // Entrar al catálogo con un certificado cualquiera no sirve: su firma no cierra la
        // cadena hasta la raíz del SAT.
        if (!EsDelSat(c, out string motivo))
        {
            return new ResultadoSubir(false, no, $"El certificado {no} no lo emitió el SAT: su cadena no cuadra contra la raíz del SAT. {motivo}".Trim());
        }

        // The duplicate check comes after validation, so an invalid certificate is reported as
        // invalid even if its number is already known.
        if (DeTimbrado(no) is not null)
        {
            return new ResultadoSubir(true, no, $"El certificado {no} ya estaba; no hacía falta subirlo.");
        }
        Guardar(no, bytes, c);
        return new ResultadoSubir(true, no, $"Certificado {no} agregado (vigente del {c.NotBefore:dd/MM/yyyy} al {c.NotAfter:dd/MM/yyyy}). Ya lo usan todas las computadoras.");
    }

    public static (int Raices, int Timbrados) Cuantos()
    {
        CargarTimbrado();
        // The roots are the ones the chain check trusts: the self-signed .crt files in Carpeta.
        // If the database fails, the second value is 0.
        int raices = Ac().Raices.Length;
        try
        {
            using GeneralDbContext bd = GeneralDbContext.Crear();
            return (raices, bd.CertificadosTimbrado.Count());
        }
        catch (Exception e) when (e is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            return (raices, 0);
        }
    }

    public sealed record ResultadoBajar(int Pedidos, int Bajados, List<string> Faltan);

    public sealed record ResultadoSubir(bool Ok, string? NoCertificado, string Mensaje);
}
