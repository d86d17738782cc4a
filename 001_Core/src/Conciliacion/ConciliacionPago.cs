namespace Core.Conciliacion;

/// <summary>Estado de pago de una factura.</summary>
public static class EstadoFacturaNombres
{
    /// <summary>
    /// Each value is the constant's own name as a string, so spelling and case are the data;
    /// editing one changes what matches.
    /// </summary>
    public const string SinComplemento = "SinComplemento";
    public const string PagoParcial = "PagoParcial";
    public const string Pagada = "Pagada";
    public const string NoAplica = "NoAplica";
    public const string Cancelada = "Cancelada";
}

/// <summary>De dónde sale la fecha de pago de una factura.</summary>
public static class OrigenFechaPago
{
    public const string Confirmada = "Confirmada";
    public const string DiasCredito = "DiasCredito";
    public const string Condiciones = "Condiciones";
    public const string SinFecha = "SinFecha";
}
