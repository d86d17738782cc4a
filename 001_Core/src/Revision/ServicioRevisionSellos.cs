/*
 * Re-checks the seals of stored CFDI XMLs and replaces their seal findings, either for a given set
 * of UUIDs, for those previously flagged as not matching, or for the whole portfolio in resumable
 * rounds. RevisarDeNuevo does the actual work; RevisarLosQueNoCoincidian and RevisarLoAnterior
 * pick which UUIDs to pass and keep their progress in company parameters, so repeated calls do not
 * repeat finished work. CertificadosQueFaltan and PendientesQueYaSePuedenRevisar split the
 * "SelloSatPendiente" findings by whether CertificadosSat can resolve their SAT certificate.
 */
using Core.Cargas;
using Core.Cfdi;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Revision;

public static class ServicioRevisionSellos
{
    // ¿Hasta dónde llega "revisar el sello de lo que ya había cargado"?
    private const string ClaveAvance = "Revision.SellosV2Hasta";
    private const string Terminado = "terminado";

    /// <summary>
    /// Compared as text with the stored ClaveVersionReglas value; raising it makes
    /// RevisarLosQueNoCoincidian run once more over the mismatched seals.
    /// </summary>
    public const int VersionReglasSello = 1;

    // Con qué versión se revisó lo que no coincidía.
    private const string ClaveVersionReglas = "Revision.SellosNoCoincidenV";

    /// <summary>
    /// Returns how many XMLs were read, so UUIDs with no stored XML are not counted and keep their
    /// old findings untouched.
    /// </summary>
    public static int RevisarDeNuevo(string baseDatos, IReadOnlyCollection<Guid> uuids,
        CancellationToken cancelar = default)
    {
        var n = 0;
        foreach (var bloque in uuids.Distinct().Chunk(200))
        {
            cancelar.ThrowIfCancellationRequested();
            // A fresh context per block of 200 keeps each block's tracked entities and transaction
            // separate.
            using var db = EmpresaDbContext.Crear(baseDatos);
            // los lotes y los XML se cargan POR BLOQUE — no la cartera entera de una
            var lotes = db.Comprobantes.AsNoTracking().Where(c => bloque.Contains(c.Uuid))
                .ToDictionary(c => c.Uuid, c => (int?)c.LoteId);
            var xml = db.Xmls.AsNoTracking().Where(x => bloque.Contains(x.Uuid))
                .Select(x => new { x.Uuid, x.Contenido }).ToList();
            var conXml = new List<Guid>();
            var nuevos = new List<Hallazgo>();
            foreach (var x in xml)
            {
                List<HallazgoRevision> hallazgos;
                try { hallazgos = ValidadorSello.Revisar(LectorCfdi.Leer(AlmacenXml.Abrir(baseDatos, x.Contenido))); }
                catch (Exception ex)
                {
                    Bitacora.Log.Warning(ex, "No se pudo volver a revisar el sello de {Uuid}", x.Uuid);
                    // A read or parse failure becomes a "SelloNoRevisado" warning instead of
                    // aborting the block, which also makes it eligible for
                    // RevisarLosQueNoCoincidian later.
                    hallazgos = [new("SelloNoRevisado", "Advertencia", "No se pudo revisar el sello: " + ex.Message)];
                }
                conXml.Add(x.Uuid);
                nuevos.AddRange(hallazgos.Select(h => new Hallazgo
                {
                    Uuid = x.Uuid, LoteId = lotes.GetValueOrDefault(x.Uuid),
                    Regla = h.Regla, Gravedad = h.Gravedad, Mensaje = h.Mensaje, Fecha = DateTime.Now,
                }));
                n++;
            }
            // Delete and insert share one transaction so a failure never leaves an XML with its
            // old findings removed and no new ones.
            using var tx = db.Database.BeginTransaction();
            // Se reemplazan los hallazgos de sello de CADA XML que se volvió a revisar — incluso si no quedó
            // con hallazgos de sello: un sello reparado NO tiene hallazgo, y sin esto seguiría diciendo que no coincide.
            db.Hallazgos.Where(h => h.Uuid != null && conXml.Contains(h.Uuid.Value)
                                   && ValidadorSello.Reglas.Contains(h.Regla)).ExecuteDelete(db);
            db.Hallazgos.AddRange(nuevos);
            db.SaveChanges();
            tx.Commit();
        }
        return n;
    }

    public static List<string> CertificadosQueFaltan(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var pendientes = db.Hallazgos.AsNoTracking()
            .Where(h => h.Regla == "SelloSatPendiente" && h.Uuid != null)
            .Select(h => h.Uuid.Value);
        // Distinct runs in the database; the DeTimbrado filter runs afterwards in memory on the
        // materialized list.
        return db.Encabezados.AsNoTracking()
            .Where(e => pendientes.Contains(e.Uuid) && e.NoCertificadoSat != null)
            .Select(e => e.NoCertificadoSat)
            .Distinct().ToList()
            .Where(no => CertificadosSat.DeTimbrado(no) == null)
            .ToList();
    }

    /// <summary>
    /// Complement of CertificadosQueFaltan: UUIDs whose certificate now resolves and whose seal can
    /// be checked again.
    /// </summary>
    public static List<Guid> PendientesQueYaSePuedenRevisar(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var pendientes = db.Hallazgos.AsNoTracking()
            .Where(h => h.Regla == "SelloSatPendiente" && h.Uuid != null)
            .Select(h => h.Uuid.Value);
        return db.Encabezados.AsNoTracking()
            .Where(e => pendientes.Contains(e.Uuid) && e.NoCertificadoSat != null)
            .Select(e => new { e.Uuid, No = e.NoCertificadoSat })
            .ToList()
            .Where(e => CertificadosSat.DeTimbrado(e.No) != null)
            .Select(e => e.Uuid)
            .ToList();
    }

    public static int RevisarLosQueNoCoincidian(string baseDatos, CancellationToken cancelar = default)
    {
        List<Guid> uuids;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var revisadaCon = db.Parametros.AsNoTracking()
                .FirstOrDefault(p => p.Clave == ClaveVersionReglas)?.Valor;
            // Already run with the current rule version, so nothing is done.
            if (revisadaCon == VersionReglasSello.ToString()) return 0;
            uuids = db.Hallazgos.AsNoTracking()
                .Where(h => h.Uuid != null && (h.Regla == "SelloNoCoincide" || h.Regla == "SelloNoRevisado"))
                .Select(h => h.Uuid.Value)
                .Distinct().ToList();
        }

        // If cancellation throws here, the version is not saved and the next call starts over.
        var n = uuids.Count == 0 ? 0 : RevisarDeNuevo(baseDatos, uuids, cancelar);

        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var parametro = db.Parametros.Find(ClaveVersionReglas);
            if (parametro == null)
                db.Parametros.Add(new ParametroEmpresa { Clave = ClaveVersionReglas, Valor = VersionReglasSello.ToString() });
            else
                parametro.Valor = VersionReglasSello.ToString();
            db.SaveChanges();
        }

        if (n > 0)
            Bitacora.Log.Information("Se volvieron a revisar {N} sellos que no coincidían (reglas v{V})", n, VersionReglasSello);
        return n;
    }

    /// <summary>
    /// Each call handles up to porVuelta comprobantes in UUID order, resuming after the last UUID
    /// saved in ClaveAvance.
    /// </summary>
    public static int RevisarLoAnterior(string baseDatos, int porVuelta = 1500, CancellationToken cancelar = default)
    {
        Guid? desde;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var avance = db.Parametros.AsNoTracking()
                .FirstOrDefault(p => p.Clave == ClaveAvance)?.Valor;
            if (avance == Terminado) return 0;
            // A missing or unparseable value starts from the first UUID.
            desde = Guid.TryParse(avance, out var guardado) ? guardado : null;
        }

        List<Guid> uuids;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var consulta = db.Comprobantes.AsNoTracking().Select(c => c.Uuid);
            if (desde.HasValue)
            {
                var d = desde.Value;
                consulta = consulta.Where(u => u.CompareTo(d) > 0);
            }
            uuids = consulta.OrderBy(u => u).Take(porVuelta).ToList();
        }

        var n = uuids.Count == 0 ? 0 : RevisarDeNuevo(baseDatos, uuids, cancelar);

        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var parametro = db.Parametros.Find(ClaveAvance);
            // A short round means the end was reached: with 3200 comprobantes and 1500 per round,
            // rounds return 1500, 1500 and 200, and the third saves "terminado"; with exactly 3000
            // the third round returns 0 and saves it.
            var valor = uuids.Count < porVuelta ? Terminado : uuids[uuids.Count - 1].ToString();
            if (parametro == null)
                db.Parametros.Add(new ParametroEmpresa { Clave = ClaveAvance, Valor = valor });
            else
                parametro.Valor = valor;
            db.SaveChanges();
        }
        return n;
    }
}
