using System.Data;
using System.Globalization;
using Core.Cargas;
using Core.Conciliacion;
using Core.Logging;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat.Descarga;

/// <summary>
/// Descarga masiva: pide al SAT el espejo de lo que ya subieron (XML + metadata
/// de estatus). Motor de solicitudes pedir→esperar→bajar, en dos tandas al día.
/// </summary>
public static partial class ServicioDescargaSat
{
    /// <summary>Recurso del bloqueo. Cada llamada a este servicio va por una conexión
    /// distinta, así que el bloqueo se lleva por texto (@LockOwner = Session).</summary>
    private const string RecursoBloqueo = "XMLAuditorPro.DescargaSat";

    /// <summary>Cada cuánto se toca la automática del día, si no hubo una antes.</summary>
    public static readonly TimeSpan EntreAutomaticas = TimeSpan.FromHours(12);

    /// <summary>Las retenciones cambian mucho menos: basta una vez al día.</summary>
    public static readonly TimeSpan EntreRetenciones = TimeSpan.FromDays(1);

    /// <summary>Cada cuánto el botón manual vuelve a tocar el SAT.</summary>
    public static readonly TimeSpan EntreManuales = TimeSpan.FromMinutes(30);

    /// <summary>Por donde va el ciclo: Metadata+Recibidos, Metadata+Emitidos,
    /// CFDI+Recibidos, CFDI+Emitidos.</summary>
    private static readonly (TipoDescarga Tipo, ContenidoDescarga Contenido)[] Combinaciones =
    [
        (TipoDescarga.Recibidos, ContenidoDescarga.Metadata),
        (TipoDescarga.Emitidos, ContenidoDescarga.Metadata),
        (TipoDescarga.Recibidos, ContenidoDescarga.CFDI),
        (TipoDescarga.Emitidos, ContenidoDescarga.CFDI),
    ];

    /// <summary>Traslape entre ventanas: lo guardado cerca de la frontera no se pierde.</summary>
    private static readonly TimeSpan Traslape = TimeSpan.FromDays(3);

    /// <summary>Tabla de esperas antes de reintentar una falla.</summary>
    public static readonly TimeSpan[] EsperasReintento = [TimeSpan.FromHours(1), TimeSpan.FromHours(6)];

    /// <summary>Ventana en la que se cuentan los rechazos recientes antes de dejar de pedir.</summary>
    public static readonly TimeSpan PausaTrasFallas = TimeSpan.FromMinutes(30);

    public const string ClaveDesde = "DescargaSat.Desde";
    private const string ClaveUltimaExitosa = "DescargaSat.UltimaExitosa";
    private const string ClaveUltimoError = "DescargaSat.UltimoError";

    /// <summary>Clave de parámetro que guarda cuándo se revisó la última vez cada
    /// ejercicio completo (<c>RevisionEjercicio.2023</c> → fecha).</summary>
    private const string ClaveRevisionEjercicio = "RevisionEjercicio.";

    /// <summary>Cada cuánto se puede volver a revisar un ejercicio completo: son muchas
    /// solicitudes (12 meses × cada lado) y una vez a la semana basta.</summary>
    public static readonly TimeSpan EntreRevisionesEjercicio = TimeSpan.FromDays(7);

    /// <summary>Cuántas solicitudes de folio se piden por corrida.</summary>
    public const int FoliosPorCorrida = 5;

    /// <summary>Tope de solicitudes sin terminar a la vez.</summary>
    public const int MaximoAbiertas = 8;

    /// <summary>Cada cuánto se revisa una descarga en automático, si no hubo otra antes.</summary>
    public static readonly TimeSpan EntreRevisiones = TimeSpan.FromDays(1);

    /// <summary>Cada cuánto el botón <b>Descargar ahora</b> vuelve a revisar.</summary>
    public static readonly TimeSpan EntreRevisionesManuales = TimeSpan.FromMinutes(10);

    /// <summary>Si a los 4 días sigue sin resolver, se vuelve a pedir.</summary>
    public static readonly TimeSpan SinRespuesta = TimeSpan.FromHours(96);

    private const string ClaveRecibidos = "Descarga.Recibidos";
    private const string ClaveEmitidos = "Descarga.Emitidos";
    private const string ClaveRetenciones = "Descarga.Retenciones";
    private static bool _avisoReloj;

    /// <summary>
    /// Tope de fallas seguidas antes de apartarse: la automática se detiene sola
    /// hasta que la persona revise.
    /// </summary>
    public const int MaximoFallasSeguidas = 3;

    /// <param name="ahora">Solo prueba; en operación es la hora de la PC.</param>
    public static int EncolarPeriodo(string baseDatos, DateTime desde, DateTime hasta,
        bool recibidos, bool emitidos, string usuario, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        if (!recibidos && !emitidos)
        {
            throw new InvalidOperationException("Elige recibidos, emitidos o los dos.");
        }

        if (desde.Date > hasta.Date)
        {
            throw new InvalidOperationException("La fecha inicial es posterior a la final.");
        }

        if (desde.Date < Minimo(hoy))
        {
            throw new InvalidOperationException($"El SAT solo guarda desde el {Minimo(hoy):dd/MM/yyyy}.");
        }

        // The period ends at the last second of hasta, then is cut back to one minute before now,
        // at whole seconds. Example: hasta today with now at 14:30:45.6 gives 14:29:45.
        var finPeriodo = hasta.Date.AddDays(1).AddSeconds(-1);
        var haceUnMinuto = Truncar(hoy.AddMinutes(-1));
        if (finPeriodo > haceUnMinuto)
        {
            finPeriodo = haceUnMinuto;
        }

        // Compared after the cut. A period starting today passes once the first minute of the day
        // is over.
        if (desde.Date >= finPeriodo)
        {
            throw new InvalidOperationException("La fecha inicial no puede ser futura.");
        }

        using var db = EmpresaDbContext.Crear(baseDatos);
        // Loaded once before adding. The counts do not see rows added in this call, and those
        // never collide because each one differs in month, side or content.
        var existentes = db.SolicitudesSat.AsNoTracking()
            .Select(s => new { s.Tipo, s.Contenido, s.Desde, s.Hasta })
            .ToList();

        var nuevas = 0;
        foreach (var (inicio, fin) in PorMes(desde.Date, finPeriodo))
        {
            // Insertion order is month, then recibidos before emitidos, then metadata before CFDI.
            foreach (var tipo in new[] { (recibidos, TipoDescarga.Recibidos), (emitidos, TipoDescarga.Emitidos) }
                .Where(t => t.Item1).Select(t => t.Item2))
            {
                // Primero la metadata (estatus) y luego los XML del mismo mes.
                foreach (var contenido in new[] { ContenidoDescarga.Metadata, ContenidoDescarga.CFDI })
                {
                    // Si ya hay solicitudes del mismo periodo, la nueva se recorre un
                    // segundo por cada una para no confundirse con ellas.
                    var mismos = existentes.Count(e =>
                        e.Tipo == tipo.ToString() && e.Contenido == contenido.ToString() &&
                        e.Desde >= inicio && e.Desde < inicio.AddMinutes(1) && e.Hasta == fin);
                    // Each earlier request with the same side, content and end, starting within
                    // the same minute, pushes the new start one more second. Example: two earlier
                    // requests for 1 Apr 00:00 make this one start at 00:00:02. AlMinuto later
                    // groups them back together.
                    db.SolicitudesSat.Add(new SolicitudSat
                    {
                        Tipo = tipo.ToString(),
                        Contenido = contenido.ToString(),
                        Proposito = "Periodo",
                        Estado = "PorPedir",
                        Desde = inicio.AddSeconds(mismos),
                        Hasta = fin,
                        FechaSolicitud = hoy,
                        Usuario = usuario,
                        Equipo = Environment.MachineName,
                        Mensaje = "En espera de turno.",
                    });
                    nuevas++;
                }
            }
        }

        // One SaveChanges, so the whole period is queued or none of it.
        db.SaveChanges();
        return nuevas;
    }

    /// <summary>
    /// Los ejercicios que todavía se pueden revisar completos: del año anterior hacia
    /// atrás hasta donde alcanza la ventana que el SAT guarda (<see cref="Minimo"/>).
    /// Cada uno trae cuándo se revisó por última vez y, si fue hace menos de
    /// <see cref="EntreRevisionesEjercicio"/>, desde cuándo queda otra vez disponible.
    /// El año en curso no se lista: se revisa solo.
    /// </summary>
    /// <remarks>Calcula con la hora de la PC salvo en la prueba.</remarks>
    public static List<EjercicioRevisable> EjerciciosRevisables(string baseDatos, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        using var db = EmpresaDbContext.Crear(baseDatos);
        // A stored value that does not parse counts as never reviewed, which leaves that year
        // available.
        var revisiones = db.Parametros.AsNoTracking()
            .Where(p => p.Clave.StartsWith(ClaveRevisionEjercicio))
            .ToList()
            .ToDictionary(p => p.Clave,
                p => DateTime.TryParse(p.Valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? (DateTime?)v : null);

        // En vuelo: alguna solicitud de un ejercicio completo todavía sin terminar
        // (o por volver a pedirse).
        var enCurso = db.SolicitudesSat.AsNoTracking()
            .Where(s => s.Proposito == "Ejercicio" &&
                (s.Estado == "PorPedir" || s.Estado == "Pendiente" || s.Estado == "Descargando" || s.Estado == "Repetir"))
            .Select(s => s.Desde.Year)
            .Distinct()
            .ToList();

        var lista = new List<EjercicioRevisable>();
        // With today in year Y, the list runs from Y-1 down to Y-5, newest first. The current year
        // is never listed.
        for (var anio = hoy.Year - 1; anio >= Minimo(hoy).Year; anio--)
        {
            var ultima = revisiones.GetValueOrDefault(ClaveRevisionEjercicio + anio.ToString());
            // DisponibleDesde is set only while the last review is under seven days old, and then
            // equals that review plus seven days.
            DateTime? disponible = ultima is { } v && hoy - v < EntreRevisionesEjercicio ? v + EntreRevisionesEjercicio : null;
            lista.Add(new EjercicioRevisable(anio, ultima, disponible, enCurso.Contains(anio)));
        }

        return lista;
    }

    /// <summary>
    /// Encola el ejercicio <paramref name="anio"/> completo (1 de enero a 31 de
    /// diciembre): doce ventanas mensuales de metadata por cada lado que la empresa
    /// descarga. Los folios nuevos llevan un segundo de diferencia por cada solicitud
    /// del mismo periodo (igual que <see cref="EncolarPeriodo"/>).
    /// </summary>
    /// <returns>Cuántas solicitudes se registraron.</returns>
    /// <exception cref="InvalidOperationException">Si el ejercicio es el actual o ya no
    /// lo guarda el SAT, si hay otra revisión en curso, si se revisó hace menos de 7 días
    /// o si la empresa no descarga ningún lado.</exception>
    /// <remarks>Calcula con la hora de la PC salvo en la prueba.</remarks>
    public static int EncolarRevisionEjercicio(string baseDatos, int anio, string usuario, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        if (anio >= hoy.Year)
        {
            throw new InvalidOperationException("El ejercicio en curso se revisa solo todos los días; aquí se revisan los anteriores.");
        }

        if (anio < Minimo(hoy).Year)
        {
            throw new InvalidOperationException($"El SAT solo guarda desde {Minimo(hoy).Year}.");
        }

        var revisables = EjerciciosRevisables(baseDatos, hoy);
        var enCurso = revisables.FirstOrDefault(e => e.EnCurso);
        // Only one year review may be in flight, whatever its year.
        if (enCurso is not null)
        {
            throw new InvalidOperationException($"Ya hay una revisión en curso (ejercicio {enCurso.Anio}). Espera a que termine.");
        }

        // First cannot miss: the range checks above match exactly the years EjerciciosRevisables
        // lists.
        if (revisables.First(e => e.Anio == anio).DisponibleDesde is { } hasta)
        {
            throw new InvalidOperationException($"El ejercicio {anio} se revisó el {hasta - EntreRevisionesEjercicio:dd/MM/yyyy HH:mm}. Por seguridad y para no saturar al SAT, cada ejercicio se puede revisar una vez cada 7 días: podrás volver a revisarlo a partir del {hasta:dd/MM/yyyy HH:mm}.");
        }

        using var db = EmpresaDbContext.Crear(baseDatos);
        var existentes = db.SolicitudesSat.AsNoTracking()
            .Select(s => new { s.Tipo, s.Contenido, s.Desde, s.Hasta })
            .ToList();

        var nuevas = 0;
        var lados = Lados(Que(baseDatos));
        if (lados.Length == 0)
        {
            throw new InvalidOperationException("Esta empresa no descarga recibidos ni emitidos del SAT (Descargar del SAT → Qué descargar).");
        }

        // Los doce meses del ejercicio.
        foreach (var (inicio, fin) in PorMes(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31, 23, 59, 59)))
        {
            foreach (var tipo in lados)
            {
                // Si ya hay solicitudes del mismo periodo, la nueva se recorre un
                // segundo por cada una para no confundirse con ellas.
                var mismos = existentes.Count(e =>
                    e.Tipo == tipo.ToString() && e.Contenido == "Metadata" &&
                    e.Desde >= inicio && e.Desde < inicio.AddMinutes(1) && e.Hasta == fin);
                // Year reviews ask for metadata only.
                db.SolicitudesSat.Add(new SolicitudSat
                {
                    Tipo = tipo.ToString(),
                    Contenido = ContenidoDescarga.Metadata.ToString(),
                    Proposito = "Ejercicio",
                    Estado = "PorPedir",
                    Desde = inicio.AddSeconds(mismos),
                    Hasta = fin,
                    FechaSolicitud = hoy,
                    Usuario = usuario,
                    Equipo = Environment.MachineName,
                    Mensaje = $"Revisión del ejercicio {anio}: en espera de turno.",
                });
                nuevas++;
            }
        }

        var clave = ClaveRevisionEjercicio + anio;
        var parametro = db.Parametros.Find(clave);
        // Written in a form the invariant TryParse in EjerciciosRevisables reads back. It is saved
        // in the same SaveChanges as the requests, so the seven-day wait starts only if they are
        // queued.
        var texto = hoy.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        if (parametro is null)
        {
            db.Parametros.Add(new ParametroEmpresa { Clave = clave, Valor = texto });
        }
        else
        {
            parametro.Valor = texto;
        }

        db.SaveChanges();
        return nuevas;
    }

    /// <summary>
    /// CFDI vigentes (ingreso, egreso, pago, nómina o traslado) que el SAT reporta y
    /// que no están en la base ni en un lote, excluidos los que ya tienen una solicitud
    /// de folio (salvo las fallidas de hace más de un día).
    /// </summary>
    public static List<(Guid Uuid, bool Emitido)> XmlFaltantes(string baseDatos, DateTime ahora)
    {
        // A failed folio request blocks its UUID for one day; after that the UUID is offered
        // again.
        var ayer = ahora.AddDays(-1);
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Only rows whose direction is known are kept, since the direction picks the side to
        // request.
        return db.EstatusSat.AsNoTracking()
            .Where(e => e.Estado == "Vigente"
                && (e.Efecto == "I" || e.Efecto == "E" || e.Efecto == "P" || e.Efecto == "N" || e.Efecto == "T")
                && e.Emitido != null)
            .Where(e => !db.Comprobantes.Any(c => c.Uuid == e.Uuid)
                && !db.ArchivosLote.Any(a => a.Uuid == e.Uuid)
                && !db.SolicitudesSat.Any(s => s.Folio == e.Uuid
                    && (s.Estado != "Fallida" || s.FechaSolicitud > ayer)))
            .OrderBy(e => e.Uuid)
            .Select(e => new { e.Uuid, e.Emitido })
            .AsEnumerable()
            .Select(x => (x.Uuid, x.Emitido!.Value))
            .ToList();
    }

    /// <summary>
    /// UUID referenciados por una nota de crédito o un complemento de pago y que la
    /// base no tiene. Se omiten los que salen de un comprobante cancelado, los
    /// cancelados, los que ya están en un lote y los que ya tienen solicitud de folio
    /// (salvo las fallidas de hace más de un día).
    /// </summary>
    public static List<(Guid Uuid, bool Emitido)> RelacionadasFaltantes(string baseDatos, DateTime ahora)
    {
        var ayer = ahora.AddDays(-1);
        using var db = EmpresaDbContext.Crear(baseDatos);

        // Only references from comprobantes of type E are taken here. Payment references come from
        // DocumentosRelacionados below.
        var relacionados = db.Relaciones
            .Join(db.Comprobantes, r => r.Uuid, c => c.Uuid, (r, c) => new { r, c })
            .Where(x => x.c.Tipo == "E")
            .Select(x => new { Uuid = x.r.UuidRelacionado, x.c.Emitido, Origen = x.c.Uuid });

        var documentos = db.DocumentosRelacionados
            .Join(db.Comprobantes, d => d.UuidComplemento, c => c.Uuid,
                (d, c) => new { Uuid = d.UuidFactura, c.Emitido, Origen = c.Uuid });

        // Distinct works on UUID and direction, so one UUID can come back twice if it is
        // referenced from both sides. The sort runs after AsEnumerable.
        return relacionados.Concat(documentos)
            .Where(x => !db.EstatusSat.Any(e => e.Uuid == x.Origen && e.Estado == "Cancelado"))
            .Where(x => !db.Comprobantes.Any(c => c.Uuid == x.Uuid)
                && !db.ArchivosLote.Any(a => a.Uuid == x.Uuid))
            .Where(x => !db.EstatusSat.Any(e => e.Uuid == x.Uuid && e.Estado == "Cancelado"))
            .Where(x => !db.SolicitudesSat.Any(s => s.Folio == x.Uuid
                && (s.Estado != "Fallida" || s.FechaSolicitud > ayer)))
            .Select(x => new { x.Uuid, x.Emitido })
            .Distinct()
            .AsEnumerable()
            .OrderBy(x => x.Uuid)
            .Select(x => (x.Uuid, x.Emitido))
            .ToList();
    }

    /// <summary>
    /// Encola una solicitud por folio para los UUID de la lista que siguen faltando.
    /// </summary>
    public static int EncolarFolios(string baseDatos, IReadOnlyCollection<Guid> uuids, string usuario, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        // One entry per UUID, because RelacionadasFaltantes can return a UUID with both
        // directions. UUIDs in the list that are no longer missing are dropped without notice.
        var faltantes = RelacionadasFaltantes(baseDatos, hoy)
            .Where(f => uuids.Contains(f.Uuid))
            .GroupBy(f => f.Uuid)
            .Select(g => g.First())
            .ToList();

        if (faltantes.Count == 0)
        {
            return 0;
        }

        using var db = EmpresaDbContext.Crear(baseDatos);
        foreach (var (uuid, emitido) in faltantes)
        {
            // The period fields are set to now; folio requests are matched by Folio, not by dates.
            db.SolicitudesSat.Add(new SolicitudSat
            {
                Tipo = (emitido ? TipoDescarga.Emitidos : TipoDescarga.Recibidos).ToString(),
                Contenido = "CFDI",
                Proposito = "Folio",
                Folio = uuid,
                Estado = "PorPedir",
                Desde = hoy,
                Hasta = hoy,
                FechaSolicitud = hoy,
                Usuario = usuario,
                Equipo = Environment.MachineName,
            });
        }

        db.SaveChanges();
        return faltantes.Count;
    }

    public static IEnumerable<(DateTime Desde, DateTime Hasta)> PorMes(DateTime desde, DateTime hasta)
    {
        // Each step jumps to the first second of the next calendar month. The first window starts
        // at desde itself and the last one is cut at hasta. Example: desde 15 March 10:00 and
        // hasta 20 May 12:00 give three windows: 15 Mar 10:00–31 Mar 23:59:59, 1 Apr 00:00–30 Apr
        // 23:59:59 and 1 May 00:00–20 May 12:00. If desde is not before hasta, nothing is yielded.
        for (var c = desde; c < hasta; c = new DateTime(c.Year, c.Month, 1).AddMonths(1))
        {
            var fin = new DateTime(c.Year, c.Month, 1).AddMonths(1).AddSeconds(-1);
            yield return (c, fin < hasta ? fin : hasta);
        }
    }


    public static QueDescargar Que(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var valores = db.Parametros.AsNoTracking()
            .Where(x => x.Clave.StartsWith("Descarga."))
            .ToDictionary(x => x.Clave, x => x.Valor);
        // A missing key falls back to the default: recibidos and emitidos on, retenciones off. Any
        // stored value other than "1" means off.
        bool Valor(string clave, bool omision) => valores.TryGetValue(clave, out var v) ? v == "1" : omision;
        return new QueDescargar(Valor(ClaveRecibidos, true), Valor(ClaveEmitidos, true), Valor(ClaveRetenciones, false));
    }

    public static void GuardarQue(string baseDatos, QueDescargar que)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        foreach (var (clave, activo) in new[]
                 {
                     (ClaveRecibidos, que.Recibidos),
                     (ClaveEmitidos, que.Emitidos),
                     (ClaveRetenciones, que.Retenciones),
                 })
        {
            var parametro = db.Parametros.Find(clave);
            if (parametro is null)
            {
                db.Parametros.Add(new ParametroEmpresa { Clave = clave, Valor = activo ? "1" : "0" });
            }
            else
            {
                parametro.Valor = activo ? "1" : "0";
            }
        }

        db.SaveChanges();
    }

    /// <summary>
    /// Los lados que la empresa quiere descargar (recibidos, emitidos o los dos). Un
    /// lado que no se tilda no se le pide al SAT.
    /// </summary>
    private static TipoDescarga[] Lados(QueDescargar que) => new[]
    {
        (que.Recibidos, TipoDescarga.Recibidos), (que.Emitidos, TipoDescarga.Emitidos),
    }.Where(x => x.Item1).Select(x => x.Item2).ToArray();

    /// <summary>
    /// Desde cuándo descargar. Si todavía no se eligió, el 1 de enero del año en curso.
    /// </summary>
    public static DateTime Desde(string baseDatos, DateTime? hoy = null)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var guardada = db.Parametros.AsNoTracking().FirstOrDefault(p => p.Clave == ClaveDesde)?.Valor;
        // A missing or malformed value falls back to 1 January of the current year.
        if (!DateTime.TryParseExact(guardada, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fecha))
        {
            var ahora = hoy ?? DateTime.Now;
            return new DateTime(ahora.Year, 1, 1);
        }

        return fecha;
    }

    /// <param name="hoy">Solo prueba; en operación es la hora de la PC.</param>
    public static void GuardarDesde(string baseDatos, DateTime desde, DateTime? hoy = null)
    {
        // The allowed range is Minimo through today, comparing dates only.
        var min = Minimo(hoy ?? DateTime.Now);
        if (desde.Date < min)
        {
            throw new InvalidOperationException($"El SAT solo deja descargar desde el {min:dd/MM/yyyy} (5 ejercicios más el año en curso).");
        }

        if (desde.Date > (hoy ?? DateTime.Now).Date)
        {
            throw new InvalidOperationException("La fecha no puede ser futura.");
        }

        using var db = EmpresaDbContext.Crear(baseDatos);
        var valor = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var parametro = db.Parametros.Find(ClaveDesde);
        if (parametro is null)
        {
            db.Parametros.Add(new ParametroEmpresa { Clave = ClaveDesde, Valor = valor });
        }
        else
        {
            parametro.Valor = valor;
        }

        db.SaveChanges();
    }

    public static List<SolicitudDto> Solicitudes(string baseDatos, int maximo = 200)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Failed folio requests whose UUID got loaded anyway; their explanation says so.
        var resueltos = db.SolicitudesSat.AsNoTracking()
            .Where(s => s.Folio != null && s.Estado == "Fallida" && db.Comprobantes.Any(c => c.Uuid == s.Folio))
            .Select(s => s.Id)
            .ToHashSet();

        // Las fallas que se reintentan solas, para explicar cada solicitud fallida.
        var fallas = FallasPendientes(db.SolicitudesSat.AsNoTracking()
                .Where(s => s.Folio == null && (s.Proposito == "Descarga" || s.Proposito == "Periodo")).ToList())
            .ToDictionary(f => f.Ultima.Id);

        return db.SolicitudesSat.AsNoTracking()
            .OrderByDescending(s => s.Id)
            .Take(maximo)
            .AsEnumerable()
            .Select(s => new SolicitudDto(
                s.Id, s.Tipo, s.Contenido, s.Desde, s.Hasta, s.Estado, s.Codigo, s.Mensaje,
                s.NumeroCfdis, Lista(s.Paquetes).Count, Lista(s.PaquetesListos).Count, s.Nuevos,
                s.FechaSolicitud, s.FechaRevision, s.Usuario, s.Proposito,
                s.Estado is "Fallida" or "Repetir"
                    ? ExplicacionesSat.DeSolicitud(s, DateTime.Now, resueltos.Contains(s.Id),
                        fallas.GetValueOrDefault(s.Id))
                    : null))
            .ToList();
    }

    /// <summary>
    /// Anota el resultado de una corrida: si salió bien, la hora de la última exitosa
    /// (y borra el último error); si falló, la hora y el error.
    /// </summary>
    public static void RegistrarResultado(string baseDatos, string? error, DateTime? ahora = null)
    {
        var momento = (ahora ?? DateTime.Now).ToString("s", CultureInfo.InvariantCulture);
        using var db = EmpresaDbContext.Crear(baseDatos);
        if (error is null)
        {
            Guardar(ClaveUltimaExitosa, momento);
            // A success clears the last error by setting its value to null.
            Guardar(ClaveUltimoError, null);
        }
        else
        {
            // Stored as "time|message", with the message cut to 900 characters.
            Guardar(ClaveUltimoError, momento + "|" + Recortar(error, 900));
        }

        db.SaveChanges();

        void Guardar(string clave, string? valor)
        {
            var parametro = db.Parametros.Find(clave);
            if (parametro is null)
            {
                db.Parametros.Add(new ParametroEmpresa { Clave = clave, Valor = valor });
                return;
            }

            parametro.Valor = valor;
        }
    }

    public static SaludDescarga Salud(string baseDatos, DateTime? ahora = null)
    {
        var hace7 = (ahora ?? DateTime.Now).AddDays(-7);
        using var db = EmpresaDbContext.Crear(baseDatos);

        var guardados = db.Parametros.AsNoTracking()
            .Where(p => p.Clave == ClaveUltimaExitosa || p.Clave == ClaveUltimoError)
            .ToDictionary(p => p.Clave, p => p.Valor);

        var ultimaExitosa = Fecha(guardados.GetValueOrDefault(ClaveUltimaExitosa));
        // Splits at the first '|' only, so a pipe inside the message stays in it. Any other shape
        // leaves both error fields null.
        var ultimoError = guardados.GetValueOrDefault(ClaveUltimoError)?.Split('|', 2);

        // Fallidas de la última semana, sin los rechazos por repetición (5002 y 5005).
        // Un folio que ya se cargó, o que otra solicitud más nueva ya terminó, deja de contar.
        var fallidas = db.SolicitudesSat.AsNoTracking()
            .Where(s => s.Estado == "Fallida" && s.FechaSolicitud >= hace7
                && s.Codigo != 5002 && s.Codigo != 5005)
            .Where(s => s.Folio == null
                || (!db.Comprobantes.Any(c => c.Uuid == s.Folio)
                    && !db.SolicitudesSat.Any(x => x.Folio == s.Folio && x.Id > s.Id && x.Estado == "Terminada")))
            .ToList();

        // Lo que se reintenta solo, para mostrarlo explicado y no solo la cifra.
        var pendientes = FallasPendientes(db.SolicitudesSat.AsNoTracking()
                .Where(s => s.Folio == null && (s.Proposito == "Descarga" || s.Proposito == "Periodo")).ToList())
            .ToDictionary(f => f.Ultima.Id);

        // No cuenta la falla de un periodo que otra solicitud del mismo periodo ya cubre.
        fallidas = fallidas.Where(s => !db.SolicitudesSat.AsNoTracking().Any(o => o.Id != s.Id
                && o.Tipo == s.Tipo && o.Contenido == s.Contenido
                && o.Folio == null && o.Desde >= AlMinuto(s.Desde) && o.Desde < AlMinuto(s.Desde).AddMinutes(1)
                && o.Hasta == s.Hasta
                && o.Estado != "Fallida" && o.Estado != "Repetir" && o.Estado != "Repetida"))
            .ToList();

        // hace7.AddDays(7) is the given now again. The coverage filter above runs one query per
        // failed request.
        return new SaludDescarga(
            db.SolicitudesSat.AsNoTracking().Any(),
            ultimaExitosa,
            ultimoError?.Length == 2 ? Fecha(ultimoError[0]) : null,
            ultimoError?.Length == 2 ? ultimoError[1] : null,
            fallidas.Count,
            fallidas.OrderByDescending(s => s.Id).Take(5)
                .Select(s => ExplicacionesSat.DeSolicitud(s, hace7.AddDays(7), false, pendientes.GetValueOrDefault(s.Id)))
                .ToList(),
            ultimoError?.Length == 2 && Fecha(ultimoError[0]) is { } fechaError
                ? ExplicacionesSat.DeError(ultimoError[1], fechaError)
                : null);
    }

    /// <summary>
    /// La hora del SQL Server. Si difiere más de 5 minutos del reloj de esta PC se
    /// avisa una vez en la bitácora. Sin conexión, la hora de la PC.
    /// </summary>
    public static DateTime HoraServidor(string baseDatos)
    {
        try
        {
            using var conexion = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
            conexion.Open();
            using var comando = new SqlCommand("SELECT GETDATE()", conexion);
            // GETDATE is the server's local time, compared with this PC's local time.
            var servidor = (DateTime)comando.ExecuteScalar()!;
            // The static flag keeps the warning to once per process, across all companies.
            if (Math.Abs((servidor - DateTime.Now).TotalMinutes) > 5 && !_avisoReloj)
            {
                _avisoReloj = true;
                Bitacora.Log.Warning("El reloj de esta PC ({Pc}) difiere del SQL Server ({Servidor}) por más de 5 minutos",
                    DateTime.Now, servidor);
            }

            return servidor;
        }
        catch (SqlException)
        {
            // Sin conexión no hay nada que comparar; el reloj de la PC es lo que hay.
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Los periodos cuya última solicitud falló, y cuándo toca reintentar. A la hora
    /// de correr salen de aquí y se vuelven a pedir, en vez de esperar al ciclo de siempre.
    /// </summary>
    public static List<FallaPendiente> FallasPendientes(IReadOnlyCollection<SolicitudSat> todas)
    {
        var pendientes = new List<FallaPendiente>();
        var grupos = todas.Where(s => s.Folio == null && (s.Proposito == "Descarga" || s.Proposito == "Periodo"))
            // al minuto: los segundos de diferencia entre solicitudes del mismo periodo no cuentan
            .GroupBy(s => (s.Tipo, s.Contenido, AlMinuto(s.Desde), s.Hasta));

        foreach (var grupo in grupos)
        {
            // Newest first by request time, then by Id, because requests of one run share
            // FechaSolicitud. seguidas counts only the unbroken failures at the head. If the
            // newest request did not fail, nothing is pending for that period.
            var ordenadas = grupo.OrderByDescending(s => s.FechaSolicitud).ThenByDescending(s => s.Id).ToList();
            var seguidas = ordenadas.TakeWhile(s => s.Estado == "Fallida").Count();
            if (seguidas == 0)
            {
                continue;
            }

            var ultima = ordenadas[0];

            // Si una solicitud igual o más nueva ya cubre el mismo periodo, la falla
            // se resolvió sola y no queda nada pendiente.
            var resuelto = todas.Any(o => o.Id != ultima.Id && o.Folio == null && o.Tipo == ultima.Tipo
                && o.Contenido == ultima.Contenido && o.FechaSolicitud >= ultima.FechaSolicitud
                && o.Desde <= ultima.Desde.AddMinutes(1) && o.Hasta >= ultima.Hasta.AddSeconds(-1)
                && o.Estado is "Pendiente" or "Descargando" or "Terminada" or "SinDatos" or "PorPedir");
            // A covering request may start up to one minute later and end one second earlier than
            // the failed one. It must also be at least as new and be open, queued or finished, so
            // shifted duplicates still count as covering.
            if (resuelto)
            {
                continue;
            }

            var motivo = string.IsNullOrWhiteSpace(ultima.Mensaje) ? $"código {ultima.Codigo}" : ultima.Mensaje;
            // Codes 300–305 stop retries at once. Otherwise MaximoFallasSeguidas failures in a row
            // stop the automatic retry and carry the reason.
            var detenido = NoSeReintenta(ultima.Codigo)
                ? "El SAT no aceptó la e.firma: " + motivo
                : seguidas >= MaximoFallasSeguidas
                    ? $"El SAT la rechazó {seguidas} veces seguidas. La última respondió: {motivo}"
                    : null;

            // The wait depends on the streak: one failure waits one hour, two or more wait six
            // hours after the last request. Example: a second failure requested at 10:00 is due
            // again from 16:00. A stopped period gets no retry time.
            DateTime? reintento = detenido is null
                ? ultima.FechaSolicitud + EsperasReintento[Math.Min(seguidas, EsperasReintento.Length) - 1]
                : null;

            pendientes.Add(new FallaPendiente(ultima, seguidas, reintento, detenido));
        }

        return pendientes;
    }

    /// <summary>La fecha sin segundos: las solicitudes del mismo periodo se recorren de
    /// segundo en segundo, así que se comparan al minuto.</summary>
    private static DateTime AlMinuto(DateTime f) => new(f.Year, f.Month, f.Day, f.Hour, f.Minute, 0, f.Kind);

    /// <summary>La última falla de un periodo, cuántas van seguidas, cuándo se reintenta
    /// y, si ya no se reintenta, por qué.</summary>
    public sealed record FallaPendiente(SolicitudSat Ultima, int Seguidas, DateTime? Reintento, string? Detenido);

    /// <summary>Un ejercicio completo con su historial de revisión, tal como
    /// <see cref="EjerciciosRevisables"/> lo entrega.</summary>
    public sealed record EjercicioRevisable(int Anio, DateTime? UltimaRevision, DateTime? DisponibleDesde, bool EnCurso);

    /// <summary>
    /// Vuelve a pedirle al SAT un mes (recortado a lo que el SAT guarda y a hoy) del
    /// lado indicado: recibidos o emitidos, XML y metadata de estatus.
    /// </summary>
    /// <returns>Cuántas solicitudes se encolaron.</returns>
    /// <remarks>Calcula con la hora de la PC salvo en la prueba.</remarks>
    public static int VolverAPedir(string baseDatos, int anio, int mes, bool emitido, string usuario, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        var inicio = new DateTime(anio, mes, 1);
        if (inicio < Minimo(hoy))
        {
            inicio = Minimo(hoy);
        }

        // The month end is cut to today. A month wholly before Minimo or after today makes
        // EncolarPeriodo reject the period as inverted.
        var fin = new DateTime(anio, mes, 1).AddMonths(1).AddDays(-1);
        if (fin > hoy.Date)
        {
            fin = hoy.Date;
        }

        // Only the chosen side is queued.
        return EncolarPeriodo(baseDatos, inicio, fin, !emitido, emitido, usuario, hoy);
    }

    /// <summary>
    /// Si hace falta tocar al SAT: hay algo pendiente o en espera, una falla cuyo
    /// reintento ya venció, no se ha pedido en las últimas doce horas, o no se ha
    /// pedido hoy todavía.
    /// </summary>
    public static bool HaceFalta(string baseDatos, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Open or queued work always returns true, even inside the pause below.
        if (db.SolicitudesSat.Any(s => s.Estado == "Pendiente" || s.Estado == "Descargando"
            || s.Estado == "Repetir" || s.Estado == "PorPedir"))
        {
            return true;
        }

        // Varios rechazos recientes: se deja descansar al SAT durante la pausa.
        var desdePausa = hoy - PausaTrasFallas;
        // This pause is checked before the due-retry and twelve-hour checks. Three failures of any
        // purpose, folio included, within the last 30 minutes hold off everything except work
        // already open. The upper bound leaves out requests stamped after ahora.
        if (db.SolicitudesSat.Count(s => s.Estado == "Fallida" && s.FechaSolicitud > desdePausa && s.FechaSolicitud <= hoy)
            >= MaximoFallasSeguidas)
        {
            return false;
        }

        // Una falla de periodo cuyo reintento ya venció.
        if (db.SolicitudesSat.Any(s => s.Estado == "Fallida" && s.Folio == null))
        {
            var todas = db.SolicitudesSat.AsNoTracking()
                .Where(s => s.Folio == null && (s.Proposito == "Descarga" || s.Proposito == "Periodo"))
                .ToList();
            if (FallasPendientes(todas).Any(f => f.Reintento <= hoy))
            {
                return true;
            }
        }

        // Failed and repeated requests do not count as contact with the SAT. Here any purpose
        // counts, unlike PrimeraDelDia, which only looks at Descarga.
        var ultima = db.SolicitudesSat
            .Where(s => s.Estado != "Fallida" && s.Estado != "Repetida")
            .Max(s => (DateTime?)s.FechaSolicitud);
        return ultima is null || hoy - ultima.Value >= EntreAutomaticas || PrimeraDelDia(baseDatos, hoy);
    }

    /// <summary>
    /// Si la automática todavía no ha pedido nada hoy: la primera del día corre sin
    /// espera y las siguientes esperan lo suyo como siempre.
    /// </summary>
    public static bool PrimeraDelDia(string baseDatos, DateTime? ahora = null)
    {
        var hoy = (ahora ?? DateTime.Now).Date;
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Only Descarga requests count. A period, year review or folio queued earlier today still
        // lets the first automatic run of the day go without a wait.
        return !db.SolicitudesSat.Any(s => s.Proposito == "Descarga" && s.FechaSolicitud >= hoy
            && s.Estado != "Fallida" && s.Estado != "Repetida");
    }

    /// <summary>La última vez que se pidió algo al SAT (o null si nunca).</summary>
    private static DateTime? UltimaPedida(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        return db.SolicitudesSat.AsNoTracking()
            .Where(s => s.Proposito == "Descarga" && s.Estado != "Fallida" && s.Estado != "Repetida")
            .Max(s => (DateTime?)s.FechaSolicitud);
    }

    /// <param name="automatica">Si hay que esperar a la hora de pedir (las manuales no).</param>
    /// <param name="ahora">Solo prueba; en operación es la hora de la PC.</param>
    public static async Task<ResumenDescarga> EjecutarAsync(string baseDatos, string rfcEmpresa, string usuario,
        EFirma efirma, IClienteDescargaSat sat, bool automatica, TimeSpan esperar,
        IProgress<AvanceDescarga>? avance = null, CancellationToken cancelar = default, DateTime? ahora = null,
        bool soloRevision = false, bool retenciones = true)
    {
        // The RFC and validity checks run before the lock is taken, so a wrong or expired e.firma
        // never holds the lock.
        if (!efirma.Rfc.Equals(rfcEmpresa, StringComparison.OrdinalIgnoreCase))
        {
            throw new ErrorEFirmaException($"La e.firma guardada es del RFC {efirma.Rfc}, no de esta empresa ({rfcEmpresa}).");
        }

        var hoy = ahora ?? DateTime.Now;
        if (hoy > efirma.VigenteHasta)
        {
            throw new ErrorEFirmaException($"La e.firma venció el {efirma.VigenteHasta:dd/MM/yyyy}. Captura la nueva en Descargar del SAT.");
        }

        // Sin esto dos descargas (la automática y una manual, o dos equipos) se
        // pisan al apartar solicitudes y al revisarlas.
        using var turno = TomarBloqueo(baseDatos);
        // The lock stays held until this method returns. That covers the wait loop and the final
        // reconciliation.
        var corrida = new Corrida(baseDatos, rfcEmpresa, usuario, efirma, sat, ahora ?? DateTime.Now,
            avance, cancelar, soloRevision, retenciones);
        avance?.Report(new AvanceDescarga(0, 0, "Pidiendo al SAT lo nuevo…"));

        // La primera automática del día corre sin espera; las siguientes esperan su turno.
        var espera = automatica
            ? (PrimeraDelDia(baseDatos, hoy) ? TimeSpan.Zero : EntreAutomaticas)
            : EntreManuales;
        await corrida.PedirAsync(espera);

        // El SAT termina cada solicitud en cualquier momento (minutos u horas), así
        // que se revisa en ciclos espaciados hasta que se agote el tiempo de espera
        // o ya no quede nada en preparación.
        var limite = DateTime.Now + esperar;
        // The pause between revisions grows 10, 20, 30 … seconds and stays at 60. The count is not
        // reset when new requests are accepted.
        var enEsperaSeguidas = 0;
        while (true)
        {
            // Antes de revisar: las mitades de una solicitud que se partió al revisarla también son nuevas.
            var aceptadasAntes = corrida.Aceptadas;
            await corrida.RevisarAsync();
            // At least one revision always runs. The deadline is measured against the real clock,
            // even when ahora is given.
            if (DateTime.Now >= limite)
            {
                break;
            }

            await corrida.PedirAsync(espera);

            // Si se aceptaron solicitudes nuevas, se revisan de inmediato.
            if (corrida.Aceptadas > aceptadasAntes)
            {
                continue;
            }

            if (corrida.EnEspera == 0)
            {
                break;
            }

            avance?.Report(new AvanceDescarga(0, 0, $"El SAT está preparando {corrida.EnEspera} solicitud(es)…"));
            // Cancelling during the pause throws, which leaves the loop and releases the lock
            // through its using.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 10 * ++enEsperaSeguidas)), cancelar);
        }

        // Si cambiaron estatus o hubo cancelaciones, se recalcula la conciliación una vez al final.
        if (corrida.CanceladosNuevos > 0 || corrida.EstatusActualizados > 0)
        {
            ServicioConciliacion.Recalcular(baseDatos);
        }

        var ultimaPedida = UltimaPedida(baseDatos);
        var minimo = EntreManuales;
        // PuedePedirDesde is the last Descarga request plus EntreManuales, whatever kind of run
        // this was.
        return corrida.Resumen() with
        {
            UltimaPedida = ultimaPedida,
            PuedePedirDesde = ultimaPedida is { } t ? t + minimo : null,
        };
    }

    /// <summary>Lo más antiguo que el SAT guarda: cinco ejercicios completos antes del actual.</summary>
    public static DateTime Minimo(DateTime hoy) => new(hoy.Year - 5, 1, 1);

    /// <summary>La carpeta donde se guardan los paquetes descargados de la empresa.</summary>
    public static string CarpetaPaquetes(string baseDatos) => Path.Combine(CarpetasApp.Datos, "Descargas", baseDatos);

    /// <summary>
    /// Una corrida en curso: el estado (cuántas nuevas, cuántas en espera) y las
    /// operaciones con el SAT.
    /// </summary>
    private sealed partial class Corrida(string baseDatos, string rfc, string usuario, EFirma efirma, IClienteDescargaSat sat,
        DateTime ahora, IProgress<AvanceDescarga>? avance, CancellationToken cancelar, bool soloRevision, bool retenciones)
    {
        private readonly string baseDatos = baseDatos;
        private readonly string rfc = rfc;
        private readonly string usuario = usuario;
        private readonly EFirma efirma = efirma;
        private readonly IClienteDescargaSat sat = sat;
        private readonly DateTime ahora = ahora;
        private readonly IProgress<AvanceDescarga>? avance = avance;
        private readonly CancellationToken cancelar = cancelar;

        /// <summary>Solo revisa lo ya pedido, sin pedirle nada nuevo al SAT.</summary>
        private readonly bool soloRevision = soloRevision;
        private readonly bool retenciones = retenciones;
        private int ultimoCodigo;
        /// <summary>
        /// True after MaximoFallasSeguidas rejections in a row, or once the SAT answered 5011.
        /// </summary>
        private bool Detenida => _fallidasSeguidas >= MaximoFallasSeguidas || _topeDelDia;

        /// <summary>
        /// Rechazos seguidos en la corrida. Un rechazo entre varias aceptadas no
        /// detiene las nuevas; al llegar al tope se deja de pedir.
        /// </summary>
        private int _fallidasSeguidas;
        private int _foliosPedidos;

        /// <summary>El SAT avisó que se alcanzó el límite del día: ya no se pide más.</summary>
        private bool _topeDelDia;

        /// <summary>Aviso a la persona en el recuadro de arriba.</summary>
        private string? _aviso;

        public ResumenDescarga Resumen() => new(SolicitudesNuevas, EnEspera, Paquetes, XmlNuevos, CanceladosNuevos, Fallidas, _aviso);

        public int SolicitudesNuevas;
        public int Paquetes;
        public int XmlNuevos;
        public int CanceladosNuevos;
        public int EstatusActualizados;
        public int Fallidas;
        public int EnEspera;
        public int Aceptadas;

        private static bool EsAbierta(SolicitudSat s) => s.Estado is "Pendiente" or "Descargando";

        private int ContarAbiertas()
        {
            using var db = EmpresaDbContext.Crear(baseDatos);
            return db.SolicitudesSat.AsNoTracking().Count(s => s.Estado == "Pendiente" || s.Estado == "Descargando");
        }

        /// <summary>
        /// Pide un periodo al SAT y registra la solicitud con su resultado. Si el SAT
        /// dice que son demasiados CFDI, el periodo se parte a la mitad.
        /// </summary>
        private async Task<int> PedirPeriodoAsync(PeticionDescarga p, int? reemplazaA, string? nota = null)
        {
            cancelar.ThrowIfCancellationRequested();
            var respuesta = await sat.SolicitarAsync(efirma, p, cancelar);

            var s = Nueva(p);
            ultimoCodigo = respuesta.CodEstatus;
            s.Codigo = respuesta.CodEstatus;
            s.Mensaje = Recortar(respuesta.Mensaje, 500);
            switch (respuesta.CodEstatus)
            {
                // Only a 5000 that carries an IdSolicitud counts as accepted. A 5000 without one
                // falls to the default branch and is recorded as failed.
                case 5000 when respuesta.IdSolicitud is not null:
                    s.IdSolicitud = respuesta.IdSolicitud;
                    s.Estado = "Pendiente";
                    Aceptadas++;
                    _fallidasSeguidas = 0;
                    break;
                case 5004:
                    s.Estado = "SinDatos";
                    _fallidasSeguidas = 0;   // el SAT contestó: la e.firma anda bien
                    break;
                // 5003 leaves the rejection streak unchanged; the halves requested below are what
                // reset or extend it.
                case 5003:
                    s.Estado = "Partida";
                    break;
                default:
                    s.Estado = "Fallida";
                    s.Mensaje = Recortar(Explicar(respuesta.CodEstatus, respuesta.Mensaje), 500);
                    Fallidas++;
                    _fallidasSeguidas++;
                    if (respuesta.CodEstatus == 5011)
                    {
                        _topeDelDia = true;
                    }
                    break;
            }

            if (reemplazaA is { } padre)
            {
                s.Mensaje = Recortar($"Mitad de la solicitud {padre}. {s.Mensaje}", 500);
            }
            // The note is applied last, so in the final message it comes before the "Mitad de"
            // prefix.
            if (nota is not null)
            {
                s.Mensaje = Recortar(nota + " " + s.Mensaje, 500);
            }
            // Saved before splitting so the parent already has its Id when the halves quote it.
            Guardar(s);
            SolicitudesNuevas++;
            if (s.Estado == "Partida")
            {
                await PartirAsync(s);
            }

            return s.Id;
        }

        private async Task PartirAsync(SolicitudSat s)
        {
            // Below two hours the period is not split any further, which bounds the recursion; the
            // request is marked failed instead.
            if (s.Hasta - s.Desde < TimeSpan.FromHours(2))
            {
                Marcar(s.Id, x =>
                {
                    x.Estado = "Fallida";
                    x.Mensaje = "El SAT dice que hay demasiados CFDI incluso en un periodo de horas.";
                });
                Fallidas++;
                return;
            }

            // The split point is cut to whole seconds and the second half starts one second later,
            // so the halves neither overlap nor leave a gap. Example: 1st 00:00:00 to 30th
            // 23:59:59 splits at 15th 23:59:59, and the second half starts 16th 00:00:00. Each
            // half can split again through PedirPeriodoAsync.
            var mitad = Truncar(s.Desde + (s.Hasta - s.Desde) / 2);
            var tipo = Enum.Parse<TipoDescarga>(s.Tipo);
            var contenido = Enum.Parse<ContenidoDescarga>(s.Contenido);
            var revision = s.Proposito == "Revision";
            var periodo = s.Proposito == "Periodo";
            var ejercicio = s.Proposito == "Ejercicio";
            var ret = s.Proposito == "Retenciones";
            // The halves keep the parent's purpose flags, so they stay under the same purpose, and
            // each one quotes the parent Id in its message.
            await PedirPeriodoAsync(new PeticionDescarga(tipo, contenido, s.Desde, mitad, revision, null,
                Periodo: periodo, Ejercicio: ejercicio, Retenciones: ret), s.Id);
            await PedirPeriodoAsync(new PeticionDescarga(tipo, contenido, mitad.AddSeconds(1), s.Hasta, revision, null,
                Periodo: periodo, Ejercicio: ejercicio, Retenciones: ret), s.Id);
        }

        /// <summary>
        /// Pregunta al SAT por una solicitud aceptada: si sigue en preparación se cuenta
        /// en espera (o se vuelve a pedir tras <see cref="SinRespuesta"/>), si terminó se
        /// bajan sus paquetes, y si no hubo datos, era demasiado grande o falló, se anota.
        /// </summary>
        private async Task RevisarUnaAsync(SolicitudSat s, int i, int total)
        {
            var verificacion = await sat.VerificarAsync(efirma, s.IdSolicitud!, cancelar, s.Proposito == "Retenciones");
            if (verificacion.EstadoSolicitud is 1 or 2)
            {
                // Age is measured from the run's start, not the current clock. Past SinRespuesta
                // the request becomes Repetir and is not counted in EnEspera, so it no longer
                // keeps the loop waiting.
                if (ahora - s.FechaSolicitud >= SinRespuesta)
                {
                    Marcar(s.Id, x =>
                    {
                        x.Estado = "Repetir";
                        x.Mensaje = "El SAT no la terminó en 4 días: se vuelve a pedir.";
                        x.FechaRevision = DateTime.Now;
                    });
                }
                else
                {
                    Marcar(s.Id, x =>
                    {
                        x.FechaRevision = DateTime.Now;
                        x.Mensaje = "El SAT la está preparando.";
                    });
                    EnEspera++;
                }
            }
            else if (verificacion.EstadoSolicitud == 3)
            {
                Marcar(s.Id, x =>
                {
                    x.Estado = "Descargando";
                    x.NumeroCfdis = verificacion.NumeroCfdis;
                    x.Paquetes = string.Join(",", verificacion.Paquetes);
                    x.FechaRevision = DateTime.Now;
                });
                // The state and package list are committed before downloading, so an interrupted
                // download leaves the request as Descargando with its packages listed.
                await BajarPaquetesAsync(s.Id, i, total);
            }
            else if (verificacion.CodigoEstadoSolicitud == 5004)
            {
                Marcar(s.Id, x =>
                {
                    x.Estado = "SinDatos";
                    x.Codigo = 5004;
                    x.Mensaje = "No hay CFDI en ese periodo.";
                    x.FechaRevision = DateTime.Now;
                });
            }
            else if (verificacion.CodigoEstadoSolicitud == 5003)
            {
                // Demasiados CFDI: se parte a la mitad.
                Marcar(s.Id, x =>
                {
                    x.Estado = "Partida";
                    x.Codigo = 5003;
                    x.FechaRevision = DateTime.Now;
                });
                await PartirAsync(s);
            }
            else
            {
                // Venció o error transitorio del SAT: se vuelve a pedir.
                var repetir = verificacion.EstadoSolicitud == 6 || verificacion.CodigoEstadoSolicitud == 404;
                // Estado 6 or code 404 becomes Repetir and is not added to Fallidas. Anything else
                // is a failure carrying the SAT's explained message.
                var motivo = verificacion.EstadoSolicitud == 6
                    ? "Venció (el SAT guarda los paquetes 72 horas). Se vuelve a pedir."
                    : Explicar(verificacion.CodigoEstadoSolicitud, verificacion.Mensaje);
                Marcar(s.Id, x =>
                {
                    x.Estado = repetir ? "Repetir" : "Fallida";
                    x.Codigo = verificacion.CodigoEstadoSolicitud;
                    x.Mensaje = Recortar(motivo, 500);
                    x.FechaRevision = DateTime.Now;
                });
                if (!repetir)
                {
                    Fallidas++;
                }
            }
        }

        /// <summary>Carga un paquete descargado del SAT como una carga más, con la
        /// solicitud de origen en la descripción.</summary>
        private int CargarXml(SolicitudSat s, string archivo)
        {
            // CancellationToken.None: once a package starts loading, cancelling the run does not
            // interrupt it.
            var resumen = ServicioCargas.Cargar(baseDatos, rfc, usuario, [archivo], null, CancellationToken.None,
                "Sat", "Descarga del SAT: " + Describir(s), null);
            XmlNuevos += resumen.Nuevos;
            return resumen.Nuevos;
        }

        /// <summary>Aplica la metadata de un paquete: estatus, efecto, fecha de emisión y
        /// dirección sin abrir un solo XML. Un CFDI ya cancelado no vuelve a vigente; solo
        /// se completa su fecha de cancelación.</summary>
        private int AplicarMetadata(string archivo)
        {
            // DistinctBy keeps the first row of each UUID; without it ToDictionary would throw on
            // a repeated UUID in the package.
            var renglones = LectorMetadata.LeerZip(File.ReadAllBytes(archivo))
                .DistinctBy(r => r.Uuid).ToDictionary(r => r.Uuid);

            using var db = EmpresaDbContext.Crear(baseDatos);
            // Every known status row is loaded once and matched in memory. New rows go into the
            // same context and are saved together.
            var conocidos = db.EstatusSat.ToDictionary(e => e.Uuid);
            var actualizados = 0;
            foreach (var r in renglones.Values)
            {
                if (!conocidos.TryGetValue(r.Uuid, out var e))
                {
                    e = new EstatusSat { Uuid = r.Uuid };
                    db.EstatusSat.Add(e);
                }

                // Efecto is taken only when it is one character. Emitido keeps its old value when
                // the row has no issuer RFC.
                if (r.Efecto.Length == 1) e.Efecto = r.Efecto;
                if (r.FechaEmision is not null) e.FechaEmision = r.FechaEmision;
                e.Emitido = r.RfcEmisor.Length > 0 ? r.RfcEmisor.Equals(rfc, StringComparison.OrdinalIgnoreCase) : e.Emitido;
                // A canceled status is final; later metadata only fills a missing cancellation
                // date. A UUID seen for the first time goes from no state to a state, so it counts
                // as updated.
                if (e.Estado != "Cancelado")
                {
                    var estadoAnterior = e.Estado;
                    e.Estado = r.Cancelado ? "Cancelado" : "Vigente";
                    e.CodigoEstatus = "Metadata de la descarga masiva";
                    if (r.Cancelado)
                    {
                        e.FechaCancelacion = r.FechaCancelacion;
                    }
                    e.FechaConsulta = DateTime.Now;

                    if (r.Cancelado && estadoAnterior != "Cancelado")
                    {
                        CanceladosNuevos++;
                    }

                    if (estadoAnterior != e.Estado)
                    {
                        actualizados++;
                    }
                }
                else if (e.FechaCancelacion is null && r.FechaCancelacion is not null)
                {
                    e.FechaCancelacion = r.FechaCancelacion;
                }
            }

            db.SaveChanges();
            EstatusActualizados += actualizados;
            return actualizados;
        }

        /// <summary>
        /// Purpose precedence is Retenciones, then Folio, Revision, Ejercicio, Periodo, and
        /// Descarga when no flag is set. FechaSolicitud is the run's start time, so every request
        /// of one run shares the same value.
        /// </summary>
        private SolicitudSat Nueva(PeticionDescarga p) => new()
        {
            Tipo = p.Tipo.ToString(),
            Proposito = p.Retenciones ? "Retenciones" : p.Folio is not null ? "Folio" : p.Revision ? "Revision"
                : p.Ejercicio ? "Ejercicio" : p.Periodo ? "Periodo" : "Descarga",
            Folio = p.Folio,
            Contenido = p.Contenido.ToString(),
            Desde = p.Desde,
            Hasta = p.Hasta,
            FechaSolicitud = ahora,
            Usuario = usuario,
            Equipo = Environment.MachineName,
        };

        private void Guardar(SolicitudSat s)
        {
            using var db = EmpresaDbContext.Crear(baseDatos);
            db.SolicitudesSat.Add(s);
            db.SaveChanges();
        }

        /// <summary>
        /// Each change opens its own context and saves at once, so a run's progress is kept request
        /// by request. First throws if the Id is gone.
        /// </summary>
        private void Marcar(int id, Action<SolicitudSat> cambio)
        {
            using var db = EmpresaDbContext.Crear(baseDatos);
            var s = db.SolicitudesSat.First(x => x.Id == id);
            cambio(s);
            db.SaveChanges();
        }
    }

    private static string Describir(SolicitudSat s)
    {
        return s.Folio is { } folio ? $"XML faltante {folio}"
            : $"{(s.Proposito == "Retenciones" ? "retenciones" : s.Proposito == "Revision" ? "cancelaciones" : s.Contenido == "CFDI" ? "XML" : "estatus")} {s.Tipo.ToLowerInvariant()} del {s.Desde:dd/MM/yyyy} al {s.Hasta:dd/MM/yyyy}";
    }

    /// <summary>El código de respuesta del SAT explicado para la persona.</summary>
    public static string Explicar(int codigo, string mensaje) => codigo switch
    {
        404 => "Error del SAT. Se volverá a intentar más tarde.",
        5002 => "El SAT ya no permite pedir otra vez ese mismo periodo.",
        5005 => "Ya hay una solicitud igual en proceso en el SAT.",
        5007 => "El paquete ya no existe en el SAT (venció a las 72 horas).",
        5008 => "El paquete ya se bajó el máximo de 2 veces.",
        5011 => "Se alcanzó el límite de descargas del día. Intenta mañana.",
        _ => string.IsNullOrWhiteSpace(mensaje) ? $"El SAT respondió el código {codigo}." : $"{mensaje} ({codigo})",
    };

    /// <summary>
    /// Rechazos que el SAT manda siempre igual y reintentar solo acumula
    /// (códigos 300 a 305).
    /// </summary>
    public static bool NoSeReintenta(int? codigo) => codigo is >= 300 and <= 305;

    /// <summary>
    /// Null or empty gives an empty list; blank entries between commas are skipped.
    /// </summary>
    private static List<string> Lista(string? texto) => texto is null or ""
        ? [] : [.. texto.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)];

    /// <summary>Al segundo: el SAT no acepta fracciones.</summary>
    private static DateTime Truncar(DateTime f) => new(f.Year, f.Month, f.Day, f.Hour, f.Minute, f.Second);

    /// <summary>
    /// Cuts by character count; shorter strings pass unchanged.
    /// </summary>
    private static string Recortar(string s, int largo) => s.Length > largo ? s[..largo] : s;

    /// <summary>Lee una fecha guardada en texto invariante; null si no se puede.</summary>
    internal static DateTime? Fecha(string? texto) =>
        DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha : null;

    /// <summary>
    /// Toma el bloqueo exclusivo de la descarga o lanza <see cref="DescargaOcupadaException"/>
    /// si otra (en este equipo o en otro) ya lo tiene apartado. Usa <c>sp_getapplock</c>
    /// con un recurso de texto, el mismo para todas las conexiones del servidor.
    /// </summary>
    private static TurnoSql TomarBloqueo(string baseDatos)
    {
        var conexion = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        conexion.Open();

        using var comando = new SqlCommand("sp_getapplock", conexion)
        {
            CommandType = CommandType.StoredProcedure,
        };
        comando.Parameters.AddWithValue("@Resource", RecursoBloqueo);
        comando.Parameters.AddWithValue("@LockMode", "Exclusive");
        // A Session owner ties the lock to this connection's session, not to a transaction. It
        // lasts while the connection stays open, which is why the connection is handed to
        // TurnoSql.
        comando.Parameters.AddWithValue("@LockOwner", "Session");
        comando.Parameters.AddWithValue("@LockTimeout", 0);   // 0 = no esperar; aviso de inmediato
        var resultado = comando.Parameters.Add("@Resultado", SqlDbType.Int);
        resultado.Direction = ParameterDirection.ReturnValue;
        try { comando.ExecuteNonQuery(); }
        catch { conexion.Dispose(); throw; }

        // sp_getapplock returns 0 or 1 when granted and a negative value otherwise. With a zero
        // timeout, a lock held elsewhere gives a negative result at once.
        if ((int)resultado.Value < 0)
        {
            // Closed on refusal so the failed attempt leaves no session behind.
            conexion.Dispose();
            throw new DescargaOcupadaException();
        }

        return new TurnoSql(conexion, RecursoBloqueo);
    }
}
