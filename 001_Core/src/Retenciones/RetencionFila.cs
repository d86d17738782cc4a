namespace Core.Retenciones;

/// <summary>
/// Un renglón de comprobante de retenciones.
/// </summary>
public sealed record RetencionFila(
    Guid Uuid, DateTime FechaExp, string Tipo, string CveRetenc,
    int Ejercicio, int MesIni, int MesFin,
    string RfcContraparte, string NombreContraparte,
    decimal MontoOperacion, decimal MontoGravado, decimal MontoExento,
    decimal Isr, decimal Iva, decimal Ieps, decimal TotalRetenido,
    string Version, string Complementos);
