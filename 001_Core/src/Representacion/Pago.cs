/*
 * Immutable records carrying a payment, a related-document reference and stamp data, holding
 * values only, with no validation.
 */
namespace Core.Representacion;

/// <summary>
/// TipoCambio may be null, and record equality compares the Documentos list by reference, not by
/// its contents.
/// </summary>
public sealed record PagoDto(
    DateTime FechaPago,
    string FormaPago,
    string Moneda,
    decimal? TipoCambio,
    decimal Monto,
    List<DoctoPagoDto> Documentos
);

public sealed record RelacionadoDto(
    string TipoRelacion,
    string Uuid
);

public sealed record TimbreDto(
    string Uuid,
    DateTime FechaTimbrado,
    string RfcProvCertif,
    string NoCertificadoSat,
    string NoCertificadoEmisor,
    string SelloCfd,
    string SelloSat,
    string CadenaOriginal
);
