namespace Core.Contpaqi;

/// <summary>Lo que se sabe de lo timbrado por los sistemas de CONTPAQi, visto desde un ADD.</summary>
public static class ExtensionesAdd
{
    /// <summary>
    /// Si Nóminas timbró este UUID: en un ADD solo de Comercial la nómina no va (<see cref="UsoAdd.SeManda"/>); la
    /// copia de este Core queda reemplazada por la que lleva Nóminas, y no se manda. Sin saber qué timbró Nóminas
    /// (<c>null</c>) no se da nada por reemplazado.
    /// </summary>
    public static bool Reemplazado(this TimbradosAdd timbrados, Guid uuid) =>
        timbrados.Nominas != null && timbrados.Nominas.Contains(uuid);
}
