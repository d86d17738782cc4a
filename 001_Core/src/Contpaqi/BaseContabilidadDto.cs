using System.Collections.Generic;

namespace Core.Contpaqi
{
    /// <summary>
    /// Datos de una base de contabilidad leídos del servidor SQL de CONTPAQi
    /// </summary>
    /// <param name="Base">Nombre de la base</param>
    /// <param name="Nombre">Nombre de la empresa encargada de la base de contabilidad</param>
    /// <param name="Rfc">RFC de la empresa encargada de la base de contabilidad</param>
    /// <param name="TieneAdd">Determinado si la base cuenta con ADD</param>
    /// <param name="Sistemas">Sistemas a los que tienen que ver con esta base de contabilidad</param>
    public sealed record BaseContabilidadDto(
        string Base,
        string Nombre,
        string Rfc,
        bool TieneAdd,
        string Sistemas = "",
        List<string> BasesContabilidad = default
    );
}
