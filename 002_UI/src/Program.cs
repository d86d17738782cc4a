/*
 * Starts the desktop program. It configures Windows Forms, sends unhandled exceptions to the log
 * and stops if another copy is open in the session. It then clears old temporary files in the
 * background and runs the license gate before showing the main window. The gate combines local
 * checks, an elevation prompt for registering a serial, the activation window and an online
 * revalidation that can restart the whole gate. The log is closed only after the main window's
 * message loop ends.
 */
using System.ComponentModel;
using System.Security.Principal;
using Core.Logging;
using LicenseCore;

namespace UI;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Must be set before any window is created. It sends UI-thread exceptions to
        // ThreadException instead of the default error dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => RegistrarFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => RegistrarFatal(e.ExceptionObject as Exception);

        // Runs before the ProcessExit hook is added, so a copy that quits here never calls
        // Liberar.
        if (!InstanciaUnica.PuedeContinuar())
        {
            return;
        }

        AppDomain.CurrentDomain.ProcessExit += (_, _) => InstanciaUnica.Liberar();

        Bitacora.Log.Information("XML Auditor Pro iniciando");
        // Cleanup runs on the thread pool alongside the license checks and does not delay startup.
        ArchivosTemporales.LimpiarEnSegundoPlano();

        if (!ValidarLicencia())
        {
            return;
        }

        // Without a serial, session control is left unconfigured.
        string? serie = LicenseCore.LicenseManager.SerieActual();
        if (serie is not null)
        {
            UI.Bridge.ControlSesiones.Configurar(serie);
        }

        Application.Run(new UI.Forms.FormPrincipal());

        Bitacora.Log.Information("XML Auditor Pro cerrado");
        Bitacora.Cerrar();
    }

    /// <summary>
    /// ex is null when the unhandled object is not an Exception. Logging errors are swallowed
    /// because this runs inside last-chance handlers.
    /// </summary>
    static void RegistrarFatal(Exception? ex)
    {
        try
        {
            Bitacora.Log.Fatal(ex, "Excepción no controlada");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Comprueba la licencia antes de abrir el programa. Si está bloqueada, pide permisos
    /// de Administrador para registrar una serie y muestra la pantalla de activación;
    /// después la revalida en línea.
    /// </summary>
    static bool ValidarLicencia()
    {
        bool bloqueada;
        try
        {
            // Any error while reading the local license state is treated as blocked.
            bloqueada = LicenseCore.LicenseManager.ValidaAppBlocked();
        }
        catch
        {
            bloqueada = true;
        }

        if (bloqueada && LicenseCore.LicenseManager.SerieActual() is not null)
        {
            // Hay serie pero no hay vencimiento guardado: se valida en línea antes de decidir.
            if (LicenseCore.LicenseManager.FechaExpiracionActual() is null)
            {
                try
                {
                    var respuesta = LicenseCore.Online.ValidadorEnLinea
                        .ValidarAsync(LicenseCore.LicenseManager.SerieActual()!)
                        .GetAwaiter()
                        .GetResult();
                    // A current serial triggers a second local check. A failed call or a
                    // non-current answer keeps the first result, and a failure is only logged.
                    if (respuesta is not null && respuesta.Vigente)
                    {
                        bloqueada = LicenseCore.LicenseManager.ValidaAppBlocked();
                    }
                }
                catch (Exception ex)
                {
                    Bitacora.Log.Warning(ex, "No se pudo validar en línea la licencia del equipo para este usuario de Windows");
                }
            }
        }

        // Registering a serial needs elevation. This process returns false here whether or not an
        // elevated copy is started.
        if (bloqueada && !EsAdministrador())
        {
            var resp = MessageBox.Show(
                LicenseCore.LicenseManager.DiagnosticoLicencia() +
                "\n\nPara registrar una serie se necesitan permisos de Administrador.\n\n" +
                "¿Reiniciar el programa como Administrador ahora?",
                "Se requieren permisos de Administrador",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (resp == DialogResult.Yes)
            {
                ReiniciarComoAdministrador();
            }

            return false;
        }

        LicenseCore.LicenseManager.RevisarEquipo();

        // If the license is still blocked, the activation window gets one chance, and the program
        // stops if it closes without unblocking.
        if (LicenseCore.LicenseManager.ValidaAppBlocked())
        {
            using var f = new UI.Forms.FormActivacion();
            f.ShowDialog();

            if (LicenseCore.LicenseManager.ValidaAppBlocked())
            {
                return false;
            }
        }

        // Example: the server reports the serial as no longer current. The reason is shown, the
        // cached expiry is cleared and ValidarLicencia starts over. With no expiry stored, its
        // first branch asks the server again before deciding.
        var (licencia, motivo, puedeReintentar) = RevisarLicenciaEnLinea();
        if (!licencia)
        {
            MessageBox.Show(motivo!, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Going without a server answer beyond the tolerance is the only failure that stops
            // without a retry.
            if (!puedeReintentar)
            {
                return false;
            }

            LicenseCore.LicenseManager.OlvidarVencimientoCache();
            return ValidarLicencia();
        }

        // Checked last, only after every license check has passed.
        if (LicenseCore.LicenseManager.VersionMayorNoCubierta())
        {
            MessageBox.Show(
                "Esta versión no está incluida en tu licencia. Contacta a AllaTix para actualizar.",
                "Versión no cubierta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Revalida la serie activa en línea. Si el servidor responde que ya no está vigente,
    /// se bloquea. Sin respuesta solo se tolera un número acotado de días.
    /// </summary>
    internal static (bool Licencia, string? Motivo, bool PuedeReintentar) RevisarLicenciaEnLinea()
    {
        // Three outcomes: no serial or a server refusal fail with a retry allowed; no answer past
        // the tolerance fails without a retry; a current answer, or no answer within the
        // tolerance, passes.
        string? serie = LicenseCore.LicenseManager.SerieActual();
        if (serie is null)
        {
            return (false, "No hay ninguna licencia activada en este equipo.", true);
        }

        LicenseCore.Online.RespuestaValidacion? respuesta;
        try
        {
            // Blocks the calling thread until the request finishes. Any exception counts the same
            // as no answer.
            respuesta = LicenseCore.Online.ValidadorEnLinea.ValidarAsync(serie).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Bitacora.Log.Warning(ex, "Error validando la licencia en línea");
            respuesta = null;
        }

        if (respuesta is not null && !respuesta.Vigente)
        {
            return (false, respuesta.Motivo ?? "Esta licencia ya no es válida.", true);
        }

        if (respuesta is null && !LicenseCore.Online.ValidadorEnLinea.DentroDeTolerancia())
        {
            return (
                false,
                "No se ha podido validar la licencia en línea en más de 4 días. " +
                "Conéctate a internet para seguir usando XML Auditor Pro.",
                false);
        }

        return (true, null, false);
    }

    static bool EsAdministrador()
    {
        // Checks the current token, so under UAC an administrator account that is not elevated
        // reports false.
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static void ReiniciarComoAdministrador()
    {
        string ruta = Environment.ProcessPath ?? Application.ExecutablePath;
        try
        {
            // The runas verb with shell execute shows the elevation prompt and starts a separate
            // process. The current process still returns false and exits.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (Win32Exception)
        {
            // El usuario rechazó el aviso de permisos.
        }
    }
}
