namespace Core.Consultas;

/// <summary>
/// Resumen de un lote.
/// </summary>
public sealed record LoteDto(
    int Id,
    DateTime Fecha,
    string? Usuario,
    string UsuarioWindows,
    string Equipo,
    string? Origen,
    string? Descripcion,
    int Archivos,
    int Nuevos,
    int Duplicados,
    int Rechazados,
    int Ignorados,
    bool Terminado);

/// <summary>
/// Resultado de un archivo individual en el detalle de un lote.
/// </summary>
public sealed record ArchivoDto(
    long Id,
    string Nombre,
    string Resultado,
    string? Motivo,
    Guid? Uuid);
