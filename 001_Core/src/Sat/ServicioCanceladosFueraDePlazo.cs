/*
 * Finds cancelled vouchers whose cancellation came after a deadline set by the voucher date and
 * the issuer RFC. Listar pairs status rows with vouchers in the database, then calls Plazo in
 * memory to work out each deadline and filter.
 */
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

/// <summary>
/// Reporte de cancelaciones SAT aplicadas después del plazo del ejercicio del comprobante.
/// </summary>
public static class ServicioCanceladosFueraDePlazo {
    public static DateTime Plazo(DateTime fechaCfdi, string rfcEmisor) {
        // A trimmed RFC length other than 13 gets March 31 of the following year, and 13 gets
        // April 30. For example, a 2023 voucher with a 12-character RFC gets 2024-03-31 23:59:59.
        if (rfcEmisor.Trim().Length != 13) {
            return new DateTime(fechaCfdi.Year + 1, 3, 31, 23, 59, 59);
        }
        return new DateTime(fechaCfdi.Year + 1, 4, 30, 23, 59, 59);
    }

    public static List<CanceladoFueraDePlazo> Listar(string baseDatos) {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Only rows marked Cancelado that have a cancellation date are joined by Uuid. ToList runs
        // before Plazo because EF Core cannot translate that method to SQL. Days late are rounded
        // up, so a cancellation one second after the limit counts as 1 day.
        return db.EstatusSat.AsNoTracking()
            .Where(s => s.Estado == "Cancelado" && s.FechaCancelacion != null)
            .Join(db.Comprobantes.AsNoTracking(),
                s => s.Uuid,
                c => c.Uuid,
                (s, c) => new { c, FechaCancelacion = s.FechaCancelacion!.Value })
            .ToList()
            .Select(x => new {
                x.c,
                x.FechaCancelacion,
                PlazoLimite = Plazo(x.c.Fecha, x.c.RfcEmisor)
            })
            .Where(x => x.FechaCancelacion > x.PlazoLimite)
            .Select(x => new CanceladoFueraDePlazo(
                x.c.Uuid,
                x.c.Emitido,
                x.c.Tipo,
                x.c.Serie,
                x.c.Folio,
                x.c.Emitido ? x.c.RfcReceptor : x.c.RfcEmisor,
                x.c.Emitido ? x.c.NombreReceptor : x.c.NombreEmisor,
                x.c.Fecha,
                x.FechaCancelacion,
                x.PlazoLimite,
                (int)Math.Ceiling((x.FechaCancelacion - x.PlazoLimite).TotalDays),
                x.c.Total,
                x.c.IvaTrasladado,
                x.c.Moneda))
            .OrderByDescending(x => x.FechaCancelacion)
            .ToList();
    }
}
