/*
 * Bridge between the UI and CONTPAQi's ADD databases. It exposes link settings, a per-link status
 * report and the jobs that read from and send to each ADD. Every public method runs inside
 * Puente.Ejecutar or Puente.EjecutarAsync under its own name, and most first demand a signed-in
 * user; setting changes and corrective actions also demand an administrator. Read and send jobs
 * share the single TrabajoEnCurso.Contpaqi slot: callers check Ocupado, release a finished job
 * with Olvidar, then call Iniciar. Inside a job, SincronizacionAdd.Turno takes the company's turn
 * so two computers don't work on the same database at once. IntentarSincronizar is the automatic
 * path and never throws.
 */
using Core.Contpaqi;
using Core.Empresas;
using Core.Logging;
using Core.Seguridad;
using Core.Storage.Empresa;
using System.Text.Json;

namespace UI.Bridge;

/// <summary>
/// COM visibility lets a COM client, such as the UI's script host, call the public methods of this
/// class.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
public class ContpaqiBridge
{
    /// <summary>
    /// Reason shown while a link still waits for its first read. EstadoDe reports it as Detenida,
    /// and IntentarSincronizar records it as the link's last run.
    /// </summary>
    public const string MotivoLecturaPendiente =
        "Falta la primera lectura de lo que ya tiene CONTPAQi (o falló la última vez). "
        + "Mientras no se haga, no se lee ni se manda nada.";

    /// <summary>
    /// Reason used whenever SincronizacionAdd.Existe is false for a link, both in the status report
    /// and in the run recorded by IntentarSincronizar.
    /// </summary>
    public const string MotivoNoExiste =
        "La empresa de CONTPAQi enlazada ya no existe en este servidor (o ya no tiene su ADD).";

    /// <summary>
    /// Recorded by IntentarSincronizar for a link whose use is "Sin sistema" when no catalog read
    /// failed and the link could not be removed automatically.
    /// </summary>
    public const string MotivoAbandonado =
        "Ningún sistema de CONTPAQi usa ya este ADD (¿se activó la interfaz?). "
        + "No se sincroniza; quítalo en Empresas → Editar.";

    /// <summary>Estado de un ADD como lo ve su usuario: qué pasa, de quiénes y qué le toca hacer.</summary>
    public sealed record EstadoEnlace(
        string Enlace,
        string Nombre,
        string Sistemas,
        Guid? GuidAdd,
        bool Existe,
        bool LecturaPendiente,
        string? Detenida,
        VueltaAdd? UltimaVuelta,
        string Regla,
        int? PapeleraMasiva = null,
        DateTime? PapeleraMasivaFecha = null,
        string? EmitidoEnEspera = null);

    /// <summary>Las empresas de CONTPAQi que este servidor puede ver.</summary>
    public Task<string> Bases() => Puente.EjecutarAsync(async () =>
    {
        // Only a signed-in user is needed here, not an administrator. The listing itself runs on a
        // thread-pool thread through Task.Run.
        ContextoUI.RequerirUsuario();
        return await Task.Run(SincronizacionAdd.BasesDisponibles);
    }, "Bases");

    public Task<string> Configurar(int idEmpresa, string baseContabilidad) =>
        Puente.EjecutarAsync(async () =>
        {
            // The administrator check runs before the user is fetched, so a non-administrator is
            // refused before anything else happens.
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            await Task.Run(() =>
                ServicioEmpresas.ConfigurarContabilidad(usuario, idEmpresa, baseContabilidad));
            // The cached open company is reloaded only when it is the one just changed, so the UI
            // sees the new accounting base without a restart.
            if (ContextoUI.Empresa?.Id == idEmpresa)
            {
                ContextoUI.Empresa = ServicioEmpresas.Obtener(idEmpresa);
            }
            return null;
        }, "Configurar");

    public Task<string> Enlaces(int idEmpresa) => Puente.EjecutarAsync(async () =>
    {
        ContextoUI.RequerirUsuario();
        // The company is looked up by id only to get its RFC, because links are stored per RFC.
        return await Task.Run(() => ServicioEmpresas.Enlaces(ServicioEmpresas.Obtener(idEmpresa).Rfc));
    }, "Enlaces");

    public Task<string> ConfigurarEnlaces(int idEmpresa, string enlacesJson) =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            // Blank or whitespace-only input becomes "[]", so an empty text clears the links
            // instead of reaching the JSON reader.
            var enlaces = Puente.Leer<List<string>>(string.IsNullOrWhiteSpace(enlacesJson) ? "[]" : enlacesJson);
            await Task.Run(() => ServicioEmpresas.ConfigurarEnlaces(usuario, idEmpresa, enlaces));
            // Called after the links change and before the open company is refreshed.
            DocumentosBridge.OlvidarContexto();
            if (ContextoUI.Empresa?.Id == idEmpresa)
            {
                ContextoUI.Empresa = ServicioEmpresas.Obtener(idEmpresa);
            }
            return null;
        }, "ConfigurarEnlaces");

    public Task<string> Envio(int idEmpresa, string enlace) => Puente.EjecutarAsync(async () =>
    {
        ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioEmpresas.ConfiguracionEnvioContpaqi(idEmpresa, enlace));
    }, "Envio");

    public Task<string> ConfigurarEnvio(int idEmpresa, string enlace, bool activo, string desde) =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var todo = desde == "todo";
            DateTime fecha = default;
            // Only the exact yyyy-MM-dd form with the invariant culture is accepted. A value with
            // slashes or a missing day fails and throws the message below.
            if (!todo && !DateTime.TryParseExact(desde, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out fecha))
            {
                throw new InvalidOperationException(
                    "Escribe la fecha completa desde la que se manda a CONTPAQi.");
            }
            await Task.Run(() =>
                ServicioEmpresas.ConfigurarEnvioContpaqi(usuario, idEmpresa, enlace, activo, fecha, todo));
            return null;
        }, "ConfigurarEnvio");

    public Task<string> Lectura(int idEmpresa, string enlace) => Puente.EjecutarAsync(async () =>
    {
        ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioEmpresas.ConfiguracionLecturaContpaqi(idEmpresa, enlace));
    }, "Lectura");

    public Task<string> ConfigurarLectura(int idEmpresa, string enlace,
        bool todo, string desde) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var usuario = ContextoUI.RequerirUsuario();
        var fecha = DateTime.Today;
        if (!todo && !DateTime.TryParseExact(desde, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out fecha))
        {
            throw new InvalidOperationException(
                "Escribe la fecha completa desde la que se traen los XML de CONTPAQi.");
        }
        await Task.Run(() =>
            ServicioEmpresas.ConfigurarLecturaContpaqi(usuario, idEmpresa, enlace, todo, fecha));
        return null;
    }, "ConfigurarLectura");

    /// <summary>De cada enlace de la empresa: su nombre, qué sistema lo usa y qué le falta.</summary>
    public Task<string> Estado() => Puente.EjecutarAsync(async () =>
    {
        // Works on the company open in the UI, not on an id argument.
        var empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() =>
        {
            var enlaces = ServicioEmpresas.Enlaces(empresa.Rfc);
            if (enlaces.Count == 0)
            {
                // The cast to object lets both branches of the lambda return the same type. An
                // unlinked company produces only { enlazada = false }.
                return (object)new { enlazada = false };
            }

            // Each link is resolved separately through EstadoDe, so a missing ADD gives one Existe
            // = false entry and the rest are unaffected.
            var estados = enlaces.Select(e => EstadoDe(empresa, e)).ToList();

            // Maps each ADD GUID to a display name for the trash rows. Missing links have no
            // GuidAdd and are left out. Grouping before ToDictionary keeps a GUID shared by two
            // links from throwing; the first link's name wins.
            var nombrePorGuidAdd = estados
                .Where(e => e.GuidAdd is not null)
                .GroupBy(e => e.GuidAdd!.Value, e => e.Nombre)
                .ToDictionary(g => g.Key, g => g.First());
            // Only the first stopped link and the first missing link are reported in the summary
            // fields below.
            var detenido = estados.FirstOrDefault(e => e.Detenida is not null);
            var fantasma = estados.FirstOrDefault(e => !e.Existe);

            // Items that were not sent are kept only when their GuidAdd belongs to one of this
            // company's links.
            var enPapelera = Core.Contpaqi.SincronizacionAdd.NoEnviados(empresa.BaseDatos)
                .Where(n => nombrePorGuidAdd.ContainsKey(n.GuidAdd)).ToList();
            // One lookup gives, per UUID, whether the CFDI was issued or received. UUIDs absent
            // from the result appear as null in emitido.
            var lados = Core.Contpaqi.SincronizacionAdd.LadoDe(
                empresa.BaseDatos, enPapelera.Select(n => n.Uuid));

            return new
            {
                enlazada = true,
                envios = estados,
                hayProblema = estados.Any(e => e.LecturaPendiente),
                papelera = enPapelera.Select(n => new
                {
                    uuid = n.Uuid,
                    resultado = n.Resultado,
                    detalle = n.Detalle,
                    fecha = n.Fecha,
                    guid = n.GuidAdd,
                    empresa = nombrePorGuidAdd.GetValueOrDefault(n.GuidAdd, ""),
                    // true = emitido a cliente · false = recibido de proveedor · null = sin saber
                    emitido = lados.TryGetValue(n.Uuid, out var lado) ? lado : (bool?)null
                }).ToList(),
                detenida = detenido is null ? null
                    : (estados.Count > 1 ? detenido.Nombre + ": " : "") + detenido.Detenida,
                ultimaVuelta = (detenido ?? estados[0]).UltimaVuelta,
                fantasma = fantasma is null ? null
                    : "La empresa de CONTPAQi " + fantasma.Nombre
                      + " ya no existe en este servidor (o ya no tiene su ADD). No se sincroniza. Si ya no la usan, un administrador puede quitar el enlace en Empresas → Editar."
            };
        });
    }, "Estado");

    /// <summary>
    /// Builds one link's status. A missing link gets its stored name, no systems, no GUID, Existe =
    /// false, no pending read, MotivoNoExiste and an empty rule. Its last run is still read from
    /// the company database.
    /// </summary>
    private static EstadoEnlace EstadoDe(EmpresaDto empresa, string enlace)
    {
        if (!SincronizacionAdd.Existe(enlace))
        {
            return new EstadoEnlace(enlace, SincronizacionAdd.Nombre(enlace), "", null, false, false,
                MotivoNoExiste,
                SincronizacionAdd.UltimaVuelta(empresa.BaseDatos, enlace),
                "");
        }

        var add = SincronizacionAdd.Resolver(enlace);
        var (uso, sistemas) = SincronizacionAdd.UsoDelEnlace(enlace);
        // A closed company never counts as waiting for its first read. When the read is pending,
        // its reason replaces whatever the last run recorded as Detenida.
        var enLaEspera = !empresa.Cerrada
            && SincronizacionAdd.LecturaInicialPendiente(empresa.BaseDatos, enlace);
        var ultima = SincronizacionAdd.UltimaVuelta(empresa.BaseDatos, enlace);
        // When there is no mass-trash record this is null, so both its count and its date come out
        // null.
        var papeleraMasiva = SincronizacionAdd.PapeleraMasiva(empresa.BaseDatos, enlace);

        return new EstadoEnlace(enlace, add.BaseContabilidad, sistemas,
            add.GuidAdd, true, enLaEspera,
            enLaEspera ? MotivoLecturaPendiente : ultima?.Detenida,
            ultima, Regla(uso),
            papeleraMasiva?.Cuantos, papeleraMasiva?.Fecha,
            SincronizacionAdd.MotivoEmitidoEnEspera(add.GuidAdd, empresa.Rfc));
    }

    /// <summary>Qué le toca a este ADD, dicho para alguien que no revisa el código.</summary>
    public static string Regla(UsoAdd uso)
    {
        // Checks run in order: a link that can't be written is read-only; otherwise, with neither
        // Comercial nor Nóminas on, it is accounting only; otherwise the enabled systems are
        // listed.
        if (!uso.SePuedeEscribir)
        {
            return "Solo se leen sus XML: a este ADD no se le manda nada.";
        }

        if (!uso.Comercial && !uso.Nominas)
        {
            return "Contabilidad: se le manda todo lo que le falte y se actualiza el estatus de todo.";
        }

        // For example, with Contabilidad and Comercial on, the systems list is those two and the
        // sentence ends "lo que timbró Comercial". With Comercial and Nóminas both on, it reads
        // "Comercial o Nóminas". SoloComercial adds ", menos la nómina".
        var sistemas = SincronizacionAdd.NombresDeSistemas(Sistemas(uso));
        return $"{sistemas}: se le manda todo lo que le falte"
               + $"{(uso.SoloComercial ? ", menos la nómina" : "")}. "
               + "Del estatus se actualiza todo, menos lo que timbró "
               + $"{string.Join(" o ", Sistemas(uso).Where(s => s != "Contabilidad"))}: eso lo cancela ese sistema.";
    }

    /// <summary>Los sistemas que ese ADD tiene encendidos, con su nombre.</summary>
    private static List<string> Sistemas(UsoAdd uso) =>
        new[]
        {
            (uso.Contabilidad, "Contabilidad"),
            (uso.Comercial, "Comercial"),
            (uso.Nominas, "Nóminas")
        }.Where(x => x.Item1).Select(x => x.Item2).ToList();

    /// <summary>
    /// La primera lectura de los enlaces de la empresa que aún la esperan, en una tarea que puede tardar minutos.
    /// Devuelve enseguida; el avance se lee con <see cref="Avance"/>.
    /// </summary>
    public string IniciarLectura() => Puente.Ejecutar(() =>
    {
        var usuario = ContextoUI.RequerirUsuario();
        // The company must be open for writing. The link list is read here, on the caller's
        // thread, before the job starts.
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        var enlaces = ServicioEmpresas.Enlaces(empresa.Rfc);
        if (enlaces.Count == 0)
        {
            // The job is never started for a company with no links.
            throw new InvalidOperationException("Esta empresa no está enlazada con CONTPAQi.");
        }

        // Iniciar receives the job name and a delegate that gets a progress callback (done, total,
        // text) and a cancellation token. Progress is polled later through Avance.
        TrabajoEnCurso.Contpaqi.Iniciar("LecturaAdd", (avance, cancelar) => Task.Run<object>(() =>
        {
            // Si otra computadora está sincronizando esta empresa, se espera su turno.
            avance(0, 0, "Esperando a que otra computadora termine con CONTPAQi…");
            // Waits up to two minutes for another computer to release the company. A null turn
            // aborts the job with this message. The using statement releases the turn when the job
            // ends.
            using var turno = SincronizacionAdd.Turno(empresa.BaseDatos, TimeSpan.FromMinutes(2))
                ?? throw new InvalidOperationException(
                    "Otra computadora está sincronizando esta empresa con CONTPAQi. "
                    + "Intenta en un momento o entra sin sincronizar.");

            // Stays null until the first link is read, so the first partial summary is taken as it
            // is and later ones are added to it.
            ResumenLecturaAdd? resumen = null;

            // Solo los ADD que existen y aún esperan su primera lectura.
            foreach (var enlace in enlaces.Where(e =>
                         SincronizacionAdd.Existe(e) && SincronizacionAdd.LecturaInicialPendiente(
                             empresa.BaseDatos, e)))
            {
                // The name prefix appears only when the company has more than one link, counting
                // links that are skipped.
                var etiqueta = enlaces.Count > 1 ? $"{SincronizacionAdd.Nombre(enlace)} · " : "";
                var parcial = SincronizacionAdd.LeerDelAdd(
                    empresa.BaseDatos, empresa.Rfc, usuario.Clave, enlace,
                    empresa.PeriodoDesde, new Progreso<AvanceSincronizacion>(a =>
                        avance(a.Hechos, a.Total, etiqueta + a.Texto)),
                    cancelar);
                // Field-by-field sum. For example, links with EnAdd 100 and 50 give 150, and their
                // durations add up the same way.
                resumen = resumen is null ? parcial : new ResumenLecturaAdd(
                    resumen.EnAdd + parcial.EnAdd,
                    resumen.YaEstaban + parcial.YaEstaban,
                    resumen.Nuevos + parcial.Nuevos,
                    resumen.NoEntraron + parcial.NoEntraron,
                    resumen.Duracion + parcial.Duracion);
            }

            // When no link was waiting for its first read, the job returns an all-zero summary
            // instead of null.
            return resumen ?? new ResumenLecturaAdd(0, 0, 0, 0, TimeSpan.Zero);
        }));
        // Returns at once; the reading continues in the background job.
        return null;
    }, "IniciarLectura");

    /// <summary>Todo lo que falta, en todos los enlaces de la empresa, dentro de una tarea (puede tardar).</summary>
    public string IniciarEnvio() => Puente.Ejecutar(() =>
    {
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        // A busy slot returns "ocupado" instead of raising an error.
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            return "ocupado";
        }
        try
        {
            // If an InvalidOperationException arrives while the slot is busy, another job took it
            // after the check above, and it is also reported as "ocupado". Any other exception
            // from ArrancarEnvio, such as having no links, still reaches Puente.
            ArrancarEnvio(empresa);
        }
        catch (InvalidOperationException) when (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            return "ocupado";
        }
        return null;
    }, "IniciarEnvio");

    /// <summary>
    /// Vuelve a intentar lo que el ADD rechazó y deja corriendo el envío.
    /// Devuelve cuántos eran.
    /// </summary>
    public string ReintentarRechazados() => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        // The busy check comes before the rejected items are reset, so nothing is changed while
        // another job runs.
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            throw new InvalidOperationException(
                "Ya hay una sincronización con CONTPAQi en curso. Espera a que termine.");
        }

        // Keeps the count of rejected items that were queued again; it is returned after the send
        // job starts.
        var eran = SincronizacionAdd.ReintentarRechazados(empresa.BaseDatos);

        // Se suelta la tarea anterior, ya terminada, antes de arrancar otra.
        TrabajoEnCurso.Contpaqi.Olvidar();
        ArrancarEnvio(empresa);
        return eran;
    }, "ReintentarRechazados");

    /// <summary>
    /// Manda de todos modos al ADD los CFDI que timbró Comercial y no están en su ADD,
    /// y deja corriendo el envío. Devuelve cuántos se mandaron.
    /// </summary>
    public string MandarDeTodosModos(string guidAdd, string uuidsJson) => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            throw new InvalidOperationException(
                "Ya hay una sincronización con CONTPAQi en curso. Espera a que termine.");
        }

        // A JSON null gives an empty list. Text that is not a GUID array makes Deserialize throw,
        // and a malformed guidAdd makes Guid.Parse throw, both before anything is sent.
        var uuids = JsonSerializer.Deserialize<List<Guid>>(uuidsJson) ?? new List<Guid>();

        var mandados = SincronizacionAdd.MandarDeTodosModos(
            empresa.BaseDatos, Guid.Parse(guidAdd), uuids);
        // The business log records the count actually sent, which is taken after the call above.
        BitacoraNegocio.Registrar(
            ContextoUI.RequerirUsuario().Clave, "CONTPAQi",
            $"{empresa.Rfc}: mandar de todos modos {mandados} CFDI que timbró Comercial y no están en su ADD");

        TrabajoEnCurso.Contpaqi.Olvidar();
        ArrancarEnvio(empresa);
        return mandados;
    }, "MandarDeTodosModos");

    /// <summary>
    /// Regresa al ADD lo que se fue de golpe a su papelera, o lo deja ahí.
    /// Devuelve cuántos se movieron.
    /// </summary>
    public string ResolverPapeleraMasiva(string enlace, bool regresar) => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            throw new InvalidOperationException(
                "Ya hay una sincronización con CONTPAQi en curso. Espera a que termine.");
        }

        // Moves the items back to the ADD or leaves them in the trash, and returns how many were
        // moved.
        var movidos = SincronizacionAdd.ResolverPapeleraMasiva(empresa.BaseDatos, enlace, regresar);
        var usuario = ContextoUI.RequerirUsuario();
        BitacoraNegocio.Registrar(
            usuario.Clave, "CONTPAQi",
            $"{empresa.Rfc} ({SincronizacionAdd.Nombre(enlace)}): "
            + (regresar
                ? $"regresar al ADD los {movidos} XML de la papelera"
                : "dejar en la papelera lo que faltó de golpe"));

        // Only returning items needs a send job. Leaving them in the trash ends here without
        // touching the job slot.
        if (regresar)
        {
            TrabajoEnCurso.Contpaqi.Olvidar();
            ArrancarEnvio(empresa);
        }
        return movidos;
    }, "ResolverPapeleraMasiva");

    /// <summary>Los ADD que este servidor puede ver.</summary>
    public Task<string> Adds() => Puente.EjecutarAsync(
        async () =>
        {
            Permisos.RequerirAdministrador();
            // Administrator only. The full ADD inventory is read on a thread-pool thread.
            return await Task.Run(InventarioAdd.LeerTodo);
        },
        "Adds");

    /// <summary>Ignora (o deja de ignorar) una empresa que falta y devuelve otra vez los ADD.</summary>
    public Task<string> IgnorarBase(string sistema, string baseDatos, bool ignorar) =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            // The flag changes first, then the business log entry is written, then the inventory
            // is read again so the caller gets the list with the change applied.
            await Task.Run(() => SincronizacionAdd.IgnorarBase(sistema, baseDatos, ignorar));
            BitacoraNegocio.Registrar(usuario.Clave, "CONTPAQi",
                $"{(ignorar ? "Ignorar" : "Dejar de ignorar")} la empresa {baseDatos} de {sistema} (la lista de CONTPAQi la menciona y su base no existe)");
            return await Task.Run(InventarioAdd.LeerTodo);
        },
        "IgnorarBase");

    /// <summary>Qué lleva la tarea de CONTPAQi, para el aviso y para "Ver avance".</summary>
    public string Avance() => Puente.Ejecutar(() => TrabajoEnCurso.Contpaqi.Foto, "Avance");

    /// <summary>Cancela la tarea de CONTPAQi — igual que apretar "Cancelar" en el aviso.</summary>
    public string Cancelar() => Puente.Ejecutar(() =>
    {
        // Only an administrator can cancel. Olvidar below has no permission check.
        Permisos.RequerirAdministrador();
        TrabajoEnCurso.Contpaqi.Cancelar();
        return null;
    }, "Cancelar");

    /// <summary>Suelta el nombre de la tarea terminada — igual que apretar la "×" del aviso.</summary>
    public string Olvidar() => Puente.Ejecutar(() =>
    {
        TrabajoEnCurso.Contpaqi.Olvidar();
        return null;
    }, "Olvidar");

    /// <summary>Manda a cada ADD de la empresa lo que le falte, en una tarea que puede tardar.</summary>
    private static void ArrancarEnvio(EmpresaDto empresa)
    {
        // Shared by IniciarEnvio, ReintentarRechazados, MandarDeTodosModos and
        // ResolverPapeleraMasiva. With no links it throws before any job starts.
        var enlaces = ServicioEmpresas.Enlaces(empresa.Rfc);
        if (enlaces.Count == 0)
        {
            throw new InvalidOperationException("Esta empresa no está enlazada con CONTPAQi.");
        }

        TrabajoEnCurso.Contpaqi.Iniciar("EnvioAdd", (avance, cancelar) => Task.Run<object>(() =>
        {
            avance(0, 0, "Esperando a que otra computadora termine con CONTPAQi…");
            // Same two-minute wait as the first read. The job fails with this message when the
            // turn is still held.
            using var turno = SincronizacionAdd.Turno(empresa.BaseDatos, TimeSpan.FromMinutes(2))
                ?? throw new InvalidOperationException(
                    "Otra computadora está mandando a CONTPAQi esta empresa. Intenta en un momento.");

            var resultados = new List<ResumenEnvioAdd>();
            // The reverse filter of IniciarLectura: only existing links that finished their first
            // read. Links still waiting are skipped without notice.
            foreach (var enlace in enlaces.Where(e =>
                         SincronizacionAdd.Existe(e) && !SincronizacionAdd.LecturaInicialPendiente(
                             empresa.BaseDatos, e)))
            {
                var etiqueta = enlaces.Count > 1 ? $"{SincronizacionAdd.Nombre(enlace)} · " : "";
                // Whether the company has a valid e.firma is checked again for each link, inside
                // the job.
                resultados.Add(SincronizacionAdd.EnviarAlAdd(
                    empresa.BaseDatos, empresa.Rfc, enlace,
                    new Progreso<AvanceSincronizacion>(a =>
                        avance(a.Hechos, a.Total, etiqueta + a.Texto)),
                    cancelar, DescargasBridge.TieneEFirmaVigente(empresa.Rfc)));
            }

            // The list of per-link send summaries becomes the job's result.
            return resultados;
        }));
    }

    /// <summary>
    /// Sincroniza con CONTPAQi todos los enlaces de la empresa, si ninguno espera su primera lectura.
    /// </summary>
    public string SincronizarAhora() => Puente.Ejecutar(() =>
    {
        ContextoUI.RequerirUsuario();
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();

        var enlaces = ServicioEmpresas.Enlaces(empresa.Rfc);
        // Checks run in order: no links throws; a pending first read returns "lectura"; a busy
        // slot returns "ocupado"; otherwise the result of IntentarSincronizar decides.
        if (enlaces.Count == 0)
        {
            throw new InvalidOperationException(
                "Esta empresa no está enlazada con CONTPAQi (Empresas → Editar).");
        }
        if (enlaces.Any(e =>
                SincronizacionAdd.Existe(e) && SincronizacionAdd.LecturaInicialPendiente(empresa.BaseDatos, e)))
        {
            return "lectura"; // hay que leer todo lo que ya tiene CONTPAQi antes de mandar
        }
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            return "ocupado";
        }

        // "detenida" covers every case where IntentarSincronizar started nothing, for example when
        // all links were skipped or the company has no accounting base.
        return IntentarSincronizar() ? "iniciada" : "detenida";
    }, "SincronizarAhora");

    /// <summary>
    /// La sincronización, sin que alguien apriete "Sincronizar".
    /// Devuelve si arrancó algo; no lanza — a lo más no arranca nada y lo intenta en la próxima.
    /// </summary>
    internal static bool IntentarSincronizar()
    {
        // Reads the context without the Requerir checks, so a missing user or company returns
        // false instead of throwing.
        var usuario = ContextoUI.Usuario;
        var empresa = ContextoUI.Empresa;
        // A closed company, or one without an accounting base, never starts an automatic sync.
        if (usuario is null || empresa is null || empresa.Cerrada
            || string.IsNullOrWhiteSpace(empresa.BaseContabilidad))
        {
            return false;
        }
        if (TrabajoEnCurso.Contpaqi.Ocupado)
        {
            return false;
        }

        // Any exception while preparing or starting the job is logged and turned into false.
        try
        {
            var enlaces = ServicioEmpresas.Enlaces(empresa.Rfc);

            // Los que no pueden sincronizarse no entran a la tarea; su última vuelta se anota
            // aquí mismo con el motivo, para que "Ver por qué se detiene" diga lo mismo que el aviso.
            var existentes = enlaces.Where(SincronizacionAdd.Existe)
                .ToDictionary(e => e, e => SincronizacionAdd.UsoDelEnlace(e));
            var listos = new List<string>();
            foreach (var enlace in enlaces)
            {
                // A missing link gets a run recorded with MotivoNoExiste and zero counters, and is
                // left out.
                if (!existentes.TryGetValue(enlace, out var uso))
                {
                    SincronizacionAdd.RegistrarVuelta(empresa.BaseDatos, enlace,
                        new VueltaAdd(DateTime.Now, MotivoNoExiste, 0, 0, 0, 0, 0));
                    continue;
                }
                // A link with no system is removed automatically only when another existing link
                // uses Comercial and no catalog read failed. For example, with links A (no system)
                // and B (Comercial) and no failures, A is removed.
                if (uso.Sistemas == "Sin sistema"
                    && existentes.Any(o => o.Key != enlace && o.Value.Uso.Comercial)
                    && SincronizacionAdd.FallasDeCatalogos().Count == 0)
                {
                    QuitarAbandonado(empresa, enlace);
                    continue;
                }
                // Otherwise the no-system link records either the abandoned reason or the first
                // catalog failure, and it is not synced.
                if (uso.Sistemas == "Sin sistema")
                {
                    var falla = SincronizacionAdd.FallasDeCatalogos()?.FirstOrDefault();
                    SincronizacionAdd.RegistrarVuelta(empresa.BaseDatos, enlace, new VueltaAdd(DateTime.Now,
                        falla is null
                            ? MotivoAbandonado
                            : $"No se pudo revisar qué sistema usa este ADD: la empresa {falla.Base ?? "(catálogo)"} "
                              + $"de {falla.Sistema} no se pudo leer ({falla.Mensaje}). "
                              + "No se sincroniza hasta poder revisarlo.", 0, 0, 0, 0, 0));
                    continue;
                }
                // A link still waiting for its first read records that reason and is skipped,
                // because sending requires the first read.
                if (SincronizacionAdd.LecturaInicialPendiente(empresa.BaseDatos, enlace))
                {
                    SincronizacionAdd.RegistrarVuelta(empresa.BaseDatos, enlace,
                        new VueltaAdd(DateTime.Now, MotivoLecturaPendiente, 0, 0, 0, 0, 0));
                    continue;
                }
                listos.Add(enlace);
            }
            // Nothing ready means nothing to start, and the job slot is left untouched.
            if (listos.Count == 0)
            {
                return false;
            }

            // Ocupado was false above, so any job left in the slot has finished and is released
            // before the new one starts.
            TrabajoEnCurso.Contpaqi.Olvidar();
            TrabajoEnCurso.Contpaqi.Iniciar("EnvioAdd", (avance, cancelar) => Task.Run<object>(() =>
            {
                // TimeSpan.Zero means there is no waiting. When another computer holds the turn,
                // the job returns an error object as its result instead of throwing.
                using var turno = SincronizacionAdd.Turno(empresa.BaseDatos, TimeSpan.Zero);
                if (turno is null)
                {
                    return new { error = "Otra computadora está sincronizando esta empresa." };
                }

                var resultados = new List<object>();

                // Primero se lee cada ADD; uno que falla se anota y no le quita a los demás su turno.
                var conversacion = new Dictionary<string, object>();
                // First phase. A read failure is logged, recorded as the link's last run and added
                // to the results. Cancellation is not caught and ends the whole job.
                foreach (var enlace in listos)
                {
                    try
                    {
                        conversacion[enlace] = SincronizacionAdd.LeerDelAdd(
                            empresa.BaseDatos, empresa.Rfc, usuario.Clave, enlace,
                            empresa.PeriodoDesde, Avance(enlace), cancelar);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Bitacora.Log.Warning(ex, "No se pudo leer el ADD del enlace {Enlace} de {Base}", enlace, empresa.BaseDatos);
                        SincronizacionAdd.RegistrarVuelta(empresa.BaseDatos, enlace,
                            new VueltaAdd(DateTime.Now, "No se pudo leer su ADD: " + ex.Message, 0, 0, 0, 0, 0));
                        resultados.Add(new { enlace, error = ex.Message });
                    }
                }

                // Second phase, only for links whose read succeeded. A send failure is logged and
                // reported, but no run is recorded for it.
                foreach (var enlace in listos.Where(conversacion.ContainsKey))
                {
                    try
                    {
                        var envio = SincronizacionAdd.EnviarAlAdd(
                            empresa.BaseDatos, empresa.Rfc, enlace, Avance(enlace), cancelar,
                            DescargasBridge.TieneEFirmaVigente(empresa.Rfc));
                        resultados.Add(new { enlace, conversacion = conversacion[enlace], envio });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Bitacora.Log.Warning(ex, "No se pudo mandar al ADD del enlace {Enlace} de {Base}", enlace, empresa.BaseDatos);
                        resultados.Add(new { enlace, error = ex.Message });
                    }
                }

                try
                {
                    // Runs after both phases and is given all of the company's links, not just the
                    // ready ones. A failure is only logged.
                    SincronizacionAdd.ActualizarEspejoPolizas(
                        empresa.BaseDatos, SincronizacionAdd.EnlaceConContabilidad(enlaces));
                }
                catch (Exception ex)
                {
                    Bitacora.Log.Warning(ex, "No se pudo actualizar el espejo de pólizas");
                }

                try
                {
                    // Same treatment for the Comercial and Nóminas mirror: a failure does not
                    // change the result of the job.
                    EspejoSistemas.Actualizar(empresa.BaseDatos, enlaces, empresa.Rfc);
                }
                catch (Exception ex)
                {
                    Bitacora.Log.Warning(ex, "No se pudo actualizar el estatus de Comercial y Nóminas");
                }

                // The result mixes error entries and successful read-and-send entries, one or two
                // per link.
                return resultados;

                // El avance, con el nombre del enlace cuando la empresa tiene más de uno.
                Progreso<AvanceSincronizacion> Avance(string enlace)
                {
                    // The link name is prefixed to the progress text only when the company has
                    // more than one link.
                    var nombre = enlaces.Count > 1
                        ? SincronizacionAdd.Nombre(enlace) + " · " : "";
                    return new Progreso<AvanceSincronizacion>(a =>
                        avance(a.Hechos, a.Total, nombre + a.Texto));
                }
            }));
            // True means a job was started, not that the sync succeeded.
            return true;
        }
        catch (Exception ex)
        {
            Bitacora.Log.Warning(ex, "No se pudo sincronizar con CONTPAQi");
            return false;
        }
    }

    /// <summary>Quita del conector un enlace que se quedó sin sistema, y refresca la empresa abierta.</summary>
    private static void QuitarAbandonado(EmpresaDto empresa, string enlace)
    {
        try
        {
            // Removes the link for the company's RFC, then reloads the cached open company if it
            // is the same one. A failure is only logged, so the automatic loop keeps going.
            ServicioEmpresas.QuitarEnlaceAbandonado(empresa.Rfc, enlace);
            if (ContextoUI.Empresa?.Id == empresa.Id)
            {
                ContextoUI.Empresa = ServicioEmpresas.Obtener(empresa.Id);
            }
        }
        catch (Exception ex)
        {
            Bitacora.Log.Warning(ex, "No se pudo quitar el enlace {Enlace} que ya no usa ningún sistema", enlace);
        }
    }
}
