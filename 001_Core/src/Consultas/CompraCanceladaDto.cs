using System;

namespace Core.Consultas
{
    /// <summary>
    /// DTO para representar compras CFDI detectadas como canceladas
    /// </summary>
    public sealed record CompraCanceladaDto(
        Guid Uuid,
        string Serie,
        string Folio,
        DateTime Fecha,
        string Rfc,
        string Nombre,
        decimal Total,
        string Moneda,
        string Compra,
        DateTime? FechaCancelacion,
        string Sustituta,
        Guid? UuidSustituta);
}
