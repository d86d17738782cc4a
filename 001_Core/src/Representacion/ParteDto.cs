namespace Core.Representacion;

/// <summary>Emisor o Receptor del comprobante (mismo esquema).</summary>
public sealed record ParteDto(
    string Rfc,
    string Nombre,
    string Regimen,
    string CodigoPostal,
    string UsoCfdi);
