/*
 * Defines every column that the document views can offer, each as a key, a label, a group, a
 * display type, a T-SQL expression and the views it applies to. Callers obtain columns through De,
 * PorOmision, Resolver and Buscar. Each of these passes catalog entries through Preparar, which
 * hides columns whose required system or accounting database is absent and either fills the {ct}
 * placeholder or swaps in the mirror SQL. Juntar flattens subqueries that return several rows into
 * one comma-separated text, and Rep is the shared subquery for the payment complements of an
 * invoice. The static fields are built in declaration order and depend on one another.
 */
namespace Core.Documentos;

/// <summary>Catálogo único de columnas disponibles en Consultar y Estado de cuenta.</summary>
public static class CatalogoColumnas
{
    /// <summary>
    /// These arrays list the views each column applies to, and they must stay above Lista. Static
    /// field initializers run in textual order, so Lista would capture null arrays if these were
    /// declared after it.
    /// </summary>
    private static readonly string[] Comprobante = { "Facturas", "NotasCredito", "Complementos", "Nomina", "Traslados" };
    private static readonly string[] SoloNomina = { "Nomina" };
    /// <summary>
    /// Read from VistasDocumentos.Todas when this class initializes; a column marked with it is
    /// offered in every view that array names.
    /// </summary>
    private static readonly string[] Todas = VistasDocumentos.Todas;
    /// <summary>
    /// Only Facturas and NotasCredito, so amount, tax and payment-terms columns are not offered in
    /// any other view.
    /// </summary>
    private static readonly string[] ConImportes = { "Facturas", "NotasCredito" };
    private static readonly string[] SoloFacturas = { "Facturas" };
    private static readonly string[] SoloConceptos = { "Conceptos" };
    private static readonly string[] SoloPagos = { "PagosAplicados" };

    /// <summary>
    /// Catalog order is the order De returns and the fallback order of PorOmision. Expressions are
    /// correlated with the outer row through aliases such as c, d, s and ef, and some contain the
    /// {ct} placeholder that Preparar fills. Multi-row values go through Juntar. Single values use
    /// TOP 1, MAX, COUNT or SUM subqueries, and SUM yields NULL when nothing matches. In
    /// CfdiRelacionado, a related CFDI with Serie A and Folio 12 shows as A-12, one lacking either
    /// part shows no dash, and one not loaded shows its first eight UUID characters plus ' (no
    /// cargada)'.
    /// </summary>
    public static readonly IReadOnlyList<ColumnaDocumento> Lista = new ColumnaDocumento[]
    {
        // Comprobante
        new("Fecha", "Fecha", "Comprobante", "fecha", "c.Fecha", Todas, true),
        new("Serie", "Serie", "Comprobante", "texto", "c.Serie", Todas, true),
        new("Folio", "Folio", "Comprobante", "texto", "c.Folio", Todas, true),
        new("Uuid", "UUID", "Comprobante", "texto", "CONVERT(varchar(36), c.Uuid)", Todas),
        new("Tipo", "Tipo de comprobante", "Comprobante", "texto", "c.Tipo", Comprobante),
        new("Version", "Versión", "Comprobante", "texto", "c.Version", Todas),
        new("FechaTimbrado", "Fecha de timbrado", "Comprobante", "fecha", "c.FechaTimbrado", Todas),
        new("Anio", "Año", "Comprobante", "numero", "YEAR(c.Fecha)", Todas),
        new("Mes", "Mes", "Comprobante", "numero", "MONTH(c.Fecha)", Todas),
        new("MetodoPago", "Método de pago", "Comprobante", "texto", "c.MetodoPago", ConImportes, true),
        new("FormaPago", "Forma de pago", "Comprobante", "texto", "c.FormaPago", ConImportes),
        new("CondicionesDePago", "Condiciones de pago", "Comprobante", "texto", "c.CondicionesDePago", ConImportes),
        new("Moneda", "Moneda", "Comprobante", "texto", "c.Moneda", Todas, true),
        new("TipoCambio", "Tipo de cambio", "Comprobante", "numero", "c.TipoCambio", ConImportes),
        new("UsoCfdi", "Uso del CFDI", "Comprobante", "texto", "d.UsoCfdi", Todas),
        new("LugarExpedicion", "Lugar de expedición", "Comprobante", "texto", "d.LugarExpedicion", Todas),
        new("Exportacion", "Exportación", "Comprobante", "texto", "d.Exportacion", Todas),
        new("NumConceptos", "Número de conceptos", "Comprobante", "numero", "d.NumConceptos", ConImportes),
        new("Complementos", "Complementos que trae", "Comprobante", "texto", "d.Complementos", Comprobante),
        new("NoCertificado", "Núm. certificado emisor", "Comprobante", "texto", "d.NoCertificado", Comprobante),
        new("NoCertificadoSat", "Núm. certificado SAT", "Comprobante", "texto", "d.NoCertificadoSat", Comprobante),
        new("RfcProvCertif", "RFC del PAC", "Comprobante", "texto", "d.RfcProvCertif", Comprobante),
        new("RfcTercero", "RFC cliente / proveedor", "Cliente / proveedor", "texto", "CASE WHEN c.Emitido = 1 THEN c.RfcReceptor ELSE c.RfcEmisor END", Todas, true),
        new("NombreTercero", "Cliente / proveedor", "Cliente / proveedor", "texto", "CASE WHEN c.Emitido = 1 THEN c.NombreReceptor ELSE c.NombreEmisor END", Todas, true),
        new("RfcEmisor", "RFC emisor", "Emisor", "texto", "c.RfcEmisor", Todas),
        new("NombreEmisor", "Nombre emisor", "Emisor", "texto", "c.NombreEmisor", Todas),
        new("RegimenEmisor", "Régimen fiscal emisor", "Emisor", "texto", "d.RegimenFiscalEmisor", Todas),
        new("RfcReceptor", "RFC receptor", "Receptor", "texto", "c.RfcReceptor", Todas),
        new("NombreReceptor", "Nombre receptor", "Receptor", "texto", "c.NombreReceptor", Todas),
        new("RegimenReceptor", "Régimen fiscal receptor", "Receptor", "texto", "d.RegimenFiscalReceptor", Todas),
        new("DomicilioReceptor", "C.P. del receptor", "Receptor", "texto", "d.DomicilioFiscalReceptor", Todas),
        new("SubTotal", "Subtotal", "Importes", "moneda", "c.SubTotal", ConImportes, true),
        new("Descuento", "Descuento", "Importes", "moneda", "c.Descuento", ConImportes, true),
        new("Iva", "IVA trasladado", "Importes", "moneda", "c.IvaTrasladado", ConImportes, true),
        new("Ieps", "IEPS", "Importes", "moneda", "d.Ieps", ConImportes),
        new("TotalTraslados", "Total impuestos trasladados", "Importes", "moneda", "d.TotalTraslados", ConImportes),
        new("IvaRetenido", "IVA retenido", "Importes", "moneda", "d.IvaRetenido", ConImportes),
        new("IsrRetenido", "ISR retenido", "Importes", "moneda", "d.IsrRetenido", ConImportes),
        new("TotalRetenciones", "Total impuestos retenidos", "Importes", "moneda", "d.TotalRetenciones", ConImportes),
        new("LocalesTrasladados", "Impuestos locales trasladados", "Importes", "moneda", "d.LocalesTrasladados", ConImportes),
        new("LocalesRetenidos", "Impuestos locales retenidos", "Importes", "moneda", "d.LocalesRetenidos", ConImportes),
        new("Total", "Total", "Importes", "moneda", "c.Total", ConImportes, true),

        // Estatus
        new("EstatusSat", "Estatus SAT", "Estatus", "texto", "s.Estado", Todas, true),
        new("FechaConsultaSat", "Fecha consulta SAT", "Estatus", "fecha", "s.FechaConsulta", Todas),
        new("FechaCancelacion", "Fecha de cancelación", "Estatus", "fecha", "CASE WHEN s.Estado = 'Cancelado' THEN s.FechaCancelacion END", Todas, true),

        // Facturas y notas: complementos, pagos y notas de crédito
        new("EstadoComplemento", "Estado del complemento", "Estatus", "texto", "CASE ef.Estado WHEN 'SinComplemento' THEN 'Sin complemento' WHEN 'PagoParcial' THEN 'Pago parcial' WHEN 'Pagada' THEN 'Pagada' WHEN 'NoAplica' THEN 'No aplica (PUE)' WHEN 'Cancelada' THEN 'Cancelada' ELSE ef.Estado END", SoloFacturas, true),
        new("Saldo", "Saldo pendiente", "Estatus", "moneda", "ef.Saldo", SoloFacturas),
        new("CfdiRelacionado", "CFDI relacionado", "Relacionados", "texto", "ISNULL(" + Juntar("CASE WHEN f.Uuid IS NULL THEN LEFT(CONVERT(varchar(36), r.UuidRelacionado), 8) + ' (no cargada)' ELSE CONCAT(ISNULL(f.Serie, ''), CASE WHEN ISNULL(f.Serie, '') <> '' AND ISNULL(f.Folio, '') <> '' THEN '-' ELSE '' END, ISNULL(f.Folio, LEFT(CONVERT(varchar(36), f.Uuid), 8))) END", "FROM (SELECT DISTINCT UuidRelacionado FROM Cfdi.Relaciones WHERE Uuid = c.Uuid) r LEFT JOIN Cfdi.Comprobantes f ON f.Uuid = r.UuidRelacionado", "r.UuidRelacionado") + ", '— sin relacionar')", new[] { "NotasCredito" }, true),
        new("TipoRelacionNota", "Tipo de relación", "Relacionados", "texto", Juntar(
            "CASE r.TipoRelacion WHEN '01' THEN '01 Nota de crédito' WHEN '02' THEN '02 Nota de débito' WHEN '03' THEN '03 Devolución' WHEN '04' THEN '04 Sustitución' WHEN '07' THEN '07 Aplicación de anticipo' ELSE r.TipoRelacion END",
            "FROM (SELECT DISTINCT TipoRelacion FROM Cfdi.Relaciones WHERE Uuid = c.Uuid) r", "r.TipoRelacion"), new[] { "NotasCredito" }),
        new("UuidRelacionado", "UUID relacionado", "Relacionados", "texto", Juntar("CONVERT(varchar(36), r.UuidRelacionado)", "FROM (SELECT DISTINCT UuidRelacionado FROM Cfdi.Relaciones WHERE Uuid = c.Uuid) r", "r.UuidRelacionado"), new[] { "NotasCredito" }),
        new("AcreditadoNotas", "Acreditado con notas", "Notas de crédito", "moneda", "(SELECT SUM(n.Total) FROM Cfdi.Relaciones r JOIN Cfdi.Comprobantes n ON n.Uuid = r.Uuid LEFT JOIN Sat.Estatus sn ON sn.Uuid = n.Uuid WHERE r.UuidRelacionado = c.Uuid AND r.TipoRelacion IN ('01', '03') AND n.Tipo = 'E' AND ISNULL(sn.Estado, '') <> 'Cancelado')", SoloFacturas),
        new("FoliosNotas", "Notas de crédito", "Notas de crédito", "texto", Juntar(
            "CONCAT(ISNULL(n.Serie, ''), ISNULL(n.Folio, LEFT(CONVERT(varchar(36), n.Uuid), 8)), CASE WHEN (SELECT COUNT(DISTINCT r2.UuidRelacionado) FROM Cfdi.Relaciones r2 WHERE r2.Uuid = n.Uuid AND r2.TipoRelacion IN ('01', '03')) > 1 THEN ' (compartida)' ELSE '' END)",
            "FROM Cfdi.Relaciones r JOIN Cfdi.Comprobantes n ON n.Uuid = r.Uuid LEFT JOIN Sat.Estatus sn ON sn.Uuid = n.Uuid WHERE r.UuidRelacionado = c.Uuid AND r.TipoRelacion IN ('01', '03') AND n.Tipo = 'E' AND ISNULL(sn.Estado, '') <> 'Cancelado'", "n.Fecha"), SoloFacturas),
        new("LimiteComplemento", "Complemento a más tardar", "Estatus", "fecha", "ef.LimiteComplemento", SoloFacturas),
        new("Vencido", "Complemento vencido", "Estatus", "texto", "CASE WHEN ef.ComplementoVencido = 1 THEN 'Sí' ELSE '' END", SoloFacturas),

        // Complementos: quién paga esta factura
        new("RepSerieFolio", "Complementos que la pagan", "Complementos de pago (REP)", "texto", Rep("CONCAT(x.Serie, CASE WHEN ISNULL(x.Serie, '') = '' THEN '' ELSE '-' END, x.Folio)"), SoloFacturas),
        new("RepSerie", "Serie REP", "Complementos de pago (REP)", "texto", Rep("ISNULL(x.Serie, '')"), SoloFacturas, true),
        new("RepFolio", "Folio REP", "Complementos de pago (REP)", "texto", Rep("ISNULL(x.Folio, '')"), SoloFacturas, true),
        new("RepFecha", "Fecha REP", "Complementos de pago (REP)", "texto", Rep("CONVERT(varchar(10), x.Fecha, 103)"), SoloFacturas),
        new("RepFechaPago", "Fecha de pago REP", "Complementos de pago (REP)", "texto", Juntar("CONVERT(varchar(10), x.FechaPago, 103)", "FROM (SELECT DISTINCT pc.Uuid, pc.Fecha, CONVERT(date, pp.FechaPago) AS FechaPago FROM Pagos.DocumentosRelacionados r JOIN Pagos.Pagos pp ON pp.Id = r.PagoId JOIN Cfdi.Comprobantes pc ON pc.Uuid = r.UuidComplemento LEFT JOIN Sat.Estatus ps ON ps.Uuid = pc.Uuid WHERE r.UuidFactura = c.Uuid AND ISNULL(ps.Estado, '') <> 'Cancelado') x", "x.Fecha, x.Uuid, x.FechaPago"), SoloFacturas, true),
        new("RepUuid", "UUID REP", "Complementos de pago (REP)", "texto", Rep("CONVERT(varchar(36), x.Uuid)"), SoloFacturas),
        new("RepCantidad", "Núm. de complementos", "Complementos de pago (REP)", "numero", "(SELECT COUNT(DISTINCT r.UuidComplemento) FROM Pagos.DocumentosRelacionados r LEFT JOIN Sat.Estatus rs ON rs.Uuid = r.UuidComplemento WHERE r.UuidFactura = c.Uuid AND ISNULL(rs.Estado, '') <> 'Cancelado')", SoloFacturas),

        // Complementos: qué facturas paga este complemento
        new("FacturasPagadas", "Facturas que paga", "Complementos de pago (REP)", "texto", Juntar("CONCAT(ISNULL(NULLIF(r.Serie, ''), f.Serie), CASE WHEN ISNULL(NULLIF(r.Serie, ''), ISNULL(f.Serie, '')) = '' THEN '' ELSE '-' END, ISNULL(NULLIF(r.Folio, ''), f.Folio))", "FROM Pagos.DocumentosRelacionados r LEFT JOIN Cfdi.Comprobantes f ON f.Uuid = r.UuidFactura WHERE r.UuidComplemento = c.Uuid", "r.Id"), new[] { "Complementos" }, true),
        new("NumFacturasPagadas", "Núm. de facturas que paga", "Complementos de pago (REP)", "numero", "(SELECT COUNT(*) FROM Pagos.DocumentosRelacionados r WHERE r.UuidComplemento = c.Uuid)", new[] { "Complementos" }),
        new("UuidFacturasPagadas", "UUID de las facturas que paga", "Complementos de pago (REP)", "texto", Juntar("CONVERT(varchar(36), r.UuidFactura)", "FROM Pagos.DocumentosRelacionados r WHERE r.UuidComplemento = c.Uuid", "r.Id"), new[] { "Complementos" }),
        new("FechaPagoRep", "Fecha de pago", "Complementos de pago (REP)", "fecha", "(SELECT MAX(pp.FechaPago) FROM Pagos.Pagos pp WHERE pp.UuidComplemento = c.Uuid)", new[] { "Complementos" }, true),
        new("FechasPagoRep", "Varias fechas de pago", "Complementos de pago (REP)", "texto", "CASE WHEN (SELECT COUNT(DISTINCT CONVERT(date, pp.FechaPago)) FROM Pagos.Pagos pp WHERE pp.UuidComplemento = c.Uuid) > 1 THEN " + Juntar("CONVERT(varchar(10), x.Dia, 103)", "FROM (SELECT DISTINCT CONVERT(date, pp.FechaPago) AS Dia FROM Pagos.Pagos pp WHERE pp.UuidComplemento = c.Uuid) x", "x.Dia") + " END", new[] { "Complementos" }),
        new("NumPagosRep", "Núm. de pagos en el complemento", "Complementos de pago (REP)", "numero", "(SELECT COUNT(*) FROM Pagos.Pagos pp WHERE pp.UuidComplemento = c.Uuid)", new[] { "Complementos" }),

        // CONTPAQi Contabilidad
        new("PolizaContpaqi", "Póliza en CONTPAQi", "CONTPAQi Contabilidad", "texto", Juntar("x.Texto", "FROM (SELECT DISTINCT CONCAT(t.Nombre, ' ', p.Folio, ' · ', RIGHT('0' + CONVERT(varchar(2), p.Periodo), 2), '/', p.Ejercicio) AS Texto, p.Ejercicio, p.Periodo, p.TipoPol, p.Folio FROM {ct}.dbo.AsocCFDIs a LEFT JOIN {ct}.dbo.MovimientosPoliza m ON m.Guid = a.GuidRef JOIN {ct}.dbo.Polizas p ON p.Guid = a.GuidRef OR p.Id = m.IdPoliza LEFT JOIN {ct}.dbo.TiposPolizas t ON t.Id = p.TipoPol WHERE a.UUID = CONVERT(varchar(36), c.Uuid)) x", "x.Ejercicio, x.Periodo, x.TipoPol, x.Folio"), Todas, true, true, Juntar("x.Texto", "FROM (SELECT DISTINCT e.Texto, e.Ejercicio, e.Periodo, e.TipoPol, e.Folio FROM Contpaqi.Polizas e WHERE e.Uuid = c.Uuid) x", "x.Ejercicio, x.Periodo, x.TipoPol, x.Folio")),
        new("Contabilizado", "Contabilizado", "CONTPAQi Contabilidad", "casilla", "CASE WHEN EXISTS (SELECT 1 FROM {ct}.dbo.AsocCFDIs a LEFT JOIN {ct}.dbo.MovimientosPoliza m ON m.Guid = a.GuidRef JOIN {ct}.dbo.Polizas p ON p.Guid = a.GuidRef OR p.Id = m.IdPoliza WHERE a.UUID = CONVERT(varchar(36), c.Uuid)) THEN 'Sí' ELSE 'No' END", Todas, true, true, "CASE WHEN EXISTS (SELECT 1 FROM Contpaqi.Polizas e WHERE e.Uuid = c.Uuid) THEN 'Sí' ELSE 'No' END"),

        // Comercial: estatus de lo emitido y conciliación de lo recibido
        new("EstatusComercial", "Estatus Comercial", "Estatus", "texto", "CASE WHEN c.Emitido = 0 THEN NULL ELSE ISNULL((SELECT TOP 1 CASE WHEN e.Cancelado = 1 THEN 'Cancelado' ELSE 'Vigente' END FROM Contpaqi.EstatusSistemas e WHERE e.Uuid = c.Uuid AND e.Sistema = 'Comercial' AND e.Rol = 'Emitido'), 'No está en Comercial') END", new[] { "Facturas", "NotasCredito", "Complementos" }, true, false, null, "Comercial", true),
        new("DocumentoComercial", "Documento en Comercial", "Estatus", "texto", "(SELECT TOP 1 e.Documento FROM Contpaqi.EstatusSistemas e WHERE e.Uuid = c.Uuid AND e.Sistema = 'Comercial' AND e.Rol = 'Emitido')", new[] { "Facturas", "NotasCredito", "Complementos" }, false, false, null, "Comercial", true),
        new("AsociadaComercial", "Asociada en Comercial", "Estatus", "texto", "CASE WHEN c.Emitido = 1 THEN NULL ELSE (SELECT TOP 1 e.Documento + CASE WHEN e.Cancelado = 1 THEN ' (cancelada)' ELSE '' END FROM Contpaqi.EstatusSistemas e WHERE e.Uuid = c.Uuid AND e.Sistema = 'Comercial' AND e.Rol = 'Compra') END", new[] { "Facturas", "NotasCredito", "Complementos" }, true, false, null, "Comercial", false),

        new("EstatusNominas", "Estatus Nóminas", "Estatus", "texto", "ISNULL((SELECT TOP 1 CASE WHEN e.Cancelado = 1 THEN 'Cancelado' ELSE 'Vigente' END FROM Contpaqi.EstatusSistemas e WHERE e.Uuid = c.Uuid AND e.Sistema = 'Nominas'), 'No está en Nóminas')", new[] { "Nomina" }, true, false, null, "Nominas"),

        // Concepto
        new("ConceptoNum", "Núm. de concepto", "Concepto", "numero", "k.Indice", SoloConceptos),
        new("ClaveProdServ", "Clave producto/servicio", "Concepto", "texto", "k.ClaveProdServ", SoloConceptos, true),
        new("NoIdentificacion", "No. identificación", "Concepto", "texto", "k.NoIdentificacion", SoloConceptos),
        new("Descripcion", "Descripción", "Concepto", "texto", "k.Descripcion", SoloConceptos, true),
        new("Cantidad", "Cantidad", "Concepto", "numero", "k.Cantidad", SoloConceptos, true),
        new("ClaveUnidad", "Clave de unidad", "Concepto", "texto", "k.ClaveUnidad", SoloConceptos, true),
        new("Unidad", "Unidad", "Concepto", "texto", "k.Unidad", SoloConceptos),
        new("ValorUnitario", "Valor unitario", "Concepto", "moneda", "k.ValorUnitario", SoloConceptos, true),
        new("ImporteConcepto", "Importe", "Concepto", "moneda", "k.Importe", SoloConceptos, true),
        new("DescuentoConcepto", "Descuento del concepto", "Concepto", "moneda", "k.Descuento", SoloConceptos),
        new("ObjetoImp", "Objeto de impuesto", "Concepto", "texto", "k.ObjetoImp", SoloConceptos),
        new("IvaConcepto", "IVA del concepto", "Concepto", "moneda", "k.Iva", SoloConceptos, true),
        new("IepsConcepto", "IEPS del concepto", "Concepto", "moneda", "k.Ieps", SoloConceptos),
        new("IvaRetConcepto", "IVA retenido del concepto", "Concepto", "moneda", "k.IvaRetenido", SoloConceptos),
        new("IsrRetConcepto", "ISR retenido del concepto", "Concepto", "moneda", "k.IsrRetenido", SoloConceptos),

        // Nómina
        new("NumEmpleado", "Núm. de empleado", "Nómina", "texto", "n.NumEmpleado", SoloNomina),
        new("NombreEmpleado", "Empleado", "Nómina", "texto", "n.NombreEmpleado", SoloNomina),
        new("RfcEmpleado", "RFC del empleado", "Nómina", "texto", "n.RfcEmpleado", SoloNomina),
        new("Curp", "CURP", "Nómina", "texto", "n.Curp", SoloNomina),
        new("Nss", "Núm. de seguro social", "Nómina", "texto", "n.NumSeguridadSocial", SoloNomina),
        new("Departamento", "Departamento", "Nómina", "texto", "n.Departamento", SoloNomina, true),
        new("Puesto", "Puesto", "Nómina", "texto", "n.Puesto", SoloNomina),
        new("TipoRegimen", "Tipo de régimen", "Nómina", "texto", "n.TipoRegimen", SoloNomina),
        new("Periodicidad", "Periodicidad de pago", "Nómina", "texto", "n.PeriodicidadPago", SoloNomina),
        new("TipoNomina", "Tipo de nómina", "Nómina", "texto", "CASE n.TipoNomina WHEN 'O' THEN 'Ordinaria' WHEN 'E' THEN 'Extraordinaria' ELSE n.TipoNomina END", SoloNomina),
        new("FechaPagoNomina", "Fecha de pago", "Nómina", "fecha", "n.FechaPago", SoloNomina, true),
        new("PeriodoDesde", "Periodo del", "Nómina", "fecha", "n.FechaInicialPago", SoloNomina, true),
        new("PeriodoHasta", "Periodo al", "Nómina", "fecha", "n.FechaFinalPago", SoloNomina, true),
        new("DiasPagados", "Días pagados", "Nómina", "numero", "n.NumDiasPagados", SoloNomina),
        new("Sdi", "Salario diario integrado", "Nómina", "moneda", "n.SalarioDiarioIntegrado", SoloNomina),
        new("Percepciones", "Percepciones", "Nómina", "moneda", "n.TotalPercepciones", SoloNomina, true),
        new("Gravado", "Gravado", "Nómina", "moneda", "n.TotalGravado", SoloNomina),
        new("Exento", "Exento", "Nómina", "moneda", "n.TotalExento", SoloNomina),
        new("SeparacionIndemnizacion", "Separación / indemnización", "Nómina", "moneda", "n.TotalSeparacionIndemnizacion", SoloNomina),
        new("OtrosPagos", "Otros pagos", "Nómina", "moneda", "n.TotalOtrosPagos", SoloNomina),
        new("Deducciones", "Deducciones", "Nómina", "moneda", "n.TotalDeducciones", SoloNomina, true),
        new("IsrNomina", "ISR retenido", "Nómina", "moneda", "n.IsrRetenido", SoloNomina, true),
        new("SubsidioEntregado", "Subsidio entregado", "Nómina", "moneda", "n.SubsidioEntregado", SoloNomina),
        new("SubsidioCausado", "Subsidio causado", "Nómina", "moneda", "n.SubsidioCausado", SoloNomina),
        new("Neto", "Neto pagado", "Nómina", "moneda", "n.Neto", SoloNomina, true),

        // Pago (complementos agrupados por pago)
        new("FechaPago", "Fecha de pago", "Pago", "fecha", "p.FechaPago", SoloPagos, true),
        new("FormaPagoP", "Forma de pago", "Pago", "texto", "p.FormaPago", SoloPagos, true),
        new("MonedaP", "Moneda del pago", "Pago", "texto", "p.Moneda", SoloPagos),
        new("MontoPago", "Monto del pago", "Pago", "moneda", "p.Monto", SoloPagos),
        new("UuidFactura", "UUID factura pagada", "Pago", "texto", "CONVERT(varchar(36), dr.UuidFactura)", SoloPagos, true),
        new("SerieFactura", "Serie factura pagada", "Pago", "texto", "dr.Serie", SoloPagos),
        new("FolioFactura", "Folio factura pagada", "Pago", "texto", "dr.Folio", SoloPagos, true),
        new("Parcialidad", "Parcialidad", "Pago", "numero", "dr.NumParcialidad", SoloPagos, true),
        new("SaldoAnterior", "Saldo anterior", "Pago", "moneda", "dr.ImpSaldoAnt", SoloPagos, true),
        new("ImportePagado", "Importe pagado", "Pago", "moneda", "dr.ImpPagado", SoloPagos, true),
        new("SaldoInsoluto", "Saldo insoluto", "Pago", "moneda", "dr.ImpSaldoInsoluto", SoloPagos, true),
        new("MonedaDR", "Moneda de la factura", "Pago", "texto", "dr.MonedaDR", SoloPagos),
    };

    /// <summary>Columnas cuyos valores se listan para sugerir valores en el filtro.</summary>
    public static readonly ISet<string> ConSugerencias = new HashSet<string>
    {
        "Tipo", "Version", "Anio", "MetodoPago", "FormaPago", "CondicionesDePago", "Moneda",
        "UsoCfdi", "Exportacion", "RegimenEmisor", "RegimenReceptor", "EstatusSat", "EstadoComplemento",
        "Vencido", "TipoRelacionNota", "EstatusComercial", "EstatusNominas", "ObjetoImp", "ClaveUnidad", "Unidad",
        "Departamento", "Puesto", "TipoRegimen", "Periodicidad", "TipoNomina", "FormaPagoP", "MonedaP", "MonedaDR"
    };

    /// <summary>
    /// Lookup by Clave for Buscar and ClavesValidas. It must stay below Lista, because static
    /// initializers run in textual order and Lista would still be null otherwise. ToDictionary
    /// throws on a repeated Clave, which would fail the type's initialization and break every
    /// member of the class, so each key in Lista has to be unique. The default string comparer is
    /// ordinal and case-sensitive, so "total" does not find "Total".
    /// </summary>
    private static readonly Dictionary<string, ColumnaDocumento> PorClave = Lista.ToDictionary(c => c.Clave);

    /// <summary>Columnas activadas de base, en el orden en que se muestran.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> OrdenPorOmision = new Dictionary<string, string[]>
    {
        ["Facturas"] = new[] { "Fecha", "Serie", "Folio", "RfcTercero", "NombreTercero", "SubTotal", "Descuento", "Iva", "IvaRetenido", "IsrRetenido", "Total", "FormaPago", "MetodoPago", "EstatusSat", "FechaCancelacion", "EstatusComercial", "AsociadaComercial", "Uuid", "EstadoComplemento", "RepSerie", "RepFolio", "RepFechaPago", "Contabilizado", "PolizaContpaqi" },
        ["NotasCredito"] = new[] { "Fecha", "Serie", "Folio", "CfdiRelacionado", "RfcTercero", "NombreTercero", "SubTotal", "Descuento", "Iva", "IvaRetenido", "IsrRetenido", "Total", "MetodoPago", "Moneda", "EstatusSat", "FechaCancelacion", "EstatusComercial", "AsociadaComercial" },
        ["Complementos"] = new[] { "Fecha", "FechaPagoRep", "Serie", "Folio", "FacturasPagadas", "RfcTercero", "NombreTercero", "Moneda", "EstatusSat", "FechaCancelacion", "EstatusComercial", "AsociadaComercial" },
    };

    /// <summary>
    /// Lists the non-cancelled payment complements that reference invoice c, one row per
    /// complement, ordered by date and then UUID. A complement with no status row is kept because
    /// ISNULL turns the missing status into an empty string. RepSerieFolio, RepSerie, RepFolio,
    /// RepFecha and RepUuid all go through this subquery, so the n-th item of each list refers to
    /// the same complement. RepFechaPago builds its own subquery that adds the payment date, so a
    /// complement paid on two different days appears twice there, and that list can be longer.
    /// </summary>
    private static string Rep(string dato) => Juntar(dato, "FROM (SELECT DISTINCT pc.Uuid, pc.Serie, pc.Folio, pc.Fecha FROM Pagos.DocumentosRelacionados r JOIN Cfdi.Comprobantes pc ON pc.Uuid = r.UuidComplemento LEFT JOIN Sat.Estatus ps ON ps.Uuid = pc.Uuid WHERE r.UuidFactura = c.Uuid AND ISNULL(ps.Estado, '') <> 'Cancelado') x", "x.Fecha, x.Uuid");

    /// <summary>
    /// Flattens a correlated subquery into one string. Each row yields ', ' plus dato converted to
    /// nvarchar(max), and FOR XML PATH('') concatenates the rows in the given ORDER BY. TYPE with
    /// .value('.') turns the XML back into plain text, so characters such as &amp; come out
    /// unescaped. STUFF(…, 1, 2, '') then deletes the leading ', '. Rows 'A-1' and 'B-7' give ',
    /// A-1, B-7' and then 'A-1, B-7'. With no rows the result is NULL, which is why CfdiRelacionado
    /// wraps it in ISNULL. All three arguments are pasted into the SQL text as they are.
    /// </summary>
    private static string Juntar(string dato, string desde, string orden) =>
        $"STUFF((SELECT ', ' + CONVERT(nvarchar(max), {dato}) {desde} ORDER BY {orden} FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')";

    /// <summary>Columnas disponibles para una vista, con la contabilidad ya resuelta.</summary>
    public static IEnumerable<ColumnaDocumento> De(string vista, string? baseContabilidad = null, IReadOnlyCollection<string>? sistemas = null) =>
        Lista.Where(c => c.Vistas.Contains(vista)).Select(c => Preparar(c, baseContabilidad, sistemas)).OfType<ColumnaDocumento>();

    /// <summary>Columnas activadas de base en una vista, respetando el lado al que aplican.</summary>
    public static List<ColumnaDocumento> PorOmision(string vista, string? baseContabilidad = null, IReadOnlyCollection<string>? sistemas = null, bool? emitido = null)
    {
        // The side filter is applied after preparation. With emitido null every available column
        // stays; otherwise a column stays when its Lado is null or equals emitido. For example,
        // with emitido = false a column whose Lado is true is removed, while a column with no Lado
        // is kept.
        var disponibles = De(vista, baseContabilidad, sistemas)
            .Where(c => emitido is null || c.Lado is null || c.Lado == emitido).ToList();

        // Views listed in OrdenPorOmision take that list's order and ignore the PorOmision flag.
        // Keys whose columns were dropped above, such as accounting columns without a database or
        // columns for the other side, are skipped silently, because FirstOrDefault yields null and
        // OfType removes it.
        if (OrdenPorOmision.TryGetValue(vista, out var orden))
            return orden.Select(k => disponibles.FirstOrDefault(c => c.Clave == k)).OfType<ColumnaDocumento>().ToList();

        // Any other view gets the columns flagged PorOmision, in Lista order. The list can be
        // empty if none is flagged or all were filtered out.
        return disponibles.Where(c => c.PorOmision).ToList();
    }

    /// <summary>Columnas que corresponden a las claves guardadas, conservando su orden.</summary>
    public static List<ColumnaDocumento> Resolver(string vista, IEnumerable<string> claves, string? baseContabilidad = null, IReadOnlyCollection<string>? sistemas = null, bool? emitido = null)
    {
        // Each saved key is resolved through Buscar, so unknown keys and columns that Preparar
        // hides come back null and are dropped. Columns of other views are then removed, and a
        // repeated key keeps only its first position. For Facturas with ["Total", "Xyz", "Total",
        // "Curp"], Xyz is unknown and Curp belongs only to Nomina, so the result is [Total]. A
        // null claves counts as empty. Unlike ClavesValidas, which checks only existence and view,
        // this also applies the system and accounting checks.
        var encontradas = (claves ?? []).Select(k => Buscar(k, baseContabilidad, sistemas))
            .OfType<ColumnaDocumento>().Where(c => c.Vistas.Contains(vista)).DistinctBy(c => c.Clave).ToList();

        // Only an empty result falls back to the defaults, and only that fallback uses emitido.
        // Saved columns are returned even when their Lado does not match.
        return encontradas.Count > 0 ? encontradas : PorOmision(vista, baseContabilidad, sistemas, emitido);
    }

    /// <summary>Busca una columna por su clave, con la contabilidad ya resuelta.</summary>
    public static ColumnaDocumento? Buscar(string clave, string? baseContabilidad = null, IReadOnlyCollection<string>? sistemas = null) =>
        PorClave.GetValueOrDefault(clave) is { } c ? Preparar(c, baseContabilidad, sistemas) : null;

    /// <summary>Claves guardadas que existen y aplican a la vista (para sanear al cargar).</summary>
    public static List<string> ClavesValidas(string vista, IEnumerable<string> claves) =>
        (claves ?? []).Where(k => PorClave.TryGetValue(k, out var c) && c.Vistas.Contains(vista)).Distinct().ToList();

    /// <summary>
    /// Returns the column ready to run in the current setup, or null to hide it. The checks run in
    /// order: the required system, whether accounting is needed, whether an accounting database
    /// name is present, and then which SQL to use. Changed columns are new records made with
    /// `with`, so the entries in Lista keep their placeholder SQL for the next caller, who may use
    /// a different database.
    /// </summary>
    private static ColumnaDocumento? Preparar(ColumnaDocumento c, string? baseContabilidad, IReadOnlyCollection<string>? sistemas = null)
    {
        // A column tied to a system is hidden only when a system list is given and lacks that
        // system. A null list means no filtering, so ["Nominas"] hides the Comercial columns while
        // null keeps both.
        if (c.RequiereSistema is { } sistema && sistemas is not null && !sistemas.Contains(sistema)) return null;
        // A column without the accounting requirement is returned as the catalog instance itself,
        // with its SQL unchanged even if it holds {ct}.
        if (!c.RequiereContabilidad) return c;
        // Without a database name an accounting column cannot be built, so it is hidden. This also
        // applies when the mirror SQL below would not need the name.
        if (string.IsNullOrWhiteSpace(baseContabilidad)) return null;

        // Con instancias por separado la póliza se lee de la base propia del
        // negocio (la espejo): sólo ahí están bajo la misma instancia que el
        // CFDI. No se adivina a partir del nombre de la base.
        if (Storage.ConfiguracionSql.InstanciasSeparadas && c.SqlEspejo is { } espejo)
            return c with { Sql = espejo };

        // Quotes the database name as a T-SQL delimited identifier by doubling every ] and
        // wrapping the whole name in brackets. 'Conta' becomes '[Conta]' and 'a]b' becomes
        // '[a]]b]'.
        string bd = "[" + baseContabilidad.Replace("]", "]]") + "]";
        // Replaces every {ct} occurrence, so '{ct}.dbo.Polizas' turns into '[Conta].dbo.Polizas'.
        // The with expression carries over all other fields of the column unchanged.
        return c with { Sql = c.Sql.Replace("{ct}", bd) };
    }
}
