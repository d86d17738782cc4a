/*
 * Checks the SAT status of invoices whose cancellation is pending, with at most three queries in
 * flight, and records in the company database which ones have become cancelled. HaceFalta reads
 * two parameter rows to decide whether a run is due. RevisarAsync queries each candidate and saves
 * each answer through Guardar, which opens its own context, so parallel workers share no context.
 * Afterwards it either stamps the day as done via MarcarHecha or, after six failures in a row,
 * writes a two-hour pause via Pausar. Pendientes lists the rows still pending, each with a
 * deadline from MasDiasHabiles.
 */
using Core.Conciliacion;
using static Core.Logging.Bitacora;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

/// <summary>
/// Revisa en segundo plano los CFDI marcados «en proceso de cancelación» y registra
/// los que el SAT ya canceló, consultando el estatus de pocos en pocos (3 en paralelo).
///
/// Si falla seguido se pausa dos horas y el día queda sin revisar; el siguiente
/// arranque intenta de nuevo.
/// </summary>
public static partial class ServicioCancelacionesEnProceso
{
    public const int UmbralTodas = 2000;

    // Infraestructura operativa, no dato fiscal.
    private const int ALaVez = 3;
    /// <summary>
    /// Key of the parameter row holding the time of the last complete run.
    /// </summary>
    private const string ClaveUltima = "EnProceso.UltimaRevision";
    /// <summary>
    /// Key of the parameter row holding the pause end, written by Pausar in the invariant sortable
    /// format so the invariant parse in HaceFalta can read it back.
    /// </summary>
    private const string ClavePausa = "EnProceso.PausaHasta";

    /// <summary>Si toca revisar hoy. Barato: una lectura de dos parámetros.</summary>
    public static bool HaceFalta(string baseDatos, DateTime? ahora = null)
    {
        var hoy = (ahora ?? DateTime.Now).Date;
        using var db = EmpresaDbContext.Crear(baseDatos);

        var ultima = db.Parametros.AsNoTracking().FirstOrDefault(p => p.Clave == ClaveUltima)?.Valor;
        var pausa = db.Parametros.AsNoTracking().FirstOrDefault(p => p.Clave == ClavePausa)?.Valor;

        // An unexpired pause wins over everything else: while the current time is before the
        // stored end, no run is due.
        if (pausa is not null && DateTime.TryParse(pausa,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var hasta)
            && (ahora ?? DateTime.Now) < hasta)
            return false;

        // A missing or unparsable last date means a run is due; otherwise only a date before today
        // does, so a run at 09:00 today blocks later checks until tomorrow.
        return !DateTime.TryParse(ultima, out var fechaUltima) || fechaUltima.Date < hoy;
    }

    public static async Task<ResumenEnProceso> RevisarAsync(
        string baseDatos,
        IProgress<AvanceEnProceso>? avance = null,
        CancellationToken cancelar = default,
        DateTime? ahora = null,
        Func<CandidatoEnProceso, CancellationToken, Task<ResultadoEstatus>>? consultar = null)
    {
        var reloj = ahora ?? DateTime.Now;
        // Without an injected query, each candidate's emitter, receiver, total, UUID and seal tail
        // go to the SAT status service.
        consultar ??= (c, t) => ServicioEstatusSat.ConsultarUnoAsync(
            c.RfcEmisor, c.RfcReceptor, c.Total, c.Uuid, c.SelloUltimos8, t);

        var (candidatos, modo) = Candidatos(baseDatos, reloj);

        int hechos = 0, enProceso = 0, nuevas = 0, canceladas = 0, erroresSeguidos = 0;
        // Linked source so that either the caller or six consecutive failures can stop the
        // remaining work.
        using var detener = CancellationTokenSource.CreateLinkedTokenSource(cancelar);

        var trabajo = System.Threading.Tasks.Parallel.ForEachAsync(
            candidatos,
            new ParallelOptions { MaxDegreeOfParallelism = ALaVez, CancellationToken = detener.Token },
            async (c, token) =>
            {
                try
                {
                    var resultado = await consultar(c, token);
                    var (nueva, seCanceló, proceso) = Guardar(baseDatos, c.Uuid, resultado, reloj);
                    if (proceso) Interlocked.Increment(ref enProceso);
                    if (nueva) Interlocked.Increment(ref nuevas);
                    if (seCanceló) Interlocked.Increment(ref canceladas);
                    // Any success resets the failure streak, so only six failures with no success
                    // in between trip the breaker.
                    Interlocked.Exchange(ref erroresSeguidos, 0);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancelled items return before the done counter, so an interrupted run can
                    // never look complete.
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Revisión de cancelación en proceso fallida para {Uuid}", c.Uuid);
                    // Failed items still fall through to the done counter below, so scattered
                    // failures do not prevent the day from being marked complete.
                    if (Interlocked.Increment(ref erroresSeguidos) >= 6) detener.Cancel();
                }

                var listos = Interlocked.Increment(ref hechos);
                avance?.Report(new AvanceEnProceso(listos, candidatos.Count, enProceso));
            });

        // Waits for the loop but absorbs its cancellation or fault, so the summary below is always
        // produced.
        await trabajo.ContinueWith(_ => { }, TaskScheduler.Default);

        // Complete means every candidate was reached. A caller cancellation leaves neither a stamp
        // nor a pause, so HaceFalta reports a run as due again.
        var completo = hechos == candidatos.Count;
        if (completo)
        {
            MarcarHecha(baseDatos, reloj);
        }
        else if (erroresSeguidos >= 6)
        {
            Pausar(baseDatos, reloj.AddHours(2));
        }

        // Reconciliation is recalculated only when this run saw at least one new cancellation.
        if (canceladas > 0) ServicioConciliacion.Recalcular(baseDatos);
        return new ResumenEnProceso(hechos, enProceso, nuevas, canceladas, completo, modo);
    }

    public static readonly decimal MontoAlto = 20_000m;

    private static (bool Nueva, bool Canceló, bool Proceso) Guardar(
        string baseDatos, Guid uuid, ResultadoEstatus r, DateTime ahora)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var estatus = db.EstatusSat.Find(uuid);
        // Taken before any change so a row that is already cancelled is not counted again.
        var yaCancelado = estatus?.Estado == "Cancelado";
        if (estatus is null)
        {
            // A row not seen before starts with the SAT state, and yaCancelado stays false, so a
            // cancelled answer still counts below.
            estatus = new EstatusSat { Uuid = uuid, Estado = r.Estado, FechaConsulta = ahora };
            db.EstatusSat.Add(estatus);
        }

        estatus.RevisadoEnProceso = ahora;
        // A null answer keeps the stored value instead of clearing it.
        estatus.EsCancelable = r.EsCancelable is not null ? Recortar(r.EsCancelable, 60) : estatus.EsCancelable;
        if (r.EstatusCancelacion is not null) estatus.EstatusCancelacion = Recortar(r.EstatusCancelacion, 60);
        if (r.ValidacionEfos is not null) estatus.ValidacionEfos = Recortar(r.ValidacionEfos, 10);

        var seCanceló = false;
        // Only a change into Cancelado counts and resets FechaConsulta, so rows that were already
        // cancelled are not counted again; a row created just now counts when the SAT says cancelled.
        if (r.Estado == "Cancelado" && !yaCancelado)
        {
            estatus.Estado = "Cancelado";
            estatus.FechaConsulta = ahora;
            seCanceló = true;
        }

        // In process only when not cancelled and the cancellation status contains "proceso" in any
        // letter case.
        var proceso = estatus.Estado != "Cancelado"
                      && (r.EstatusCancelacion ?? "").Contains("proceso", StringComparison.OrdinalIgnoreCase);
        var nueva = proceso && estatus.EnProcesoDesde is null;
        // Keeps the first date the row was flagged, so nueva is true only once; leaving the
        // in-process state clears the date.
        estatus.EnProcesoDesde = proceso ? estatus.EnProcesoDesde ?? ahora : null;

        db.SaveChanges();
        return (nueva, seCanceló, proceso);
    }

    private static void Pausar(string baseDatos, DateTime hasta)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var valor = hasta.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        var fila = db.Parametros.Find(ClavePausa);
        if (fila is null) db.Parametros.Add(new ParametroEmpresa { Clave = ClavePausa, Valor = valor });
        else fila.Valor = valor;
        db.SaveChanges();
    }

    private static void MarcarHecha(string baseDatos, DateTime ahora)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var fila = db.Parametros.Find(ClaveUltima);
        var valor = ahora.ToString("s");
        if (fila is null) db.Parametros.Add(new ParametroEmpresa { Clave = ClaveUltima, Valor = valor });
        else fila.Valor = valor;
        db.SaveChanges();
    }

    /// <summary>
    /// CFDI marcados «en proceso de cancelación» que no se han cancelado todavía.
    /// </summary>
    public static List<SolicitudCancelacionPendiente> Pendientes(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        // Joins pending rows with received vouchers, oldest request first. The deadline is
        // computed after AsEnumerable because MasDiasHabiles runs on the client, not in SQL.
        return db.EstatusSat.AsNoTracking()
            .Where(s => s.EnProcesoDesde != null && s.Estado != "Cancelado")
            .Join(db.Comprobantes.AsNoTracking().Where(c => !c.Emitido),
                  s => s.Uuid, c => c.Uuid, (s, c) => new { s, c })
            .Where(x => !x.c.Emitido)
            .OrderBy(x => x.s.EnProcesoDesde)
            .Select(x => new
            {
                x.c.Uuid, x.c.Serie, x.c.Folio, x.c.Fecha,
                x.c.RfcEmisor, x.c.NombreEmisor, x.c.Moneda, x.c.Total, x.c.Tipo,
                Desde = x.s.EnProcesoDesde!.Value,
            })
            .AsEnumerable()
            .Select(x => new SolicitudCancelacionPendiente(
                x.Uuid, x.Serie, x.Folio, x.Fecha,
                x.RfcEmisor, x.NombreEmisor, x.Moneda, x.Total, x.Tipo,
                x.Desde,
                // Plazo: 3 días hábiles después de la solicitud.
                MasDiasHabiles(x.Desde.Date, 3)))
            .ToList();
    }

    /// <summary>Fecha de N días hábiles (lunes a viernes) después de <paramref name="desde"/>.</summary>
    public static DateTime MasDiasHabiles(DateTime desde, int dias)
    {
        var fecha = desde;
        // Only Saturdays and Sundays are skipped. From a Friday with 3 days, the steps reach
        // Monday, Tuesday and then Wednesday. A count of zero or less returns desde unchanged.
        while (dias > 0)
        {
            fecha = fecha.AddDays(1);
            if (fecha.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                dias--;
        }
        return fecha;
    }

    /// <summary>
    /// Keeps the first largo characters; shorter strings come back as they are.
    /// </summary>
    private static string Recortar(string s, int largo) => s.Length > largo ? s[..largo] : s;

    // Datos mínimos para consultar.
    public sealed record CandidatoEnProceso(
        Guid Uuid, string RfcEmisor, string RfcReceptor, decimal Total, string SelloUltimos8);
}
