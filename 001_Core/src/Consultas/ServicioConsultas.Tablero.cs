/*
 * Builds one summary of a company database for either issued or received invoices, limited to the
 * current year when that database is configured for it. Invoice states are read once into memory,
 * and the counts by state, the aging bands and the top pending parties all come from that list.
 * Separate queries on the same context cover invalid payment relations, findings, income by party
 * and form-of-payment findings. Other review services add their counts last, and everything goes
 * into one result object.
 */
using Core.Cargas;
using Core.Empresas;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using static Core.Storage.Empresa.EmpresaDbContext;

namespace Core.Consultas;

public static partial class ServicioConsultas
{
    public static TableroDto Tablero(string baseDatos, bool emitido,
        Func<string, (bool Existe69B, string Detalle)> lista69B, DateTime? hoy = null)
    {
        // The optional date lets a caller fix "today", and .Date drops any time part so day counts
        // stay whole.
        var fechaHoy = (hoy ?? DateTime.Today).Date;
        var ejercicioActual = SoloEjercicioActual(baseDatos);
        // DateTime.MinValue as the start keeps every Fecha >= inicio filter below in place while
        // letting every date through.
        var inicio = ejercicioActual ? new DateTime(fechaHoy.Year, 1, 1) : DateTime.MinValue;

        using var db = Crear(baseDatos);

        // Una consulta: cada estado joineado con su comprobante. Sirve para todos los numeros
        // que dependen del estado.
        var estados = db.EstadoFacturas.AsNoTracking()
            .Join(db.Comprobantes.AsNoTracking(), e => e.Uuid, c => c.Uuid, (e, c) => new { e, c })
            .Where(h => h.e.Emitido == emitido && h.e.Estado != "NoAplica" && h.c.Fecha >= inicio)
            .Select(h => new
            {
                h.e.Estado, h.e.Moneda, h.e.Saldo, h.e.IvaPendiente,
                h.e.ComplementoVencido, h.e.OrigenFecha, h.c.Fecha,
                Rfc = emitido ? h.c.RfcReceptor : h.c.RfcEmisor,
                Nombre = emitido ? h.c.NombreReceptor : h.c.NombreEmisor,
            })
            .ToList();

        // Each state keeps its count and its per-currency totals of balance and pending VAT.
        var porEstado = estados.GroupBy(f => f.Estado)
            .Select(g => new ConteoEstado(g.Key, g.Count(),
                SaldosPorMoneda(g, x => x.Moneda, x => x.Saldo, x => x.IvaPendiente)))
            .ToList();

        var pendientes = estados.Where(f => Pendientes.Contains(f.Estado)).ToList();
        var vencidas = pendientes.Where(f => f.ComplementoVencido).ToList();
        // The band limits are inclusive, so 30 days falls in the first band and 31 in the second.
        // Rows marked SinFecha are left out of every band and are counted on their own in the
        // result.
        var antiguedad = new (string Nombre, int Desde, int Hasta)[] {
            ("0 a 30 días", 0, 30), ("31 a 60 días", 31, 60),
            ("61 a 90 días", 61, 90), ("Más de 90 días", 91, int.MaxValue) }
            .Select(b => (b.Nombre, Facturas: pendientes.Where(f => f.OrigenFecha != "SinFecha"
                                                      && DiasEnMora(f.Fecha, fechaHoy) >= b.Desde
                                                      && DiasEnMora(f.Fecha, fechaHoy) <= b.Hasta).ToList()))
            .Select(b => new AntiguedadDto(b.Nombre, b.Facturas.Count,
                SaldosPorMoneda(b.Facturas, x => x.Moneda, x => x.Saldo, x => x.IvaPendiente))).ToList();
        // Rows for the same party are grouped by ClaveTercero, and the first row gives the RFC and
        // name shown. Groups are sorted by MXN balance, with ties broken by invoice count, and
        // only ten are kept. lista69B is called once for each group.
        var topPendientes = pendientes.GroupBy(f => ServicioCargas.ClaveTercero(f.Rfc, f.Nombre))
            .Select(g => new TerceroPendienteDto(g.First().Rfc, g.First().Nombre, g.Count(), g.Count(x => x.ComplementoVencido),
                SaldosPorMoneda(g, x => x.Moneda, x => x.Saldo, x => x.IvaPendiente), lista69B(g.First().Rfc).Existe69B))
            .OrderByDescending(t => t.Totales.Where(x => x.Moneda == "MXN").Sum(x => x.Saldo))
            .ThenByDescending(t => t.Facturas)
            .Take(10)
            .ToList();

        // Facturas que un complemento de pago relaciona y que no estan en la base.
        var uuids = db.Comprobantes.AsNoTracking().Select(c => c.Uuid);
        // Counts each missing invoice UUID once, even when several matching complements point to
        // it. The complement itself must match the side and the date range.
        var relacionesInvalidas = db.DocumentosRelacionados.AsNoTracking()
            .Where(d => !uuids.Contains(d.UuidFactura))
            .Join(db.Comprobantes.AsNoTracking(), d => d.UuidComplemento, c => c.Uuid, (d, c) => new { d, c })
            .Where(x => x.c.Emitido == emitido && x.c.Fecha >= inicio)
            .Select(x => x.d.UuidFactura).Distinct().Count();

        // Info findings are dropped, and the result later reports both the Grave count and the
        // total.
        var hallazgos = db.Hallazgos.AsNoTracking()
            .Join(db.Comprobantes.AsNoTracking(), h => h.Uuid, c => (Guid?)c.Uuid, (h, c) => new { h, c })
            .Where(h => h.c.Emitido == emitido && h.h.Gravedad != "Info" && h.c.Fecha >= inicio)
            .Select(h => h.h.Gravedad).ToList();

        // Los ingresos se miden sobre CFDI de ingreso no cancelados.
        var ingresosNoCancelados = db.Comprobantes.AsNoTracking()
            .Join(db.EstadoFacturas.AsNoTracking(), c => c.Uuid, e => e.Uuid, (c, e) => new { c, e })
            .Where(h => h.c.Emitido == emitido && h.c.Tipo == "I"
                        && h.c.Fecha >= inicio && h.e.Estado != "Cancelada");

        // MXN and XXX totals are used as they are, and other currencies are multiplied by
        // TipoCambio, or by 1 when it is null. For example, 100 USD at 17.5 gives 1750.
        var ingresos = ingresosNoCancelados.Select(h => new
        {
            Rfc = emitido ? h.c.RfcReceptor : h.c.RfcEmisor,
            Nombre = emitido ? h.c.NombreReceptor : h.c.NombreEmisor,
            Mxn = (h.c.Moneda == "MXN" || h.c.Moneda == "XXX") ? h.c.Total : h.c.Total * (h.c.TipoCambio ?? 1m),
        }).ToList();
        var granTotal = ingresos.Sum(x => x.Mxn);
        // Share of the grand total rounded to two decimals, so 250 of 1000 gives 25.00. A grand
        // total of zero gives 0 and so avoids dividing by zero.
        var principales = ingresos.GroupBy(x => ServicioCargas.ClaveTercero(x.Rfc, x.Nombre))
            .Select(g => new TopTerceroDto(g.First().Rfc, g.First().Nombre, g.Count(), g.Sum(x => x.Mxn),
                granTotal == 0m ? 0m : Math.Round(g.Sum(x => x.Mxn) * 100m / granTotal, 2)))
            .OrderByDescending(t => t.TotalMxn).Take(10).ToList();

        // Non-cancelled comprobantes of any type that have at least one finding whose rule is in
        // ReglasFormaMetodo.
        var formasDePago = db.Comprobantes.AsNoTracking()
            .Join(db.EstadoFacturas.AsNoTracking(), c => c.Uuid, e => e.Uuid, (c, e) => new { c, e })
            .Where(h => h.c.Emitido == emitido && h.c.Fecha >= inicio && h.e.Estado != "Cancelada"
                        && db.Hallazgos.Any(x => x.Uuid == h.c.Uuid && ReglasFormaMetodo.Contains(x.Regla)))
            .Select(h => new
            {
                h.c.Moneda,
                h.c.Total,
                h.c.IvaTrasladado,
            }).ToList();

        // Casting to DateTime? makes Max return null instead of throwing when no batch is
        // finished.
        var ultimoLote = db.Lotes.AsNoTracking().Where(l => l.Terminado)
            .Max(l => (DateTime?)l.Fecha);
        // Counts every comprobante, with no side or date filter.
        var totalComprobantes = db.Comprobantes.Count();

        var notasHuerfanas = NotasHuerfanas(baseDatos, emitido, inicio).Count;
        var ncMal = RevisionNotasCredito.NoCuadran(baseDatos, emitido, inicio).Count;
        // Differences only apply to issued invoices and cancelled purchases only to received ones.
        // The other side reports 0.
        var diferencias = emitido ? RevisionSistemas.Diferencias(baseDatos, inicio).Count : 0;
        var canceladasPagadas = emitido ? 0 : RevisionSistemas.ComprasConFacturaCancelada(baseDatos, inicio).Count;

        return new TableroDto(emitido,
            estados.Count,
            porEstado,
            vencidas.Count, SaldosPorMoneda(vencidas, x => x.Moneda, x => x.Saldo, x => x.IvaPendiente),
            pendientes.Count(f => f.OrigenFecha == "SinFecha"), antiguedad, topPendientes,
            relacionesInvalidas, hallazgos.Count(g => g == "Grave"), hallazgos.Count,
            ultimoLote, totalComprobantes,
            formasDePago.Count, SaldosPorMoneda(formasDePago, x => x.Moneda, x => x.Total, x => x.IvaTrasladado),
            ejercicioActual, fechaHoy.Year, principales,
            notasHuerfanas, ncMal, diferencias, canceladasPagadas);
    }
}
