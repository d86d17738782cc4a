using Core.Cargas;
using Core.Cfdi;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using System.Xml.Linq;

namespace Core.Revision;

/// <summary>
/// Lo que se ve al entrar al detalle de un CFDI: la validación del XML y el estatus.
/// </summary>
public sealed record ValidacionDto(Guid Uuid, string Origen, string Version, bool Emitido,
    string? EstatusSat, DateTime? FechaEstatus, string? NoCertificadoSat, List<PuntoValidacion> Puntos,
    int Errores, int Pendientes);

public sealed record CertificadosAtorados(int Certificados, int Cfdi, DateTime Desde);

public sealed record CertificadoFaltante(string NoCertificado, int Cfdi);

public static class ServicioValidacion
{
    /// <summary>La validación de un CFDI cargado: los puntos revisados, el sello y el estatus ante el SAT.</summary>
    public static ValidacionDto Obtener(string baseDatos, Guid uuid)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);

        var c = ctx.Comprobantes.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid)
            ?? throw new InvalidOperationException("Ese CFDI no está cargado.");
        var xml = ctx.Xmls.AsNoTracking().Where(x => x.Uuid == uuid).Select(x => x.Contenido).FirstOrDefault()
            ?? throw new InvalidOperationException("No está el XML de ese CFDI.");

        var origen = ctx.Lotes.AsNoTracking().Where(l => l.Id == c.LoteId).Select(l => l.Origen).FirstOrDefault();

        var estatus = ctx.EstatusSat.AsNoTracking().FirstOrDefault(e => e.Uuid == uuid);

        var leido = LectorCfdi.Leer(AlmacenXml.Abrir(baseDatos, xml));
        // The received flag is the negation of Emitido. The status is null when the CFDI has no
        // EstatusSat row.
        var puntos = PuntosValidacion.Evaluar(leido, ValidadorSello.Revisar(leido), !c.Emitido, estatus?.Estado);

        // This stays null when there is no TimbreFiscalDigital or it has no NoCertificadoSAT
        // attribute.
        var nocert = leido.Documento.Descendants(LectorCfdi.Tfd + "TimbreFiscalDigital").FirstOrDefault()?
            .Attribute("NoCertificadoSAT")?.Value;

        // Only results that are exactly "Error" or "Pendiente" are counted; any other result adds
        // to neither total.
        return new ValidacionDto(uuid, NombreOrigen(origen), leido.Version, c.Emitido,
            estatus?.Estado, estatus?.FechaConsulta, nocert, puntos,
            puntos.Count(p => p.Resultado == "Error"), puntos.Count(p => p.Resultado == "Pendiente"));
    }

    /// <summary>
    /// Null and any unlisted origin, such as a missing lot, map to "Carga manual".
    /// </summary>
    public static string NombreOrigen(string? origen) => origen switch
    {
        "Sat" => "Descarga del SAT",
        "Contpaqi" => "Leído de CONTPAQi",
        "Periodo" => "Periodo anterior",
        _ => "Carga manual",
    };

    /// <summary>
    /// Los certificados del SAT con los que se timbraron CFDI cargados y que no están en el
    /// catálogo, del que tiene más CFDI al que tiene menos.
    /// </summary>
    public static List<CertificadoFaltante> CertificadosQueFaltan(string baseDatos)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);

        // Grouping and counting run in SQL Server. The catalog lookup through
        // CertificadosSat.DeTimbrado runs in memory after the first ToList, since EF Core cannot
        // translate that method. Rows with a null certificate are dropped before grouping.
        return ctx.Encabezados.AsNoTracking()
            .Where(e => e.NoCertificadoSat != null)
            .GroupBy(e => e.NoCertificadoSat!)
            .Select(g => new { No = g.Key, Cuantos = g.Count() })
            .ToList()
            .Where(x => CertificadosSat.DeTimbrado(x.No) == null)
            .OrderByDescending(x => x.Cuantos)
            .Select(x => new CertificadoFaltante(x.No, x.Cuantos))
            .ToList();
    }

    /// <summary>
    /// Los CFDI cuyo sello del SAT lleva más de <paramref name="dias"/> días pendiente porque su
    /// certificado de timbrado sigue sin estar en el catálogo: cuántos certificados, cuántos CFDI y
    /// desde cuándo. Null si no hay ninguno atorado.
    /// </summary>
    public static CertificadosAtorados? Atorados(string baseDatos, int dias)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);
        var limite = DateTime.Now.AddDays(-dias);

        // El catálogo se consulta en memoria, como en CertificadosQueFaltan.
        var atorados = ctx.Hallazgos.AsNoTracking()
            .Where(h => h.Regla == "SelloSatPendiente" && h.Fecha <= limite)
            .Join(ctx.Encabezados.AsNoTracking().Where(e => e.NoCertificadoSat != null),
                h => h.Uuid, e => (Guid?)e.Uuid, (h, e) => new { e.Uuid, No = e.NoCertificadoSat!, h.Fecha })
            .ToList()
            .Where(x => CertificadosSat.DeTimbrado(x.No) == null)
            .ToList();
        if (atorados.Count == 0) return null;

        return new CertificadosAtorados(atorados.Select(x => x.No).Distinct().Count(),
            atorados.Select(x => x.Uuid).Distinct().Count(), atorados.Min(x => x.Fecha));
    }
}
