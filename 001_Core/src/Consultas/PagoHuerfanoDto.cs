/*
 * Immutable record pairing an invoice with a payment complement: date, direction, counterparty,
 * amount paid, currency, optional note.
 */
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

public sealed record PagoHuerfanoDto(
    Guid UuidFactura, string Serie, string Folio, Guid UuidComplemento,
    DateTime FechaPago, bool Emitido, string Rfc, string Nombre,
    decimal ImpPagado, string Moneda, string? SobreFactura = null);
