using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core.Storage;
using Microsoft.Win32;

namespace LicenseCore;

/// <summary>
/// La serie registrada en ESTE equipo (para todos sus usuarios; escribirla pide permisos de
/// Administrador).
/// </summary>
internal sealed class RegistroEquipo
{
    public string Serie { get; set; } = "";

    /// <summary>Identificador del equipo donde se registró (<see cref="AlmacenLicencia.Equipo"/>).</summary>
    public string Equipo { get; set; } = "";

    public DateTime RegistradaUtc { get; set; }
}

/// <summary>
/// Lo que este usuario de Windows recuerda de la última respuesta buena del servidor de
/// licencias: el vencimiento, cuándo llegó, el cupo de usuarios simultáneos y la versión mayor
/// cubierta. Solo vale para la serie y el equipo con que se guardó.
/// </summary>
internal sealed class LicenciaUsuario
{
    public string? Serie { get; set; }
    public string? Equipo { get; set; }

    /// <summary>Vencimiento que dio el servidor (año 9999: perpetua).</summary>
    public DateTime? Vencimiento { get; set; }

    /// <summary>Cuándo llegó la última respuesta buena (UTC): cuenta para la tolerancia sin conexión.</summary>
    public DateTime? UltimaRespuestaUtc { get; set; }

    /// <summary>El servidor ya dijo el cupo; <see cref="UsuariosSimultaneos"/> null es "sin límite".</summary>
    public bool CupoRecibido { get; set; }

    public int? UsuariosSimultaneos { get; set; }

    /// <summary>Versión mayor más alta que cubre la licencia; null si no la limita.</summary>
    public int? VersionMayor { get; set; }

    /// <summary>
    /// Serie que se liberó de este equipo ("Cambiar de equipo") sin permiso para borrar su
    /// registro: mientras siga ahí, no cuenta como activada aquí.
    /// </summary>
    public string? SerieLiberada { get; set; }
}

/// <summary>
/// Dónde se guarda la licencia: el registro del equipo en <see cref="CarpetasApp.DatosEquipo"/>
/// (DPAPI del equipo) y la vigencia de cada usuario en <see cref="CarpetasApp.Datos"/> (DPAPI del
/// usuario), como el almacén de e.firmas.
/// </summary>
internal static class AlmacenLicencia
{
    /// <summary>Cambiarla deja ilegible todo lo guardado, que entonces cuenta como no activado.</summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("AllaTix.XMLAuditorPro.Licencia.v1");

    private static readonly object Candado = new();

    private static string RutaEquipo => Path.Combine(CarpetasApp.DatosEquipo, "Licencia", "serie.dat");

    private static string RutaUsuario => Path.Combine(CarpetasApp.Datos, "Licencia", "vigencia.dat");

    private static readonly Lazy<string> _equipo = new(CalcularEquipo);

    /// <summary>Identificador de este equipo (32 caracteres hexadecimales, no revela nada del equipo).</summary>
    internal static string Equipo => _equipo.Value;

    internal enum EstadoRegistro { Ninguno, Ilegible, DeOtroEquipo, Valido }

    internal static (EstadoRegistro Estado, RegistroEquipo? Registro) LeerRegistro()
    {
        lock (Candado)
        {
            if (!File.Exists(RutaEquipo)) return (EstadoRegistro.Ninguno, null);
            var registro = Leer<RegistroEquipo>(RutaEquipo, DataProtectionScope.LocalMachine);
            if (registro is null || string.IsNullOrWhiteSpace(registro.Serie))
                return (EstadoRegistro.Ilegible, null);
            // A file copied or cloned from another machine may still decrypt (same image); its
            // machine id tells.
            return registro.Equipo == Equipo
                ? (EstadoRegistro.Valido, registro)
                : (EstadoRegistro.DeOtroEquipo, registro);
        }
    }

    internal static void GuardarRegistro(RegistroEquipo registro)
    {
        lock (Candado)
        {
            try
            {
                Escribir(RutaEquipo, registro, DataProtectionScope.LocalMachine);
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "No hay permiso para registrar la serie en este equipo. Abre el programa como Administrador.");
            }
        }
    }

    /// <summary>Borra el registro del equipo; false si no hay permiso para hacerlo.</summary>
    internal static bool QuitarRegistro()
    {
        lock (Candado)
        {
            try
            {
                if (File.Exists(RutaEquipo)) File.Delete(RutaEquipo);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Lo de este usuario; vacío si no hay nada o no se puede leer.</summary>
    internal static LicenciaUsuario LeerUsuario()
    {
        lock (Candado)
        {
            return File.Exists(RutaUsuario)
                ? Leer<LicenciaUsuario>(RutaUsuario, DataProtectionScope.CurrentUser) ?? new LicenciaUsuario()
                : new LicenciaUsuario();
        }
    }

    /// <summary>Lee, cambia y vuelve a guardar lo de este usuario en un solo paso.</summary>
    internal static void CambiarUsuario(Action<LicenciaUsuario> cambio)
    {
        lock (Candado)
        {
            var usuario = LeerUsuario();
            cambio(usuario);
            Escribir(RutaUsuario, usuario, DataProtectionScope.CurrentUser);
        }
    }

    private static T? Leer<T>(string ruta, DataProtectionScope ambito) where T : class
    {
        try
        {
            var claro = ProtectedData.Unprotect(File.ReadAllBytes(ruta), Entropia, ambito);
            return JsonSerializer.Deserialize<T>(claro);
        }
        // Protected under another session or machine, damaged, or hand-edited: read as nothing.
        catch (CryptographicException) { return null; }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static void Escribir<T>(string ruta, T valor, DataProtectionScope ambito)
    {
        var cifrado = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(valor), Entropia, ambito);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // Written beside it first and then swapped in, so a failure halfway never leaves a damaged
        // file.
        var temporal = ruta + ".tmp";
        File.WriteAllBytes(temporal, cifrado);
        if (File.Exists(ruta)) File.Replace(temporal, ruta, null);
        else File.Move(temporal, ruta);
    }

    /// <summary>
    /// Windows: el MachineGuid del equipo; en otros sistemas, su machine-id. Con el nombre del
    /// equipo, pasa por SHA-256 para no mandar ni guardar el dato tal cual.
    /// </summary>
    private static string CalcularEquipo()
    {
        string? id = null;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var clave = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = clave?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                id = null;
            }
        }
        else
        {
            foreach (var ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(ruta)) { id = File.ReadAllText(ruta).Trim(); break; }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        var texto = "XMLAuditorPro|" + (id ?? "").Trim().ToUpperInvariant() + "|" + Environment.MachineName.ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).Substring(0, 32);
    }
}
