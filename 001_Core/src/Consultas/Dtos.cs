/*
 * Immutable positional records that carry query results; as records they compare by value over all
 * their properties, so two results with equal fields are equal.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas
{
    /// <summary>
    /// The amounts are decimal, so money values keep exact base-ten digits.
    /// </summary>
    public sealed record PagoDeFactura(
        Guid   UuidComplemento,
        string? Serie,
        string? Folio,
        DateTime FechaPago,
        string FormaPago,
        int    NumParcialidad,
        decimal ImpSaldoAnt,
        decimal ImpPagado,
        decimal ImpSaldoInsoluto,
        string EstadoSat);

    public sealed record RelacionDto(
        string Sentido,
        string TipoRelacion,
        Guid   Uuid,
        string Descripcion);

    /// <summary>
    /// The last two parameters default to null, so a caller may pass only the first eleven values.
    /// </summary>
    public sealed record HallazgoDto(
        long Id,
        Guid? Uuid,
        string Regla,
        string Gravedad,
        string Mensaje,
        DateTime Fecha,
        string Serie,
        string Folio,
        string Rfc,
        string Nombre,
        bool? Emitido,
        DateTime? FechaCfdi = null,
        string Tipo = null);
}
