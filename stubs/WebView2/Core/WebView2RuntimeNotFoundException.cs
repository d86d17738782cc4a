// Sustituto de Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException (WebView2 de
// Microsoft): no se encontró el motor (Edge WebView2 Runtime) con el que se pidió crear el entorno.
namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException()
        : base("No se encontró una versión compatible de Microsoft Edge WebView2 Runtime.")
    {
    }

    public WebView2RuntimeNotFoundException(string message)
        : base(message)
    {
    }

    public WebView2RuntimeNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
