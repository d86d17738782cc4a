using System.Collections.Generic;

namespace Core.Representacion;

/// <summary>Un impuesto (traslado/retenido) aplicado a nivel de concepto.</summary>
public sealed record ImpuestoDto(
    string Tipo,        // "Traslado" | "Retencion"
    string Impuesto,    // 002 IVA · 003 IEPS · 001 ISR
    string Tasa,        // "0.160000"
    decimal? Base,      // base del impuesto
    decimal Importe);   // importe del impuesto

/// <summary>Concepto (fila del Excel).</summary>
public sealed record ConceptoDto(
    string ClaveProdServ,
    string NoIdentificacion,
    decimal Cantidad,
    string ClaveUnidad,
    string Unidad,
    string Descripcion,
    decimal ValorUnitario,
    decimal Importe,
    decimal Descuento,
    string ObjetoImp,
    List<ImpuestoDto> Impuestos);

/// <summary>Documento relacionado en un Complemento de Pago (recibo de pagos).</summary>
public sealed record DoctoPagoDto(
    string Uuid,
    string SerieFolio,
    string Moneda,
    int Parcialidad,
    decimal SaldoAnterior,
    decimal Pagado,
    decimal SaldoInsoluto);
