using Microsoft.Data.SqlClient;
using Core.Cargas;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Core.Contpaqi;

/// <summary>Mandar a CONTPAQi los XML que se bajaron con este Core.</summary>
public static partial class SincronizacionAdd
{
    /// <summary>
    /// Sends stored XML into the company's ADD and returns a summary. Expected stops (read-only,
    /// sending off, no backup) return a summary with a message instead of throwing. The only throw
    /// here is when the initial read of CONTPAQi was never recorded.
    /// </summary>
    private static ResumenEnvioAdd Enviar(string baseDatos, string rfcEmpresa, string baseContabilidad, IProgress<AvanceSincronizacion>? avance, CancellationToken cancelar, bool consultarSat)
    {
        var arranco = DateTime.Now;
        var add = Validar(baseContabilidad, rfcEmpresa);
        AsegurarEstado(baseDatos, baseContabilidad, add);
        if (Leer(baseDatos, ClaveDelEnlace(ClaveLecturaInicial, baseContabilidad)) == null)
            throw new InvalidOperationException("Primero hay que leer lo que ya tiene CONTPAQi.");
        var config = ConfiguracionEnvio(baseDatos, baseContabilidad);
        var uso = UsoDe(add.GuidAdd);
        // Keeps the usage from before the doubt override below. SoloComercial and the Comercial
        // flag passed to MarcarCanceladas are taken from this, not from the widened uso.
        var usoInicial = uso;

        // En modo solo-lectura NO se envía: se escribiría al ADD de la otra instancia, lo que es justo el problema (dos
        // PCs con pasos distintos sobre el mismo repositorio). Esta instancia lee, comprueba la vigencia y se queda quieta.
        if (!uso.SePuedeEscribir)
            return new ResumenEnvioAdd(0, 0, 0, 0, 0, null, DateTime.Now - arranco, 0, 0,
                $"Este ADD es de {(string.IsNullOrEmpty(config.Sistemas) ? "ningún sistema" : config.Sistemas)}: solo se leen sus XML, no se les escribe nada.");
        if (!config.Activo)
            return new ResumenEnvioAdd(0, 0, 0, 0, 0, null, DateTime.Now - arranco, 0, 0,
                config.Decidido ? "El envío a CONTPAQi está apagado para esta empresa."
                                : "Falta que un administrador autorice mandar a CONTPAQi.");

        var duda = DudaDelAdd(add.GuidAdd);
        // With doubt, both systems count as users. Timbrados is then not read, so
        // timbrados.Comercial is null and every emitted, unauthorized candidate is held.
        if (duda != null) uso = uso with { Comercial = true, Nominas = true };
        using var cargador = Conectar();
        CargadorAdd.PrepararSesion(cargador);

        // El backup es a nivel de instancia (MSDB), fuera de la transacción de escritura que abre la carga.
        var respaldo = Leer(baseDatos, ClaveDelEnlace(ClaveRespaldo, baseContabilidad));
        // The backup is done once per accounting base. After a backup name is stored, later runs
        // skip this block.
        if (respaldo == null)
        {
            var ultimoFallo = Leer(baseDatos, ClaveDelEnlace(ClaveRespaldoFallo, baseContabilidad))?.Split('|', 2);
            // A failure is stored as "time|message". Within 6 hours nothing is tried, so each pass
            // does not retry the backup. Example: a failure at 09:15 is retried from 15:15. A
            // missing or unparseable record means the backup is tried now.
            if (ultimoFallo is [_, _] && DateTime.TryParse(ultimoFallo[0], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var fechaFallo) && DateTime.Now - fechaFallo < TimeSpan.FromHours(6))
            {
                return new ResumenEnvioAdd(0, 0, 0, 0, 0, null, DateTime.Now - arranco, 0, 0,
                    $"No se pudo respaldar el ADD de CONTPAQi ({ultimoFallo[1]}). Sin respaldo no se le escribe nada; se vuelve a intentar a las {fechaFallo.AddHours(6):HH:mm}.");
            }
            avance?.Report(new AvanceSincronizacion("Respaldo", 0, 0, "Respaldando el ADD de CONTPAQi antes de escribir…"));
            try { respaldo = Respaldar(cargador, add, baseDatos); }
            catch (Exception alEscribir) when (alEscribir is SqlException or InvalidOperationException)
            {
                // SQL Express no guarda backups y un disco lleno tampoco es algo que este Core pueda arreglar: se avisa y
                // se reintenta sin tirarle a nada con cada pasada del servicio.
                Guardar(baseDatos, ClaveDelEnlace(ClaveRespaldoFallo, baseContabilidad), $"{DateTime.Now:s}|{(alEscribir.Message.Length > 300 ? alEscribir.Message[..300] : alEscribir.Message)}");
                Bitacora.Log.Warning(alEscribir, "No se pudo respaldar el ADD {Add} antes de mandarle XML", add.GuidAdd);
                return new ResumenEnvioAdd(0, 0, 0, 0, 0, null, DateTime.Now - arranco, 0, 0,
                    $"No se pudo respaldar el ADD de CONTPAQi: {alEscribir.Message} Sin respaldo no se le escribe nada; se vuelve a intentar en 6 horas.");
            }
            // Stored only after Respaldar returns, so a failed backup is tried again on a later
            // pass.
            Guardar(baseDatos, ClaveDelEnlace(ClaveRespaldo, baseContabilidad), respaldo);
        }

        // Qué hay ya en el ADD.
        var metadata = add.DocumentosMetadata?.Replace("]", "]]");
        var enAdd = new Dictionary<Guid, string?>();
        // A UUID that appears more than once keeps the status of the last row read.
        using (var q = new SqlCommand($@"SELECT c.UUID, d.MetadataEstatusApp FROM [{metadata}].dbo.Comprobante c
                JOIN [{metadata}].dbo.Documento d ON d.GuidDocument = c.GuidDocument WHERE c.UUID IS NOT NULL", cargador) { CommandTimeout = 600 })
        using (var r = q.ExecuteReader())
            while (r.Read()) enAdd[r.GetGuid(0)] = r.IsDBNull(1) ? null : r.GetString(1);

        AnotarVistos(baseDatos, add.GuidAdd, enAdd.Keys);
        var timbrados = duda != null ? new TimbradosAdd(null, null) : LeerTimbrados(cargador, rfcEmpresa, add.GuidAdd, uso);
        var paraPapelera = new List<Guid>();
        var retenerPorContabilidad = new List<Guid>();
        var dudaContabilidad = usoInicial.SoloComercial ? DudaDeContabilidad(add.GuidAdd) : null;

        List<Guid> pendiente, retenerComercial, desaparecidos;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // Los rechazados por un XML que llegó incompleto (fnBase64, COMPRESS) se reintentan: ese rechazo no es definitivo.
            var reabiertos = db.EnviosAdd.Where(e => e.GuidAdd == add.GuidAdd && e.Resultado == "Rechazado" && (e.Detalle != null) && (e.Detalle.Contains("fnBase64") || e.Detalle.Contains("COMPRESS")))
                .ExecuteDelete(db);
            if (reabiertos > 0)
                Bitacora.Log.Information("{N} rechazados por la falta de fnBase64 vuelven a quedar pendientes en {Base}", reabiertos, baseDatos);
            // Results in SinReintento are not tried again, except NoSoportado, which stays a
            // candidate on every run.
            var noReintentar = db.EnviosAdd.AsNoTracking().Where(e => e.GuidAdd == add.GuidAdd && SinReintento.Contains(e.Resultado) && e.Resultado != "NoSoportado")
                .Select(e => e.Uuid).ToHashSet();
            // Lo que alguna vez estuvo en este ADD: lo mandó este Core, lo leyó de CONTPAQi o lo vio ahí.
            var estuvo = db.EnviosAdd.AsNoTracking().Where(e => e.GuidAdd == add.GuidAdd && (e.Resultado == "Cargado" || e.Resultado == "Duplicado")).Select(e => e.Uuid)
                .Concat(db.Comprobantes.AsNoTracking().Join(db.Lotes.AsNoTracking(), c => c.LoteId, l => l.Id,
                        (c, l) => new { c, l })
                    .Where(x => x.l.Origen == "Contpaqi" && (x.l.GuidAdd == null || x.l.GuidAdd == add.GuidAdd))
                    .Select(x => x.c.Uuid))
                .Concat(db.ControlesAdd.AsNoTracking().Where(c => c.GuidAdd == add.GuidAdd && c.Visto != null).Select(c => c.Uuid))
                .ToHashSet();
            var vigentes = db.EstatusSat.AsNoTracking().Where(e => e.Estado == "Vigente").Select(e => e.Uuid).ToHashSet();
            var enPapelera = db.EnviosAdd.AsNoTracking()
                .Where(e => e.GuidAdd == add.GuidAdd && (e.Resultado == Papelera || e.Resultado == PapeleraVencida))
                .Select(e => e.Uuid).ToHashSet();
            // Filtering against the local sets happens in memory after AsEnumerable. Oldest dates
            // come first, so they are sent first.
            var candidatos = db.Comprobantes.AsNoTracking()
                .Where(c => config.Todo || c.Fecha >= config.Desde)
                .OrderBy(c => c.Fecha)
                .Select(c => new { c.Uuid, c.Emitido, c.Tipo })
                .AsEnumerable()
                .Where(c => !enAdd.ContainsKey(c.Uuid) && !noReintentar.Contains(c.Uuid) && !enPapelera.Contains(c.Uuid))
                .ToList();
            var autorizados = db.ControlesAdd.AsNoTracking().Where(c => c.GuidAdd == add.GuidAdd && c.Autorizado != null).Select(c => c.Uuid).ToHashSet();
            // Lo que timbró Comercial y no está en este ADD no se manda suelto, salvo que un administrador lo autorice.
            retenerComercial = candidatos
                .Where(c => c.Emitido && !autorizados.Contains(c.Uuid) && (timbrados.Comercial == null || timbrados.Comercial.ContainsKey(c.Uuid)))
                .Select(c => c.Uuid).ToList();
            var sueltos = candidatos.Select(c => c.Uuid).Except(retenerComercial).ToList();
            if (usoInicial.SoloComercial)
            {
                // On a Comercial-only ADD, items that timbrados reports as replaced are never
                // sent. They go to the trash, or are held with the contabilidad doubt as the
                // reason when that doubt exists.
                var soloReempl = sueltos.Where(timbrados.Reemplazado).ToList();
                sueltos = sueltos.Except(soloReempl).ToList();
                if (dudaContabilidad == null) paraPapelera = soloReempl; else retenerPorContabilidad = soloReempl;
            }
            var canceladosConFecha = db.EstatusSat.AsNoTracking().Where(e => e.Estado == "Cancelado" && e.FechaCancelacion != null).Select(e => e.Uuid).ToHashSet();
            // Lo que estuvo en el ADD y ya no está solo se regresa con el estatus del SAT confirmado.
            pendiente = sueltos.Where(u => !estuvo.Contains(u) || vigentes.Contains(u) || canceladosConFecha.Contains(u)).ToList();
            // These were in the ADD, are gone now, and have no confirmed SAT status. They stay out
            // of sending until a later run finds them Vigente or Cancelado with a date.
            desaparecidos = sueltos.Except(pendiente).ToList();
        }

        AlaPapelera(baseDatos, baseContabilidad, add.GuidAdd, paraPapelera);

        avance?.Report(new AvanceSincronizacion("Enviar", 0, 0, "Revisando lo que se subió a mano…"));
        // Retenidos is keyed by UUID, so the reasons assigned below overwrite any earlier reason
        // for the same item.
        var retenidos = Retener(baseDatos, pendiente, consultarSat, cancelar);
        pendiente = pendiente.Where(u => !retenidos.ContainsKey(u)).ToList();
        foreach (var u in retenerComercial)
        {
            var timbro = timbrados.Comercial?.GetValueOrDefault(u);
            retenidos[u] = timbro == null
                ? duda ?? "No se pudo leer Comercial para saber si lo timbró él; se vuelve a revisar en la siguiente vuelta."
                : $"Comercial lo timbró ({timbro}) pero no está en este ADD. No se manda para no dejarlo suelto, sin su documento: revísalo en Comercial. Si ahí lo recuperan, sale solo de esta lista; si no, un administrador puede mandarlo de todos modos.";
        }
        // Here dudaContabilidad is never null, because retenerPorContabilidad is only filled when it is
        // set.
        foreach (var u in retenerPorContabilidad) retenidos[u] = dudaContabilidad;

        // Lo que estuvo en el ADD y se fue (un respaldo restaurado) se le pregunta al SAT si sigue vigente, capado por vuelta.
        if (consultarSat && desaparecidos.Count > 0)
            try { Sat.ServicioEstatusSat.ConsultarEstosAsync(baseDatos, desaparecidos.Take(100).ToList(), cancelar).GetAwaiter().GetResult(); }
            catch (Exception alConsultar) when (alConsultar is not OperationCanceledException)
            { Bitacora.Log.Warning(alConsultar, "No se pudo consultar al SAT el estatus de lo que faltó en el ADD de {Base}", baseDatos); }
        // Every item in desaparecidos is held on this run, even those beyond the 100 sent to
        // the SAT.
        foreach (var u in desaparecidos)
            retenidos[u] = consultarSat
                ? "Estuvo en el ADD y ya no está (¿restauraron un respaldo?). Se regresa en cuanto el SAT confirme su estatus."
                : "Estuvo en el ADD y ya no está (¿restauraron un respaldo?). Se regresa en cuanto se sepa su estatus en el SAT; para preguntarle hace falta la e.firma vigente de la empresa.";

        // Held items and their reasons are saved before any loading starts.
        ActualizarRetenidos(baseDatos, add.GuidAdd, retenidos);

        int subidos = 0, duplicados = 0, porReintentar = 0, fallos = 0;
        for (var i = 0; i < pendiente.Count; i++)
        {
            var uuid = pendiente[i];
            cancelar.ThrowIfCancellationRequested();
            // Progress is reported at 0, 25, 50…. The final "Listo." report covers the end.
            if (i % 25 == 0 && avance != null)
                avance.Report(new AvanceSincronizacion("Enviar", i, pendiente.Count, $"Mandando a CONTPAQi: {i:N0} de {pendiente.Count:N0}"));
            CargaAdd resultado;
            try
            {
                byte[]? contenido;
                // A short-lived context per item keeps only one XML blob in hand at a time.
                using (var db = EmpresaDbContext.Crear(baseDatos))
                    contenido = db.Xmls.AsNoTracking().Where(x => x.Uuid == uuid).Select(x => x.Contenido).FirstOrDefault();
                resultado = contenido == null
                    ? new CargaAdd(ResultadoCargaAdd.Rechazado, null, "No está el XML guardado.")
                    : CargadorAdd.Cargar(cargador, add, AlmacenXml.Abrir(baseDatos, contenido));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation becomes Rechazado and is recorded, so one bad
                // XML does not stop the rest.
                Bitacora.Log.Warning(ex, "No se pudo mandar {Uuid} a CONTPAQi", uuid);
                resultado = new CargaAdd(ResultadoCargaAdd.Rechazado, null, $"No se cargó {uuid}: {ex.Message}");
            }
            switch (resultado.Resultado)
            {
                // Adding to enAdd lets the authorization cleanup and MarcarCanceladas see what was
                // just loaded.
                case ResultadoCargaAdd.Cargado: subidos++; enAdd[uuid] = null; break;
                case ResultadoCargaAdd.Reintentar: porReintentar++; break; // CONTPAQi se puso quisquilloso: no quedó nada
                case ResultadoCargaAdd.Duplicado: duplicados++; break;     // ya venía: queda guardado
                default: fallos++; break;
            }
            // Each result is recorded right away, so a cancellation keeps what was already done.
            Anotar(baseDatos, uuid, add.GuidAdd, resultado);
        }

        // Una autorización se usa una sola vez: lo que ya está en el ADD deja de estar autorizado.
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // This covers both what was already in the ADD and what this run loaded.
            var dentro = enAdd.Keys.ToHashSet();
            foreach (var control in db.ControlesAdd.Where(c => c.GuidAdd == add.GuidAdd && c.Autorizado != null)
                         .AsEnumerable().Where(c => dentro.Contains(c.Uuid)).ToList())
                control.Autorizado = null;
            db.SaveChanges();
        }

        var marcadas = MarcarCanceladas(baseDatos, cargador, add, uso, timbrados, enAdd, avance, cancelar, usoInicial.Comercial);
        var reparados = RepararRelacionados(baseDatos, cargador, add, cancelar, uso, timbrados);

        avance?.Report(new AvanceSincronizacion("Enviar", pendiente.Count, pendiente.Count, "Listo."));
        // The total counts pendiente after held items were removed.
        return new ResumenEnvioAdd(pendiente.Count, subidos, duplicados, fallos, marcadas, respaldo, DateTime.Now - arranco,
            desaparecidos.Count, reparados, null, Reintentar: porReintentar, Retenidos: retenidos.Count);
    }
}
