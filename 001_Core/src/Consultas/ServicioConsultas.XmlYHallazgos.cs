using Core.Cargas;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

/// <summary>Lecturas puntuales: el XML de un comprobante y
/// los hallazgos de la validación con metadatos del comprobante para mostrarlos legibles.</summary>
public static partial class ServicioConsultas
{
    /// <summary>El XML original de un comprobante, o error si no está guardado.</summary>
    public static byte[] XmlOriginal(string baseDatos, Guid uuid)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);
        var xml = ctx.Xmls.AsNoTracking().FirstOrDefault(x => x.Uuid == uuid)
            ?? throw new InvalidOperationException("No está el XML.");
        return AlmacenXml.Abrir(baseDatos, xml.Contenido);
    }

    /// <summary>Hallazgos de la validación más recientes con metadatos del comprobante; <paramref name="uuid"/> filtra a uno.</summary>
    public static List<HallazgoDto> Hallazgos(string baseDatos, Guid? uuid = null, int maximo = 5000)
    {
        using var ctx = EmpresaDbContext.Crear(baseDatos);
        // Left join, so findings whose invoice is missing from Comprobantes are still listed, with
        // null metadata.
        var consulta =
            from h in ctx.Hallazgos.AsNoTracking()
            join c in ctx.Comprobantes.AsNoTracking() on h.Uuid equals c.Uuid into cs
            from c in cs.DefaultIfEmpty()
            select new { h, c };
        // A null uuid lists findings for every invoice.
        if (uuid is { } u) consulta = consulta.Where(x => x.h.Uuid == u);
        // Rank Grave first, then Advertencia, then any other severity, newest first within each;
        // Take runs after the sort, so the cap keeps the most severe. The counterparty is the
        // receiver for issued invoices and the issuer otherwise.
        return consulta
            .OrderBy(x => x.h.Gravedad == "Grave" ? 0 : x.h.Gravedad == "Advertencia" ? 1 : 2).ThenByDescending(x => x.h.Fecha)
            .Take(maximo)
            .Select(x => new HallazgoDto(x.h.Id, x.h.Uuid, x.h.Regla, x.h.Gravedad, x.h.Mensaje, x.h.Fecha,
                x.c == null ? null : x.c.Serie, x.c == null ? null : x.c.Folio,
                x.c == null ? null : (x.c.Emitido ? x.c.RfcReceptor : x.c.RfcEmisor),
                x.c == null ? null : (x.c.Emitido ? x.c.NombreReceptor : x.c.NombreEmisor),
                x.c == null ? null : (bool?)x.c.Emitido,
                x.c == null ? null : (DateTime?)x.c.Fecha,
                x.c == null ? null : x.c.Tipo))
            .ToList();
    }
}
