using System;

namespace Core.Consultas
{
    /// <summary>
    /// DTO para representar diferencias entre CFDIs del sistema y validaciones SAT
    /// </summary>
    public sealed record DiferenciaSistemaDto(
        Guid Uuid,
        string Serie,
        string Folio,
        DateTime Fecha,
        string Tipo,
        string Rfc,
        string Nombre,
        decimal Total,
        string Moneda,
        string Sistema,
        string Documento,
        string EstatusSat,
        string EstatusSistema,
        string QueHacer);
}
