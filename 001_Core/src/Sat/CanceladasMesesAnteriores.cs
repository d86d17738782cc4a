/*
 * Two positional records that only carry data, with no behaviour: one row type for a cancelled
 * CFDI and one list wrapper that adds context flags.
 */
using System;
using System.Collections.Generic;

namespace Core.Sat;

/// Un CFDI de meses anteriores que se canceló este mes.
public sealed record CanceladaMesAnterior(
    Guid   Uuid,
    bool   Emitido,
    string Tipo,
    string Serie,
    string Folio,
    string Rfc,
    string Nombre,
    DateTime Fecha,
    DateTime FechaCancelacion,
    bool   SinFechaDelSat,
    DateTime Detectada,
    int    Meses,
    decimal Total,
    string Moneda,
    int    Complementos,
    decimal Pagado,
    string Relacionadas,
    string Poliza,
    string Comercial,
    string Implica,
    bool   Nueva);

/// <summary>
/// Bundles the rows with a nullable VistaEl time and two flags; Canceladas is a mutable List, so
/// its items can change even though the record's own properties are init-only.
/// </summary>
public sealed record ListaCanceladasMesesAnteriores(
    List<CanceladaMesAnterior> Canceladas,
    DateTime? VistaEl,
    bool ConContabilidad,
    bool ConComercial);
