// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions (WebView2 de Microsoft):
// las opciones con que se crea un entorno. Nadie en el programa fija alguna (FormPrincipal solo
// nombra el tipo), así que aquí no lleva ninguna: existe para que CreateAsync tenga la misma firma.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
}
