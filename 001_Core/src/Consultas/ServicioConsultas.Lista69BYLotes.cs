/*
 * Read-only queries against one company's database. Each method opens its own context from the
 * database name, reads without tracking and disposes the context on return. One query groups
 * issued or received income and expense invoices by counterparty RFC and keeps only the RFCs the
 * caller's 69-B lookup returns a situation for. Other queries list import batches and the files of
 * one batch, and a helper sums amounts per currency with MXN first.
 */
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

public static partial class ServicioConsultas
{
    /// <summary>RFCs del catálogo 69-B que aparecen en las facturas de una empresa.
    /// clientes=true revisa a quienes facturas; clientes=false a quienes las emiten.</summary>
    public static List<Relacionado69B> Relacionados69B(string baseDatos, bool clientes, Func<string, (bool Riesgo, string? Situacion)> lista69B)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Emitido must equal clientes, so true selects issued invoices; only types "I" and "E"
        // count.
        var comprobantes = db.Comprobantes.AsNoTracking().Where(c => c.Emitido == clientes && (c.Tipo == "I" || c.Tipo == "E"));
        // The projection runs in SQL. After AsEnumerable, grouping and the lookup run in memory,
        // with one lookup call per distinct RFC. A null situation drops the RFC, and results sort
        // risky first, then by name.
        return comprobantes
            .Select(c => new { Rfc = clientes ? c.RfcReceptor : c.RfcEmisor, Nombre = clientes ? c.NombreReceptor : c.NombreEmisor, c.Moneda, c.Total, c.IvaTrasladado, c.Fecha })
            .AsEnumerable()
            .GroupBy(c => c.Rfc)
            .Select(g => (Grupo: g, En69B: lista69B(g.Key)))
            .Where(x => x.En69B.Situacion != null)
            .Select(x => new Relacionado69B(x.Grupo.Key, x.Grupo.First().Nombre, x.En69B.Situacion!, x.En69B.Riesgo, x.Grupo.Count(),
                x.Grupo.GroupBy(c => c.Moneda).Select(m => new TotalMoneda(m.Key, m.Sum(c => c.Total), m.Sum(c => c.IvaTrasladado))).ToList(),
                x.Grupo.Min(c => c.Fecha), x.Grupo.Max(c => c.Fecha)))
            .OrderByDescending(r => r.Riesgo).ThenBy(r => r.Nombre)
            .ToList();
    }

    public static List<LoteDto> Lotes(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // Ordering by descending Id puts the newest batch first.
        return db.Lotes.AsNoTracking().OrderByDescending(l => l.Id)
            .Select(l => new LoteDto(l.Id, l.Fecha, l.Usuario, l.UsuarioWindows, l.Equipo, l.Origen, l.Descripcion,
                l.Archivos, l.Nuevos, l.Duplicados, l.Rechazados, l.Ignorados, l.Terminado))
            .ToList();
    }

    public static List<ArchivoDto> Archivos(string baseDatos, int loteId, bool soloProblemas)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var q = db.ArchivosLote.AsNoTracking().Where(a => a.LoteId == loteId);
        // The filter drops only rows whose Resultado is exactly "Nuevo", so every other result,
        // including null, stays.
        if (soloProblemas) q = q.Where(a => a.Resultado != "Nuevo");
        return q.OrderBy(a => a.Id)
            .Select(a => new ArchivoDto(a.Id, a.Nombre, a.Resultado, a.Motivo, a.Uuid))
            .ToList();
    }

    private static readonly string[] Pendientes = ["SinComplemento", "PagoParcial"];

    private static readonly string[] ReglasFormaMetodo = ["PpdFormaPago", "PueForma99"];

    /// <summary>Los montos nunca se mezclan entre monedas: una fila por moneda.</summary>
    internal static List<TotalMoneda> TotalesPorMoneda<T>(IEnumerable<T> xs, Func<T, string> moneda, Func<T, decimal> saldo, Func<T, decimal> iva) =>
        xs.GroupBy(moneda).OrderBy(g => g.Key == "MXN" ? 0 : 1).ThenBy(g => g.Key)
            .Select(g => new TotalMoneda(g.Key, g.Sum(saldo), g.Sum(iva))).ToList();
}
