/*
 * Supplies the shared look of the activation windows: color and font constants, a logo loader, a
 * header builder, a footer builder and a hand-painted rounded button. Encabezado wraps the
 * three-column row from ConstruirEncabezado in a panel that keeps its bottom 5 pixels free and
 * paints the accent strip there. Pie stacks a help-link row above a credit line and draws a thin
 * separator along its top edge. A logo that is missing or unreadable is skipped, and its column
 * shrinks away. BotonMarca records hover and press state from mouse events, repaints on each
 * change and picks all its colors in OnPaint.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace UI.Forms;

/// <summary>
/// Marca compartida por las ventanas de activación (licencia y alta de
/// representante legal): colores, logotipos, encabezado y pie de página.
/// </summary>
internal static class MarcaActivacion
{
    public static readonly Color Fondo = Color.FromArgb(0xF7, 0xF8, 0xFA);
    public static readonly Color Superficie = Color.White;
    public static readonly Color BordeSuave = Color.FromArgb(0xDE, 0xE2, 0xE8);

    // Azul de acento; los tonos de estado derivan de él por oscurecimiento
    // o aclarado.
    public static readonly Color AzulAcento = Color.FromArgb(0x00, 0x66, 0x99);
    public static readonly Color AzulOscuro = Color.FromArgb(0x00, 0x4A, 0x70);
    public static readonly Color AzulClaro = Color.FromArgb(0xDE, 0xED, 0xF6);
    public static readonly Color AzulSobreAzul = Color.FromArgb(0xB4, 0xD6, 0xEA);
    public static readonly Color TextoPrincipal = Color.FromArgb(0x1C, 0x20, 0x26);
    public static readonly Color TextoSuave = Color.FromArgb(0x69, 0x70, 0x7A);

    // Sitio web de soporte.
    public const string SitioWeb = "https://soporte-activacion.example";
    public const string SitioWebTexto = "soporte-activacion.example";

    // Fuente del producto completo (texto en pantalla y generado): se toma
    // de la familia de Windows; si no está instalada, el sistema sustituye
    // la más cercana. El logo sí lleva la suya, dentro de la imagen.
    public const string Fuente = "Segoe UI";
    // Carga un logotipo de la carpeta Assets; null si falta o no se puede leer.
    public static Image? CargarLogo(string archivo)
    {
        // Any failure, such as a corrupt or locked file, is swallowed and reported as null, so
        // callers only need a null check.
        try
        {
            var ruta = Path.Combine(AppContext.BaseDirectory, "Assets", archivo);
            if (!File.Exists(ruta)) return null;
            using var flujo = File.OpenRead(ruta);
            using var leida = Image.FromStream(flujo);
            // An Image made by Image.FromStream needs its stream to stay open, so the pixels are
            // copied into a new Bitmap; the stream and the first image can then be disposed and
            // the file is not kept open.
            return new Bitmap(leida); // copia independiente: se libera el archivo
        }
        catch { return null; }
    }

    public static void AbrirSitioWeb()
    {
        // Errors are swallowed, for example when no handler is registered for the address, so
        // clicking the link never throws.
        try { Process.Start(new ProcessStartInfo(SitioWeb) { UseShellExecute = true }); } catch { }
    }

    // Encabezado con una franja de acento en su borde inferior.
    public static Control Encabezado(string titulo, string producto, string? archivoLogoProducto)
    {
        // The inner row is built first so that its preferred height can size the container below.
        var interior = ConstruirEncabezado(titulo, producto, archivoLogoProducto);
        var contenedor = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Superficie,
            Margin = Padding.Empty,
            // Deja libre el borde inferior: ahí se pinta la franja.
            Padding = new Padding(0, 0, 0, 5)
        };
        // Fills the bottom band of 5 pixels; the container's bottom Padding of 5 keeps the docked
        // child from covering this band.
        contenedor.Paint += (_, e) =>
        {
            using var franja = new SolidBrush(AzulAcento);
            e.Graphics.FillRectangle(franja, 0, contenedor.Height - 5, contenedor.Width, 5);
        };
        interior.Dock = DockStyle.Fill;
        contenedor.Controls.Add(interior);
        // The height is measured once, at a proposed width of 600, plus 5 for the strip, so later
        // text changes will not resize the header.
        contenedor.Height = interior.GetPreferredSize(new Size(600, 0)).Height + 5;
        return contenedor;
    }

    private static TableLayoutPanel ConstruirEncabezado(string titulo, string producto,
        string? archivoLogoProducto)
    {
        var fila = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Superficie,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(26, 16, 26, 16)
        };
        // Both logo columns size to their content and the text column takes all the remaining
        // width.
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fila.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // If this logo is absent, cell (0,0) stays empty and its AutoSize column collapses to zero
        // width.
        var logoBc = CargarLogo("betancorp_logo.png");
        if (logoBc is not null)
        {
            // Logotipo de la empresa a la izquierda.
            fila.Controls.Add(new PictureBox
            {
                Image = logoBc,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(104, 66),
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 18, 0)
            }, 0, 0);
        }

        var bloqueTexto = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty
        };
        // The title uses a fixed semibold family rather than the Fuente constant.
        bloqueTexto.Controls.Add(new Label
        {
            Text = titulo,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15f),
            ForeColor = TextoPrincipal,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        }, 0, 0);
        bloqueTexto.Controls.Add(new Label
        {
            Text = producto,
            AutoSize = true,
            Font = new Font(Fuente, 10.5f, FontStyle.Bold),
            ForeColor = TextoSuave,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 2, 0, 0)
        }, 0, 1);
        fila.Controls.Add(bloqueTexto, 1, 0);

        // A null file name becomes an empty string; Path.Combine then yields the Assets folder
        // itself, File.Exists returns false for a folder, and no right-hand logo is added.
        var logoProducto = CargarLogo(archivoLogoProducto ?? "");
        if (logoProducto is not null)
        {
            fila.Controls.Add(new PictureBox
            {
                Image = logoProducto,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(110, 66),
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(12, 0, 0, 0)
            }, 2, 0);
        }
        return fila;
    }

    // Pie de página compartido: sitio web y datos de contacto.
    public static Control Pie()
    {
        var tabla = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Superficie,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = new Padding(32, 12, 32, 12)
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Draws a one-pixel line across the top edge to set the footer apart from the content
        // above it.
        tabla.Paint += (_, e) =>
        {
            using var pluma = new Pen(BordeSuave);
            e.Graphics.DrawLine(pluma, 0, 0, tabla.Width, 0);
        };

        // WrapContents is false so the question and the link stay on one line and never break
        // apart.
        var fila = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
            BackColor = Superficie
        };
        fila.Controls.Add(new Label
        {
            Text = "¿Necesitas una licencia o ayuda?",
            AutoSize = true,
            Font = new Font(Fuente, 9f),
            ForeColor = TextoSuave,
            Margin = new Padding(0, 3, 8, 0)
        });
        var enlace = new LinkLabel
        {
            Text = "🌐  soporte-activacion.example",
            AutoSize = true,
            Font = new Font(Fuente, 9f, FontStyle.Bold),
            LinkColor = AzulAcento,
            ActiveLinkColor = AzulOscuro,
            VisitedLinkColor = AzulAcento,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 3, 0, 0)

        };
        // The handler ignores which part of the text was clicked; any click on the link opens the
        // site.
        enlace.LinkClicked += (_, _) => AbrirSitioWeb();
        fila.Controls.Add(enlace);
        tabla.Controls.Add(fila, 0, 0);

        tabla.Controls.Add(new Label
        {
            Text = "PelmevikCorp - Mario Ruiz Ortega",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Font = new Font(Fuente, 8.5f),
            ForeColor = TextoSuave,
            Margin = new Padding(0, 4, 0, 0)
        }, 0, 1);
        return tabla;
    }
}

/// <summary>
/// Botón redondeado de marca, pintado a mano: el primario va en el azul de
/// acento; el secundario, blanco con borde suave y azulado al pasar encima.
/// </summary>
internal sealed class BotonMarca : Button
{
    /// <summary>
    /// Hover and press flags that OnPaint reads to choose colors; every mouse override updates one
    /// of them and calls Invalidate.
    /// </summary>
    private bool _encima;
    private bool _presionado;

    public bool EsPrimario { get; set; }

    public BotonMarca()
    {
        // Flat style with no border and transparent hover and press colors keeps the base Button
        // from adding any visible chrome of its own.
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.Transparent;
        FlatAppearance.MouseDownBackColor = Color.Transparent;
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI", 10f);
        Cursor = Cursors.Hand;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 8, 22, 8);
        MinimumSize = new Size(110, 38);
        Margin = new Padding(0, 0, 12, 0);
        UseVisualStyleBackColor = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _encima = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _encima = false;
        // Leaving also clears the pressed flag, so a button pressed and then dragged off does not
        // stay in its dark color.
        _presionado = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        _presionado = true;
        Invalidate();
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _presionado = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Enabled state changes the color scheme, so the button must be repainted.
        Invalidate();
        base.OnEnabledChanged(e);
    }

    /// <summary>
    /// Paints everything itself and never calls base.OnPaint, so the standard button drawing is
    /// skipped entirely.
    /// </summary>
    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clears to the parent's color so the corners outside the rounded shape blend into the
        // background behind it.
        g.Clear(Parent?.BackColor ?? MarcaActivacion.Superficie);

        // Uses Width-1 and Height-1 so the right and bottom edges of the border stroke fall inside
        // the control.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        var diametro = 12;
        using var ruta = new System.Drawing.Drawing2D.GraphicsPath();
        // Four 90-degree arcs of diameter 12, clockwise from top-left (180°), top-right (270°),
        // bottom-right (0°) to bottom-left (90°); CloseFigure joins them with straight edges.
        ruta.AddArc(r.X, r.Y, diametro, diametro, 180, 90);
        ruta.AddArc(r.Right - diametro, r.Y, diametro, diametro, 270, 90);
        ruta.AddArc(r.Right - diametro, r.Bottom - diametro, diametro, diametro, 0, 90);
        ruta.AddArc(r.X, r.Bottom - diametro, diametro, diametro, 90, 90);
        ruta.CloseFigure();

        // Primario: azul de acento plano, más oscuro al pasar o presionar.
        // Secundario: blanco con borde suave, azulado al pasar encima.
        Color fondo, texto;
        Color? borde = null;

        // The disabled check comes first, so a disabled button ignores hover and press state.
        if (!Enabled)
        {
            fondo = EsPrimario ? Color.FromArgb(170, 190, 202) : MarcaActivacion.Fondo;
            texto = EsPrimario ? Color.White : Color.FromArgb(160, 165, 172);
            borde = EsPrimario ? null : MarcaActivacion.BordeSuave;
        }
        else if (EsPrimario)
        {
            // Pressed wins over hover: a primary button under the pointer and held down paints
            // AzulOscuro, not the middle tone.
            fondo = _presionado ? MarcaActivacion.AzulOscuro
                : _encima ? Color.FromArgb(0x00, 0x58, 0x86) : MarcaActivacion.AzulAcento;
            texto = Color.White;
        }
        else
        {
            fondo = _presionado ? Color.FromArgb(0xCE, 0xE2, 0xF0)
                : _encima ? MarcaActivacion.AzulClaro : MarcaActivacion.Superficie;
            texto = MarcaActivacion.TextoPrincipal;
            // Only the secondary style changes its border on hover, from BordeSuave to the accent
            // blue.
            borde = _encima ? MarcaActivacion.AzulAcento : MarcaActivacion.BordeSuave;
        }

        using (var pincel = new SolidBrush(fondo))
            g.FillPath(pincel, ruta);
        // The primary style leaves borde null whether enabled or not, so it has no outline.
        if (borde is not null)
            using (var pluma = new Pen(borde.Value))
                g.DrawPath(pluma, ruta);

        // The bold font is created on each paint and only for primary buttons; the finally block
        // disposes only that one and leaves the control's own Font alone.
        var fuente = EsPrimario ? new Font(Font, FontStyle.Bold) : Font;
        try
        {
            TextRenderer.DrawText(g, Text, fuente, r, texto,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The focus cue appears only when Windows asks for focus cues, usually after keyboard
            // navigation.
            if (Focused && ShowFocusCues)
            {
                using var foco = new Pen(EsPrimario ? Color.FromArgb(200, 255, 255, 255) : MarcaActivacion.AzulAcento)
                {
                    DashStyle = System.Drawing.Drawing2D.DashStyle.Dot
                };
                // A dotted rectangle inset by 3 pixels; on primary buttons it is white at alpha
                // 200 so it shows against the blue.
                g.DrawRectangle(foco, Rectangle.Inflate(r, -3, -3));
            }
        }
        finally
        {
            if (EsPrimario) fuente.Dispose();
        }
    }
}
