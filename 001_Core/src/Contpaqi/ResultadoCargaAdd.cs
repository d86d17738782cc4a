namespace Core.Contpaqi;

/// <summary>
/// Resultado de cargar un comprobante en Comercial/Contabilidad.
/// </summary>
public enum ResultadoCargaAdd
{
    /// <summary>El comprobante quedo cargado.</summary>
    Cargado,
    /// <summary>Ya existia (re-carga de lo mismo) — idempotente.</summary>
    Duplicado,
    /// <summary>El xml no pertenece a la empresa cargada.</summary>
    NoEsDeLaEmpresa,
    /// <summary>Version o tipo de comprobante no soportado.</summary>
    NoSoportado,
    /// <summary>Rechazo no-retryable.</summary>
    Rechazado,
    /// <summary>Error transitorio: se puede reintentar.</summary>
    Reintentar,
    /// <summary>Retenido sin cargar.</summary>
    Retenido,
}
