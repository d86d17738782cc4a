/*
 * Read-only queries over the company database that explain missing invoices and summarize
 * suppliers or clients. SobreFaltantes works on a context the caller opens and disposes; it loads
 * the SAT status rows and the newest folio request for the given UUIDs, then picks one Spanish
 * message per distinct UUID in a fixed priority order. Terceros opens and disposes its own
 * context, gathers invoice balances keyed by third party, and returns DTOs with the most pending
 * first, then by name.
 */
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas
{
    /// <summary>
    /// Consultas de solo lectura sobre la base de la empresa.
    /// </summary>
    public static partial class ServicioConsultas
    {
        public static Dictionary<Guid, string> SobreFaltantes(
            EmpresaDbContext db, string baseDatos, IReadOnlyCollection<Guid> faltantes)
        {
            var delSat = db.EstatusSat.AsNoTracking()
                .Where(e => faltantes.Contains(e.Uuid))
                .Select(e => new { e.Uuid, e.Estado, e.FechaEmision, e.FechaCancelacion })
                .ToList()
                .ToDictionary(e => e.Uuid);
            var descargarDesde = Sat.Descarga.ServicioDescargaSat.Desde(baseDatos);
            var listaDesde = Sat.ServicioEstatusSat.InicioRevision(DateTime.Now);
            // Null folios are skipped, and for a folio requested more than once only the highest
            // Id counts: requests 4 and 9 for one UUID leave request 9.
            var porFolio = db.SolicitudesSat.AsNoTracking()
                .Where(s => s.Folio != null && faltantes.Contains(s.Folio.Value))
                .ToList()
                .GroupBy(s => s.Folio!.Value)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.Id).First());

            // Distinct keeps ToDictionary from throwing on repeated UUIDs in the input.
            return faltantes.Distinct().ToDictionary(u => u, u =>
            {
                // A folio request is checked before the SAT list; any request state other than the
                // five named falls through to the SAT-list checks below.
                if (porFolio.TryGetValue(u, out var solicitud))
                {
                    if (solicitud.Estado == "SinDatos")
                        return $"se pidió al SAT por su folio el {solicitud.FechaSolicitud:dd/MM/yyyy} " +
                               "y no la encontró para esta empresa: se emitió a otro RFC o el UUID está mal (error del emisor).";
                    if (solicitud.Estado is "PorPedir" or "Pendiente" or "Descargando" or "Terminada")
                        return $"se pidió al SAT por su folio el {solicitud.FechaSolicitud:dd/MM/yyyy}; llega sola.";
                }

                // listaDesde is derived from the current time, so the date in this message moves
                // with each call.
                if (!delSat.TryGetValue(u, out var s))
                    return "no viene en la lista del SAT de esta empresa " +
                           $"(revisada desde el {listaDesde:dd/MM/yyyy}): es anterior, o se emitió a otro RFC. " +
                           "Puedes traerla con \"Descargarla ahora\".";
                if (s.Estado == "Cancelado")
                    return $"el SAT la reporta cancelada{(s.FechaCancelacion is { } fc ? $" el {fc:dd/MM/yyyy}" : "")}; " +
                           "el SAT no entrega el XML de una factura recibida cancelada.";
                // descargarDesde comes from the database's own setting: an invoice issued 01/02
                // with Desde at 01/03 gets this message.
                if (s.FechaEmision is { } f && f < descargarDesde)
                    return $"es del {f:dd/MM/yyyy}, anterior a \"Descargar desde\" ({descargarDesde:dd/MM/yyyy}). " +
                           "Puedes traerla con \"Descargarla ahora\".";
                // Only dated, in-range invoices reach the first branch; an undated one gets the
                // manual-download hint.
                return s.FechaEmision is { } fe
                    ? $"es del {fe:dd/MM/yyyy} y el SAT la reporta {s.Estado.ToLowerInvariant()}: " +
                      "llega con la descarga normal (si faltó en el paquete, se pide por folio)."
                    : $"el SAT la reporta {s.Estado.ToLowerInvariant()}. " +
                      "Puedes traerla con \"Descargarla ahora\".";
            });
        }

        /// <summary>
        /// clientes picks the side: true reads clients and emitted invoices keyed by the receiver's
        /// RFC and name, false reads suppliers and received invoices keyed by the emitter's.
        /// </summary>
        public static List<TerceroDto> Terceros(string baseDatos, bool clientes, Func<string, (bool, string)> lista69B)
        {
            // Every query is materialized with ToList before the context is disposed at method
            // end.
            using var db = EmpresaDbContext.Crear(baseDatos);
            List<Tercero> lista = !clientes
                ? db.Proveedores.AsNoTracking().ToList<Tercero>()
                : db.Clientes.AsNoTracking().ToList<Tercero>();

            // The lookup uses the same ClaveTercero function that is handed to each TerceroDto; a
            // lookup returns an empty group for a key with no rows.
            var stats = db.EstadoFacturas.AsNoTracking()
                .Join(db.Comprobantes.AsNoTracking(),
                      e => e.Uuid, c => c.Uuid, (e, c) => new { e, c })
                .Where(x => x.e.Emitido == clientes)
                .Select(x => new
                {
                    Rfc = clientes ? x.c.RfcReceptor : x.c.RfcEmisor,
                    Nombre = clientes ? x.c.NombreReceptor : x.c.NombreEmisor,
                    x.e.Estado,
                    x.e.Moneda,
                    x.e.Saldo,
                    x.e.IvaPendiente,
                    x.e.ComplementoVencido,
                })
                .ToList()
                .ToLookup(x => Cargas.ServicioCargas.ClaveTercero(x.Rfc, x.Nombre),
                          x => new SaldoTercero(x.Estado, x.Moneda, x.Saldo, x.IvaPendiente, x.ComplementoVencido));

            // GetValueOrDefault yields the default value for a third party with no suggested days.
            var sugeridos = DiasSugeridos(db, clientes);
            return lista
                .Select(t => new TerceroDto(t, lista69B, stats, Cargas.ServicioCargas.ClaveTercero, sugeridos.GetValueOrDefault(t.Clave)))
                .OrderByDescending(t => t.Pendientes)
                .ThenBy(t => t.Nombre)
                .ToList();
        }
    }
}
