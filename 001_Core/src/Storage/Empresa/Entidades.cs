namespace Core.Storage.Empresa;

/// <summary>Una carga de archivos (tabla Cargas.Lotes).</summary>
public class Lote
{
    public int Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Usuario { get; set; } = "";
    public string? UsuarioWindows { get; set; }
    public string? Equipo { get; set; }
    /// <summary><see cref="OrigenLote"/>.</summary>
    public string Origen { get; set; } = OrigenLote.Manual;
    public string? Descripcion { get; set; }
    /// <summary>El ADD de CONTPAQi del que vino la carga, si vino de uno.</summary>
    public Guid? GuidAdd { get; set; }
    public int Archivos { get; set; }
    public int Nuevos { get; set; }
    public int Duplicados { get; set; }
    public int Rechazados { get; set; }
    public int Ignorados { get; set; }
    public bool Terminado { get; set; }
}

/// <summary>Cada archivo de una carga y lo que se hizo con él (tabla Cargas.Archivos).</summary>
public class ArchivoLote
{
    public long Id { get; set; }
    public int LoteId { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary><see cref="ResultadoArchivo"/>.</summary>
    public string? Resultado { get; set; }
    public string? Motivo { get; set; }
    public Guid? Uuid { get; set; }
}

/// <summary>Los datos de un CFDI con que se consulta y concilia (tabla Cfdi.Comprobantes).</summary>
public class Comprobante
{
    public Guid Uuid { get; set; }
    public string Version { get; set; } = "";
    /// <summary>I, E, P, N o T.</summary>
    public string Tipo { get; set; } = "";
    /// <summary>Si la empresa lo emitió (si no, lo recibió).</summary>
    public bool Emitido { get; set; }
    public string RfcEmisor { get; set; } = "";
    public string NombreEmisor { get; set; } = "";
    public string RfcReceptor { get; set; } = "";
    public string NombreReceptor { get; set; } = "";
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime FechaTimbrado { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public decimal IvaTrasladado { get; set; }
    public string Moneda { get; set; } = "MXN";
    public decimal? TipoCambio { get; set; }
    public string? MetodoPago { get; set; }
    public string? FormaPago { get; set; }
    public string? CondicionesDePago { get; set; }
    public string SelloUltimos8 { get; set; } = "";
    public int LoteId { get; set; }
    /// <summary>La base del periodo anterior de la que se copió, si se copió.</summary>
    public string? CopiadoDe { get; set; }
}

/// <summary>El XML tal como llegó, comprimido (tabla Cfdi.Xml).</summary>
public class XmlComprobante
{
    public Guid Uuid { get; set; }
    public byte[] Contenido { get; set; } = Array.Empty<byte>();
    /// <summary>SHA-256 del XML original.</summary>
    public byte[] Huella { get; set; } = Array.Empty<byte>();
}

/// <summary>Un certificado separado de los XML guardados, por su huella (tabla Cfdi.Certificados).</summary>
public class CertificadoXml
{
    public byte[] Huella { get; set; } = Array.Empty<byte>();
    public byte[] Contenido { get; set; } = Array.Empty<byte>();
}

/// <summary>Datos del encabezado que no van en Comprobantes (tabla Cfdi.Encabezados).</summary>
public class EncabezadoCfdi
{
    public Guid Uuid { get; set; }
    public string? UsoCfdi { get; set; }
    public string? RegimenFiscalEmisor { get; set; }
    public string? RegimenFiscalReceptor { get; set; }
    public string? DomicilioFiscalReceptor { get; set; }
    public string? LugarExpedicion { get; set; }
    public string? Exportacion { get; set; }
    public string? NoCertificado { get; set; }
    public string? NoCertificadoSat { get; set; }
    public string? RfcProvCertif { get; set; }
    public decimal TotalTraslados { get; set; }
    public decimal TotalRetenciones { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal Ieps { get; set; }
    public decimal LocalesTrasladados { get; set; }
    public decimal LocalesRetenidos { get; set; }
    public int NumConceptos { get; set; }
    public string? Complementos { get; set; }
}

/// <summary>Un concepto de un CFDI (tabla Cfdi.Conceptos).</summary>
public class Concepto
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    public int Indice { get; set; }
    public string? ClaveProdServ { get; set; }
    public string? NoIdentificacion { get; set; }
    public decimal Cantidad { get; set; }
    public string? ClaveUnidad { get; set; }
    public string? Unidad { get; set; }
    public string Descripcion { get; set; } = "";
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal Descuento { get; set; }
    public string? ObjetoImp { get; set; }
    public decimal Iva { get; set; }
    public decimal Ieps { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrRetenido { get; set; }
}

/// <summary>Un impuesto del nivel comprobante (tabla Cfdi.Impuestos).</summary>
public class ImpuestoCfdi
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    /// <summary>Traslado o Retencion.</summary>
    public string Tipo { get; set; } = "";
    public string Impuesto { get; set; } = "";
    public string? TipoFactor { get; set; }
    public decimal? TasaOCuota { get; set; }
    public decimal? Base { get; set; }
    public decimal Importe { get; set; }
}

/// <summary>Un valor guardado de la empresa (tabla Sistema.Parametros).</summary>
public class ParametroEmpresa
{
    public string Clave { get; set; } = "";
    public string? Valor { get; set; }
}

/// <summary>Un CFDI relacionado (tabla Cfdi.Relaciones).</summary>
public class Relacion
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    public string TipoRelacion { get; set; } = "";
    public Guid UuidRelacionado { get; set; }
}

/// <summary>Un pago de un complemento de pago (tabla Pagos.Pagos).</summary>
public class Pago
{
    public long Id { get; set; }
    public Guid UuidComplemento { get; set; }
    public int Indice { get; set; }
    public DateTime FechaPago { get; set; }
    public string? FormaPago { get; set; }
    public string Moneda { get; set; } = "MXN";
    public decimal? TipoCambio { get; set; }
    public decimal Monto { get; set; }
}

/// <summary>Una factura que paga un pago (tabla Pagos.DocumentosRelacionados).</summary>
public class DocumentoRelacionado
{
    public long Id { get; set; }
    public long PagoId { get; set; }
    public Guid UuidComplemento { get; set; }
    public Guid UuidFactura { get; set; }
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    public string MonedaDR { get; set; } = "MXN";
    public decimal? Equivalencia { get; set; }
    public int NumParcialidad { get; set; }
    public decimal ImpSaldoAnt { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal ImpSaldoInsoluto { get; set; }
}

/// <summary>Un recibo de nómina (tabla Nomina.Recibos).</summary>
public class ReciboNomina
{
    public Guid Uuid { get; set; }
    public string RfcEmpleado { get; set; } = "";
    public string NombreEmpleado { get; set; } = "";
    public string? Curp { get; set; }
    public string? NumSeguridadSocial { get; set; }
    public string? NumEmpleado { get; set; }
    public string? Departamento { get; set; }
    public string? Puesto { get; set; }
    public string? TipoRegimen { get; set; }
    public string? PeriodicidadPago { get; set; }
    public string TipoNomina { get; set; } = "";
    public DateTime? FechaPago { get; set; }
    public DateTime? FechaInicialPago { get; set; }
    public DateTime? FechaFinalPago { get; set; }
    public decimal NumDiasPagados { get; set; }
    public decimal? SalarioDiarioIntegrado { get; set; }
    public decimal TotalPercepciones { get; set; }
    public decimal TotalGravado { get; set; }
    public decimal TotalExento { get; set; }
    public decimal TotalSeparacionIndemnizacion { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal TotalOtrosPagos { get; set; }
    public decimal SubsidioEntregado { get; set; }
    public decimal SubsidioCausado { get; set; }
    public decimal Neto { get; set; }
    public int Nodos { get; set; }
}

/// <summary>Un envío de un CFDI al ADD de CONTPAQi (tabla Contpaqi.Envios).</summary>
public class EnvioAdd
{
    public Guid Uuid { get; set; }
    public Guid GuidAdd { get; set; }
    public string Resultado { get; set; } = "";
    public string? Detalle { get; set; }
    public DateTime Fecha { get; set; }
}

/// <summary>Lo que el usuario resolvió de un CFDI frente a un ADD (tabla Contpaqi.ControlAdd).</summary>
public class ControlAdd
{
    public Guid Uuid { get; set; }
    public Guid GuidAdd { get; set; }
    public DateTime? Visto { get; set; }
    public DateTime? Autorizado { get; set; }
}

/// <summary>Copia de la póliza de CONTPAQi asociada a un CFDI (tabla Contpaqi.Polizas).</summary>
public class PolizaContpaqi
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    public string Texto { get; set; } = "";
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public int TipoPol { get; set; }
    public int Folio { get; set; }
}

/// <summary>Estatus de un CFDI en un sistema de CONTPAQi (tabla Contpaqi.EstatusSistemas).</summary>
public class EstatusSistema
{
    public Guid Uuid { get; set; }
    public string Sistema { get; set; } = "";
    public string Rol { get; set; } = "";
    public string? Base { get; set; }
    public bool Cancelado { get; set; }
    public string? Documento { get; set; }
    public DateTime? Fecha { get; set; }
}

/// <summary>Un CFDI de retenciones (tabla Retenciones.Comprobantes).</summary>
public class RetencionCfdi
{
    public Guid Uuid { get; set; }
    public string Version { get; set; } = "";
    public bool Emitido { get; set; }
    public string RfcEmisor { get; set; } = "";
    public string NombreEmisor { get; set; } = "";
    public string Nacionalidad { get; set; } = "";
    public string? RfcReceptor { get; set; }
    public string? NumRegIdTrib { get; set; }
    public string NombreReceptor { get; set; } = "";
    public DateTime FechaExp { get; set; }
    public DateTime FechaTimbrado { get; set; }
    public string CveRetenc { get; set; } = "";
    public string? DescRetenc { get; set; }
    public int Ejercicio { get; set; }
    public int MesIni { get; set; }
    public int MesFin { get; set; }
    public decimal MontoTotOperacion { get; set; }
    public decimal MontoTotGrav { get; set; }
    public decimal MontoTotExent { get; set; }
    public decimal MontoTotRet { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IepsRetenido { get; set; }
    public string? FolioInt { get; set; }
    public string? Complementos { get; set; }
    public byte[] Contenido { get; set; } = Array.Empty<byte>();
    public byte[] Huella { get; set; } = Array.Empty<byte>();
    public int LoteId { get; set; }
}

/// <summary>Un impuesto retenido de un CFDI de retenciones (tabla Retenciones.Impuestos).</summary>
public class RetencionImpuesto
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    public string Impuesto { get; set; } = "";
    public decimal? Base { get; set; }
    public decimal Monto { get; set; }
    public string? TipoPago { get; set; }
}

/// <summary>Proveedor o cliente, por su clave (el RFC, o el RFC y el nombre del extranjero).</summary>
public abstract class Tercero
{
    public string Clave { get; set; } = "";
    public string Rfc { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>Días de crédito que el usuario capturó; null si no capturó.</summary>
    public int? DiasCredito { get; set; }
}

public class Proveedor : Tercero;

public class Cliente : Tercero;

/// <summary>La fecha de pago que el usuario capturó para una factura (tabla Conciliacion.FechasPago).</summary>
public class FechaPagoCapturada
{
    public Guid Uuid { get; set; }
    public DateTime FechaPago { get; set; }
    public string Usuario { get; set; } = "";
}

/// <summary>El estado de cobro o pago de una factura, recalculado (tabla Conciliacion.EstadoFacturas).</summary>
public class EstadoFactura
{
    public Guid Uuid { get; set; }
    public bool Emitido { get; set; }
    public string Estado { get; set; } = "";
    public string Moneda { get; set; } = "MXN";
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    public decimal Saldo { get; set; }
    public int Parcialidades { get; set; }
    public DateTime? UltimoPago { get; set; }
    public int NotasCredito { get; set; }
    public decimal ImporteNotasCredito { get; set; }
    public Guid? SustituidaPor { get; set; }
    public DateTime? FechaPagoReferencia { get; set; }
    public string OrigenFecha { get; set; } = "";
    public DateTime? LimiteComplemento { get; set; }
    public bool ComplementoVencido { get; set; }
    public decimal IvaPendiente { get; set; }
    public DateTime Calculado { get; set; }
}

/// <summary>Lo que la revisión encontró en un CFDI (tabla Revision.Hallazgos).</summary>
public class Hallazgo
{
    public long Id { get; set; }
    public Guid? Uuid { get; set; }
    public int? LoteId { get; set; }
    public string Regla { get; set; } = "";
    public string Gravedad { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public DateTime Fecha { get; set; }
}

/// <summary>El estatus de un CFDI según el SAT (tabla Sat.Estatus).</summary>
public class EstatusSat
{
    public Guid Uuid { get; set; }
    public string Estado { get; set; } = "";
    public string? CodigoEstatus { get; set; }
    public string? EsCancelable { get; set; }
    public string? EstatusCancelacion { get; set; }
    public string? ValidacionEfos { get; set; }
    public string? Efecto { get; set; }
    public bool? Emitido { get; set; }
    public DateTime? FechaEmision { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    public DateTime FechaConsulta { get; set; }
    public DateTime? EnProcesoDesde { get; set; }
    public DateTime? RevisadoEnProceso { get; set; }
}

/// <summary>Una solicitud de descarga masiva al SAT (tabla Sat.Solicitudes).</summary>
public class SolicitudSat
{
    public int Id { get; set; }
    public string Tipo { get; set; } = "";
    public string Contenido { get; set; } = "";
    /// <summary><see cref="PropositoSolicitudSat"/>.</summary>
    public string? Proposito { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    /// <summary>El UUID pedido en una descarga por folio.</summary>
    public Guid? Folio { get; set; }
    public string? IdSolicitud { get; set; }
    /// <summary><see cref="EstadoSolicitudSat"/>.</summary>
    public string Estado { get; set; } = EstadoSolicitudSat.PorPedir;
    public int? Codigo { get; set; }
    public string? Mensaje { get; set; }
    public int? NumeroCfdis { get; set; }
    public string? Paquetes { get; set; }
    public string? PaquetesListos { get; set; }
    public int Nuevos { get; set; }
    public DateTime FechaSolicitud { get; set; }
    public DateTime? FechaRevision { get; set; }
    public string? Usuario { get; set; }
    public string? Equipo { get; set; }
}
