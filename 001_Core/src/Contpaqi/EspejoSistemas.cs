using Core.Logging;
using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

/// <summary>
/// Copia a la base de la empresa el estatus (vigente o cancelado) de los CFDI que se leen de
/// Comercial y de Nóminas, en la tabla <c>Contpaqi.EstatusSistemas</c>.
/// </summary>
public static class EspejoSistemas
{
    /// <summary>Lee Comercial y Nóminas y actualiza <c>Contpaqi.EstatusSistemas</c> de la empresa. Devuelve las filas copiadas.</summary>
    public static int? Actualizar(string baseDatos, IEnumerable<string> enlaces, string? rfc = null)
    {
        // Las bases de Comercial/Nóminas se descubren por cada enlace. `rfc` amplía el alcance a las
        // empresas registradas con ese RFC, solo para los sistemas ya encontrados.
        var sistemas = new List<(string Nombre, string Base)>();
        var enlaceCaido = false;
        foreach (var cadena in enlaces)
        {
            // Only SQL, invalid-operation and format errors are skipped here. Any other exception
            // aborts the whole update.
            try
            {
                var enlace = SincronizacionAdd.Resolver(cadena);
                sistemas.AddRange(SincronizacionAdd.EmpresasDe(enlace.GuidAdd)
                    .Where(e => e.Sistema is "Comercial" or "Nóminas"));
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException or FormatException)
            {
                // Un enlace caído no impide leer los demás, pero no se sabe qué sistemas tenía:
                // se conserva la copia anterior de todos.
                enlaceCaido = true;
            }
        }

        // Snapshot taken before the RFC expansion. Only these bases count as linked when the rows
        // are ordered later.
        var encontradas = sistemas.ToList();

        if (!string.IsNullOrWhiteSpace(rfc))
        {
            // Holds system names, so RFC companies are added only for a system that some link
            // already produced.
            var presentes = sistemas.Select(e => e.Nombre).ToHashSet();
            sistemas.AddRange(SincronizacionAdd.EmpresasDelRfc(rfc)
                .Where(e => presentes.Contains(e.Sistema))
                .Select(e => (e.Sistema, e.Base)));
        }

        var filas = new List<Fila>();
        var leidos = new HashSet<string>();
        var quedaronAtras = new HashSet<string>();

        using var cn = new SqlConnection(ConfiguracionSql.CadenaContpaqi());
        cn.Open();

        // Distinct keeps the same base from being read twice when both a link and the RFC yield
        // it.
        foreach (var (sistema, baseSistema) in sistemas.Distinct())
        {
            // Si una base no se puede leer, se conserva la copia anterior de ese sistema.
            var rol = sistema == "Comercial" ? "Comercial" : "Nominas";

            try
            {
                filas.AddRange(sistema == "Comercial" ? LeerComercial(cn, baseSistema) : LeerNominas(cn, baseSistema));
                // Roles use "Nominas" without the accent, matching the Sistema value LeerNominas
                // writes, so Guardar can delete by it.
                leidos.Add(rol);
            }
            catch (SqlException ex)
            {
                // One failing base drops its whole system, because ExceptWith below removes it
                // from leidos. That system's stored rows are then neither deleted nor replaced.
                quedaronAtras.Add(rol);
                Bitacora.Log.Warning(ex, "No se pudo leer el estatus de {Sistema} en {Base}; se queda el anterior", sistema, baseSistema);
            }
        }

        // Primero las filas de las bases encontradas por los enlaces.
        leidos.ExceptWith(quedaronAtras);
        if (enlaceCaido) leidos.Clear();
        var enlazadas = encontradas.Select(e => e.Base).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Rows of unread systems are dropped. Guardar keeps the first row per key, so a linked
        // base beats an RFC one. After that, cancelled beats valid, since true sorts first when
        // descending.
        filas = filas
            .Where(f => leidos.Contains(f.Sistema))
            .OrderBy(f => enlazadas.Contains(f.Base) ? 0 : 1)
            .ThenByDescending(f => f.Cancelado)
            .ToList();

        // Si falló algún catálogo de Comercial o Nóminas, no se borra todo el espejo.
        var estatusIncompleto = SincronizacionAdd.FallasDeCatalogos()
            .Any(f => f.Sistema is "Comercial" or "Nóminas");
        // The full wipe happens only when no system was found, no link failed and no catalog
        // failed. With no systems, leidos is empty, so nothing else would be deleted.
        var escritas = Guardar(baseDatos, filas, leidos, borrarTodo: sistemas.Count == 0 && !estatusIncompleto && !enlaceCaido);

        // Null tells "no system found" apart from zero copied rows. The count is of the rows
        // Guardar wrote, one per key.
        return sistemas.Count == 0 ? null : escritas;
    }

    /// <summary>Lee los folios digitales de Comercial con su estatus de cancelación.</summary>
    public static List<Fila> LeerComercial(SqlConnection cn, string baseComercial)
    {
        // Identifier quoting doubles any closing bracket, so base a]b becomes [a]]b].
        var db = "[" + baseComercial.Replace("]", "]]") + "]";

        // TRY_CONVERT in the WHERE keeps only valid GUIDs, so GetGuid(0) never reads null.
        using var cmd = new SqlCommand($@"SELECT TRY_CONVERT(uniqueidentifier, f.CUUID), f.CIDDOCTODE, ISNULL(d.CCANCELADO, 0), ISNULL(m.CDESCRIPCION, ''),
                ISNULL(d.CSERIEDOCUMENTO, ''), d.CFOLIO, d.CFECHA, d.CIDDOCUMENTO
            FROM {db}.dbo.admFoliosDigitales f
            JOIN {db}.dbo.admDocumentos d ON d.CIDDOCUMENTO = f.CIDDOCTO
            LEFT JOIN {db}.dbo.admDocumentosModelo m ON m.CIDDOCUMENTODE = f.CIDDOCTODE
            WHERE f.CUUID <> '' AND TRY_CONVERT(uniqueidentifier, f.CUUID) IS NOT NULL", cn);
        cmd.CommandTimeout = 600;

        using var rd = cmd.ExecuteReader();
        var leidas = new List<(Fila Fila, int IdDocumento)>();
        while (rd.Read())
        {
            var tipo = Convert.ToInt32(rd[1]);
            var serie = rd.GetString(4).Trim();
            // The folio is printed without decimals, so 1234.00 becomes "1234".
            var numero = rd.IsDBNull(5) ? "" : Convert.ToDecimal(rd[5]).ToString("0");
            var nombre = rd.GetString(3).Trim();
            // Example: model "Factura", series "A" and folio 15 give "Factura A-15". No model name
            // and no series give "Documento 15".
            var etiqueta = ((nombre is { Length: > 0 } n ? n : "Documento") + " "
                + (serie.Length > 0 ? serie + "-" : "") + numero).Trim();

            leidas.Add((new Fila(
                rd.GetGuid(0), "Comercial", EsDeProveedor(tipo) ? "Compra" : "Emitido", baseComercial,
                Convert.ToInt32(rd[2]) == 1,
                etiqueta.Length > 120 ? etiqueta[..120] : etiqueta,
                rd.IsDBNull(6) ? null : rd.GetDateTime(6)), Convert.ToInt32(rd[7])));
        }

        // La llave lleva el rol; entre dos con el mismo UUID y rol manda el mayor id de documento.
        return leidas
            .GroupBy(x => (x.Fila.Uuid, x.Fila.Rol))
            .Select(g => g.OrderByDescending(x => x.IdDocumento).First().Fila)
            .ToList();
    }

    /// <summary>Lee los recibos timbrados de Nóminas con su estado.</summary>
    public static List<Fila> LeerNominas(SqlConnection cn, string baseNominas)
    {
        var db = "[" + baseNominas.Replace("]", "]]") + "]";

        // Entre recibos con el mismo UUID manda el mayor IdDocumento.
        using var cmd = new SqlCommand($@"SELECT TRY_CONVERT(uniqueidentifier, UUID), Estado, FechaPago, IdDocumento FROM {db}.dbo.nom10043
            WHERE UUID <> '' AND TRY_CONVERT(uniqueidentifier, UUID) IS NOT NULL", cn);
        cmd.CommandTimeout = 600;

        using var rd = cmd.ExecuteReader();
        var leidas = new List<(Fila Fila, int IdDocumento)>();
        while (rd.Read())
        {
            var pago = rd.IsDBNull(2) ? (DateTime?)null : rd.GetDateTime(2);

            // Only Estado 4 is stored as cancelled.
            leidas.Add((new Fila(
                rd.GetGuid(0), "Nominas", "Emitido", baseNominas,
                Convert.ToInt32(rd[1]) == 4,
                pago is { } p ? $"Recibo de nómina · pago {p:dd/MM/yyyy}" : "Recibo de nómina",
                pago), Convert.ToInt32(rd[3])));
        }

        // Rol is always Emitido here, so the UUID alone is the key.
        return leidas
            .GroupBy(x => x.Fila.Uuid)
            .Select(g => g.OrderByDescending(x => x.IdDocumento).First().Fila)
            .ToList();
    }

    /// <summary>
    /// Reemplaza en la base de la empresa las filas de los sistemas leídos. Con
    /// <paramref name="borrarTodo"/> se vacía antes toda la tabla.
    /// </summary>
    private static int Guardar(string baseDatos, List<Fila> filas, HashSet<string> leidos, bool borrarTodo)
    {
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        // The deletes and the bulk insert share one transaction. If anything throws before Commit,
        // the earlier copy stays.
        using var tx = cn.BeginTransaction();

        if (borrarTodo)
        {
            new SqlCommand("DELETE FROM Contpaqi.EstatusSistemas", cn, tx).ExecuteNonQuery();
        }
        else
        {
            // Solo se borran los sistemas que sí se leyeron.
            foreach (var sistema in leidos)
            {
                using var del = new SqlCommand("DELETE FROM Contpaqi.EstatusSistemas WHERE Sistema = @s", cn, tx);
                del.Parameters.AddWithValue("@s", sistema);
                del.ExecuteNonQuery();
            }
        }

        var dt = new System.Data.DataTable();
        foreach (var (nombre, tipo) in new (string, Type)[]
        {
            ("Uuid", typeof(Guid)), ("Sistema", typeof(string)), ("Rol", typeof(string)),
            ("Base", typeof(string)), ("Cancelado", typeof(bool)), ("Documento", typeof(string)), ("Fecha", typeof(DateTime)),
        })
        {
            dt.Columns.Add(nombre, tipo);
        }

        // La llave es UUID, sistema y rol: se queda la primera fila de cada una.
        foreach (var f in filas.GroupBy(f => (f.Uuid, f.Sistema, f.Rol)).Select(g => g.First()))
        {
            // DataTable needs DBNull, not null, for a missing date.
            dt.Rows.Add(f.Uuid, f.Sistema, f.Rol, f.Base, f.Cancelado, f.Documento, (object?)f.Fecha ?? DBNull.Value);
        }

        using var bulk = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "Contpaqi.EstatusSistemas",
            BulkCopyTimeout = 600,
        };
        foreach (System.Data.DataColumn c in dt.Columns)
        {
            // Mapping by name makes the DataTable column order independent of the table's.
            bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
        }
        bulk.WriteToServer(dt);

        tx.Commit();
        return dt.Rows.Count;
    }

    /// <summary>Los tipos de documento 17 a 27 son de proveedor (Compra); el resto, Emitido.</summary>
    private static bool EsDeProveedor(int tipoDocumento) => tipoDocumento is >= 17 and <= 27;

    public sealed record Fila(Guid Uuid, string Sistema, string Rol, string Base, bool Cancelado, string Documento, DateTime? Fecha);
}

public sealed record InventarioAddDto(List<AddDelServidor> Adds, List<SincronizacionAdd.FallaCatalogo> Fallas, List<string> Ignoradas);
