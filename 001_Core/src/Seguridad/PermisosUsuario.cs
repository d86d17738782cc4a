namespace Core.Seguridad;

/// <summary>
/// Foto de los permisos de un usuario en un momento.
/// </summary>
public sealed record PermisosUsuario(
    bool VerIngresos,
    bool VerPagos,
    bool VerEgresos,
    DateTime? VenceEl,
    IReadOnlyList<string> Rfcs);
