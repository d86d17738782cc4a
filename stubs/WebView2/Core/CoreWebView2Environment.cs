// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2Environment (WebView2 de Microsoft): el
// entorno (motor y carpeta de datos) que comparten los controles que se crean con él.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private CoreWebView2Environment()
    {
    }

    /// <summary>
    /// Crea el entorno. Con <paramref name="browserExecutableFolder"/> null se usa el motor
    /// instalado (aquí, este sustituto). La carpeta de datos se crea si falta.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(Path.GetFullPath(userDataFolder));
        return Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>Ajustes de impresión nuevos, con los valores de fábrica.</summary>
    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}
