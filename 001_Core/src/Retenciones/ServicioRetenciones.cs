using Core.Cargas;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Retenciones;

/// <summary>
/// Consulta de los CFDI de retenciones e información de pagos ya cargados. Solo lee.
/// </summary>
public static class ServicioRetenciones
{
    /// <summary>
    /// Las retenciones emitidas (<paramref name="emitido"/> true) o recibidas, de un ejercicio o de
    /// todos (<paramref name="ejercicio"/> null), por fecha de expedición.
    /// </summary>
    public static List<RetencionFila> Consultar(string baseDatos, bool emitido, int? ejercicio)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var q = db.Retenciones.AsNoTracking().Where(r => r.Emitido == emitido);
        if (ejercicio is { } e) q = q.Where(r => r.Ejercicio == e);

        // La contraparte es el receptor en las emitidas y el emisor en las recibidas; un receptor
        // extranjero sin RFC se muestra con su número de registro fiscal.
        return q.OrderBy(r => r.FechaExp)
            .Select(r => new
            {
                r.Uuid, r.FechaExp, r.CveRetenc, r.DescRetenc, r.Ejercicio, r.MesIni, r.MesFin,
                Rfc = emitido ? (r.RfcReceptor ?? r.NumRegIdTrib) : r.RfcEmisor,
                Nombre = emitido ? r.NombreReceptor : r.NombreEmisor,
                r.MontoTotOperacion, r.MontoTotGrav, r.MontoTotExent,
                r.IsrRetenido, r.IvaRetenido, r.IepsRetenido, r.MontoTotRet, r.Version, r.Complementos,
            })
            .ToList()
            .Select(r => new RetencionFila(r.Uuid, r.FechaExp, Tipo(r.CveRetenc, r.DescRetenc), r.CveRetenc,
                r.Ejercicio, r.MesIni, r.MesFin, r.Rfc ?? "", r.Nombre,
                r.MontoTotOperacion, r.MontoTotGrav, r.MontoTotExent,
                r.IsrRetenido, r.IvaRetenido, r.IepsRetenido, r.MontoTotRet,
                r.Version, r.Complementos ?? ""))
            .ToList();
    }

    /// <summary>El XML de retenciones tal como llegó, o error si no está guardado.</summary>
    public static byte[] XmlOriginal(string baseDatos, Guid uuid)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var contenido = db.Retenciones.AsNoTracking().Where(r => r.Uuid == uuid)
            .Select(r => r.Contenido).FirstOrDefault();
        if (contenido is null || contenido.Length == 0)
            throw new InvalidOperationException("No está el XML.");
        // Se guardó comprimido; AlmacenXml lo abre igual si algún día se guarda optimizado.
        return AlmacenXml.Abrir(baseDatos, contenido);
    }

    /// <summary>
    /// La descripción de la retención: la que trae el propio CFDI (obligatoria con la clave 25,
    /// «otro tipo») o, si no, la del catálogo c_CveRetenc del SAT.
    /// </summary>
    private static string Tipo(string clave, string? descripcion) =>
        !string.IsNullOrWhiteSpace(descripcion) ? descripcion!
        : ClavesRetencion.TryGetValue(clave, out var nombre) ? nombre
        : clave;

    /// <summary>Catálogo c_CveRetenc del SAT.</summary>
    private static readonly Dictionary<string, string> ClavesRetencion = new()
    {
        ["01"] = "Servicios profesionales",
        ["02"] = "Regalías por derechos de autor",
        ["03"] = "Autotransporte terrestre de carga",
        ["04"] = "Servicios prestados por comisionistas",
        ["05"] = "Arrendamiento",
        ["06"] = "Enajenación de acciones",
        ["07"] = "Enajenación de bienes objeto de la LIEPS, a través de mediadores, agentes, representantes, corredores, consignatarios o distribuidores",
        ["08"] = "Enajenación de bienes inmuebles consignada en escritura pública",
        ["09"] = "Enajenación de otros bienes, no consignada en escritura pública",
        ["10"] = "Adquisición de desperdicios industriales",
        ["11"] = "Adquisición de bienes consignada en escritura pública",
        ["12"] = "Adquisición de otros bienes, no consignada en escritura pública",
        ["13"] = "Otros retiros de AFORE",
        ["14"] = "Dividendos o utilidades distribuidas",
        ["15"] = "Remanente distribuible",
        ["16"] = "Intereses",
        ["17"] = "Arrendamiento en fideicomiso",
        ["18"] = "Pagos realizados a favor de residentes en el extranjero",
        ["19"] = "Enajenación de acciones u operaciones en bolsa de valores",
        ["20"] = "Obtención de premios",
        ["21"] = "Fideicomisos que no realizan actividades empresariales",
        ["22"] = "Planes personales de retiro",
        ["23"] = "Intereses reales deducibles por créditos hipotecarios",
        ["24"] = "Operaciones financieras derivadas de capital",
        ["25"] = "Otro tipo de retenciones",
        ["26"] = "Servicios mediante plataformas tecnológicas",
    };
}
