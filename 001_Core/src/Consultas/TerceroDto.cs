namespace Core.Consultas;

/// <summary>Resumen de un tercero para el catálogo de Clientes/Proveedores.</summary>
public sealed record TerceroDto(string Rfc, string Nombre, int? DiasCredito,
    int Facturas, int Pendientes, int Vencidas, List<TotalMoneda> Saldo,
    bool En69B, string? Situacion69B,
    int? DiasSugeridos = null, int PagosBase = 0, string Clave = "");
