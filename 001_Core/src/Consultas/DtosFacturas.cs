
namespace Core.Consultas;

//RECORD QUE AGRUPA TODO EL DETALLE DE UNA FACTURA SELECCIONADA (PORTAL PARA CADA UNA DE LAS FACTURAS)
public sealed record DetalleFactura(FacturaFila Factura, string Tipo, string Version,
    string FormaPago, DateTime FechaTimbrado, List<PagoDeFactura> Pagos, List<RelacionDto> Relaciones,
    List<HallazgoDto> Hallazgos, string FechaCapturadaPor, DateTime? FechaConsultaSat, string EsCancelable, string ValidacionEfos);

//RECORD PARA EL REPORTE DE XMLS SIN SU PAR (PORTAL PARA CADA UNA DE LAS FACTURAS)
public sealed record NotaHuerfanaDto(Guid Uuid, string Serie, string Folio, DateTime Fecha, bool Emitido,
    string Rfc, string Nombre, decimal Total, string Moneda,
    string Motivo, string NoCargadas, string? Posibles = null, string? SobreNoCargadas = null);
