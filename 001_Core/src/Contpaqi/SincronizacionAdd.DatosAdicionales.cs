using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Core.Revision;
using Core.Sat;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

/// <summary>
/// Manda a <b>Datos Adicionales</b> de CONTPAQi lo que ya se sabe de cada CFDI y
/// marca como cancelados los que el SAT reporta cancelados.
/// <para>
/// Si la revisión ya encontró que el CFDI no se debe mandar a la contabilidad
/// (una regla que impide mandarlo), o si el SAT no lo reporta vigente, el CFDI
/// queda retenido con el mensaje de por qué. Un CFDI que el SAT reporta
/// cancelado sí se manda, ya marcado como cancelado, en cuanto la descarga del
/// SAT traiga la fecha de cancelación.
/// </para>
/// <para>
/// El programa revisa por sí mismo los CFDI de lotes Manual o Periodo que no se
/// han revisado en este proceso antes de decidir
/// (<see cref="ServicioRevisionSellos.RevisarDeNuevo"/>, una sola vez por UUID
/// por proceso).
/// </para>
/// </summary>
public static partial class SincronizacionAdd
{
    /// <summary>
    /// De los UUID de un lote, cuáles no se deben mandar a Datos Adicionales y por
    /// qué. Solo se consideran los CFDI de lotes Manual o Periodo; se revisan de
    /// nuevo los que no se han revisado en este proceso, se retienen los que tienen
    /// hallazgos de reglas que impiden mandarlos y los que el SAT no confirma
    /// vigentes (a lo más 100 se consultan al SAT en cada corrida).
    /// Devuelve solo los que no se deben mandar; los demás pueden mandarse.
    /// </summary>
    private static Dictionary<Guid, string> Retener(string baseDatos, List<Guid> pendientes, bool consultarSat, CancellationToken cancelar)
    {
        var motivos = new Dictionary<Guid, string>();
        // An empty batch holds nothing and reviews nothing.
        if (pendientes.Count == 0) return motivos; // nada que retener ni revisar

        List<Guid> estrictos;
        using (var d = EmpresaDbContext.Crear(baseDatos))
        {
            estrictos = d.Comprobantes.AsNoTracking()
                .Join(d.Lotes.AsNoTracking(), c => c.LoteId, l => l.Id, (c, l) => new { c.Uuid, l.Origen })
                .Where(h => pendientes.Contains(h.Uuid) && (h.Origen == "Manual" || h.Origen == "Periodo"))
                .Select(h => h.Uuid).ToList();
        }
        // Only Manual or Periodo batches can be held, so with none of them everything may be sent.
        if (estrictos.Count == 0) return motivos;

        var revisados = RevisadosEnEsteProceso.GetOrAdd(baseDatos, _ => new HashSet<Guid>());
        List<Guid> porRevisar;
        // The set is shared by every caller for the same database, so it is locked for each read
        // and write. UUIDs are added only after RevisarDeNuevo returns, so if it throws they stay
        // unreviewed and are reviewed again on the next call.
        lock (revisados) porRevisar = estrictos.Where(u => !revisados.Contains(u)).ToList();
        if (porRevisar.Count > 0)
        {
            ServicioRevisionSellos.RevisarDeNuevo(baseDatos, porRevisar, cancelar);
            lock (revisados) revisados.UnionWith(porRevisar);
        }

        Dictionary<Guid, (string Estado, DateTime FechaConsulta, DateTime? FechaCancelacion)> estatus;
        using (var de = EmpresaDbContext.Crear(baseDatos))
        {
            var reglasConMotivos = ValidadorSello.ReglasQueImpidenMandar;
            var hallazgosEstrictos = de.Hallazgos.AsNoTracking()
                .Where(h => h.Uuid != null && estrictos.Contains(h.Uuid.Value) && reglasConMotivos.Contains(h.Regla))
                .Select(h => new { Uuid = h.Uuid.Value, h.Gravedad, h.Mensaje })
                .AsEnumerable()
                .OrderBy(h => h.Gravedad == "Grave" ? 0 : 1); // el más grave manda el texto de "por qué"
            foreach (var h in hallazgosEstrictos)
                motivos.TryAdd(h.Uuid, $"No se manda a CONTPAQi: {h.Mensaje}");

            estatus = de.EstatusSat.AsNoTracking()
                .Where(e => estrictos.Contains(e.Uuid))
                .ToDictionary(e => e.Uuid, e => (e.Estado, e.FechaConsulta, e.FechaCancelacion));
        }

        var hace1h = DateTime.Now.AddHours(-1);
        // Ask the SAT only about UUIDs not already held, and only if they have no status or a
        // status other than Vigente or Cancelado last checked over an hour ago. At most 100 are
        // asked per call; the rest wait for a later call.
        var aConsultar = estrictos.Where(u =>
            !motivos.ContainsKey(u)
            && (!estatus.TryGetValue(u, out var d) || (d.Estado != "Vigente" && d.Estado != "Cancelado" && d.FechaConsulta < hace1h)))
            .Take(100).ToList();
        if (consultarSat && aConsultar.Count > 0)
        {
            // This blocks until the query finishes, so the decision below sees the new status.
            ServicioEstatusSat.ConsultarEstosAsync(baseDatos, aConsultar, cancelar).GetAwaiter().GetResult();
            using var ds = EmpresaDbContext.Crear(baseDatos);
            // Only the queried UUIDs are reloaded, overwriting what was read before the query.
            foreach (var e in ds.EstatusSat.AsNoTracking().Where(e => aConsultar.Contains(e.Uuid)))
                estatus[e.Uuid] = (e.Estado, e.FechaConsulta, e.FechaCancelacion);
        }
        foreach (var u in estrictos.Where(u => !motivos.ContainsKey(u)))
        {
            // It passes if it is Vigente, or Cancelado with a cancellation date. Cancelado without
            // a date stays held.
            if (estatus.TryGetValue(u, out var d) && (d.Estado == "Vigente" || (d.Estado == "Cancelado" && d.FechaCancelacion != null))) continue;
            motivos[u] = estatus.TryGetValue(u, out d)
                ? (d.Estado == "Cancelado"
                    ? "El SAT lo reporta cancelado: se manda a CONTPAQi ya marcado como cancelado en cuanto la descarga del SAT traiga la fecha de cancelación."
                    : $"Se manda a CONTPAQi en cuanto el SAT confirme que existe (hoy responde: {d.Estado}; se vuelve a preguntar cada hora).")
                : (consultarSat
                    ? "Se manda a CONTPAQi en cuanto el SAT confirme que está vigente (consulta de estatus en curso)."
                    : "Se manda a CONTPAQi en cuanto el SAT confirme que está vigente; para preguntarle hace falta la e.firma vigente de la empresa.");
        }
        return motivos;
    }

    /// <summary>
    /// Registra los retenidos: los UUID nuevos y los que cambiaron de motivo quedan
    /// como «Retenido» con ese motivo (hasta 500 caracteres), y los retenidos que ya
    /// no tienen motivo dejan de estarlo.
    /// </summary>
    private static void ActualizarRetenidos(string baseDatos, Guid guidAdd, Dictionary<Guid, string> motivos)
    {
        using var de = EmpresaDbContext.Crear(baseDatos);
        const string retenido = "Retenido";
        // Los retenidos que ya no tienen motivo dejan de estarlo.
        foreach (var e in de.EnviosAdd.Where(e => e.Resultado == retenido && e.GuidAdd == guidAdd).ToList()
                     .Where(e => !motivos.ContainsKey(e.Uuid)))
            de.EnviosAdd.Remove(e);
        // This also finds rows with other results. Those rows are overwritten to Retenido below.
        var existentes = de.EnviosAdd.Where(e => e.GuidAdd == guidAdd && motivos.Keys.Contains(e.Uuid)).ToDictionary(e => e.Uuid);
        foreach (var (uuid, motivo) in motivos)
        {
            if (!existentes.TryGetValue(uuid, out var e))
                de.EnviosAdd.Add(e = new EnvioAdd { Uuid = uuid, GuidAdd = guidAdd });
            else if (e.Resultado == retenido && e.Detalle == (motivo.Length > 500 ? motivo[..500] : motivo))
                continue;
            e.Resultado = retenido;
            e.Detalle = motivo.Length > 500 ? motivo[..500] : motivo;
            e.Fecha = DateTime.Now;
        }
        // Removals, additions and changes are saved together in one call.
        de.SaveChanges();
    }

    private static int MarcarCanceladas(string baseDatos, SqlConnection cn, EmpresaAdd add, UsoAdd uso, TimbradosAdd timbrados,
        Dictionary<Guid, string> enAdd, IProgress<AvanceSincronizacion>? avance, CancellationToken cancelar, bool textoComercial)
    {
        List<(Guid uuid, DateTime fechaCancelacion, string esCancelable, string? estatusCancelacion)> pendientes;
        using (var d = EmpresaDbContext.Crear(baseDatos))
        {
            var emitidos = d.Comprobantes.AsNoTracking().Select(c => new { c.Uuid, c.Emitido })
                .ToDictionary(c => c.Uuid, c => c.Emitido);
            var nuestros = d.EnviosAdd.AsNoTracking().Where(e => e.GuidAdd == add.GuidAdd && e.Resultado == "Cargado")
                .Select(e => e.Uuid).ToHashSet();
            // Only cancellations with a date are taken, and only UUIDs listed in enAdd whose state
            // there is not yet Cancelado.
            pendientes = d.EstatusSat.AsNoTracking().Where(s => s.Estado == "Cancelado" && s.FechaCancelacion != null)
                .Select(s => new { s.Uuid, s.FechaCancelacion, s.EsCancelable, s.EstatusCancelacion, s.Emitido })
                .AsEnumerable()
                .Where(s => enAdd.TryGetValue(s.Uuid, out var estado) && estado != "Cancelado")
                .Where(s => nuestros.Contains(s.Uuid) || uso.SeMarcaCancelado(emitidos.TryGetValue(s.Uuid, out var em) ? em : s.Emitido ?? true, timbrados.PorComercial(s.Uuid), timbrados.PorNominas(s.Uuid)))
                .Select(s => (s.Uuid, s.FechaCancelacion!.Value, s.EsCancelable, estatusCancelacion: textoComercial ? TextoCancelacion(s.EstatusCancelacion) : null)).ToList();
        }

        var hechas = 0;
        foreach (var (uuid, fecha, cancelable, estatusCan) in pendientes)
        {
            cancelar.ThrowIfCancellationRequested();
            // Progress is reported before each item, so the last report shows one fewer than the
            // total at most.
            avance?.Report(new AvanceSincronizacion("Cancelaciones", hechas, pendientes.Count, "Marcando cancelados en CONTPAQi…"));
            var r = CargadorAdd.MarcarCancelado(cn, add, uuid.ToString(), fecha, cancelable, false, false, estatusCan);
            // Only results of Cargado are counted. Other results are neither counted nor recorded
            // here.
            if (r.Resultado == ResultadoCargaAdd.Cargado) hechas++;
        }
        return hechas;
    }

    /// <summary>
    /// Texto que se manda como estatus de cancelación (hasta 100 caracteres).
    /// Vacío o en blanco lo manda como «Cancelado».
    /// </summary>
    public static string TextoCancelacion(string? estatusCancelacion)
    {
        var texto = (estatusCancelacion ?? "").Trim();
        // A 130-character text is sent as its first 100 characters.
        return texto.Length == 0 ? "Cancelado" : (texto.Length <= 100 ? texto : texto[..100]);
    }
}
