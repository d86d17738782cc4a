using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

/// <summary>Consultas de lectura para la app Control: Facturas, Hallazgos y Estatus sobre la
/// base de empresa. Sólo lectura — no toca la configuración de la empresa.</summary>
public static partial class ServicioConsultas
{
    /// <summary>CFDI con su estado (pago/complemento) y si traen hallazgos del análisis.</summary>
    public static List<FacturaFila> Facturas(string baseDatos, FiltroFacturas f, int maximo = 5000)
    {
        // Los filtros de fecha llegan como día local del usuario; se pasan a UTC (día completo).
        f = f with { Desde = FechasDeUsuario.ParaFiltro(f.Desde), Hasta = FechasDeUsuario.ParaFiltro(f.Hasta) };
        using var db = EmpresaDbContext.Crear(baseDatos);
        var q = db.EstadoFacturas.AsNoTracking().Join(db.Comprobantes.AsNoTracking(),
            e => e.Uuid, c => c.Uuid, (e, c) => new { e, c })
            .Where(x => x.e.Emitido == f.Emitido);

        // "Pendientes" and "FormaMetodo" are grouped filters, not literal states. With no state
        // chosen, NoAplica rows are hidden unless IncluirNoAplica is set.
        if (!string.IsNullOrEmpty(f.Estado))
            q = f.Estado == "Pendientes" ? q.Where(x => Pendientes.Contains(x.e.Estado))
                : f.Estado == "FormaMetodo"
                    // Forma de pago/método mal combinados — ver ReglasFormaMetodo.
                    ? q.Where(x => x.e.Estado != "Cancelada"
                           && db.Hallazgos.Any(h => h.Uuid == x.c.Uuid && ReglasFormaMetodo.Contains(h.Regla)))
                    : q.Where(x => x.e.Estado == f.Estado);
        else if (!f.IncluirNoAplica)
            q = q.Where(x => x.e.Estado != "NoAplica");

        // The RFC is matched against the counterpart: the receptor for issued invoices, the emisor
        // for received ones.
        if (!string.IsNullOrEmpty(f.Rfc))
            q = q.Where(x => (f.Emitido ? x.c.RfcReceptor : x.c.RfcEmisor) == f.Rfc);
        if (f.SoloVencidas) q = q.Where(x => x.e.ComplementoVencido);
        if (f.Desde is { } desde) q = q.Where(x => x.c.Fecha >= desde.Date);
        // The upper bound is exclusive at the start of the next day, so a Hasta at any hour of day
        // 15 keeps every comprobante up to the end of day 15.
        if (f.Hasta is { } hasta) q = q.Where(x => x.c.Fecha < hasta.Date.AddDays(1));
        if (!string.IsNullOrWhiteSpace(f.Texto))
        {
            var t = f.Texto.Trim();
            // Serie and Folio are concatenated so a search like "A123" finds serie "A" with folio
            // "123". Folio alone also matches.
            q = q.Where(x => (x.c.Serie + x.c.Folio).Contains(t) || x.c.Folio.Contains(t)
                || x.c.NombreEmisor.Contains(t) || x.c.NombreReceptor.Contains(t)
                || x.c.RfcEmisor.Contains(t) || x.c.RfcReceptor.Contains(t)
                || x.c.Uuid.ToString().Contains(t));
        }

        // Only findings tied to a UUID and graver than "Info" count toward each row.
        var hallazgos = db.Hallazgos.AsNoTracking().Where(h => h.Uuid != null && h.Gravedad != "Info");
        var estatus = db.EstatusSat.AsNoTracking();

        // Sorting before Take means that when maximo is reached, the oldest comprobantes are kept.
        return q.OrderBy(x => x.c.Fecha).Take(maximo).Select(x => new FacturaFila(
            x.c.Uuid, x.c.Serie, x.c.Folio, x.c.Fecha, f.Emitido ? x.c.RfcReceptor : x.c.RfcEmisor,
            f.Emitido ? x.c.NombreReceptor : x.c.NombreEmisor, x.e.Moneda, x.e.Total, x.e.Pagado,
            x.e.Saldo, x.e.IvaPendiente, x.e.Estado, x.e.Parcialidades, x.e.UltimoPago,
            x.e.FechaPagoReferencia, x.e.OrigenFecha, x.e.LimiteComplemento, x.e.ComplementoVencido,
            x.e.NotasCredito, x.e.SustituidaPor, x.c.MetodoPago, x.c.CondicionesDePago,
            hallazgos.Count(h => h.Uuid == x.c.Uuid),
            // El estatus ligado al comprobante con ese UUID (si está cargado)
            estatus.Where(s => s.Uuid == x.c.Uuid).Select(s => (string?)s.Estado).FirstOrDefault())).ToList();
    }
}
