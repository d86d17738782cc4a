/*
 * Positional record holding a tax code, an optional base, an amount and a payment type.
 */
namespace Core.Cfdi;

public sealed record ImpuestoRetenidoLeido(
    string Impuesto,
    decimal? Base,
    decimal Monto,
    string TipoPago
);
