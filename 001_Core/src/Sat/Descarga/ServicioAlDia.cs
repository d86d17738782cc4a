using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat.Descarga;

/// <summary>
/// Responde "¿ya estoy al día con el SAT?" para la pestaña Descargar del SAT.
///
/// Por cada lado activo (recibidos y emitidos) y cada mes desde el inicio de la descarga dice si el
/// mes ya está descargado, si faltan XML, si el SAT lo está preparando, si se reintenta, si quedó
/// detenido o si espera en fila. Además resume el estado de la revisión periódica del SAT.
///
/// Es de solo lectura: no toca carpetas ni pide nada al SAT.
/// </summary>
public static class ServicioAlDia
{
    private static readonly string[] Abiertas = ["Pendiente", "Descargando"];
    private static readonly string[] Terminadas = ["Terminada", "SinDatos"];
    private static readonly string[] Problemas = ["Fallida", "Repetir"];
    private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Los días que un mes sigue "Abierto" después de terminar.</summary>
    public const int DiasAbierto = 5;

    /// <summary>
    /// With ahora, the calculation can run for a fixed moment. Without it, the local clock is used.
    /// </summary>
    public static AlDiaDto Calcular(string baseDatos, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        var que = ServicioDescargaSat.Que(baseDatos);
        var desde = ServicioDescargaSat.Desde(baseDatos, hoy);
        // The start is never earlier than the minimum date allowed for download.
        var minimo = ServicioDescargaSat.Minimo(hoy);
        if (desde < minimo) desde = minimo;

        List<SolicitudSat> solicitudes;
        List<(DateTime? Fecha, bool Emitido)> fechas;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // All requests are loaded once and filtered in memory for each side and month. The
            // context is disposed before any of that work.
            solicitudes = db.SolicitudesSat.AsNoTracking().ToList();
            // Los vigentes de la lista del SAT cuyo Uuid no está en la carpeta (ni como comprobante ni en un lote).
            fechas = db.EstatusSat.AsNoTracking()
                .Where(e => e.Estado == "Vigente" && (e.Efecto == "I" || e.Efecto == "E" || e.Efecto == "P" || e.Efecto == "N" || e.Efecto == "T") && e.Emitido != null)
                .Where(e => !db.Comprobantes.Any(c => c.Uuid == e.Uuid) && !db.ArchivosLote.Any(a => a.Uuid == e.Uuid))
                .Select(e => new { e.FechaEmision, e.Emitido })
                .AsEnumerable()
                .Select(e => (e.FechaEmision, e.Emitido!.Value))
                .ToList();
        }

        var fallas = ServicioDescargaSat.FallasPendientes(solicitudes);
        var lados = new List<LadoDescarga>();

        foreach (var (lado, emitido, activo) in new[] { ("Recibidos", false, que.Recibidos), ("Emitidos", true, que.Emitidos) })
        {
            if (!activo) continue;
            var tipo = emitido ? "Emitidos" : "Recibidos";
            // Only finished full-CFDI requests count as packages, not per-folio requests. They are
            // merged, so that adjacent requests cover a month together.
            var paquetes = Unir(solicitudes
                .Where(s => s.Tipo == tipo && s.Contenido == "CFDI" && !s.Folio.HasValue && s.Proposito is "Descarga" or "Periodo")
                .Where(s => Terminadas.Contains(s.Estado))
                .Select(s => (s.Desde, s.Hasta))
                .ToList());
            // If no package has finished, ultimo is null and no month of this side can be covered.
            var ultimo = paquetes.Count == 0 ? null : (DateTime?)paquetes.Max(c => c.Hasta);
            var metadata = Unir(solicitudes
                .Where(s => s.Tipo == tipo && s.Contenido == "Metadata" && !s.Folio.HasValue && s.Proposito is "Descarga" or "Periodo"
                            && Terminadas.Contains(s.Estado))
                .Select(s => (s.Desde, s.Hasta))
                .ToList());
            // ¿Falta en la carpeta algún XML de este lado sin fecha de emisión?
            var faltanSinFecha = fechas.Any(f => f.Emitido == emitido && f.Fecha == null);
            var fallasLado = fallas.Where(f => f.Ultima.Tipo == tipo).ToList();
            var solicitudesLado = solicitudes.Where(s => s.Tipo == tipo && !s.Folio.HasValue
                                                         && s.Proposito is "Descarga" or "Periodo").ToList();
            var mesesLado = new List<MesDescarga>();

            foreach (var (mes, _) in ServicioDescargaSat.PorMes(new DateTime(desde.Year, desde.Month, 1), hoy))
            {
                // Si el rango empezó a mitad de mes, el primero es parcial.
                var inicio = mes < desde ? desde : mes;
                // The last second of the month, such as 31st 23:59:59. It matches the one-second
                // slack that Unir and Cubre use.
                var finMes = new DateTime(inicio.Year, inicio.Month, 1).AddMonths(1).AddSeconds(-1);
                var nombreMes = Es.DateTimeFormat.GetMonthName(inicio.Month);

                // Los XML del mes que la lista del SAT trae y que no están en la carpeta.
                var faltantes = fechas.Count(f => f.Emitido == emitido
                    && f.Fecha is { } fe && fe.Year == inicio.Year && fe.Month == inicio.Month);
                // A month stays open until five days after its last second. For example, a month
                // ending on the 31st at 23:59:59 is still open until 23:59:59 on the 5th of the
                // next month, so documents stamped late can still arrive.
                var abierto = hoy < finMes.AddDays(DiasAbierto);
                // For the current month, coverage is only demanded up to now, not up to the
                // month's end.
                var hastaLeido = hoy < finMes ? hoy : finMes;

                // Un mes cerrado debe estar cubierto entero por los paquetes; uno abierto, hasta el último
                // paquete, siempre que éste no se haya quedado más de dos días atrás.
                bool cubierto = ultimo is { } u
                    && (!abierto
                        ? Cubre(paquetes, inicio, finMes)
                        : u >= hastaLeido.AddDays(-2) && Cubre(paquetes, inicio, u < finMes ? u : finMes));

                // The oldest open request whose range overlaps this month in any way.
                var pedida = solicitudesLado
                    .Where(s => Abiertas.Contains(s.Estado) && s.Desde <= finMes && s.Hasta >= inicio)
                    .OrderBy(s => s.FechaSolicitud)
                    .FirstOrDefault();

                // ¿El SAT dio por vencida o no respondió una solicitud de este mes?
                var repetir = solicitudesLado.Any(s => s.Estado == "Repetir" && s.Desde <= finMes && s.Hasta >= inicio);

                // Las fallas pendientes de reintento que tocan este mes.
                var fallasMes = fallasLado.Where(f => f.Ultima.Desde <= finMes && f.Ultima.Hasta >= inicio).ToList();

                // La lista (metadata) del SAT de un mes ya cerrado terminó de llegar.
                bool listaTerminada = !abierto && Cubre(metadata, inicio, finMes);

                string estado;
                string detalle;
                int faltan = 0;

                // The order of these branches decides the state. A month covered by packages but
                // with XML still missing is "Faltan", not closed. A pending request wins over a
                // finished list, and a stopped failure wins over a scheduled retry.
                if (cubierto && faltantes > 0)
                {
                    estado = "Faltan";
                    detalle = $"La lista del SAT trae {faltantes} XML de {nombreMes} que no llegaron en el paquete: se piden uno por uno (por folio).";
                    faltan = faltantes;
                }
                else if (cubierto)
                {
                    estado = abierto ? "Abierto" : "Cerrado";
                    detalle = abierto
                        ? $"Descargado hasta el {(ultimo < finMes ? ultimo : finMes):dd/MM HH:mm}. " +
                          (hoy <= finMes ? "Es el mes en curso" : "Acaba de terminar") + ": lo que se timbre con fecha de " +
                          $"{nombreMes} se sigue descargando solo."
                        : $"Descargado y cuadrado con la lista del SAT. Si llegara algo tarde con fecha de {nombreMes}, la revisión diaria lo detecta y lo descarga.";
                }
                else if (pedida != null)
                {
                    detalle = $"Pedido al SAT el {pedida.FechaSolicitud:dd/MM HH:mm}; el SAT lo está preparando (a veces tarda horas).";
                    estado = "Preparando";
                }
                else if (listaTerminada && faltantes == 0 && !faltanSinFecha)
                {
                    detalle = $"Completo: la lista del SAT de {nombreMes} terminó y ya llegaron todos sus XML vigentes (algunos uno por uno, por folio).";
                    estado = "Cerrado";
                }
                else if (listaTerminada && faltantes > 0)
                {
                    detalle = $"La lista del SAT de {nombreMes} terminó; faltan {faltantes} XML que se piden uno por uno (por folio, unos cuantos por corrida).";
                    estado = "Faltan";
                    faltan = faltantes;
                }
                else
                {
                    // One stopped failure makes the whole month stopped, even when other failures
                    // still have a retry scheduled.
                    var detenida = fallasMes.FirstOrDefault(f => f.Detenido != null);
                    if (detenida != null)
                    {
                        detalle = $"{detenida.Detenido}. Ya no se pide solo: usa \"Volver a pedir\".";
                        estado = "Detenido";
                    }
                    else if (fallasMes.Count > 0)
                    {
                        // This is the earliest scheduled retry among this month's failures. The
                        // message shown comes from the most recent failed request.
                        var cuando = fallasMes.Min(f => f.Reintento)!.Value;
                        string motivo = fallasMes.OrderByDescending(f => f.Ultima.FechaSolicitud).First().Ultima.Mensaje;
                        detalle = $"El SAT rechazó la solicitud ({motivo}). Se vuelve a pedir solo " +
                                  (cuando <= hoy ? "en la siguiente revisión (minutos)."
                                      : cuando.Date == hoy.Date ? $"a las {cuando:HH:mm}." : $"el {cuando:dd/MM} a las {cuando:HH:mm}.");
                        estado = "Reintentando";
                    }
                    else if (repetir)
                    {
                        detalle = "El SAT la dio por vencida o no respondió; se vuelve a pedir sola en la siguiente revisión (minutos).";
                        estado = "Reintentando";
                    }
                    else
                    {
                        detalle = "Todavía no se pide: se pide en cuanto haya lugar (máximo 8 solicitudes a la vez).";
                        estado = "EnFila";
                    }
                }

                mesesLado.Add(new MesDescarga(inicio.Year, inicio.Month, estado, detalle, faltan));
            }

            lados.Add(new LadoDescarga(lado, emitido, mesesLado));
        }

        var todosMeses = lados.SelectMany(l => l.Meses).ToList();
        // "Abierto" counts as up to date just like "Cerrado". With no months at all, alDia stays
        // false.
        int cerrados = todosMeses.Count(m => m.Estado is "Cerrado" or "Abierto");
        bool alDia = todosMeses.Count > 0 && cerrados == todosMeses.Count;
        return new AlDiaDto(desde, lados, alDia, cerrados, todosMeses.Count, Resumir(lados, alDia),
            Estatus(solicitudes, que, baseDatos, hoy));
    }

    /// <summary>
    /// El texto de resumen de la sección: agrupa los meses que no están al día según su estado.
    /// </summary>
    private static string Resumir(List<LadoDescarga> lados, bool alDia)
    {
        // A month that appears on both sides is listed only once. Months are grouped by year:
        // several months of one year are joined by ", ", followed by the year, and the years are
        // joined by "; ".
        static string Meses(IEnumerable<MesDescarga> ms) => string.Join("; ", ms.Select(m => (m.Anio, m.Mes)).Distinct()
            .OrderBy(m => m.Anio).ThenBy(m => m.Mes).ToList()
            .GroupBy(m => m.Anio)
            .Select(g => string.Join(", ", g.Select(m => Es.DateTimeFormat.GetMonthName(m.Mes))) + " " + g.Key));

        if (lados.Count == 0) return "No se descarga nada del SAT en esta empresa (Descargar del SAT → Qué descargar).";
        if (alDia) return "✅ Al día con el SAT. Lo nuevo se sigue descargando solo mientras el programa esté abierto.";

        var todos = lados.SelectMany(l => l.Meses).ToList();
        var partes = new List<string>();

        var enCurso = todos.Where(m => m.Estado is "Preparando" or "Faltan").ToList();
        if (enCurso is { Count: > 0 }) partes.Add("Te estoy descargando " + Meses(enCurso) + ": el SAT a veces tarda horas en prepararlos; puedes seguir trabajando.");

        var reintentando = todos.Where(m => m.Estado == "Reintentando").ToList();
        if (reintentando is { Count: > 0 }) partes.Add("Se vuelve a pedir solo " + Meses(reintentando) + ": el SAT lo rechazó (pasa el cursor sobre el mes para ver a qué hora).");

        var detenido = todos.Where(m => m.Estado == "Detenido").ToList();
        if (detenido is { Count: > 0 }) partes.Add("Detenido " + Meses(detenido) + ": el SAT lo rechazó varias veces y ya no se pide solo; usa \"Volver a pedir\".");

        var enFila = todos.Where(m => m.Estado == "EnFila").ToList();
        if (enFila is { Count: > 0 }) partes.Add("En fila: " + Meses(enFila) + "; se piden en cuanto termine alguno.");

        partes.Add("Se sigue descargando mientras el programa esté abierto.");
        return string.Join(" ", partes);
    }

    /// <summary>
    /// El estado de la revisión periódica del SAT, tomando el lado activo más rezagado.
    /// </summary>
    private static EstatusAlDia Estatus(List<SolicitudSat> solicitudes, QueDescargar que, string baseDatos, DateTime hoy)
    {
        // The review window is also limited by the download minimum. The fiscal years offered are
        // only those before the window's year.
        var inicio = ServicioEstatusSat.InicioRevision(hoy);
        var minimo = ServicioDescargaSat.Minimo(hoy);
        if (inicio < minimo) inicio = minimo;

        var ejercicios = ServicioDescargaSat.EjerciciosRevisables(baseDatos, hoy)
            .Where(e => e.Anio < inicio.Year).ToList();

        // Los tipos activos: Recibidos/Emitidos.
        var lados = new[] { ("Recibidos", que.Recibidos), ("Emitidos", que.Emitidos) }.Where(x => x.Item2).Select(x => x.Item1).ToList();
        if (lados.Count == 0)
            return new EstatusAlDia("SinRevisar", inicio, null, null, null, ejercicios);

        // Las revisiones de los tipos activos; la marca de cada lado es su última revisión terminada.
        var revisiones = solicitudes.Where(s => s.Proposito == "Revision" && lados.Contains(s.Tipo)).ToList();
        // Max over a side with no finished revision gives null, and that null later prevents a
        // common mark.
        var marcas = lados.Select(l => revisiones
            .Where(s => s.Tipo == l && s.Estado is "Terminada" or "SinDatos")
            .Max(s => (DateTime?)s.FechaSolicitud)).ToList();
        // Solo hay marca común si todos los lados activos tienen al menos una revisión terminada.
        var hastaRevision = marcas.Any(t => t is null) ? null : marcas.Min();

        // La revisión más antigua que sigue en curso, en cualquiera de los lados.
        var pendiente = revisiones.Where(s => Abiertas.Contains(s.Estado)).OrderBy(s => s.FechaSolicitud).FirstOrDefault();

        // La última revisión que falló o hay que repetir.
        var fallida = revisiones.Where(s => Problemas.Contains(s.Estado)).OrderByDescending(s => s.FechaSolicitud).FirstOrDefault();

        // A revision still in progress wins over any failure.
        if (pendiente != null)
            return new EstatusAlDia("EnCurso", inicio, hastaRevision, pendiente.FechaSolicitud, null, ejercicios);
        // Solo avisa si la falla es posterior a la última revisión terminada.
        if (fallida != null && (hastaRevision is not { } h || fallida.FechaSolicitud > h))
            return new EstatusAlDia("Fallo", inicio, hastaRevision, fallida.FechaSolicitud, fallida.Mensaje, ejercicios);
        return new EstatusAlDia(hastaRevision is null ? "SinRevisar" : "AlDia", inicio, hastaRevision, null, null, ejercicios);
    }

    /// <summary>Períodos traslapados o contiguos se hacen uno.</summary>
    public static List<(DateTime Desde, DateTime Hasta)> Unir(IEnumerable<(DateTime Desde, DateTime Hasta)> periodos)
    {
        var unidos = new List<(DateTime Desde, DateTime Hasta)>();
        foreach (var p in periodos.OrderBy(p => p.Desde))
        {
            // Periods sort by start, so only the last merged entry can overlap. One that starts
            // within one second after it ends also joins: 00:00:00–23:59:59 followed by 00:00:00
            // the next day becomes one period. Without that second, back-to-back months would
            // never merge, and Cubre would fail for a range that spans them.
            if (unidos.Count > 0 && p.Desde <= unidos[^1].Hasta.AddSeconds(1))
            {
                // A period that lies entirely inside the last one leaves it unchanged. The end is
                // only ever extended, never shortened.
                if (p.Hasta > unidos[^1].Hasta) unidos[^1] = (unidos[^1].Desde, p.Hasta);
            }
            else unidos.Add(p);
        }
        return unidos;
    }

    /// <summary>¿Algún período unido cubre el rango completo (con un segundo de holgura)?</summary>
    public static bool Cubre(List<(DateTime Desde, DateTime Hasta)> unidos, DateTime desde, DateTime hasta)
        => unidos.Any(u => u.Desde <= desde.AddSeconds(1) && u.Hasta >= hasta.AddSeconds(-1));
}
