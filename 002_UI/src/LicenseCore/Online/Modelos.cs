namespace LicenseCore.Online;

/// <summary>
/// Respuesta del servidor de licencias a una validación o activación. <see cref="Vigente"/> false
/// lleva en <see cref="Motivo"/> lo que dijo el servidor; <see cref="FechaVencimiento"/> en el
/// año 9999 es una licencia perpetua.
/// </summary>
public sealed record RespuestaValidacion(bool Vigente, string? Motivo, DateTime? FechaVencimiento);

/// <summary>Cliente que el servidor de licencias ya tiene registrado con ese RFC.</summary>
public sealed record ClienteEncontrado(string? RazonSocial, string? Nombre);

/// <summary>Colonias, municipio y estado de un código postal.</summary>
public sealed record ColoniasPorCodigoPostal(string[] Colonias, string? Municipio, string? Estado);

/// <summary>Datos de la empresa que se mandan al activar (los que no se capturaron van en null).</summary>
public sealed record DatosEmpresa(
    string Rfc,
    string? RazonSocial,
    string? Correo,
    string? Telefono,
    string? Colonia,
    string? CodigoPostal,
    string? Ciudad,
    string? Estado,
    string? Giro,
    string? Domicilio);

/// <summary>
/// Lo que contesta el servidor de licencias (JSON). <see cref="Ok"/> false es una negativa y trae
/// su razón en <see cref="Error"/>; cada consulta llena solo sus campos.
/// </summary>
internal sealed class RespuestaServidor
{
    public bool? Ok { get; set; }
    public string? Error { get; set; }

    // Validación y activación.
    public bool? Vigente { get; set; }
    public string? Motivo { get; set; }
    /// <summary>Fecha ISO (aaaa-mm-dd).</summary>
    public string? FechaVencimiento { get; set; }
    public int? UsuariosSimultaneos { get; set; }
    public int? VersionMayor { get; set; }

    // Búsqueda por RFC.
    public bool? Encontrado { get; set; }
    public string? RazonSocial { get; set; }
    public string? Nombre { get; set; }

    // Código postal.
    public string[]? Colonias { get; set; }
    public string? Municipio { get; set; }
    public string? Estado { get; set; }
}
