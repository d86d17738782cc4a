using System;

namespace Core.Contpaqi;

/// <summary>
/// Lo que dejó una jornada de lectura del ADD, para que conste: cuándo, qué se llevaba pendiente
/// de traerse, cuánto pudo traerse, cuánto ya estaba, cuánto el sistema grande no cerró a tiempo.
/// Guarda también el motivo si se quedó detenida y reanudable.
/// </summary>
public sealed record VueltaAdd(
    DateTime Fecha,
    string Detenida,
    int Pendientes,
    int Enviados,
    int YaEstaban,
    int NoEntraron,
    int Retenidos
);
