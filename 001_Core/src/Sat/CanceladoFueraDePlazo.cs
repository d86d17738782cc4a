/*
 * Immutable positional record for one cancelled CFDI: identity, counterparty, dates, deadline,
 * days past it, amounts and currency.
 */
using System;

namespace Core.Sat;

public sealed record CanceladoFueraDePlazo(
    Guid Uuid,
    bool Emitido,
    string Tipo,
    string? Serie,
    string? Folio,
    string Rfc,
    string Nombre,
    DateTime Fecha,
    DateTime FechaCancelacion,
    DateTime Plazo,
    int DiasFuera,
    decimal Total,
    decimal IvaTrasladado,
    string Moneda);
