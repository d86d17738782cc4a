/*
 * Builds an inventory of the ADD companies listed in the server's DB_Directory database, giving
 * for each its size, the catalogs that use it now, the Contpaqi links that point to it and a usage
 * status. Leer calls OlvidarCatalogos before reading catalogs, failures and owners from
 * SincronizacionAdd. It then maps each stored link to an ADD guid and sums file sizes per database
 * before reading each directory row into an AddDelServidor. LeerTodo calls Leer first and then
 * adds the catalog failures and the sorted ignored databases.
 */
using System.Text;
using Core.Storage;
using Core.Storage.General;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Contpaqi;

/// <summary>
/// Inventario de las bases ADD del servidor SQL: cada empresa del directorio (DB_Directory) tiene
/// sus bases de metadatos y contenido de documentos y de otros archivos.
/// </summary>
public static class InventarioAdd
{
    public static InventarioAddDto LeerTodo()
    {
        var lista = Leer();
        var fallas = SincronizacionAdd.FallasDeCatalogos();
        var ignoradas = SincronizacionAdd.BasesIgnoradas().OrderBy(x => x).ToList();
        return new InventarioAddDto(lista, fallas, ignoradas);
    }

    public static List<AddDelServidor> Leer()
    {
        SincronizacionAdd.OlvidarCatalogos();
        var catalogos = SincronizacionAdd.EmpresasDeCatalogos();
        var fallas = SincronizacionAdd.FallasDeCatalogos();
        var duenos = SincronizacionAdd.DuenosDeCatalogos();
        // Guids of Contabilidad catalog companies, later used to spot former owners; a null
        // GuidEmpresa on such an entry throws at .Value.
        var conocidas = catalogos.Where(e => e.Sistema == "Contabilidad").Select(e => e.GuidEmpresa!.Value).ToHashSet();

        var enlazados = new Dictionary<Guid, List<string>>();
        using (var db = GeneralDbContext.Crear())
        {
            // One company name per RFC; when several rows share an RFC, Max keeps the greatest
            // name in string order.
            var empresas = db.Empresas.AsNoTracking()
                .GroupBy(e => e.Rfc)
                .Select(x => new { Rfc = x.Key, Razon = x.Max(e => e.RazonSocial) })
                .ToDictionary(x => x.Rfc, x => x.Razon);
            foreach (var e in db.EnlacesContpaqi.AsNoTracking().ToList())
            {
                // A link of the form "ADD:" plus a parseable guid gives the ADD directly;
                // otherwise the link is taken as a database name and matched case-insensitively to
                // a Contabilidad catalog base. Links that match nothing are skipped.
                var add =
                    e.Enlace.StartsWith("ADD:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(e.Enlace["ADD:".Length..], out var p)
                        ? (Guid?)p
                        : catalogos.FirstOrDefault(c => c.Sistema == "Contabilidad" && c.Base.Equals(e.Enlace, StringComparison.OrdinalIgnoreCase))?.Add;
                if (add is not { } guidAdd) continue;
                if (!enlazados.TryGetValue(guidAdd, out var lista)) enlazados[guidAdd] = lista = new();
                // With no known name, "AAA · " trims to "AAA".
                lista.Add($"{e.Rfc} · {empresas.GetValueOrDefault(e.Rfc, "")}".TrimEnd(' ', '·'));
            }
        }

        var resultado = new List<AddDelServidor>();
        using var conexion = new SqlConnection(ConfiguracionSql.CadenaContpaqi());
        conexion.Open();

        // tamaño de cada base en MB, según sys.master_files
        Dictionary<string, decimal> tamanos = new(StringComparer.OrdinalIgnoreCase);
        // size counts 8 KB pages over all files of a database, so 1280 pages give 1280 * 8 / 1024
        // = 10 MB; the bigint cast keeps the sum from overflowing int.
        using (var cmd = new SqlCommand("SELECT DB_NAME(database_id), SUM(CAST(size AS bigint)) * 8 / 1024.0 FROM sys.master_files GROUP BY database_id", conexion))
        {
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(0)) tamanos[r.GetString(0)] = Convert.ToDecimal(r[1]);
        }

        // Without DB_Directory the batch returns no rows, so the result is an empty list.
        using (var cmd = new SqlCommand(@"IF DB_ID('DB_Directory') IS NOT NULL
            SELECT GuidCompany, ISNULL(NULLIF(Alias, ''), NombreEmpresa), RFC, DB_DocumentsMetadata, DB_DocumentsContent, DB_OthersMetadata, DB_OthersContent
            FROM DB_Directory.dbo.DatabaseDirectory", conexion))
        {
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var guid = r.GetGuid(0);
                string? Str(int i) => r.IsDBNull(i) ? null : r.GetString(i).Trim();

                // Blank names are dropped; with none left the size is null, while names missing
                // from sys.master_files count as 0 MB.
                var bases = new[] { Str(3), Str(4), Str(5), Str(6) }.Where(b => b is { Length: > 0 }).ToList();
                decimal? tam = bases.Count != 0 ? bases.Sum(b => tamanos.GetValueOrDefault(b!)) : null;
                var usanHoy = catalogos.Where(e => e.Add == guid)
                    .OrderBy(e => e.Sistema).ThenBy(e => e.Base)
                    .Select(e => $"{e.Sistema}: {e.Base}")
                    .ToList();
                // Former owners are catalog owners of this ADD whose company is no longer a known
                // Contabilidad company; a null duenos counts as none.
                var viejos = (duenos ?? new()).Where(o => o.Add == guid && !conocidas.Contains(o.Empresa)).ToList();
                // DudaContabilidad is consulted only when Duda finds nothing.
                var duda = SincronizacionAdd.Duda(guid, catalogos, fallas, duenos) ?? SincronizacionAdd.DudaContabilidad(guid, catalogos, fallas, duenos);
                // Any doubt wins over use, so a used ADD with a doubt is "En duda".
                var estado = usanHoy.Count > 0 && duda == null ? "En uso" : duda != null ? "En duda" : "Sin uso";

                resultado.Add(new AddDelServidor(
                    guid,
                    Str(1) ?? guid.ToString(),
                    Str(2)?.ToUpperInvariant(),
                    usanHoy,
                    viejos.Count,
                    viejos.Select(o => o.Sistema).Distinct().OrderBy(s => s).ToList(),
                    enlazados.GetValueOrDefault(guid, new()),
                    tam,
                    estado,
                    duda));
            }
        }
        // Sorts "En duda" first, then "Sin uso", then everything else, each group by name.
        return resultado
            .OrderBy(a => a.Estado == "En duda" ? 0 : a.Estado == "Sin uso" ? 1 : 2)
            .ThenBy(a => a.Nombre)
            .ToList();
    }
}

/// <summary>
/// One row per DB_Directory company as returned by Leer; TamanoMb is null when no database names
/// were listed.
/// </summary>
public sealed record AddDelServidor(
    Guid Guid,
    string Nombre,
    string? Rfc,
    List<string> UsanHoy,
    int DuenosViejos,
    List<string> SistemasViejos,
    List<string> EnlazadoA,
    decimal? TamanoMb,
    string Estado,
    string? Motivo);
