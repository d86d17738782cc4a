/*
 * Immutable payroll result records (a monthly summary, a rule alert keyed by a Guid, and a
 * per-employee totals row), each compared by value as C# records are.
 */
using System;

namespace Core.Nomina;

// Agregado mensual de los pagos de nomina.
public sealed record ResumenMesNomina(
    int Anio,
    int Mes,
    int Recibos,
    int Empleados,
    int Cancelados,
    decimal Percepciones,
    decimal Gravado,
    decimal Exento,
    decimal Deducciones,
    decimal IsrRetenido,
    decimal SubsidioEntregado,
    decimal Neto);

/// <summary>
/// Rfc, Empleado and FechaPago are nullable, so an alert can be built without employee or date
/// data.
/// </summary>
public sealed record AlertaNomina(
    string Regla,
    string Gravedad,
    Guid Uuid,
    string? Rfc,
    string? Empleado,
    DateTime? FechaPago,
    string Detalle);

/// <summary>
/// Identity fields and both payment dates are nullable, so a row may hold totals without them.
/// </summary>
public sealed record EmpleadoNomina(
    string? Rfc,
    string? Nombre,
    string? Curp,
    string? NumEmpleado,
    int Recibos,
    decimal Percepciones,
    decimal Gravado,
    decimal Exento,
    decimal IsrRetenido,
    decimal SubsidioEntregado,
    decimal Neto,
    DateTime? PrimerPago,
    DateTime? UltimoPago);
