using System;
using System.Collections.Generic;

namespace Core.Representacion;

/// <summary>
/// Datos agnósticos de formato para representar un CFDI 4.0 (lado a lado con el XML).
/// </summary>
public sealed record RepresentacionDto(
    string TipoComprobante,
    string Serie,
    string Folio,
    DateTime Fecha,
    string LugarExpedicion,
    string Version,
    string Moneda,
    decimal? TipoCambio,
    string FormaPago,
    string MetodoPago,
    string? CondicionesDePago,
    string Exportacion,
    ParteDto Emisor,
    ParteDto Receptor,
    List<ConceptoDto> Conceptos,
    decimal SubTotal,
    decimal Descuento,
    List<ImpuestoDto> Impuestos,
    decimal LocalesTrasladados,
    decimal LocalesRetenidos,
    decimal Total,
    string TotalConLetra,
    List<RelacionadoDto> Relacionados,
    List<PagoDto> Pagos,
    TimbreDto? Timbre,
    string? QrDataUri,
    string? UrlVerificacion,
    string? EstatusSat,
    string? LogoDataUri // logo en Base64 (data URI)
);
