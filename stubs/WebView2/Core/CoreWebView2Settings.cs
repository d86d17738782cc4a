// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2Settings (WebView2 de Microsoft): los ajustes
// del navegador. Como aquí no hay pantalla ni menús que mostrar, se guardan tal como se fijan, con
// los valores de fábrica del WebView2 de verdad.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    internal CoreWebView2Settings()
    {
    }

    /// <summary>Ofrecer guardar contraseñas (de fábrica: no).</summary>
    public bool IsPasswordAutosaveEnabled { get; set; }

    /// <summary>Autollenado de formularios (de fábrica: sí).</summary>
    public bool IsGeneralAutofillEnabled { get; set; } = true;

    /// <summary>La barra de estado con la dirección de los enlaces (de fábrica: sí).</summary>
    public bool IsStatusBarEnabled { get; set; } = true;

    /// <summary>Las herramientas de desarrollador, F12 (de fábrica: sí).</summary>
    public bool AreDevToolsEnabled { get; set; } = true;

    /// <summary>El menú contextual del navegador (de fábrica: sí).</summary>
    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    /// <summary>Los atajos de teclado del navegador (de fábrica: sí).</summary>
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}
