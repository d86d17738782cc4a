// Sustituto de Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException (WebView2 de
// Microsoft): no se encontró el motor (Edge WebView2 Runtime) con el que se pidió crear el entorno.
// Aquí el motor es este sustituto, que siempre está: nadie la lanza (FormPrincipal solo la atrapa).
namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
}
