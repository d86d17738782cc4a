// Sustituto de Microsoft.Web.WebView2.WinForms.WebView2 (WebView2 de Microsoft): el control de
// Windows Forms que aloja el navegador. Crea su CoreWebView2 con EnsureCoreWebView2Async. No dibuja
// ninguna página: solo se pinta del color de fondo.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Color _fondo = Color.White;

    public WebView2()
    {
        BackColor = _fondo;
    }

    /// <summary>El navegador; null hasta que EnsureCoreWebView2Async termina.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// El color que se ve donde la página no pinta (de fábrica, blanco). Como aquí no hay página,
    /// es el color con que se pinta el control cuando es opaco.
    /// </summary>
    public Color DefaultBackgroundColor
    {
        get => _fondo;
        set
        {
            _fondo = value;
            if (value.A == 255)
            {
                BackColor = value;
            }
        }
    }

    /// <summary>Si se pueden soltar archivos sobre la página (de fábrica, sí).</summary>
    public bool AllowExternalDrop { get; set; } = true;

    /// <summary>Crea el CoreWebView2 con <paramref name="environment"/>.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }

        CoreWebView2 = new CoreWebView2(environment);
        return Task.CompletedTask;
    }
}
