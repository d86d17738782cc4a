/*
 * Allows one running copy per Windows session by means of a named mutex in the session-local
 * namespace. PuedeContinuar is called once at startup. If the mutex already existed, it looks for
 * another process with the same name in the same session. It then brings that copy forward, or, if
 * that copy has stopped responding, offers to kill it and takes the mutex itself. The mutex stays
 * in a static field for the life of the process, and Liberar lets it go at exit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UI;

/// <summary>
/// Una sola copia por sesión de Windows, no por máquina: otro usuario del mismo equipo
/// puede tener abierta la suya.
/// </summary>
static class InstanciaUnica
{
    const string NombreMutex = @"Local\AllaTix.XMLAuditorPro.InstanciaUnica";

    /// <summary>
    /// Kept for the whole run so the name stays held. If this handle were closed early, a second
    /// copy could start.
    /// </summary>
    static Mutex? _mutex;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);

    public static bool PuedeContinuar()
    {
        // With initiallyOwned true, ownership is granted only when this call creates the mutex.
        // When creado is false, another handle already exists and this thread owns nothing.
        _mutex = new Mutex(initiallyOwned: true, NombreMutex, out bool creado);
        if (creado)
        {
            return true;
        }

        // The mutex proves another copy exists, but the process lookup can still come back empty,
        // for example when listing processes fails. In that case only a plain notice is shown.
        Process? otra = BuscarOtraInstancia();
        if (otra is null)
        {
            MessageBox.Show(
                "XML Auditor Pro ya está abierto con tu usuario de Windows. Búscalo en la barra de tareas.",
                "El programa ya está abierto",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        return OfrecerCerrarla(otra);
    }

    static Process? BuscarOtraInstancia()
    {
        try
        {
            Process yo = Process.GetCurrentProcess();
            // Matches by process name and session, skipping this process. When several match, the
            // first one wins.
            return Process.GetProcessesByName(yo.ProcessName)
                .FirstOrDefault(p => p.Id != yo.Id && p.SessionId == yo.SessionId);
        }
        catch
        {
            return null;
        }
    }

    static bool OfrecerCerrarla(Process otra)
    {
        string desde;
        bool responde;
        // StartTime and Responding both read from the live process and can throw, for instance if
        // it has just exited. Both values fall back together.
        try
        {
            desde = otra.StartTime.ToString("dd/MM/yyyy HH:mm");
            responde = otra.Responding;
        }
        catch
        {
            desde = "(no se pudo determinar)";
            responde = true; // sin datos, es más seguro insistir en traerla al frente
        }

        // A responsive copy is left running and this one quits, because returning false makes Main
        // exit.
        if (responde)
        {
            TraerAlFrente(otra);
            MessageBox.Show(
                $"XML Auditor Pro ya está abierto con tu usuario de Windows (desde el {desde}). Te lo traemos al frente.{Environment.NewLine}{Environment.NewLine}Si no lo ves, búscalo en la barra de tareas.",
                "El programa ya está abierto",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Only a copy that does not respond reaches this prompt. Any answer other than Yes also
        // leaves it running and quits this one.
        if (MessageBox.Show(
                $"Ya hay una copia de XML Auditor Pro abierta desde el {desde}.{Environment.NewLine}{Environment.NewLine}" +
                $"Esa copia NO está respondiendo — se quedó trabada. Hay que cerrarla para poder continuar.{Environment.NewLine}{Environment.NewLine}" +
                $"¿Quieres cerrar esa copia ahora y abrir una nueva?{Environment.NewLine}{Environment.NewLine}" +
                $"No se daña nada: lo que estuviera mandando a CONTPAQi o cargando se deshace completo y se vuelve a hacer solo.",
                "El programa se quedó trabado",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
        {
            return false;
        }

        try
        {
            otra.Kill();
            // Kill only requests termination. Waiting up to five seconds confirms the process is
            // gone, and a timeout goes to the same error message as a failed Kill.
            if (!otra.WaitForExit(5000))
            {
                throw new TimeoutException();
            }
        }
        catch
        {
            MessageBox.Show(
                "No se pudo cerrar la copia anterior. Reinicia el equipo: es la forma segura de liberarla.",
                "No se pudo cerrar",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Closing this process's own handle first lets the mutex name disappear once the killed
        // process is gone, so the next call can create it afresh and own it.
        _mutex?.Dispose();
        _mutex = new Mutex(initiallyOwned: true, NombreMutex, out _);
        return true;
    }

    /// <summary>
    /// Le devuelve el foco a la copia que ya está abierta, restaurándola si estaba minimizada.
    /// </summary>
    static void TraerAlFrente(Process otra)
    {
        try
        {
            // MainWindowHandle is zero when the process has no main window, leaving nothing to
            // restore or focus.
            nint ventana = otra.MainWindowHandle;
            if (ventana == IntPtr.Zero)
            {
                return;
            }

            if (IsIconic(ventana))
            {
                ShowWindow(ventana, nCmdShow: 9); // SW_RESTORE
            }

            SetForegroundWindow(ventana);
        }
        catch
        {
            // No poder traerla al frente no es motivo de error.
        }
    }

    /// <summary>
    /// Called from the ProcessExit hook in Main. Any error here is swallowed so shutdown is never
    /// interrupted by the mutex.
    /// </summary>
    public static void Liberar()
    {
        try
        {
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
        catch
        {
        }
    }
}
