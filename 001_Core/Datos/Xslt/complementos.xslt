<?xml version="1.0" encoding="UTF-8"?>
<!--
  Lo común de las cadenas originales del Anexo 20 del SAT: cómo se escribe cada dato (Requerido,
  Opcional) y los complementos que el programa lee: Pagos 1.0 y 2.0, Nómina 1.2 e Impuestos locales.
  Lo incluyen cadenaoriginal_4_0.xslt, cadenaoriginal_3_3.xslt y cadenaoriginal_TFD_1_1.xslt.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
  xmlns:pago10="http://www.sat.gob.mx/Pagos" xmlns:pago20="http://www.sat.gob.mx/Pagos20"
  xmlns:nomina12="http://www.sat.gob.mx/nomina12" xmlns:implocal="http://www.sat.gob.mx/implocal">

  <!-- Un dato obligatorio: «|» y su valor sin espacios de más. -->
  <xsl:template name="Requerido">
    <xsl:param name="valor"/>|<xsl:value-of select="normalize-space(string($valor))"/>
  </xsl:template>

  <!-- Un dato opcional: igual, solo si viene. -->
  <xsl:template name="Opcional">
    <xsl:param name="valor"/>
    <xsl:if test="$valor">|<xsl:value-of select="normalize-space(string($valor))"/></xsl:if>
  </xsl:template>

  <!-- Pagos 1.0 -->
  <xsl:template match="pago10:Pagos">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:apply-templates select="./pago10:Pago"/>
  </xsl:template>
  <xsl:template match="pago10:Pago">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaPago"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FormaDePagoP"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonedaP"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoCambioP"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Monto"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumOperacion"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RfcEmisorCtaOrd"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NomBancoOrdExt"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CtaOrdenante"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RfcEmisorCtaBen"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CtaBeneficiario"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoCadPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CertPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CadPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SelloPago"/></xsl:call-template>
    <xsl:for-each select="./pago10:DoctoRelacionado">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IdDocumento"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Serie"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Folio"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonedaDR"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoCambioDR"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MetodoDePagoDR"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumParcialidad"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImpSaldoAnt"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImpPagado"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImpSaldoInsoluto"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./pago10:Impuestos">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalImpuestosRetenidos"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalImpuestosTrasladados"/></xsl:call-template>
      <xsl:for-each select="./pago10:Retenciones/pago10:Retencion">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Impuesto"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
      </xsl:for-each>
      <xsl:for-each select="./pago10:Traslados/pago10:Traslado">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Impuesto"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoFactor"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TasaOCuota"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
  </xsl:template>

  <!-- Pagos 2.0 -->
  <xsl:template match="pago20:Pagos">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:for-each select="./pago20:Totales">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalRetencionesIVA"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalRetencionesISR"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalRetencionesIEPS"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosBaseIVA16"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosImpuestoIVA16"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosBaseIVA8"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosImpuestoIVA8"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosBaseIVA0"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosImpuestoIVA0"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalTrasladosBaseIVAExento"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoTotalPagos"/></xsl:call-template>
    </xsl:for-each>
    <xsl:apply-templates select="./pago20:Pago"/>
  </xsl:template>
  <xsl:template match="pago20:Pago">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaPago"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FormaDePagoP"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonedaP"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoCambioP"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Monto"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumOperacion"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RfcEmisorCtaOrd"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NomBancoOrdExt"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CtaOrdenante"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RfcEmisorCtaBen"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CtaBeneficiario"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoCadPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CertPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CadPago"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SelloPago"/></xsl:call-template>
    <xsl:for-each select="./pago20:DoctoRelacionado">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IdDocumento"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Serie"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Folio"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonedaDR"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@EquivalenciaDR"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumParcialidad"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpSaldoAnt"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpPagado"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpSaldoInsoluto"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ObjetoImpDR"/></xsl:call-template>
      <xsl:for-each select="./pago20:ImpuestosDR/pago20:RetencionesDR/pago20:RetencionDR">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@BaseDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpuestoDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoFactorDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TasaOCuotaDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImporteDR"/></xsl:call-template>
      </xsl:for-each>
      <xsl:for-each select="./pago20:ImpuestosDR/pago20:TrasladosDR/pago20:TrasladoDR">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@BaseDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpuestoDR"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoFactorDR"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TasaOCuotaDR"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImporteDR"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./pago20:ImpuestosP/pago20:RetencionesP/pago20:RetencionP">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpuestoP"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImporteP"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./pago20:ImpuestosP/pago20:TrasladosP/pago20:TrasladoP">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@BaseP"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpuestoP"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoFactorP"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TasaOCuotaP"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImporteP"/></xsl:call-template>
    </xsl:for-each>
  </xsl:template>

  <!-- Nómina 1.2 -->
  <xsl:template match="nomina12:Nomina">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoNomina"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaPago"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaInicialPago"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaFinalPago"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumDiasPagados"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalPercepciones"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalDeducciones"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalOtrosPagos"/></xsl:call-template>
    <xsl:for-each select="./nomina12:Emisor">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Curp"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RegistroPatronal"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RfcPatronOrigen"/></xsl:call-template>
      <xsl:for-each select="./nomina12:EntidadSNCF">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@OrigenRecurso"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@MontoRecursoPropio"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./nomina12:Receptor">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Curp"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumSeguridadSocial"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@FechaInicioRelLaboral"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Antigüedad"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoContrato"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Sindicalizado"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TipoJornada"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoRegimen"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumEmpleado"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Departamento"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Puesto"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RiesgoPuesto"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@PeriodicidadPago"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Banco"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CuentaBancaria"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SalarioBaseCotApor"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SalarioDiarioIntegrado"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ClaveEntFed"/></xsl:call-template>
      <xsl:for-each select="./nomina12:SubContratacion">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RfcLabora"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@PorcentajeTiempo"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./nomina12:Percepciones">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalSueldos"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalSeparacionIndemnizacion"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalJubilacionPensionRetiro"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalGravado"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalExento"/></xsl:call-template>
      <xsl:for-each select="./nomina12:Percepcion">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoPercepcion"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Clave"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Concepto"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImporteGravado"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImporteExento"/></xsl:call-template>
        <xsl:for-each select="./nomina12:AccionesOTitulos">
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ValorMercado"/></xsl:call-template>
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@PrecioAlOtorgarse"/></xsl:call-template>
        </xsl:for-each>
        <xsl:for-each select="./nomina12:HorasExtra">
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Dias"/></xsl:call-template>
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoHoras"/></xsl:call-template>
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@HorasExtra"/></xsl:call-template>
          <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImportePagado"/></xsl:call-template>
        </xsl:for-each>
      </xsl:for-each>
      <xsl:for-each select="./nomina12:JubilacionPensionRetiro">
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalUnaExhibicion"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalParcialidad"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@MontoDiario"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IngresoAcumulable"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IngresoNoAcumulable"/></xsl:call-template>
      </xsl:for-each>
      <xsl:for-each select="./nomina12:SeparacionIndemnizacion">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalPagado"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumAñosServicio"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@UltimoSueldoMensOrd"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IngresoAcumulable"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@IngresoNoAcumulable"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./nomina12:Deducciones">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalOtrasDeducciones"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@TotalImpuestosRetenidos"/></xsl:call-template>
      <xsl:for-each select="./nomina12:Deduccion">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoDeduccion"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Clave"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Concepto"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./nomina12:OtrosPagos/nomina12:OtroPago">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoOtroPago"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Clave"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Concepto"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
      <xsl:for-each select="./nomina12:SubsidioAlEmpleo">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@SubsidioCausado"/></xsl:call-template>
      </xsl:for-each>
      <xsl:for-each select="./nomina12:CompensacionSaldosAFavor">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@SaldoAFavor"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Año"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RemanenteSalFav"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./nomina12:Incapacidades/nomina12:Incapacidad">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@DiasIncapacidad"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoIncapacidad"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImporteMonetario"/></xsl:call-template>
    </xsl:for-each>
  </xsl:template>

  <!-- Impuestos locales 1.0 -->
  <xsl:template match="implocal:ImpuestosLocales">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@version"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotaldeRetenciones"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotaldeTraslados"/></xsl:call-template>
    <xsl:for-each select="./implocal:RetencionesLocales">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpLocRetenido"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TasadeRetencion"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./implocal:TrasladosLocales">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpLocTrasladado"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TasadeTraslado"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
    </xsl:for-each>
  </xsl:template>

  <!-- Un complemento que no se conoce (o el timbre, que no forma parte de la cadena) no agrega nada. -->
  <xsl:template match="*"/>
</xsl:stylesheet>
