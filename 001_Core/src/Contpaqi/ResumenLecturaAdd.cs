using System;

namespace Core.Contpaqi;

/// <summary>
/// Qué pasó en una pasada: recibos del ADD, ya estaban, nuevos, los que no entraron
/// y cuánto duró.
/// </summary>
public sealed record ResumenLecturaAdd(int EnAdd, int YaEstaban, int Nuevos, int NoEntraron, TimeSpan Duracion);
