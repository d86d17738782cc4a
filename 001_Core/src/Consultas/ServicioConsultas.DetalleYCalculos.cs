using Core.Cargas;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

/// <summary>Cálculos del tablero y del catálogo de terceros, el detalle de una factura y los
/// complementos de pago cuya factura no está cargada.</summary>
public static partial class ServicioConsultas
{
    /// <summary>Saldos de un grupo de facturas, una fila por moneda (como <see cref="TotalesPorMoneda{T}"/>).</summary>
    internal static List<TotalMoneda> SaldosPorMoneda<T>(IEnumerable<T> xs, Func<T, string> moneda, Func<T, decimal> saldo, Func<T, decimal> iva) =>
        TotalesPorMoneda(xs, moneda, saldo, iva);

    /// <summary>Días enteros que lleva la factura desde su fecha hasta <paramref name="hoy"/>; una fecha
    /// futura cuenta como 0, así cae en el primer rango de antigüedad.</summary>
    internal static int DiasEnMora(DateTime fecha, DateTime hoy) =>
        Math.Max(0, (hoy.Date - fecha.Date).Days);

    /// <summary>¿El estado es de una factura que todavía espera complemento de pago?</summary>
    internal static bool EsPendiente(string estado) => Pendientes.Contains(estado);

    /// <summary>
    /// Días de crédito que se le pueden sugerir a cada tercero, por su clave: la mediana de los días
    /// entre la fecha de sus facturas y la fecha de los pagos que traen sus complementos. Se sugiere
    /// solo con al menos <see cref="PagosParaSugerir"/> pagos; Pagos dice en cuántos se basa.
    /// Los complementos y las facturas cancelados no cuentan.
    /// </summary>
    internal static Dictionary<string, (int? Dias, int Pagos)> DiasSugeridos(EmpresaDbContext db, bool clientes)
    {
        var cancelados = db.EstatusSat.AsNoTracking()
            .Where(e => e.Estado == "Cancelado")
            .Select(e => e.Uuid).ToHashSet();

        // Clientes: facturas emitidas, el tercero es el receptor. Proveedores: recibidas, el emisor.
        var pagos = (from d in db.DocumentosRelacionados.AsNoTracking()
                     join p in db.Pagos.AsNoTracking() on d.PagoId equals p.Id
                     join f in db.Comprobantes.AsNoTracking() on d.UuidFactura equals f.Uuid
                     where f.Tipo == "I" && f.Emitido == clientes
                     select new
                     {
                         d.UuidComplemento, d.UuidFactura, p.FechaPago, f.Fecha,
                         Rfc = clientes ? f.RfcReceptor : f.RfcEmisor,
                         Nombre = clientes ? f.NombreReceptor : f.NombreEmisor,
                     })
            .ToList()
            .Where(x => !cancelados.Contains(x.UuidComplemento) && !cancelados.Contains(x.UuidFactura));

        return pagos
            .GroupBy(x => ServicioCargas.ClaveTercero(x.Rfc, x.Nombre))
            .ToDictionary(g => g.Key, g =>
            {
                var dias = g.Select(x => DiasEnMora(x.Fecha, x.FechaPago)).OrderBy(d => d).ToList();
                // Con un número par de pagos, el promedio de los dos de en medio, redondeado hacia arriba.
                int? sugerido = dias.Count < PagosParaSugerir ? null
                    : dias.Count % 2 == 1 ? dias[dias.Count / 2]
                    : (dias[dias.Count / 2 - 1] + dias[dias.Count / 2] + 1) / 2;
                return (sugerido, dias.Count);
            });
    }

    /// <summary>Todo lo que se muestra al abrir una factura: su fila, sus pagos, sus relaciones,
    /// sus hallazgos, quién capturó su fecha de pago y su estatus ante el SAT.</summary>
    public static DetalleFactura Detalle(string baseDatos, Guid uuid)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var c = db.Comprobantes.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid)
            ?? throw new InvalidOperationException("Ese CFDI no está cargado.");
        // Solo las facturas de ingreso tienen estado de cobro; a las demás no se les pide pago.
        var e = db.EstadoFacturas.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid);
        var sat = db.EstatusSat.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid);
        var capturada = db.FechasPago.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid);
        var hallazgos = Hallazgos(baseDatos, uuid);

        // Los mismos campos que la fila del listado de Facturas.
        var fila = new FacturaFila(c.Uuid, c.Serie, c.Folio, c.Fecha,
            c.Emitido ? c.RfcReceptor : c.RfcEmisor, c.Emitido ? c.NombreReceptor : c.NombreEmisor,
            e?.Moneda ?? c.Moneda, e?.Total ?? c.Total, e?.Pagado ?? 0m, e?.Saldo ?? 0m, e?.IvaPendiente ?? 0m,
            e?.Estado ?? "NoAplica", e?.Parcialidades ?? 0, e?.UltimoPago, e?.FechaPagoReferencia,
            e?.OrigenFecha ?? "SinFecha", e?.LimiteComplemento, e?.ComplementoVencido ?? false,
            e?.NotasCredito ?? 0, e?.SustituidaPor, c.MetodoPago, c.CondicionesDePago,
            hallazgos.Count(h => h.Gravedad != "Info"), sat?.Estado);

        // Los pagos de la factura, en el orden de sus parcialidades, con el estatus de su complemento.
        var pagos = (from d in db.DocumentosRelacionados.AsNoTracking().Where(d => d.UuidFactura == uuid)
                     join p in db.Pagos.AsNoTracking() on d.PagoId equals p.Id
                     join cp in db.Comprobantes.AsNoTracking() on d.UuidComplemento equals cp.Uuid
                     join s in db.EstatusSat.AsNoTracking() on d.UuidComplemento equals s.Uuid into ss
                     from s in ss.DefaultIfEmpty()
                     orderby d.NumParcialidad, p.FechaPago
                     select new { d.UuidComplemento, cp.Serie, cp.Folio, p.FechaPago, p.FormaPago, d.NumParcialidad,
                                  d.ImpSaldoAnt, d.ImpPagado, d.ImpSaldoInsoluto, Estado = s == null ? null : s.Estado })
            .ToList()
            .Select(x => new PagoDeFactura(x.UuidComplemento, x.Serie, x.Folio, x.FechaPago, x.FormaPago ?? "",
                x.NumParcialidad, x.ImpSaldoAnt, x.ImpPagado, x.ImpSaldoInsoluto, x.Estado ?? ""))
            .ToList();

        // Las relaciones en los dos sentidos: los CFDI que ésta relaciona y los que la relacionan a ella.
        var relaciones = db.Relaciones.AsNoTracking().Where(r => r.Uuid == uuid)
            .Select(r => new { Sentido = "Relaciona", r.TipoRelacion, Otro = r.UuidRelacionado })
            .ToList()
            .Concat(db.Relaciones.AsNoTracking().Where(r => r.UuidRelacionado == uuid)
                .Select(r => new { Sentido = "Relacionado por", r.TipoRelacion, Otro = r.Uuid })
                .ToList())
            .ToList();
        var otros = relaciones.Select(r => r.Otro).Distinct().ToList();
        var cargados = db.Comprobantes.AsNoTracking().Where(x => otros.Contains(x.Uuid))
            .Select(x => new { x.Uuid, x.Tipo, x.Serie, x.Folio, x.Fecha, x.Total, x.Moneda })
            .ToDictionary(x => x.Uuid);
        var sobre = SobreFaltantes(db, baseDatos, otros.Where(u => !cargados.ContainsKey(u)).ToList());
        string Descripcion(Guid otro) =>
            cargados.TryGetValue(otro, out var o)
                ? $"{NombreTipo(o.Tipo)} {o.Serie}{o.Folio} del {o.Fecha:dd/MM/yyyy} por {o.Total:N2} {o.Moneda}"
                : "No está cargado: " + (sobre.TryGetValue(otro, out var s) ? s : "");

        return new DetalleFactura(fila, c.Tipo, c.Version, c.FormaPago ?? "", c.FechaTimbrado, pagos,
            relaciones.Select(r => new RelacionDto(r.Sentido, r.TipoRelacion, r.Otro, Descripcion(r.Otro))).ToList(),
            hallazgos, capturada?.Usuario ?? "", sat?.FechaConsulta, sat?.EsCancelable ?? "", sat?.ValidacionEfos ?? "");
    }

    private static string NombreTipo(string tipo) => tipo switch
    {
        "I" => "Factura",
        "E" => "Nota de crédito",
        "P" => "Complemento de pago",
        "N" => "Nómina",
        "T" => "Traslado",
        _ => tipo,
    };

    /// <summary>
    /// Pagos de complementos cargados cuya factura no está en la base, del más antiguo al más
    /// reciente, con lo que se sabe de la factura que falta.
    /// </summary>
    public static List<PagoHuerfanoDto> PagosHuerfanos(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var uuids = db.Comprobantes.AsNoTracking().Select(c => c.Uuid);
        // El tercero es el del complemento: el receptor si se emitió, el emisor si se recibió. El
        // importe va en la moneda del documento relacionado.
        var filas = (from d in db.DocumentosRelacionados.AsNoTracking().Where(d => !uuids.Contains(d.UuidFactura))
                     join p in db.Pagos.AsNoTracking() on d.PagoId equals p.Id
                     join c in db.Comprobantes.AsNoTracking() on d.UuidComplemento equals c.Uuid
                     orderby p.FechaPago
                     select new
                     {
                         d.UuidFactura, d.Serie, d.Folio, d.UuidComplemento, p.FechaPago, c.Emitido,
                         Rfc = c.Emitido ? c.RfcReceptor : c.RfcEmisor,
                         Nombre = c.Emitido ? c.NombreReceptor : c.NombreEmisor,
                         d.ImpPagado, d.MonedaDR,
                     })
            .ToList();
        if (filas.Count == 0) return [];

        var sobre = SobreFaltantes(db, baseDatos, filas.Select(f => f.UuidFactura).Distinct().ToList());
        return filas.Select(f => new PagoHuerfanoDto(f.UuidFactura, f.Serie, f.Folio, f.UuidComplemento,
                f.FechaPago, f.Emitido, f.Rfc, f.Nombre, f.ImpPagado, f.MonedaDR,
                sobre.TryGetValue(f.UuidFactura, out var s) ? s : null))
            .ToList();
    }
}
