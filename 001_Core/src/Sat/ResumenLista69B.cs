namespace Core.Sat;

/// <summary>
/// Resumen de la lista 69-B: cuándo se actualizó, cuántos registros tiene y cuántos hay por situación.
/// </summary>
public sealed record ResumenLista69B(DateTime? Actualizada, int Total, Dictionary<string, int> PorSituacion);
