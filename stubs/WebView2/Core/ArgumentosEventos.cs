// Sustituto de los argumentos de eventos de Microsoft.Web.WebView2.Core (WebView2 de Microsoft):
// CoreWebView2InitializationCompletedEventArgs, CoreWebView2NavigationStartingEventArgs,
// CoreWebView2NavigationCompletedEventArgs y CoreWebView2NewWindowRequestedEventArgs.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Cómo terminó EnsureCoreWebView2Async del control.</summary>
public class CoreWebView2InitializationCompletedEventArgs : EventArgs
{
    internal CoreWebView2InitializationCompletedEventArgs(Exception? falla)
    {
        InitializationException = falla;
    }

    /// <summary>Verdadero si el control ya tiene su CoreWebView2.</summary>
    public bool IsSuccess => InitializationException is null;

    /// <summary>Por qué no se pudo iniciar; null si se pudo.</summary>
    public Exception? InitializationException { get; }
}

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
public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool exito)
    {
        IsSuccess = exito;
    }

    /// <summary>
    /// Verdadero si la página se cargó: about:blank, o una dirección que el host virtual lleva a un
    /// archivo que existe. Falso si se canceló o si no hay nada en esa dirección.
    /// </summary>
    public bool IsSuccess { get; }
}

/// <summary>La página pidió abrir otra ventana (window.open, un enlace con target).</summary>
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri)
    {
        Uri = uri;
    }

    /// <summary>La dirección de la ventana pedida.</summary>
    public string Uri { get; }

    /// <summary>Verdadero: quien atiende el evento se hace cargo y no se abre ninguna ventana.</summary>
    public bool Handled { get; set; }
}
