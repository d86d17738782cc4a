using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

public static partial class ServicioCancelacionesEnProceso
{
    /// <summary>
    /// Los CFDI recibidos por revisar hoy: los que el proveedor todavía puede mandar a cancelar
    /// (desde <see cref="ServicioEstatusSat.InicioCancelable"/>, sin cancelar y sin «no
    /// cancelable» ni «sin aceptación», que no pasan por «en proceso») y los que ya están en
    /// proceso, sin los que ya se revisaron hoy. Hasta <see cref="UmbralTodas"/> se revisan
    /// todos (modo «Todas»); con más, solo los que están en proceso y los de
    /// <see cref="MontoAlto"/> o más en pesos (modo «MontoAlto»). Los que están en proceso van
    /// primero y luego los de mayor importe.
    /// </summary>
    private static (List<CandidatoEnProceso> Candidatos, string Modo) Candidatos(string baseDatos, DateTime ahora)
    {
        var desde = ServicioEstatusSat.InicioCancelable(ahora);
        var hoy = ahora.Date;
        using var db = EmpresaDbContext.Crear(baseDatos);
        var filas = (from c in db.Comprobantes.AsNoTracking()
                     join e in db.EstatusSat.AsNoTracking() on c.Uuid equals e.Uuid into estatus
                     from e in estatus.DefaultIfEmpty()
                     where !c.Emitido
                     where e == null || (e.Estado != "Cancelado" && (e.RevisadoEnProceso == null || e.RevisadoEnProceso < hoy))
                     where (e != null && e.EnProcesoDesde != null)
                         || (c.Fecha >= desde && (e == null || e.EsCancelable == null
                             || (e.EsCancelable != "No cancelable" && e.EsCancelable != "Cancelable sin aceptación")))
                     select new
                     {
                         c.Uuid, c.RfcEmisor, c.RfcReceptor, c.Total, c.TipoCambio, c.SelloUltimos8,
                         EnProceso = e != null && e.EnProcesoDesde != null,
                     })
            .AsEnumerable()
            .Select(x => (x.Uuid, x.RfcEmisor, x.RfcReceptor, x.Total, x.SelloUltimos8, x.EnProceso,
                Pesos: x.Total * (x.TipoCambio ?? 1m)))
            .ToList();

        var modo = "Todas";
        if (filas.Count > UmbralTodas)
        {
            filas = filas.Where(x => x.EnProceso || x.Pesos >= MontoAlto).ToList();
            modo = "MontoAlto";
        }

        return (filas.OrderByDescending(x => x.EnProceso).ThenByDescending(x => x.Pesos)
            .Select(x => new CandidatoEnProceso(x.Uuid, x.RfcEmisor, x.RfcReceptor, x.Total, x.SelloUltimos8))
            .ToList(), modo);
    }
}
