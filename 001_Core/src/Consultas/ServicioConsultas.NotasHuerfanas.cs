/*
 * Reports and flags credit notes (type "E" comprobantes) that do not point to a usable invoice.
 * NotasHuerfanas only reads: it drops notes whose UUID is cancelled in EstatusSat and classifies
 * each remaining note by whether its related UUIDs are loaded. For notes with no relation at all,
 * it suggests up to five type "I" invoices from the same counterparty.
 * ObservarNotasHuerfanasYaCargadas stores a "Grave" Hallazgo for each note without relations, then
 * saves a marker parameter so later calls return at once. Each method creates and disposes its own
 * context.
 */
using System.Globalization;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

public static partial class ServicioConsultas
{
    // Notas de crédito de un cierre que no relacionan ninguna factura (el nodo
    // cfdi:CfdiRelacionados falta o viene vacío) o cuyas facturas relacionadas no están
    // cargadas. Sin la relación no se sabe a qué factura acreditan. Solo lectura: informa, no toca nada.
    public static List<NotaHuerfanaDto> NotasHuerfanas(string baseDatos, bool? emitido = null, DateTime? desde = null)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);
        var cancelados = ctx.EstatusSat.AsNoTracking()
            .Where(e => e.Estado == "Cancelado")
            .Select(e => e.Uuid).ToHashSet();
        // The cancelled filter runs in memory after the first ToList, so every type E row that
        // passes the other filters is loaded first.
        var notas = ctx.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == "E" && (emitido == null || c.Emitido == emitido) && (desde == null || c.Fecha >= desde))
            .ToList()
            .Where(c => !cancelados.Contains(c.Uuid))
            .ToList();
        // Returning early skips the relation and invoice queries entirely.
        if (notas.Count == 0) return new();

        var ids = notas.Select(c => c.Uuid).ToList();
        var relaciones = ctx.Relaciones.AsNoTracking()
            .Where(r => ids.Contains(r.Uuid))
            .ToList()
            .ToLookup(r => r.Uuid, r => r.UuidRelacionado);
        var relacionadas = relaciones.SelectMany(g => g).Distinct().ToList();
        var cargadas = ctx.Comprobantes.AsNoTracking()
            .Where(c => relacionadas.Contains(c.Uuid))
            .Select(c => c.Uuid).ToHashSet();
        // Only related UUIDs that are not loaded are passed here, and the result is read per
        // missing UUID when each row is built.
        var sobre = SobreFaltantes(ctx, baseDatos, relacionadas.Where(u => !cargadas.Contains(u)).ToList());

        var sinRelacion = notas.Where(c => !relaciones.Contains(c.Uuid)).ToList();
        // The counterparty is the receptor for emitted notes and the emisor otherwise, and
        // invoices are fetched only for notes with no relation at all.
        var rfcs = sinRelacion.Select(c => c.Emitido ? c.RfcReceptor : c.RfcEmisor).Distinct().ToList();
        var facturas = rfcs.Count != 0
            ? ctx.Comprobantes.AsNoTracking()
                .Where(c => c.Tipo == "I" && (rfcs.Contains(c.RfcEmisor) || rfcs.Contains(c.RfcReceptor)))
                .Select(c => new FacturaPosible(c.Uuid, c.Serie, c.Folio, c.Fecha, c.Total, c.Moneda, c.Emitido, c.RfcEmisor, c.RfcReceptor))
                .ToList()
                .Where(x => !cancelados.Contains(x.Uuid))
                .ToList()
            : new List<FacturaPosible>();

        var lista = new List<NotaHuerfanaDto>();
        foreach (var n in notas.OrderBy(c => c.Fecha))
        {
            var rel = relaciones[n.Uuid].Distinct().ToList();
            var faltantes = rel.Where(u => !cargadas.Contains(u)).ToList();
            // Example: a note relating A and B with only A loaded gets "Algunas…" and faltantes
            // [B]. With neither loaded it gets "Las facturas…", and with both loaded the note is
            // skipped.
            var motivo = rel.Count == 0 ? "No relaciona ninguna factura"
                : faltantes.Count > 0
                    ? (faltantes.Count == rel.Count
                        ? "Las facturas que relaciona no están cargadas"
                        : "Algunas facturas que relaciona no están cargadas")
                    : null;
            if (motivo is null) continue;

            string? posibles = null;
            if (rel.Count == 0)
            {
                var tercero = n.Emitido ? n.RfcReceptor : n.RfcEmisor;
                // Candidates must share direction and counterparty, ranked by day distance, then
                // by total difference. Example: for a note on day 10 for 100, invoices on day 8
                // for 90 and day 12 for 100 tie at 2 days, and the second ranks first.
                var candidatas = facturas
                    .Where(x => x.Emitido == n.Emitido && (x.Emitido ? x.RfcReceptor : x.RfcEmisor) == tercero)
                    .OrderBy(x => Math.Abs((x.Fecha - n.Fecha).TotalDays))
                    .ThenBy(x => Math.Abs(x.Total - n.Total))
                    .Take(5)
                    .Select(x => $"{x.Serie}{x.Folio} ({x.Fecha:dd/MM/yyyy}, {x.Total:N2} {x.Moneda})")
                    .ToList();
                posibles = candidatas.Count == 0 ? "Sin facturas posibles cargadas" : string.Join(" · ", candidatas);
            }

            lista.Add(new NotaHuerfanaDto(n.Uuid, n.Serie, n.Folio, n.Fecha, n.Emitido,
                n.Emitido ? n.RfcReceptor : n.RfcEmisor,
                n.Emitido ? n.NombreReceptor : n.NombreEmisor, n.Total, n.Moneda, motivo,
                faltantes.Count == 0 ? null : string.Join(", ", faltantes.Select(u => u.ToString())),
                posibles,
                faltantes.Count == 0 ? null : string.Join(" ", faltantes.Select(u => sobre.TryGetValue(u, out var s) ? s : ""))));
        }
        return lista;
    }

    // Deja como hallazgo grave cada nota de crédito ya cargada que no relaciona ninguna factura.
    // Corre una sola vez por base: la marca queda en el parámetro "Revision.NotasHuerfanas".
    public static void ObservarNotasHuerfanasYaCargadas(string baseDatos)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);
        // Once the marker exists, notes loaded later are never flagged by this method.
        if (ctx.Parametros.Any(p => p.Clave == "Revision.NotasHuerfanas")) return;

        // Both queries stay unmaterialized, so they become subqueries of the single notes query
        // below.
        var conRelacion = ctx.Relaciones.AsNoTracking().Select(r => r.Uuid);
        var yaObservadas = ctx.Hallazgos.AsNoTracking()
            .Where(h => h.Regla == "NotaCreditoHuerfana")
            .Select(h => h.Uuid);
        // Excluding notes already flagged keeps repeated runs from duplicating hallazgos, and
        // cancelled notes are not filtered out here.
        var notas = ctx.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == "E" && !conRelacion.Contains(c.Uuid) && !yaObservadas.Contains((Guid?)c.Uuid))
            .Select(c => new { c.Uuid, c.LoteId })
            .ToList();

        ctx.Hallazgos.AddRange(notas.Select(n => new Hallazgo
        {
            Uuid = n.Uuid,
            LoteId = n.LoteId,
            Regla = "NotaCreditoHuerfana",
            Gravedad = "Grave",
            Mensaje = "Nota de crédito huérfana: no relaciona ninguna factura (falta el nodo CfdiRelacionados con el UUID de la factura que acredita, tipo de relación 01).",
            Fecha = DateTime.Now,
        }));
        ctx.Parametros.Add(new ParametroEmpresa
        {
            Clave = "Revision.NotasHuerfanas",
            Valor = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
        });
        // Hallazgos and marker are saved in one SaveChanges, so a failure stores neither.
        ctx.SaveChanges();
    }

    /// <summary>
    /// Holds only the fields needed to match and format candidate invoices.
    /// </summary>
    private sealed record FacturaPosible(Guid Uuid, string? Serie, string? Folio, DateTime Fecha, decimal Total,
        string? Moneda, bool Emitido, string RfcEmisor, string RfcReceptor);
}
