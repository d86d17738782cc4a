namespace Core.Contpaqi;

/// <summary>
/// Progreso del recorrido para mostrarlo en vivo. Entregado periódicamente a través de
/// <see cref="IProgress{T}"/>.
/// </summary>
/// <param name="Fase">«Recibos», «Complementos de pago» … (o «Catálogos» durante la sincronización previa)</param>
/// <param name="Hechos">Cuántos se llevan leídos</param>
/// <param name="Total">Total estimado (puede crecer mientras avanza)</param>
/// <param name="Texto">Qué proceso en curso lo explica, p. ej. «Leyendo 2026-05»</param>
public sealed record AvanceSincronizacion(string Fase, int Hechos, int Total, string Texto);
