/*
 * Holds SAT CFDI catalogs as read-only dictionaries from key to description, and turns a key taken
 * from a comprobante into the text printed for it. A caller passes one of the catalog fields and
 * the raw key to Con, which trims the key, looks it up and returns either "key - description", the
 * bare key, or null. The static fields are built once, when the class is first used, and are
 * shared by all callers. Keys are strings and are matched exactly, so leading zeros and case
 * count: "1" does not match "01", and "pue" is not found in MetodoPago.
 */
namespace Core.Representacion;

/// <summary>
/// Catálogos públicos del SAT para el CFDI (Anexo 20), clave → descripción, con los que la
/// representación impresa muestra cada clave con su significado. Llevan también las claves que
/// sólo existieron en el CFDI 3.3, porque esos comprobantes se siguen consultando.
/// </summary>
public static class CatalogosSat
{
    /// <summary>
    /// Lo que se imprime de una clave: <c>"clave - descripción"</c> (<c>"01 - Efectivo"</c>);
    /// la clave sola si no está en el catálogo, y <see langword="null"/> si el comprobante no la trae.
    /// </summary>
    public static string? Con(IReadOnlyDictionary<string, string> catalogo, string? clave)
    {
        // Null, empty and whitespace-only keys all yield null without any lookup, so the caller
        // can tell "no value" apart from an unknown key. This check runs first so that the trim
        // below never receives null.
        if (string.IsNullOrWhiteSpace(clave)) return null;
        // The null-forgiving operator only silences the nullable warning, because null was already
        // excluded above. Trimming lets a key read with surrounding spaces, such as " 01 ", still
        // match the catalog entry "01".
        var limpia = clave!.Trim();
        // The trimmed key is used both for the lookup and in the printed text. With FormaPago, "
        // 03 " becomes "03 - Transferencia electrónica de fondos", and "07", which FormaPago
        // lacks, comes back as "07". Con does not check that the key belongs to the catalog passed
        // in, so "03" looked up in MetodoPago also returns just "03".
        return catalogo.TryGetValue(limpia, out var descripcion) ? $"{limpia} - {descripcion}" : limpia;
    }

    /// <summary>c_ObjetoImp: si el concepto es objeto de impuesto.</summary>
    public static readonly IReadOnlyDictionary<string, string> ObjetoImp = new Dictionary<string, string>
    {
        ["01"] = "No objeto de impuesto",
        ["02"] = "Sí objeto de impuesto",
        ["03"] = "Sí objeto del impuesto y no obligado al desglose",
        ["04"] = "Sí objeto del impuesto y no causa impuesto",
        ["05"] = "Sí objeto del impuesto, IVA crédito PODEBI",
        ["06"] = "Sí objeto del IVA, No traslado IVA",
        ["07"] = "No traslado del IVA, Sí desglose IEPS",
        ["08"] = "No traslado del IVA, No desglose IEPS",
    };

    /// <summary>c_FormaPago.</summary>
    public static readonly IReadOnlyDictionary<string, string> FormaPago = new Dictionary<string, string>
    {
        ["01"] = "Efectivo",
        ["02"] = "Cheque nominativo",
        ["03"] = "Transferencia electrónica de fondos",
        ["04"] = "Tarjeta de crédito",
        ["05"] = "Monedero electrónico",
        ["06"] = "Dinero electrónico",
        ["08"] = "Vales de despensa",
        ["12"] = "Dación en pago",
        ["13"] = "Pago por subrogación",
        ["14"] = "Pago por consignación",
        ["15"] = "Condonación",
        ["17"] = "Compensación",
        ["23"] = "Novación",
        ["24"] = "Confusión",
        ["25"] = "Remisión de deuda",
        ["26"] = "Prescripción o caducidad",
        ["27"] = "A satisfacción del acreedor",
        ["28"] = "Tarjeta de débito",
        ["29"] = "Tarjeta de servicios",
        ["30"] = "Aplicación de anticipos",
        ["31"] = "Intermediario pagos",
        ["99"] = "Por definir",
    };

    /// <summary>c_MetodoPago.</summary>
    public static readonly IReadOnlyDictionary<string, string> MetodoPago = new Dictionary<string, string>
    {
        ["PUE"] = "Pago en una sola exhibición",
        ["PPD"] = "Pago en parcialidades o diferido",
    };

    /// <summary>
    /// c_Impuesto. La descripción es el nombre corto con que se imprime el impuesto.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Impuesto = new Dictionary<string, string>
    {
        ["001"] = "ISR",
        ["002"] = "IVA",
        ["003"] = "IEPS",
    };

    /// <summary>c_TipoDeComprobante.</summary>
    public static readonly IReadOnlyDictionary<string, string> TipoComprobante = new Dictionary<string, string>
    {
        ["I"] = "Ingreso",
        ["E"] = "Egreso",
        ["T"] = "Traslado",
        ["N"] = "Nómina",
        ["P"] = "Pago",
    };

    /// <summary>c_Exportacion.</summary>
    public static readonly IReadOnlyDictionary<string, string> Exportacion = new Dictionary<string, string>
    {
        ["01"] = "No aplica",
        ["02"] = "Definitiva con clave A1",
        ["03"] = "Temporal",
        ["04"] = "Definitiva con clave distinta a A1 o cuando no existe enajenación en términos del CFF",
    };

    /// <summary>c_RegimenFiscal (emisor y receptor).</summary>
    public static readonly IReadOnlyDictionary<string, string> RegimenFiscal = new Dictionary<string, string>
    {
        ["601"] = "General de Ley Personas Morales",
        ["603"] = "Personas Morales con Fines no Lucrativos",
        ["605"] = "Sueldos y Salarios e Ingresos Asimilados a Salarios",
        ["606"] = "Arrendamiento",
        ["607"] = "Régimen de Enajenación o Adquisición de Bienes",
        ["608"] = "Demás ingresos",
        ["609"] = "Consolidación",
        ["610"] = "Residentes en el Extranjero sin Establecimiento Permanente en México",
        ["611"] = "Ingresos por Dividendos (socios y accionistas)",
        ["612"] = "Personas Físicas con Actividades Empresariales y Profesionales",
        ["614"] = "Ingresos por intereses",
        ["615"] = "Régimen de los ingresos por obtención de premios",
        ["616"] = "Sin obligaciones fiscales",
        ["620"] = "Sociedades Cooperativas de Producción que optan por diferir sus ingresos",
        ["621"] = "Incorporación Fiscal",
        ["622"] = "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras",
        ["623"] = "Opcional para Grupos de Sociedades",
        ["624"] = "Coordinados",
        ["625"] = "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas",
        ["626"] = "Régimen Simplificado de Confianza",
        ["628"] = "Hidrocarburos",
        ["629"] = "De los Regímenes Fiscales Preferentes y de las Empresas Multinacionales",
        ["630"] = "Enajenación de acciones en bolsa de valores",
    };

    /// <summary>c_UsoCFDI.</summary>
    public static readonly IReadOnlyDictionary<string, string> UsoCfdi = new Dictionary<string, string>
    {
        ["G01"] = "Adquisición de mercancías",
        ["G02"] = "Devoluciones, descuentos o bonificaciones",
        ["G03"] = "Gastos en general",
        ["I01"] = "Construcciones",
        ["I02"] = "Mobiliario y equipo de oficina por inversiones",
        ["I03"] = "Equipo de transporte",
        ["I04"] = "Equipo de cómputo y accesorios",
        ["I05"] = "Dados, troqueles, moldes, matrices y herramental",
        ["I06"] = "Comunicaciones telefónicas",
        ["I07"] = "Comunicaciones satelitales",
        ["I08"] = "Otra maquinaria y equipo",
        ["D01"] = "Honorarios médicos, dentales y gastos hospitalarios",
        ["D02"] = "Gastos médicos por incapacidad o discapacidad",
        ["D03"] = "Gastos funerales",
        ["D04"] = "Donativos",
        ["D05"] = "Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)",
        ["D06"] = "Aportaciones voluntarias al SAR",
        ["D07"] = "Primas por seguros de gastos médicos",
        ["D08"] = "Gastos de transportación escolar obligatoria",
        ["D09"] = "Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones",
        ["D10"] = "Pagos por servicios educativos (colegiaturas)",
        ["S01"] = "Sin efectos fiscales",
        ["CP01"] = "Pagos",
        ["CN01"] = "Nómina",
        ["P01"] = "Por definir",
    };

    /// <summary>c_TipoRelacion.</summary>
    public static readonly IReadOnlyDictionary<string, string> TipoRelacion = new Dictionary<string, string>
    {
        ["01"] = "Nota de crédito de los documentos relacionados",
        ["02"] = "Nota de débito de los documentos relacionados",
        ["03"] = "Devolución de mercancía sobre facturas o traslados previos",
        ["04"] = "Sustitución de los CFDI previos",
        ["05"] = "Traslados de mercancías facturados previamente",
        ["06"] = "Factura generada por los traslados previos",
        ["07"] = "CFDI por aplicación de anticipo",
        ["08"] = "Factura generada por pagos en parcialidades",
        ["09"] = "Factura generada por pagos diferidos",
    };
}
