
namespace Core.Sat.Descarga;

/// <summary>
/// DTO de lectura de <c>SatSolicitud</c>.
/// </summary>
public sealed record SolicitudDto(
    int Id,
    string Tipo,
    string Contenido,
    DateTime Desde,
    DateTime Hasta,
    string Estado,
    int? Codigo,
    string? Mensaje,
    int? NumeroCfdis,
    int Paquetes,
    int PaquetesListos,
    int Nuevos,
    DateTime FechaSolicitud,
    DateTime? FechaRevision,
    string Usuario,
    string Proposito,
    ExplicacionSat? Explicacion = null);
