using Core.Revision;
using Core.Sat;

namespace UI.Bridge;

/// <summary>
/// El programador de tareas del SAT. Corre mientras la app está abierta. Es chico a
/// propósito: un reloj que cada tanto revisa si ya toca algo y lo hace.
///
/// Sin conexión a la base, no sale. Ningún intento se vuelve escándalo — se escribe en
/// la bitácora y se prueba en la próxima vuelta.
/// </summary>
public static class ProgramadorSat
{
    /// <summary>Cada cuánto se pregunta si toca algo.</summary>
    private static readonly TimeSpan Cada = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Espera al primer tic: que no compita con el arranque de la app.
    /// </summary>
    private static readonly TimeSpan PrimeraVez = TimeSpan.FromMinutes(2);

    private static System.Threading.Timer? _reloj;

    /// <summary>
    /// Para que dos tics no se encimen si uno tarda más de lo normal.
    /// </summary>
    private static int _ocupado;

    /// <summary>Arranca el reloj. Se llama una sola vez, al abrir la app.</summary>
    public static void Iniciar()
    {
        // The ??= means a repeated call keeps the existing timer instead of starting a second one.
        // The first tick comes at 2 minutes, then one every 5.
        _reloj ??= new System.Threading.Timer(_ => Revisar(), null, PrimeraVez, Cada);
    }

    public static void Detener()
    {
        // Disposing does not wait for a tick already running, so one may still finish after this
        // returns.
        _reloj?.Dispose();
        _reloj = null;
    }

    /// <summary>
    /// Los pendientes de los sellos: bajar los certificados que faltan y reintentar
    /// las notas que no se lograron revisar.
    /// </summary>
    private static void RevisarSellos()
    {
        var usuario = ContextoUI.Usuario;
        var empresa = ContextoUI.Empresa;
        // Read once into locals so every step of this pass uses the same company, even if the
        // session changes meanwhile.
        if (usuario is null || empresa is null || empresa.Cerrada)
        {
            // Sin usuario ni empresa aún, o la empresa cerrada: nada que hacer.
            return;
        }

        // Failures stay here, so a seal problem does not skip the CONTPAQi sync or the blacklist
        // refresh that follow in Revisar.
        try
        {
            // 1. Los certificados que hicieron falta.
            var certificados = ServicioRevisionSellos.CertificadosQueFaltan(empresa.BaseDatos);
            if (certificados.Count > 0)
            {
                CertificadosSat.BajarFaltantesAsync(certificados, false).GetAwaiter().GetResult();
            }

            // 2. Las notas que quedaron sin revisar: las que ya lo pueden ser.
            var pendientes = ServicioRevisionSellos.PendientesQueYaSePuedenRevisar(empresa.BaseDatos);
            if (pendientes.Count > 0)
            {
                ServicioRevisionSellos.RevisarDeNuevo(empresa.BaseDatos, pendientes);
            }

            // 3. Los CFDIs anteriores y los que no coincidían.
            ServicioRevisionSellos.RevisarLoAnterior(empresa.BaseDatos, 1500);
            ServicioRevisionSellos.RevisarLosQueNoCoincidian(empresa.BaseDatos);
        }
        catch (Exception ex)
        {
            Core.Logging.Bitacora.Log.Warning(ex, "No se pudieron revisar los sellos en segundo plano; se intenta en la siguiente vuelta");
        }
    }

    private static void Revisar()
    {
        if (!Core.Storage.ConfiguracionSql.HayConexion())
        {
            return;
        }
        // The old value 1 means an earlier tick is still running, so this one is dropped, not
        // queued. It is tested after the connection check, so an offline tick never takes the
        // flag.
        if (Interlocked.Exchange(ref _ocupado, 1) == 1)
        {
            return;
        }

        try
        {
            // Si hace falta una versión más nueva del programa, no se sigue.
            if (Core.Empresas.VersionMinima.Revisar(AppBridge.VersionPrograma))
            {
                return;
            }

            // Si no toca la descarga automática, se sigue con la que quedó en proceso.
            if (!DescargasBridge.IntentarDescargaAutomatica())
            {
                DescargasBridge.IntentarEnProceso();
            }

            // Los sellos, aparte de descargar.
            RevisarSellos();

            // La sincronización con CONTPAQi.
            ContpaqiBridge.IntentarSincronizar();

            // Y la lista pública del SAT (69-B), si hace falta actualizarla.
            ServicioLista69B.ActualizarSiHaceFaltaAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Core.Logging.Bitacora.Log.Warning(ex, "El programador del SAT falló; se intenta en la siguiente vuelta");
        }
        finally
        {
            // Released in finally so the version return or an exception cannot leave the flag at
            // 1, which would skip every later tick.
            Interlocked.Exchange(ref _ocupado, 0);
        }
    }
}
