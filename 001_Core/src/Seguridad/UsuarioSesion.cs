using Core.Storage.General;

namespace Core.Seguridad;

/// <summary>
/// Quien tiene la sesión abierta: su rol, lo que puede ver y las empresas (RFC) que puede abrir.
/// <c>Rfcs</c> es null para quien puede abrir todas (el administrador).
/// </summary>
public sealed record UsuarioSesion(
    int Id,
    string Clave,
    string Nombre,
    string Rol,
    bool DebeCambiarContrasena,
    Alcance Alcance,
    IReadOnlyList<string>? Rfcs,
    bool TieneContrasena = true)
{
    public bool EsAdministrador => Rol == Roles.Administrador;

    /// <summary>Si puede abrir la empresa de ese RFC.</summary>
    public bool PuedeEntrarA(string rfc) =>
        Rfcs is null || Rfcs.Contains(rfc, StringComparer.OrdinalIgnoreCase);
}
