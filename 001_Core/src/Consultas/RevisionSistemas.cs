using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

/// <summary>
/// Revisión de sistemas (consultor): que lo que SATSync recibió del SAT cuadre con lo que el sistema
/// de su misma cuenta (Comercial o Nóminas) marca como emitido.
/// No consume el SAT: las diferencias salen de datos guardados.
/// </summary>
public static class RevisionSistemas
{
    private const string SistemaComercial = "Comercial", SistemaNominas = "Nóminas";
    private const string RolEmitido = "Emitido", RolCompra = "Compra";
    private const string EstadoVigente = "Vigente", EstadoCancelado = "Cancelado";
    private const string RelacionSustitucion = "04";

    /// <summary>CFDI compartidos con estado distinto: aquí hay trabajo.</summary>
    public static List<DiferenciaSistemaDto> Diferencias(string baseDatos, DateTime? desde = null)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        var estadosSistema = db.EstatusSistemas.AsNoTracking().Where(e => e.Rol == RolEmitido).ToList();
        // With no issued documents recorded in any system, nothing can differ, so the SAT data is
        // never queried.
        if (estadosSistema.Count == 0) return [];
        // Several system rows can share a Uuid; the first one returned is kept, and the query
        // fixes no order, so which one wins is not defined.
        var porUuid = estadosSistema.GroupBy(e => e.Uuid).ToDictionary(g => g.Key, g => g.First());

        // Solo emitidos que en el SAT están vigentes o cancelados.
        var sat = (from c in db.Comprobantes.AsNoTracking()
                   join s in db.EstatusSat.AsNoTracking() on c.Uuid equals s.Uuid
                   where c.Emitido && (desde == null || c.Fecha >= desde)
                      && (s.Estado == EstadoVigente || s.Estado == EstadoCancelado)
                   select new { c.Uuid, c.Serie, c.Folio, c.Fecha, c.Tipo, c.RfcReceptor, c.NombreReceptor, c.Total, c.Moneda, s.Estado })
                  .ToList();

        var diferencias = new List<DiferenciaSistemaDto>();
        foreach (var c in sat.OrderBy(c => c.Fecha))
        {
            // Only CFDI present on both sides are compared; those the system never recorded are
            // skipped.
            if (!porUuid.TryGetValue(c.Uuid, out var registrado)) continue; // sin registro en el sistema
            // The stored value "Nominas" has no accent and maps to the display name; any other
            // value counts as Comercial.
            var sistema = registrado.Sistema == "Nominas" ? SistemaNominas : SistemaComercial;

            // Only the two opposite mismatches produce a row; matching states produce nothing.
            if (c.Estado == EstadoCancelado && !registrado.Cancelado)
                diferencias.Add(Fila(c.Uuid, c.Serie, c.Folio, c.Fecha, c.Tipo, c.RfcReceptor, c.NombreReceptor, c.Total, c.Moneda,
                    sistema, registrado.Documento, c.Estado, EstadoVigente,
                    $"Cancélalo en CONTPAQi {sistema}: el SAT ya lo tiene cancelado."));
            else if (c.Estado == EstadoVigente && registrado.Cancelado)
                diferencias.Add(Fila(c.Uuid, c.Serie, c.Folio, c.Fecha, c.Tipo, c.RfcReceptor, c.NombreReceptor, c.Total, c.Moneda,
                    sistema, registrado.Documento, c.Estado, EstadoCancelado,
                    $"La cancelación no llegó al SAT: termínala desde CONTPAQi {sistema} o en el portal del SAT."));
        }
        return diferencias;
    }

    /// <summary>
    /// Compras vigentes en el sistema que el SAT ya tiene canceladas: hay un pendiente de
    /// cancelación en el sistema. Además del CFDI de compra, busca el más reciente que lo sustituye
    /// (TipoRelacion 04 con la compra cancelada como relacionado).
    /// </summary>
    public static List<CompraCanceladaDto> ComprasConFacturaCancelada(string baseDatos, DateTime? desde = null)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        var compras = db.EstatusSistemas.AsNoTracking().Where(e => e.Rol == RolCompra && !e.Cancelado)
            .ToList().GroupBy(e => e.Uuid).ToDictionary(g => g.Key, g => g.First());
        if (compras.Count == 0) return [];
        var ids = compras.Keys.ToList();

        var canceladas = (from c in db.Comprobantes.AsNoTracking()
                          join s in db.EstatusSat.AsNoTracking() on c.Uuid equals s.Uuid
                          where !c.Emitido && s.Estado == EstadoCancelado && ids.Contains(c.Uuid)
                             && (desde == null || c.Fecha >= desde)
                          select new { c.Uuid, c.Serie, c.Folio, c.Fecha, c.RfcEmisor, c.NombreEmisor, c.Total, c.Moneda,
                                       s.FechaCancelacion })
                         .ToList();
        if (canceladas.Count == 0) return [];

        var uuids = canceladas.Select(c => c.Uuid).ToList();

        // Sustitutas: CFDI cuyos relacionados (TipoRelacion 04) incluyen una compra cancelada en el SAT.
        var sustitutas = (from r in db.Relaciones.AsNoTracking()
                          join n in db.Comprobantes.AsNoTracking() on r.Uuid equals n.Uuid
                          where r.TipoRelacion == RelacionSustitucion && uuids.Contains(r.UuidRelacionado)
                          select new { r.UuidRelacionado, n.Uuid, n.Serie, n.Folio, n.Fecha, n.Total })
                         .ToList()
                         .GroupBy(x => x.UuidRelacionado)
                         .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Fecha).First());

        return canceladas.OrderBy(c => c.Fecha)
            .Select(c =>
            {
                var sust = sustitutas.GetValueOrDefault(c.Uuid);
                // Serie "A", Folio "15" gives "A-15"; no Serie gives "15"; no Folio gives the
                // first 8 characters of the Uuid. Date and N2 amount follow the current culture.
                var resumenSust = sust == null ? null :
                    $"{(string.IsNullOrEmpty(sust.Folio) ? sust.Uuid.ToString()[..8] : sust.Serie + (string.IsNullOrEmpty(sust.Serie) ? "" : "-") + sust.Folio)} · {sust.Fecha:dd/MM/yyyy} · {sust.Total:N2}";
                return new CompraCanceladaDto(c.Uuid, c.Serie, c.Folio, c.Fecha, c.RfcEmisor, c.NombreEmisor, c.Total, c.Moneda,
                    compras[c.Uuid].Documento, c.FechaCancelacion, resumenSust, sust?.Uuid);
            })
            .ToList();
    }

    private static DiferenciaSistemaDto Fila(Guid uuid, string? serie, string? folio, DateTime fecha, string tipo,
        string? rfc, string? nombre, decimal total, string moneda, string sistema, string? documento,
        string estatusSat, string estatusSistema, string queHacer)
        => new(uuid, serie, folio, fecha, tipo, rfc, nombre, total, moneda, sistema, documento,
               estatusSat, estatusSistema, queHacer);
}
