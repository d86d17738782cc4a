using System.Collections.Generic;

namespace Core.Consultas;

/// <summary>Total por moneda con su IVA reportado.</summary>
public sealed record TotalMoneda(string Moneda, decimal Saldo, decimal Iva);

/// <summary>Conteo de facturas por estado con sus totales por moneda.</summary>
public sealed record ConteoEstado(string Estado, int Facturas, List<TotalMoneda> Totales);

public sealed record AntiguedadDto(string Rango, int Facturas, List<TotalMoneda> Totales);

/// <summary>
/// Holds one MXN total, unlike the per-currency totals of the other records.
/// </summary>
public sealed record TopTerceroDto(string Rfc, string Nombre, int Facturas, decimal TotalMxn, decimal Porcentaje);

/// <summary>
/// En69B marks a partner on the tax authority's suspect-taxpayer list; Vencidas counts its overdue
/// invoices.
/// </summary>
public sealed record TerceroPendienteDto(string Rfc, string Nombre, int Facturas, int Vencidas, List<TotalMoneda> Totales, bool En69B);
