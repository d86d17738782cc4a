namespace Core.Consultas;

/// <summary>
/// Fechas que cruzan por un campo de usuario. 1900–2100 cubre cualquier registro real;
/// lo que queda fuera no es una fecha real.
/// </summary>
public static class FechasDeUsuario
{
    public const int AnioMinimo = 1900;
    public const int AnioMaximo = 2100;

    /// <summary>
    /// Both bounds are inclusive: years 1900 and 2100 pass, 1899 and 2101 do not.
    /// </summary>
    public static bool EsRazonable(DateTime fecha) =>
        fecha.Year is >= AnioMinimo and <= AnioMaximo;

    /// <summary>
    /// Para CONSULTAR: una fecha fuera de rango no filtra.
    /// </summary>
    public static DateTime? ParaFiltro(DateTime? fecha) =>
        fecha is { } f && EsRazonable(f) ? f : null;

    /// <summary>
    /// Para GUARDAR: si lo que hay es ruido, no se guarda en silencio sino con un mensaje
    /// que nombra el día.
    /// </summary>
    public static DateTime? ParaGuardar(DateTime? fecha, string queEs)
    {
        // A null date is returned as is; only a present out-of-range year throws.
        if (fecha is { } f && !EsRazonable(f))
            throw new InvalidOperationException(
                $"La fecha de {queEs} ({f:dd/MM/yyyy}) no es válida: revisa el año.");
        return fecha;
    }
}
