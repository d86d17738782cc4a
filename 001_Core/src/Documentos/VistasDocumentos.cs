namespace Core.Documentos;

/// <summary>
/// Los nombres de las vistas de la cuadrícula de Documentos.
/// </summary>
public static class VistasDocumentos
{
    /// <summary>
    /// EsPorComprobante compares these strings by value. Conceptos and PagosAplicados are the views
    /// with one row per concept or payment.
    /// </summary>
    public const string Facturas = "Facturas";
    public const string NotasCredito = "NotasCredito";
    public const string Complementos = "Complementos";
    public const string Conceptos = "Conceptos";
    public const string PagosAplicados = "PagosAplicados";
    public const string Nomina = "Nomina";
    public const string Traslados = "Traslados";

    /// <summary>Todas las vistas.</summary>
    public static readonly string[] Todas = [Facturas, NotasCredito, Complementos, Conceptos, PagosAplicados, Nomina, Traslados];

    /// <summary>Si la vista trae una fila por comprobante, en lugar de una por concepto o pago.</summary>
    public static bool EsPorComprobante(string vista) => vista is
        Facturas or NotasCredito or Complementos or Nomina or Traslados;
}
