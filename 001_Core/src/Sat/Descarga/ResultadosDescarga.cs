using System;
using System.Collections.Generic;

namespace Core.Sat.Descarga;

/// <summary>Avance de la bajada.</summary>
/// <param name="Hechos">Pedidas respondidas.</param>
/// <param name="Total">Total de pedidas en la corrida.</param>
/// <param name="Texto">Frase suelta para humanos.</param>
public sealed record AvanceDescarga(int Hechos, int Total, string Texto);

/// <summary>Resumen después de un refrescar.</summary>
/// <param name="SolicitudesNuevas">Pedidas al SAT en esta vuelta.</param>
/// <param name="EnEspera">Aún esperando de primera vez.</param>
/// <param name="Paquetes">Paquetes abiertos y leídos.</param>
/// <param name="XmlNuevos">Facturas que entraron al repositorio.</param>
/// <param name="CanceladosNuevos">Canceladas anotadas en el libro.</param>
/// <param name="Fallidas">Pedidas rendidas.</param>
/// <param name="Aviso">Recado corto para la pantalla.</param>
/// <param name="UltimaPedida">Última vez que se mandó nueva en esta instalación, en tiempo local.</param>
/// <param name="PuedePedirDesde">Cuándo se sirve pedir otra vez, <c>null</c> si ya es reglamentario.</param>
public sealed record ResumenDescarga(
    int SolicitudesNuevas,
    int EnEspera,
    int Paquetes,
    int XmlNuevos,
    int CanceladosNuevos,
    int Fallidas,
    string Aviso,
    DateTime? UltimaPedida = null,
    DateTime? PuedePedirDesde = null);

/// <summary>Fila de cancelada.</summary>
/// <param name="Uuid">Folio fiscal.</param>
/// <param name="Emitido">Si la léo del lado de quien emite.</param>
/// <param name="Serie">Serie.</param>
/// <param name="Folio">Folio.</param>
/// <param name="Fecha">Fecha de emisión.</param>
/// <param name="Tercero">La contraparte.</param>
/// <param name="Moneda">Moneda.</param>
/// <param name="Total">Total.</param>
/// <param name="Tipo">Tipo de comprobante.</param>
/// <param name="EstatusCancelacion">Cómo quedó cancelada.</param>
/// <param name="FechaCancelacion">Cuándo.</param>
/// <param name="SinFechaDelSat">Si el SAT no repartió la fecha exacta.</param>
public sealed record Cancelado(
    Guid Uuid,
    bool Emitido,
    string Serie,
    string Folio,
    DateTime Fecha,
    string Tercero,
    string Moneda,
    decimal Total,
    string Tipo,
    string EstatusCancelacion,
    DateTime FechaCancelacion,
    bool SinFechaDelSat);

/// <summary>Estado de la descarga visto desde la aplicación.</summary>
/// <param name="Motivos">Códigos que más se repiten entre las pedidas no contestadas, de mayor a menor.</param>
/// <param name="ErrorExplicado">El error arriba traducido a palabras, si se reconoció el código.</param>
public sealed record SaludDescarga(
    bool HayDescargas,
    DateTime? UltimaExitosa,
    DateTime? FechaUltimoError,
    string? UltimoError,
    int FallidasRecientes,
    List<ExplicacionSat>? Motivos = null,
    ExplicacionSat? ErrorExplicado = null);
