/*
 * Runs a background loop that shrinks the XML stored in each company database, one batch per pass,
 * through OptimizadorEspacio. It only does this while a user is logged in and neither a version
 * lock nor SAT or CONTPAQi work is active. Iniciar starts the loop and Detener cancels it. Each
 * pass of Ciclo asks Siguiente for the pending databases in priority order, converts the first
 * one, and publishes progress in Estado. Listas (finished databases) and Posponer (retry times)
 * are shared by both methods, keyed by database name ignoring case, and live only in memory.
 */
using Core.Cargas;
using Core.Empresas;
using Core.Logging;
using Core.Seguridad;
using Microsoft.Data.SqlClient;

namespace UI.Bridge;

/// <summary>Estado de la optimización de espacio en segundo plano.</summary>
public sealed record EstadoOptimizacionDto(
    bool Activa,
    string? Empresa,
    int? Anio,
    long Ahorro,
    int Pendientes);

/// <summary>
/// Optimiza en segundo plano, por lotes, el espacio que ocupan los XML guardados en la base de datos de cada empresa.
/// </summary>
public static class OptimizadorFondo
{
    /// <summary>
    /// Null means no loop is running; Iniciar checks it to avoid starting a second loop.
    /// </summary>
    private static CancellationTokenSource? _cancelar;
    /// <summary>
    /// Databases found finished. Nothing shown removes entries, so a finished database is not
    /// checked again while the process runs.
    /// </summary>
    private static readonly HashSet<string> Listas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a database to the time before which Siguiente skips it.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Posponer = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The whole record is replaced on each update; volatile makes a read from another thread see
    /// the latest one.
    /// </summary>
    private static volatile EstadoOptimizacionDto _estado = new(false, null, null, 0, 0);

    public static EstadoOptimizacionDto Estado => _estado;

    public static void Iniciar()
    {
        if (_cancelar != null)
            return;

        _cancelar = new CancellationTokenSource();
        var cancelar = _cancelar.Token;
        // The task is discarded; errors inside the loop are caught and logged by Ciclo itself.
        _ = Task.Run(() => Ciclo(cancelar), cancelar);
    }

    public static void Detener()
    {
        // Cancels the running loop, then clears the source so a later Iniciar can start a fresh
        // one.
        _cancelar?.Cancel();
        _cancelar = null;
    }

    private static async Task Ciclo(CancellationToken cancelar)
    {
        // Waits one minute after start before the first pass.
        await Task.Delay(TimeSpan.FromMinutes(1), cancelar).ConfigureAwait(false);

        while (!cancelar.IsCancellationRequested)
        {
            // While work remains, passes follow each other after 300 ms.
            var espera = TimeSpan.FromMilliseconds(300);
            try
            {
                // Backs off 15 seconds while nobody is logged in, the version is blocked, or SAT
                // or CONTPAQi work is busy.
                if (ContextoUI.Usuario == null || VersionMinima.Bloqueado || TrabajoEnCurso.Sat.Ocupado
                    || TrabajoEnCurso.Contpaqi.Ocupado)
                {
                    espera = TimeSpan.FromSeconds(15);
                }
                else
                {
                    var fila = Siguiente();
                    if (fila != null && fila.Count > 0)
                    {
                        var empresa = fila[0];
                        // Converts one batch of the first pending company, passing 500 as the
                        // batch size.
                        var avance = OptimizadorEspacio.ConvertirLote(empresa.BaseDatos, 500, cancelar);
                        if (avance.Terminada)
                        {
                            Listas.Add(empresa.BaseDatos);
                            Bitacora.Log.Information("Espacio optimizado en {Base}: {Mb:N1} MB menos en los XML",
                                empresa.BaseDatos, avance.Ahorro / 1024.0 / 1024.0);
                        }
                        else if (avance.Ocupada || avance.Pospuesta)
                        {
                            // Pospuesta defers for one hour and Ocupada for ten minutes; if both
                            // are set, the hour wins.
                            Posponer[empresa.BaseDatos] = DateTime.Now + (avance.Pospuesta ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(10));
                        }

                        // With three pending and the first finished: Activa is true and Pendientes
                        // is 2. With one pending and finished: Activa is false and Pendientes is
                        // 0.
                        var activa = !avance.Terminada || fila.Count > 1;
                        _estado = new EstadoOptimizacionDto(activa, empresa.RazonSocial, avance.Anio, avance.Ahorro, fila.Count - (avance.Terminada ? 1 : 0));
                        // Lo pendiente sigue en cola, así que el ciclo se repite pronto.
                    }
                    else
                    {
                        // Nothing pending: publishes an idle state and checks again in ten
                        // minutes.
                        _estado = new EstadoOptimizacionDto(false, null, null, 0, 0);
                        espera = TimeSpan.FromMinutes(10);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including from inside ConvertirLote, ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the next pass waits five minutes.
                Bitacora.Log.Warning(ex, "La optimización de espacio falló; se intenta de nuevo en un rato");
                espera = TimeSpan.FromMinutes(5);
            }

            try { await Task.Delay(espera, cancelar).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Returns the accessible, pending databases in priority order, or an empty list when nobody is
    /// logged in.
    /// </summary>
    private static List<EmpresaDto> Siguiente()
    {
        var usuario = ContextoUI.Usuario;
        if (usuario == null)
            return [];

        var abierta = ContextoUI.Empresa?.Rfc;
        // A null Rfcs list lets the user reach every company.
        var candidatas = ServicioEmpresas.Listar()
            .Where(e => usuario.Rfcs == null || usuario.Rfcs.Contains(e.Rfc))
            .Where(e => !Listas.Contains(e.BaseDatos)
                        && !(Posponer.TryGetValue(e.BaseDatos, out var hasta) && hasta > DateTime.Now))
            // Primero la empresa abierta, luego las que no están cerradas y los periodos más recientes.
            .OrderBy(e => e.Rfc == abierta ? 0 : 1)
            .ThenBy(e => e.Cerrada)
            .ThenByDescending(e => e.Periodo)
            .ThenBy(e => e.RazonSocial)
            .ToList();

        var pendientes = new List<EmpresaDto>();
        foreach (var e in candidatas)
        {
            try
            {
                // Opens each candidate to ask whether it is finished; finished ones go into Listas
                // so later calls skip them without a query.
                if (OptimizadorEspacio.Terminada(e.BaseDatos))
                    Listas.Add(e.BaseDatos);
                else
                    pendientes.Add(e);
            }
            catch (Exception ex) when (ex is SqlException || ex is InvalidOperationException)
            {
                // Only SQL and invalid-operation errors defer a database by one hour; any other
                // exception reaches Ciclo, which waits five minutes.
                Posponer[e.BaseDatos] = DateTime.Now.AddHours(1);
                Bitacora.Log.Information("Optimización: no se pudo abrir {Base}; se intenta en una hora ({Mensaje})",
                    e.BaseDatos, ex.Message);
            }
        }

        return pendientes;
    }
}
