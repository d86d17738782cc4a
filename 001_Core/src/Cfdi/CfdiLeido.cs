using System.Xml.Linq;

namespace Core.Cfdi;

/// <summary>
/// DTO — Datos leídos de un XML de CFDI 4.0 (XML, versión y tipo de comprobante)
/// </summary>
public sealed class CfdiLeido
{
    /// <summary>
    /// ExtractorDetalle dereferences Root without a check and takes the namespace for every child
    /// lookup from the root element. The document must therefore have a root, and its children must
    /// share that namespace.
    /// </summary>
    public required XDocument Documento { get; init; }
    public required string Version { get; init; }
    public required string Tipo { get; init; }
    /// <summary>
    /// This value is copied onto the header, every concept and every tax row that ExtractorDetalle
    /// builds, so it is the key tying those rows together.
    /// </summary>
    public required Guid Uuid { get; init; }
    public required string RfcEmisor { get; init; }
    public required string RfcReceptor { get; init; }
    /// <summary>
    /// Fecha and FechaTimbrado are not required; if never set, they hold DateTime.MinValue rather
    /// than null.
    /// </summary>
    public DateTime Fecha { get; init; }
    public DateTime FechaTimbrado { get; init; }
    public string? Serie { get; init; }
    public string? Folio { get; init; }
    /// <summary>
    /// Importe antes de descuentos individuales
    /// </summary>
    public decimal SubTotal { get; init; }
    /// <summary>
    /// Descuentos individuales
    /// </summary>
    public decimal Descuento { get; init; }
    /// <summary>
    /// Total = (SubTotal - Descuento) + IvasTrasladados - IvasRetenidos
    /// </summary>
    public decimal Total { get; init; }
    /// <summary>
    /// Defaults to 0 when not set, so a missing value cannot be told apart from a zero amount.
    /// </summary>
    public decimal IvaTrasladado { get; init; }
    /// <summary>
    /// Defaults to MXN when not set; TipoCambio is separate and stays null unless it is assigned.
    /// </summary>
    public string Moneda { get; init; } = "MXN";
    public decimal? TipoCambio { get; init; }
    public string? MetodoPago { get; init; }
    public string? FormaPago { get; init; }
    public string? CondicionesDePago { get; init; }
    /// <summary>
    /// No vacío solo si Tipo == "P"
    /// </summary>
    public List<PagoLeido> Pagos { get; } = [];
    /// <summary>
    /// Empty string rather than null when not set, as are NombreEmisor and NombreReceptor.
    /// </summary>
    public string Sello { get; init; } = "";
    /// <summary>
    /// CFDI:CfdiRelacionado
    /// </summary>
    public List<(string TipoRelacion, Guid UuidRelacionado)> Relaciones { get; } = [];
    public string NombreEmisor { get; init; } = "";
    public string NombreReceptor { get; init; } = "";
    /// <summary>
    /// Solo si el Tipo del CFDI es nómina (N)
    /// </summary>
    public NominaLeida? Nomina { get; set; }
}

/// <summary>
/// DTO — Datos de pago contenidos en los xml tipo P de CFDI 4.0
/// </summary>
public sealed class PagoLeido
{
    public int Indice { get; init; }
    public DateTime FechaPago { get; init; }
    public string? FormaPago { get; init; }
    /// <summary>
    /// Defaults to MXN independently of the document's Moneda; each payment carries its own
    /// currency and exchange rate.
    /// </summary>
    public string Moneda { get; init; } = "MXN";
    public decimal? TipoCambio { get; init; }
    public decimal Monto { get; init; }
    /// <summary>
    /// Puede haber varios documentos en un pago.
    /// </summary>
    public List<DoctoLeido> Documentos { get; } = [];
}

/// <summary>
/// DocumentoRelacionado en Pago de CFDI 4.0
/// </summary>
public sealed record DoctoLeido(
    Guid UuidFactura, string? Serie, string? Folio, string MonedaDR, decimal? Equivalencia,
    int NumParcialidad, decimal ImpSaldoAnt, decimal ImpPagado, decimal ImpSaldoInsoluto);

/// <summary>
/// DTO — Datos leídos en la Complemento Nomina de un Cfdi
/// </summary>
public sealed class NominaLeida
{
    /// <summary>
    /// Nomina12:Nomina@TipoNomina (O: Ordinaria, E: Extraordinaria).
    /// </summary>
    public string TipoNomina { get; init; } = "";
    /// <summary>
    /// Nomina12:Nomina@FechaPago
    /// </summary>
    public DateTime? FechaPago { get; init; }
    /// <summary>
    /// Nomina12:Nomina@FechaInicialPago
    /// </summary>
    public DateTime? FechaInicialPago { get; init; }
    /// <summary>
    /// Nomina12:Nomina@FechaFinalPago
    /// </summary>
    public DateTime? FechaFinalPago { get; init; }
    /// <summary>
    /// Nomina12:Nomina@NumDiasPagados
    /// </summary>
    public decimal NumDiasPagados { get; init; }
    /// <summary>
    /// Nomina12:Nomina@Curp
    /// </summary>
    public string? Curp { get; init; }
    /// <summary>
    /// Nomina12:Nomina@NumSeguridadSocial
    /// </summary>
    public string? NumSeguridadSocial { get; init; }
    /// <summary>
    /// Nomina12:Nomina@NumEmpleado
    /// </summary>
    public string? NumEmpleado { get; init; }
    /// <summary>
    /// Nomina12:Nomina@Departamento
    /// </summary>
    public string? Departamento { get; init; }
    /// <summary>
    /// Nomina12:Nomina@Puesto
    /// </summary>
    public string? Puesto { get; init; }
    /// <summary>
    /// Nomina12:Nomina@TipoRegimen
    /// </summary>
    public string? TipoRegimen { get; init; }
    /// <summary>
    /// Nomina12:Nomina@PeriodicidadPago
    /// </summary>
    public string? PeriodicidadPago { get; init; }
    /// <summary>
    /// Nomina12:Nomina@SalarioDiarioIntegrado
    /// </summary>
    public decimal? SalarioDiarioIntegrado { get; init; }
    /// <summary>
    /// Nomina12:Percepciones@TotalPercepciones
    /// </summary>
    public decimal TotalPercepciones { get; init; }
    /// <summary>
    /// Nomina12:Percepciones@TotalGravado
    /// </summary>
    public decimal TotalGravado { get; init; }
    /// <summary>
    /// Nomina12:Percepciones@TotalExento
    /// </summary>
    public decimal TotalExento { get; init; }
    /// <summary>
    /// Nomina12:Percepciones@TotalSeparacionIndemnizacion
    /// </summary>
    public decimal TotalSeparacionIndemnizacion { get; init; }
    /// <summary>
    /// Nomina12:Deducciones@TotalDeducciones
    /// </summary>
    public decimal TotalDeducciones { get; init; }
    /// <summary>
    /// Nomina12:Deducciones@TotalImpuestosRetenidos
    /// </summary>
    public decimal IsrRetenido { get; init; }
    /// <summary>
    /// Nomina12:OtrosPagos@TotalOtrosPagos
    /// </summary>
    public decimal TotalOtrosPagos { get; init; }
    /// <summary>
    /// Nomina12:SubsidioCausado@SubsidioEntregado
    /// </summary>
    public decimal SubsidioEntregado { get; init; }
    /// <summary>
    /// Nomina12:SubsidioCausado@SubsidioCausado
    /// </summary>
    public decimal SubsidioCausado { get; init; }
    /// <summary>
    /// Numero de nodos con deducciones, percepciones, y más de nómina
    /// </summary>
    public int Nodos { get; init; }
}
