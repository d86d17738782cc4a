// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions (WebView2 de Microsoft):
// las opciones con que se crea un entorno. Nadie en el programa fija alguna ni se las pasa a
// CreateAsync (FormPrincipal solo nombra el tipo), así que aquí no lleva ninguna.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
}
