namespace Core.Sat.Descarga;

/// <summary>
/// Qué lados descargar en una operación de descarga.
/// </summary>
public sealed record QueDescargar(bool Recibidos, bool Emitidos, bool Retenciones);
