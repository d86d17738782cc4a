namespace Core.Seguridad;

/// <summary>
/// Qué puede VER un usuario, construido a partir de su rol y sus áreas marcadas.
///
/// <para><b>Emitido</b> indica el lado visible: <c>true</c> emitido, <c>false</c> recibido y <c>null</c> sin restricción.
/// <c>Tipos</c> es la lista de tipos de comprobante
/// (<c>'I'</c> ingreso, <c>'E'</c> egreso, <c>'P'</c> pago, <c>'N'</c> nómina, <c>'T'</c> traslado).</para>
/// </summary>
public sealed record Alcance(bool? Emitido, ISet<string> Tipos)
{
    /// <summary>Lo ve todo.</summary>
    public static readonly Alcance Total = new(null, new HashSet<string> { "I", "E", "P", "N", "T" });

    /// <summary>Si es <see cref="Total"/>.</summary>
    public bool EsTotal => Emitido is null && Tipos.Count == Total.Tipos.Count;

    /// <summary>
    /// A null side accepts both sides, yet the type must still be in Tipos.
    /// </summary>
    public bool Permite(bool emitido, string tipo) =>
        (Emitido is not { } lado || lado == emitido) && Tipos.Contains(tipo);

    /// <summary>Si el usuario puede ver el lado que pide. <c>true</c> si no tiene restricción.</summary>
    public bool PermiteLado(bool emitido) => Emitido is not { } lado || lado == emitido;

    public bool VeNomina => Tipos.Contains("N");

    /// <summary>
    /// Only income ("I") documents count here.
    /// </summary>
    public bool VeFacturas(bool emitido) => Permite(emitido, "I");

    /// <summary>Alcance según el rol y los tipos de comprobante marcados.</summary>
    public static Alcance De(string rol, bool ingresos, bool pagos, bool egresos)
    {
        // Flags can add only I, P and E, so Compras and Ventas never see N or T; with no flag
        // checked nothing is permitted.
        HashSet<string> Marcados()
        {
            var t = new HashSet<string>();
            if (ingresos) t.Add("I");
            if (pagos) t.Add("P");
            if (egresos) t.Add("E");
            return t;
        }

        // Unknown roles get Total and the flags are ignored; "Nomina" also ignores them.
        return rol switch
        {
            "Compras" => new Alcance(false, Marcados()),
            "Ventas" => new Alcance(true, Marcados()),
            "Nomina" => new Alcance(true, new HashSet<string> { "N" }),
            _ => Total
        };
    }
}
