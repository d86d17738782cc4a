namespace Core.Sat;

/// <summary>
/// Resultado de un sondeo operativo del buzon SAT: cuantas
/// solicitudes siguen en espera y cuantas avanzaron en el
/// intervalo.
/// </summary>
public sealed record ResumenEnProceso(
    int Revisados,
    int EnProceso,
    int NuevasSolicitudes,
    int Canceladas,
    bool Completa,
    string Modo);
