namespace Core.Cargas;

/// <summary>
/// Procesados counts against Total. Archivo is nullable, so consumers must handle reports with no
/// file name.
/// </summary>
public sealed record AvanceCarga(int Procesados, int Total, string? Archivo);

/// <summary>Resumen de una carga, que la interfaz muestra al terminar.</summary>
/// <param name="Cancelada">El usuario la detuvo a mitad; lo guardado ya se conserva.</param>
/// <param name="Duracion">Tiempo empleado.</param>
public sealed record ResumenCarga(int LoteId, int Archivos, int Nuevos, int Duplicados,
    int Rechazados, int Ignorados, int Hallazgos, bool Cancelada, TimeSpan Duracion);
