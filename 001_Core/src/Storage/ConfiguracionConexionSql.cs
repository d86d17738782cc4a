using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Core.Storage;

/// <summary>
/// La conexión a SQL Server de este equipo (y la del SQL Server de CONTPAQi, si es otro), guardada
/// para todos sus usuarios. Las contraseñas van cifradas con DPAPI del equipo.
/// </summary>
public static class ConfiguracionConexionSql
{
    private sealed record Conexion(string Servidor, string Usuario, string Password);

    private sealed record Archivo(Conexion? Principal, Conexion? Contpaqi);

    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("AllaTix.XMLAuditorPro.Conexion.v1");

    private static string Ruta => Path.Combine(CarpetasApp.DatosEquipo, "conexion.json");

    public static void Guardar(string servidor, string usuario, string password) =>
        Escribir(Leer() with { Principal = new Conexion(servidor, usuario, Cifrar(password)) });

    public static void GuardarContpaqi(string servidor, string usuario, string password) =>
        Escribir(Leer() with { Contpaqi = new Conexion(servidor, usuario, Cifrar(password)) });

    public static void OlvidarContpaqi() => Escribir(Leer() with { Contpaqi = null });

    /// <summary>Servidor, usuario y contraseña de la conexión principal; null si no hay.</summary>
    public static (string, string, string)? Cargar() => Abrir(Leer().Principal);

    /// <summary>Servidor, usuario y contraseña del SQL Server de CONTPAQi; null si es el mismo.</summary>
    public static (string, string, string)? CargarContpaqi() => Abrir(Leer().Contpaqi);

    /// <summary>Si es la contraseña de SQL Server guardada en este equipo.</summary>
    public static bool EsLaContrasena(string password) =>
        Cargar() is { } c && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(c.Item3), Encoding.UTF8.GetBytes(password ?? ""));

    private static (string, string, string)? Abrir(Conexion? c) =>
        c is null ? null : (c.Servidor, c.Usuario, Descifrar(c.Password));

    private static Archivo Leer()
    {
        if (!File.Exists(Ruta)) return new Archivo(null, null);
        return JsonSerializer.Deserialize<Archivo>(File.ReadAllText(Ruta)) ?? new Archivo(null, null);
    }

    private static void Escribir(Archivo a)
    {
        Directory.CreateDirectory(CarpetasApp.DatosEquipo);
        File.WriteAllText(Ruta, JsonSerializer.Serialize(a));
    }

    private static string Cifrar(string texto) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.LocalMachine));

    private static string Descifrar(string cifrado) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(cifrado), Entropia, DataProtectionScope.LocalMachine));
}
