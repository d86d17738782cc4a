/*
 * Positional record bundling one document's identity, date, party, total, related invoices and
 * detected problems.
 */
namespace Core.Consultas;

/// <summary>
/// Problemas is a List, so record equality compares it by reference, not contents.
/// </summary>
public sealed record NotaNoCuadraDto(
    Guid Uuid,
    string Serie,
    string Folio,
    DateTime Fecha,
    bool Emitido,
    string Rfc,
    string Nombre,
    decimal Total,
    string Moneda,
    string Facturas,
    List<string> Problemas,
    bool Grave);
