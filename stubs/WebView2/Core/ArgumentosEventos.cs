// Sustituto de los argumentos de eventos de Microsoft.Web.WebView2.Core (WebView2 de Microsoft):
// CoreWebView2NavigationStartingEventArgs, CoreWebView2NavigationCompletedEventArgs y
// CoreWebView2NewWindowRequestedEventArgs.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Se va a navegar a <see cref="Uri"/>; quien atiende el evento puede cancelarlo.</summary>
public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri)
    {
        Uri = uri;
    }

    /// <summary>La dirección a la que se va a navegar.</summary>
    public string Uri { get; }

    /// <summary>Ponerlo en verdadero detiene la navegación; la página se queda como estaba.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Terminó una navegación: con la página cargada, o sin ella.</summary>
public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    /// <summary>Verdadero si la página quedó cargada.</summary>
    public bool IsSuccess { get; } = isSuccess;
}

/// <summary>La página pidió abrir otra ventana (window.open, un enlace con target).</summary>
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    /// <summary>Verdadero: quien atiende el evento se hace cargo y no se abre ninguna ventana.</summary>
    public bool Handled { get; set; }
}
