// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind (WebView2 de
// Microsoft): qué tanto deja un host virtual que otras páginas pidan sus archivos.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    /// <summary>Cualquier página alcanza los archivos del host virtual.</summary>
    Allow = 1,
}
