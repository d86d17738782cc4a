using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Core.Logging;
using Core.Storage;
using LicenseCore;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using UI.Bridge;
using Timer = System.Windows.Forms.Timer;
using LicenseManager = LicenseCore.LicenseManager;

namespace UI.Forms;

public sealed class FormPrincipal : Form
{
    internal const string HostVirtual = "xmlauditorpro.local";

    private readonly WebView2 _webView;
    // Revisa la licencia cada ocho horas; si ya no vale, avisa y cierra el
    // programa en cuanto termine lo que está haciendo.
    private readonly Timer _timerLicencia;

    // Si se pidió cerrar mientras había trabajo, este reloj cierra el programa
    // en cuanto el trabajo termina.
    private Timer? _cerrarAlTerminar;

    // Quién es la ventana viva — para conseguirla desde cualquier hilo cuando
    // el actualizador cierra el programa a la mitad del trabajo.
    private static FormPrincipal? _actual;

    // Mientras siga trabajando, Windows no apaga ni cierra sesión el equipo:
    // perder esa carga dejaría los datos a medias.
    private bool _bloqueandoApagado;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string? pwszReason);

    [DllImport("user32.dll")]
    private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

    internal CoreWebView2? Navegador => _webView.CoreWebView2;

    // El entorno del navegador incrustado; se guarda para reusarlo.
    internal CoreWebView2Environment? Entorno { get; private set; }

    // Cambia el fondo de la web entre blanco y el gris azulado de la interfaz.
    internal void FondoBlanco(bool blanco)
    {
        _webView.DefaultBackgroundColor = blanco
            ? System.Drawing.Color.White
            : System.Drawing.Color.FromArgb(243, 245, 249);
    }

    // Antes de cerrar o apagar, avisa si hay un trabajo VIVO (sincronizar con
    // CONTPAQi, hablar con el SAT o cargar XML) para que nadie deje los datos
    // a medias. Si el cierre lo mandó el actualizador, no pregunta nada.
    private void AvisarSiHayTrabajo(object? sender, FormClosingEventArgs e)
    {
        var trabajos = TrabajosEnCurso();
        // On shutdown the user is never asked. With no work the shutdown proceeds. With work it is
        // cancelled, and a block reason listing the lanes (bullets stripped) is registered once
        // per wait.
        if (e.CloseReason == CloseReason.WindowsShutDown)
        {
            if (trabajos.Count == 0) return;
            e.Cancel = true;
            if (!_bloqueandoApagado)
            {
                _bloqueandoApagado = ShutdownBlockReasonCreate(Handle,
                    "XML Auditor Pro está guardando información (" +
                    string.Join(", ", System.Linq.Enumerable.Select(trabajos, t => t.TrimStart('•', ' '))) +
                    "). Espera a que termine para no dejarla a medias.");
                // Polls every 2 s and drops the block reason once every lane is idle, so a later
                // shutdown can proceed. The timer lives only through this closure.
                var reloj = new Timer { Interval = 2000 };
                reloj.Tick += (_, _) =>
                {
                    if (TrabajosEnCurso().Count > 0) return;
                    reloj.Stop();
                    ShutdownBlockReasonDestroy(Handle);
                    _bloqueandoApagado = false;
                };
                reloj.Start();
            }
            return;
        }
        // Other reasons, such as ApplicationExitCall from Application.Exit, pass without asking.
        // That is why the exits in SalirCuandoTermine are not stopped here.
        if (e.CloseReason is not (CloseReason.UserClosing or CloseReason.TaskManagerClosing)) return;
        if (trabajos.Count == 0) return;
        e.Cancel = true;
        // A close request while already waiting is cancelled silently, with no second dialog.
        if (_cerrarAlTerminar is not null) return;   // ya esperando que termine
        var espera = MessageBox.Show(this,
            "Espera un momento, XML Auditor Pro está trabajando:\n\n" +
            string.Join("\n", trabajos) +
            "\n\nPara no dejarlo a medias, no se puede cerrar todavía.\n\n¿Quieres que se cierre solo en cuanto termine?",
            "XML Auditor Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        // Answering No leaves the close cancelled and the window open.
        if (espera != DialogResult.Yes) return;
        _cerrarAlTerminar = new Timer { Interval = 2000 };
        _cerrarAlTerminar.Tick += (_, _) =>
        {
            if (TrabajosEnCurso().Count > 0) return;
            _cerrarAlTerminar.Stop();
            Close();          // ya sin trabajo: el cierre pasa libre
        };
        _cerrarAlTerminar.Start();
        Text = "XML Auditor Pro — se cerrará al terminar";
    }

    // El actualizador llama a esto antes de cerrar el programa: si hay un
    // trabajo vivo, espera a que termine y AHÍ recién sale.
    internal static void SalirCuandoTermine()
    {
        void Salir()
        {
            // With no registered window there is nothing to show the wait on, so it exits at once.
            if (TrabajosEnCurso().Count == 0 || _actual is null)
            {
                Application.Exit();
                return;
            }
            ContextoUI.Bloqueada = true;
            _actual.Text = "XML Auditor Pro — se cerrará al terminar lo que está haciendo";
            var reloj = new Timer { Interval = 2000 };
            reloj.Tick += (_, _) =>
            {
                if (TrabajosEnCurso().Count > 0) return;
                reloj.Stop();
                Application.Exit();
            };
            reloj.Start();
        }

        // WinForms timers need the UI thread, so calls from other threads are marshalled there.
        // Without a created handle, Salir runs on the caller's thread.
        if (_actual is { IsHandleCreated: true } f && f.InvokeRequired) { f.BeginInvoke(Salir); return; }
        Salir();
    }

    // Una línea por cada carril que esté trabajando de verdad. Sin número (si
    // aún no dice cuántos archivos lleva) el aviso dice solo que trabaja.
    private static List<string> TrabajosEnCurso()
    {
        var trabajos = new List<string>();
        void Ver(CarrilTrabajo carril, string que)
        {
            var f = carril.Foto;
            // A lane with no snapshot, or one marked finished, adds no line. Example: Hechos 1200
            // and Total 3500 give "(1,200 de 3,500)", with separators from the current culture.
            if (f is not null && !f.Terminado)
                trabajos.Add(f.Total > 0
                    ? $"• {que} ({f.Hechos:N0} de {f.Total:N0})"
                    : $"• {que}");
        }
        Ver(TrabajoEnCurso.Contpaqi, "Sincronizando con CONTPAQi");
        Ver(TrabajoEnCurso.Sat, "Trabajando con el SAT");
        Ver(TrabajoEnCurso.Local, "Cargando XML o generando PDF");
        return trabajos;
    }

    public FormPrincipal()
    {
        // Arranca la programación de descargas del SAT.
        ProgramadorSat.Iniciar();
        // Arranca el optimizador en segundo plano.
        OptimizadorFondo.Iniciar();
        // FormClosed fires only when no FormClosing handler cancelled, so these run once per real
        // close.
        FormClosed += (_, _) =>
        {
            ProgramadorSat.Detener();
            OptimizadorFondo.Detener();
        };
        // Cerrar el programa deja libre el puesto.
        FormClosed += (_, _) => ControlSesiones.Liberar();
        // Antes de cerrar o apagar la compu: avisa si todavía está trabajando.
        FormClosing += AvisarSiHayTrabajo;
        // Set here so SalirCuandoTermine can reach the window before its handle exists.
        _actual = this;
        Text = "XML Auditor Pro";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new System.Drawing.Size(1100, 700);
        Size = new System.Drawing.Size(1366, 820);
        WindowState = FormWindowState.Maximized;
        // Mientras carga la interfaz se pinta del color final de la barra
        // lateral: no aparece el destello del contenedor Windows.
        BackColor = System.Drawing.Color.FromArgb(243, 245, 249);
        AplicarIcono();

        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(243, 245, 249),
            AllowExternalDrop = true
        };
        Controls.Add(_webView);

        Load += async (_, _) => await IniciarInterfazAsync();

        // La primera revisión la hace el arranque; este reloj la repite cada
        // ocho horas mientras el programa siga abierto.
        _timerLicencia = new Timer { Interval = (int)IntervaloRevalidacionLicencia.TotalMilliseconds };
        _timerLicencia.Tick += async (_, _) => await RevalidarLicenciaAsync();
        _timerLicencia.Start();
        FormClosed += (_, _) => _timerLicencia.Stop();
    }

    // Cada cuánto se vuelve a revisar la licencia en línea.
    private static readonly TimeSpan IntervaloRevalidacionLicencia = TimeSpan.FromHours(8);

    private async Task IniciarInterfazAsync()
    {
        var carpetaInterfaz = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (!File.Exists(Path.Combine(carpetaInterfaz, "index.html")))
        {
            MessageBox.Show(this, "No se encontró la interfaz del programa (carpeta 'wwwroot' junto al .exe).\n\n"
                + "Si estás desarrollando: compila ClienteWeb con 'npm run build'. "
                + "Si es una instalación, reinstala XML Auditor Pro.",
                "XML Auditor Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        CoreWebView2Environment entorno;
        try
        {
            // A null browser folder means the installed Evergreen runtime is used.
            entorno = await CoreWebView2Environment.CreateAsync(null, CarpetaDatosWebView());
            await _webView.EnsureCoreWebView2Async(entorno);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or System.ComponentModel.Win32Exception
                                    or System.Runtime.InteropServices.COMException
                                    or InvalidOperationException)
        {
            Bitacora.Log.Error(ex, "No se pudo iniciar WebView2");
            var abrir = MessageBox.Show(this,
                "XML Auditor Pro necesita \"Microsoft Edge WebView2 Runtime\" para mostrar sus pantallas, y en este equipo no está instalado o no arrancó.\n\n"
                + "¿Abrir la página de Microsoft para descargarlo? Instálalo y vuelve a abrir XML Auditor Pro.\n\nDetalle: " + ex.Message,
                "Falta WebView2", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (abrir == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
            }
            // No lane has work yet, so this close is not held back by AvisarSiHayTrabajo.
            Close();
            return;
        }

        Entorno = entorno;
        // The navigation filter and settings must be in place before the first Navigate below.
        Endurecer();
        var core = _webView.CoreWebView2;
        // Host objects are registered before navigating so the page's scripts find them on load.
        core.AddHostObjectToScript("app", new AppBridge(this));
        core.AddHostObjectToScript("sesion", new SesionBridge());
        core.AddHostObjectToScript("empresas", new EmpresasBridge());
        core.AddHostObjectToScript("cargas", new CargasBridge(this));
        core.AddHostObjectToScript("conciliacion", new ConciliacionBridge(this));
        core.AddHostObjectToScript("terceros", new TercerosBridge());
        core.AddHostObjectToScript("nomina", new NominaBridge());
        core.AddHostObjectToScript("retenciones", new RetencionesBridge());
        core.AddHostObjectToScript("contpaqi", new ContpaqiBridge());
        core.AddHostObjectToScript("documentos", new DocumentosBridge(this));
        core.AddHostObjectToScript("descargas", new DescargasBridge(this));
        core.SetVirtualHostNameToFolderMapping(HostVirtual, carpetaInterfaz, CoreWebView2HostResourceAccessKind.Allow);
        core.Navigate($"https://{HostVirtual}/index.html");
    }

    // Los datos del navegador incrustado (caché, sesión) van en la carpeta de
    // datos del programa.
    private static string CarpetaDatosWebView()
    {
        return Path.Combine(CarpetasApp.Datos, "WebView2");
    }

    // Como la UI se despacha desde un .exe publicado, los controles de
    // desarrollador (F12, menú contextual de "Inspeccionar", accesos del
    // navegador) quedan APAGADOS y el navegador sirve solo a nuestra pantalla.
    private void Endurecer()
    {
        var core = _webView.CoreWebView2;
        core.NavigationStarting += (_, args) =>
        {
            var segura = Uri.TryCreate(args.Uri, UriKind.Absolute, out var destino)
                && destino.Scheme == Uri.UriSchemeHttps
                && destino.Host.Equals(HostVirtual, StringComparison.OrdinalIgnoreCase);
            // A URI that fails to parse leaves destino null, which also differs from "about:blank"
            // and is cancelled. Only the virtual host over https or about:blank get past.
            if (!segura && destino?.AbsoluteUri != "about:blank")
            {
                args.Cancel = true;
                return;
            }
            // La raíz sola se manda a la pantalla de entrada.
            if (destino!.Scheme == Uri.UriSchemeHttps && destino.AbsolutePath == "/")
            {
                args.Cancel = true;
                core.Navigate($"https://{HostVirtual}/index.html{destino.Fragment}");
            }
        };
        // Marking the request handled without supplying a window drops every popup.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
    }

    private async Task RevalidarLicenciaAsync()
    {
        // The online check runs off the UI thread. The await resumes on it, so the message box and
        // timer work below stay on the UI thread.
        var (vigente, motivo, deAbogado) = await Task.Run(Program.RevisarLicenciaEnLinea);
        if (vigente)
        {
            // Licencia vigente: se refresca la sesión de este puesto.
            if (LicenseManager.SerieActual() is { } s) await ControlSesiones.Refrescar(s);
            return;
        }
        // Stopped first so a later tick cannot show a second warning while waiting for work to
        // end.
        _timerLicencia.Stop();
        // Si la revisión lo indica, se olvida el vencimiento guardado.
        if (deAbogado) LicenseManager.OlvidarVencimientoCache();
        MessageBox.Show(this, motivo, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        SalirCuandoTermine();
    }

    private void AplicarIcono()
    {
        try
        {
            // El icono va en la carpeta Assets junto al .exe.
            var icono = Path.Combine(AppContext.BaseDirectory, "Assets", "xml_auditor_pro.ico");
            // A missing or unreadable icon leaves the default icon; errors are swallowed.
            if (File.Exists(icono)) Icon = new System.Drawing.Icon(icono);
        }
        catch { }
    }
}
