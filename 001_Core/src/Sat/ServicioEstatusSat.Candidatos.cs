using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

public static partial class ServicioEstatusSat
{
    /// <summary>
    /// Los comprobantes por consultar: los que todavía se pueden cancelar (desde
    /// <see cref="InicioCancelable"/>) y cuyo estatus no se sabe de la consulta en vivo. Son
    /// los que no tienen estatus, los que solo lo traen de la metadata de la descarga masiva
    /// (sin «es cancelable») y los que el SAT no encontró; un cancelado ya no cambia.
    /// Los más recientes primero.
    /// </summary>
    private static List<Candidato> Candidatos(string baseDatos, DateTime hoy)
    {
        var desde = InicioCancelable(hoy);
        using var db = EmpresaDbContext.Crear(baseDatos);
        return db.Comprobantes.AsNoTracking()
            .Where(c => c.Fecha >= desde)
            .Where(c => !db.EstatusSat.Any(e => e.Uuid == c.Uuid
                && (e.Estado == "Cancelado" || (e.Estado == "Vigente" && e.EsCancelable != null))))
            .OrderByDescending(c => c.Fecha)
            .Select(c => new Candidato(c.Uuid, c.RfcEmisor, c.RfcReceptor, c.Total, c.SelloUltimos8))
            .ToList();
    }
}
