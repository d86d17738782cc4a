namespace Core.Consultas;

/// <summary>Indicadores del tablero del dashboard.</summary>
public sealed record TableroDto(
    bool Emitido, int FacturasPpd, List<ConteoEstado> PorEstado,
    int Vencidas, List<TotalMoneda> SaldoVencido, int SinFechaEstimada, List<AntiguedadDto> Antiguedad,
    List<TerceroPendienteDto> Terceros, int PagosHuerfanos, int HallazgosGraves, int Hallazgos,
    DateTime? UltimaCarga, int ComprobantesCargados, int FormaMetodoIncorrecta = 0,
    List<TotalMoneda>? TotalFormaMetodo = null,
    bool SoloEjercicioActual = false, int Ejercicio = 0,
    List<TopTerceroDto>? Top = null,
    int NotasHuerfanas = 0, int NotasNoCuadran = 0,
    int DiferenciasSistemas = 0, int ComprasCanceladas = 0);
