using System;

namespace Core.Consultas;

// Item liviano de listado: lo que necesita la UI para pintar una fila, sin los hijos
// pesados.
// Campos: Uuid, Serie, Folio, Fecha (emision), Rfc, Nombre, Moneda, Total
// Calculados: Pagado, Saldo, IvaPendiente, Estado
// Vencimiento: LimiteComplemento (o null si no aplica), ComplementoVencido
// Cruz SAT: EstadoSat
public sealed record FacturaFila(
    Guid Uuid,
    string Serie,
    string Folio,
    DateTime Fecha,
    string Rfc,
    string Nombre,
    string Moneda,
    decimal Total,
    decimal Pagado,
    decimal Saldo,
    decimal IvaPendiente,
    string Estado,
    int Parcialidades,
    DateTime? UltimoPago,
    DateTime? FechaPagoReferencia,   // la fecha real que se uso para calcular vencimiento
    string OrigenFecha,
    DateTime? LimiteComplemento,
    bool ComplementoVencido,
    int NotasCredito,
    Guid? SustituidaPor,
    // Metadata del XML para agrupar, filtrar y renderizar.
    string MetodoPago,
    string CondicionesDePago,
    int Hallazgos,
    string? EstadoSat);   // null = sin SAT
