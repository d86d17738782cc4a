using System.Data;
using Core.Cargas;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Cfdi;

/// <summary>
/// Llena el glosario de conceptos con los XML que se cargaron antes de
/// que el programa lo mirara. Corre una sola vez por empresa: el resto de
/// las veces se salta solo, en milisegundos.
///
/// Esto también cubre las cargas que se cancelaron a la mitad: tenían su
/// XML guardado pero los conceptos todavía no, así que al reiniciar se
/// reparan solitas.
///
/// Si el día de mañana cambia la regla de qué se saca de un XML, no hay
/// más que subir <see cref="VersionDetalle"/> y la próxima vez que se
/// abra el programa todas las empresas se actualizan solas.
/// </summary>
public static class ServicioReproceso
{
    /// <summary>
    /// La versión de la regla con que se sacan los conceptos e impuestos
    /// de un XML. Súbela después de cambiar qué campos lee
    /// <see cref="ExtractorDetalle"/>.
    /// </summary>
    public const int VersionDetalle = 1;

    private const string Clave = "Detalle.Version";
    private const int Bloque = 500;

    public static void ActualizarSiHaceFalta(string baseDatos)
    {
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var actual = db.Parametros.AsNoTracking()
                .FirstOrDefault(p => p.Clave == Clave)?.Valor;
            // A stored version at or above the current one means this pass already ran for the
            // company. A missing or non-numeric value counts as not run.
            if (int.TryParse(actual, out var v) && v >= VersionDetalle) return;
            // Una versión anterior guardada quiere decir que cambió la regla: se borra lo que se
            // sacó con ella, para que todos los XML se vuelvan a leer.
            if (actual != null)
                db.Database.ExecuteSqlRaw("DELETE FROM Cfdi.Impuestos; DELETE FROM Cfdi.Conceptos; DELETE FROM Cfdi.Encabezados");
        }

        var desde = DateTime.Now;
        var hechos = 0;

        while (true)
        {
            // Cada bloque en su propio contexto: así la memoria no crece
            // con la cantidad de XML.
            using var db = EmpresaDbContext.Crear(baseDatos);

            // Un XML sin encabezado es uno al que algo se le fue antes:
            // o se cargó cuando esto todavía no existía, o la carga se
            // cortó a la mitad.
            var pendientes = db.Xmls
                .AsNoTracking()
                .Where(x => !db.Encabezados.Any(e => e.Uuid == x.Uuid))
                .Take(Bloque)
                .ToList();
            // The loop ends only when every XML has a header. Each block's SaveChanges removes
            // those rows from the next query, so Take always fetches new ones.
            if (pendientes.Count == 0) break;

            foreach (var xml in pendientes)
            {
                try
                {
                    var d = ExtractorDetalle.Extraer(
                        LectorCfdi.Leer(AlmacenXml.Abrir(baseDatos, xml.Contenido)));
                    db.Encabezados.Add(d.Encabezado);
                    db.Conceptos.AddRange(d.Conceptos);
                    db.Impuestos.AddRange(d.Impuestos);
                }
                catch (Exception ex)
                {
                    // Un XML que no se deja leer se marca para no
                    // reintentarlo siempre y se sigue con el resto.
                    Bitacora.Log.Warning(ex,
                        "No se pudo reprocesar el XML {Uuid}", xml.Uuid);
                    // This header holds only the Uuid, but it keeps the XML out of later queries.
                    // Without it, the same unreadable XML would come back in every block and the
                    // loop would never end.
                    db.Encabezados.Add(new EncabezadoCfdi { Uuid = xml.Uuid });
                }
            }

            db.SaveChanges();
            // Failed XML are counted too, since they are also marked.
            hechos += pendientes.Count;
        }

        // The version is written only after every block is saved. An interrupted run repeats on
        // the next start; with no version stored it picks up from where it stopped.
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var p = db.Parametros.Find(Clave);
            if (p == null) db.Parametros.Add(new ParametroEmpresa { Clave = Clave, Valor = VersionDetalle.ToString() });
            else p.Valor = VersionDetalle.ToString();
            db.SaveChanges();
        }

        Bitacora.Log.Information(
            "Reproceso de detalle en {Base}: {Hechos} XML en {Segundos:N1} s",
            baseDatos, hechos, (DateTime.Now - desde).TotalSeconds);
    }
}
