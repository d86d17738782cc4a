namespace UI.Bridge;

using System;

/// <summary>Una foto del estado de un trabajo.</summary>
public sealed record FotoTrabajo(string Tipo,
                                 int Hechos,
                                 int Total,
                                 string Texto,
                                 bool Terminado,
                                 object? Resultado,
                                 string? Error,
                                 DateTime Inicio);
