using System;

namespace Core.Empresas;

/// <summary>
/// Both period dates may be null, and BaseContabilidad defaults to null when the caller omits it.
/// </summary>
public sealed record EmpresaDto(
    int Id,
    string Rfc,
    string RazonSocial,
    int Periodo,
    string BaseDatos,
    DateTime? PeriodoDesde,
    DateTime? PeriodoHasta,
    bool Cerrada,
    DateTime FechaAlta,
    string? BaseContabilidad = null);

/// <summary>
/// Resultado de una operación de copia de datos entre empresas:
/// la empresa resultante y cuántos registros se copiaron.
/// </summary>
public sealed record ResumenPeriodo(
    EmpresaDto Nueva,
    int FacturasCopiadas,
    int ComplementosCopiados,
    int NotasCopiadas);
