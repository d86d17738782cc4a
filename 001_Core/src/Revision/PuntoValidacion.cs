namespace Core.Revision;

/// <summary>Un punto de la validación contra la Anexo 20 del SAT: el código del SAT, qué
/// verifica y si pasó.</summary>
public sealed record PuntoValidacion(string Codigo, string Descripcion, string Resultado, string? Detalle = null);
