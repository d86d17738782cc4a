/*
 * Two sealed positional records hold a status snapshot, and AlDiaDto nests an EstatusAlDia beside
 * its list of LadoDescarga and its month counts.
 */
using System;
using System.Collections.Generic;

namespace Core.Sat.Descarga;

public sealed record EstatusAlDia(
    string Estado,
    DateTime Desde,
    DateTime? Revisado,
    DateTime? Pedido,
    string Motivo,
    List<ServicioDescargaSat.EjercicioRevisable> Anteriores);

/// <summary>
/// Record equality compares the Lados and Anteriores lists by reference, not by their contents.
/// </summary>
public sealed record AlDiaDto(
    DateTime Desde,
    List<LadoDescarga> Lados,
    bool AlDia,
    int MesesListos,
    int MesesTotal,
    string Resumen,
    EstatusAlDia Estatus);
