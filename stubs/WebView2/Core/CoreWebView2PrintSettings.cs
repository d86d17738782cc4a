// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2PrintSettings (WebView2 de Microsoft): el
// papel y los márgenes con que PrintToPdfAsync escribe el PDF. Medidas en pulgadas.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2PrintSettings
{
    internal CoreWebView2PrintSettings()
    {
    }

    /// <summary>Ancho del papel (de fábrica: carta, 8.5).</summary>
    public double PageWidth { get; set; } = 8.5;

    /// <summary>Alto del papel (de fábrica: carta, 11).</summary>
    public double PageHeight { get; set; } = 11;

    // De fábrica, un centímetro en cada lado.
    public double MarginTop { get; set; } = 0.4;

    public double MarginBottom { get; set; } = 0.4;

    public double MarginLeft { get; set; } = 0.4;

    public double MarginRight { get; set; } = 0.4;

    /// <summary>Imprimir los colores e imágenes de fondo (de fábrica: no).</summary>
    public bool ShouldPrintBackgrounds { get; set; }

    /// <summary>
    /// Encabezado (fecha y título) y pie (dirección y página) del navegador (de fábrica: no).
    /// </summary>
    public bool ShouldPrintHeaderAndFooter { get; set; }
}
