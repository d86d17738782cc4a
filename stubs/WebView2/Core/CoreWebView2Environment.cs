// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2Environment (WebView2 de Microsoft): el
// entorno (motor y carpeta de datos) que comparten los controles que se crean con él.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string? carpetaDatos)
    {
        UserDataFolder = carpetaDatos;
    }

    /// <summary>
    /// La carpeta de datos del navegador (caché, sesión), ya creada; null si no se pidió una.
    /// </summary>
    public string? UserDataFolder { get; }

    /// <summary>
    /// Crea el entorno. Con <paramref name="browserExecutableFolder"/> null se usa el motor
    /// instalado (aquí, este sustituto); con una carpeta que no existe no hay motor y falla con
    /// <see cref="WebView2RuntimeNotFoundException"/>, como el de verdad. La carpeta de datos se crea
    /// si falta.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
    {
        if (browserExecutableFolder is not null && !Directory.Exists(browserExecutableFolder))
        {
            throw new WebView2RuntimeNotFoundException(
                $"No se encontró Microsoft Edge WebView2 Runtime en '{browserExecutableFolder}'.");
        }

        string? carpetaDatos = null;
        if (!string.IsNullOrEmpty(userDataFolder))
        {
            carpetaDatos = Path.GetFullPath(userDataFolder);
            Directory.CreateDirectory(carpetaDatos);
        }

        return Task.FromResult(new CoreWebView2Environment(carpetaDatos));
    }

    /// <summary>Ajustes de impresión nuevos, con los valores de fábrica.</summary>
    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}
