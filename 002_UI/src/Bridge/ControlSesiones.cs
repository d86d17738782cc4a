using System.Security.Cryptography;
using System.Text;
using Core.Seguridad;
using LicenseCore.Online;
using Timer = System.Threading.Timer;

namespace UI.Bridge;

/// <summary>
/// Cuida el cupo de "usuarios simultáneos" dentro de una sesión de la aplicación:
/// ocupa un lugar al iniciar la sesión, lo renueva mientras esté abierta y lo
/// libera al cerrar. El cupo lo publica el licenciante (viene en la misma
/// consulta de la licencia, y se recuerda sin conexión).
/// </summary>
internal static class ControlSesiones
{
    /// <summary>Serie bajo la que se cuentan las sesiones. Se deriva de la serie
    /// de la licencia: así el contador es anónimo (no revela la serie) y todos
    /// los equipos de una misma licencia lo comparten.</summary>
    internal static string Serie { get; private set; } = "DESARROLLO";

    /// <summary>Usuarios simultáneos permitidos; null si la licencia no lo
    /// restringe.</summary>
    internal static int? Limite { get; private set; }

    private static readonly object Candado = new();
    private static Guid? _id;
    private static string? _usuario;
    private static Timer? _latido;

    internal static void Configurar(string serie)
    {
        // Trim and upper-case first so differences in spacing or case still share one counter; 32
        // hex characters keep the first 16 of the 32 hash bytes.
        Serie = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            serie.Trim().ToUpperInvariant()))).Substring(0, 32);
        // The remembered limit applies at once, even offline; the refresh below runs without being
        // awaited and only overwrites it with a non-null answer.
        Limite = ValidadorEnLinea.UsuariosSimultaneosGuardados();
        _ = Refrescar(serie);
    }

    /// <summary>Vuelve a consultar el cupo sin molestar al usuario.</summary>
    internal static async Task Refrescar(string serie)
    {
        int? n = await ValidadorEnLinea.ConsultarUsuariosSimultaneosAsync(serie);
        if (n != null) Limite = n;
    }

    /// <summary>Ocupa un lugar del cupo. Si la licencia permite N usuarios
    /// simultáneos y ya hay N dentro, no entra: el licenciante decide el cupo.</summary>
    internal static void Ocupar(string usuario)
    {
        // With no limit, no seat is claimed and no heartbeat starts.
        if (Limite is not int limite) return;
        lock (Candado)
        {
            var r = SesionesSimultaneas.Ocupar(Serie, limite, usuario, _id);
            if (!r.Ok)
            {
                BitacoraNegocio.Registrar(usuario, "Sin lugar en la licencia",
                    $"{r.Ocupadas.Count} de {limite} usuarios simultáneos dentro");
                // Clearing the id makes the heartbeat skip renewing a seat this session no longer
                // holds.
                _id = null;
                throw new InvalidOperationException(SesionesSimultaneas.MensajeLleno(r));
            }

            _id = r.Id;
            _usuario = usuario;
            // El lugar vence solo a los 3 minutos: el latido lo mantiene.
            _latido ??= new Timer(_ => Latir(),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
    }

    internal static void Liberar()
    {
        lock (Candado)
        {
            // Stopping the timer and clearing the id under the same lock keeps a late heartbeat
            // from re-claiming the freed seat.
            _latido?.Dispose();
            _latido = null;
            if (_id is Guid id)
            {
                try { SesionesSimultaneas.Liberar(id); }
                catch (Exception ex) { Core.Logging.Bitacora.Log.Warning(ex,
                        "No se pudo liberar el lugar de la sesión (vence solo en 3 minutos)"); }
            }
            _id = null;
            _usuario = null;
        }
    }

    private static void Latir()
    {
        lock (Candado)
        {
            if (_id is not Guid id || _usuario == null) return;
            try
            {
                // A refused heartbeat falls through to a fresh claim, where a null limit becomes
                // int.MaxValue.
                if (SesionesSimultaneas.Latido(id)) return;
                // El lugar se perdió (p. ej. una suspensión larga): se gana uno
                // nuevo solo si hay quien lo cubra.
                var r = SesionesSimultaneas.Ocupar(Serie, Limite ?? int.MaxValue, _usuario, null);
                if (r.Ok) _id = r.Id;
                else Core.Logging.Bitacora.Log.Warning(
                    "La sesión de {Usuario} perdió su lugar y ya no hay lugar libre en la licencia", _usuario);
            }
            catch (Exception ex) { Core.Logging.Bitacora.Log.Warning(ex,
                    "No se pudo refrescar el lugar de la sesión"); }
        }
    }
}
