using Microsoft.Data.SqlClient;

namespace Core.Cargas;

/// <summary>
/// Dónde va la reducción de los XML ya guardados antes de la actualización.
/// </summary>
public sealed record AvanceOptimizacion(bool Terminada, int Convertidos, int? Anio, long Ahorro,
    bool Ocupada = false, bool Pospuesta = false);
