/*
 * Shrinks a company database by rewriting stored XML rows into the optimized format in batches,
 * then compressing tables and shrinking its files. Each ConvertirLote call opens its own
 * connection and takes a no-wait session lock. It reads the next rows older than a saved (date,
 * UUID) cursor and commits the rewritten rows, the new cursor and the running byte savings in one
 * transaction. Callers repeat the call until it reports finished. Only when a batch comes back
 * empty, and the time-or-size gate allows it, does the final compression and shrink run and the
 * state become "listo"; MarcarNueva reaches that state without conversion or shrinking.
 */
using System.Security.Cryptography;
using Core.Logging;
using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Core.Cargas;

/// <summary>
/// Reduce el espacio que ocupa una empresa sin tocar los documentos. Convierte al
/// formato optimizado los XML que se guardaron antes del cambio y, al terminar,
/// comprime las tablas y compacta los archivos de la base.
/// </summary>
public static class OptimizadorEspacio
{
    /// <summary>
    /// These three keys live in Sistema.Parametros: state, "date|uuid" cursor and accumulated bytes
    /// saved.
    /// </summary>
    private const string ClaveEstado = "Optimizacion.Estado";
    private const string ClaveCursor = "Optimizacion.Cursor";
    private const string ClaveAhorro = "Optimizacion.Ahorro";
    private const string Bloqueo = "XMLAuditorPro.Optimizar";

    /// <summary>
    /// A missing state row reads as null, so a base never optimized reports false.
    /// </summary>
    public static bool Terminada(string baseDatos)
    {
        using var cn = Abrir(baseDatos);
        return Leer(cn, null, ClaveEstado) == "listo";
    }

    /// <summary>Una base recien creada no trae XML por convertir: solo se comprimen sus tablas.</summary>
    public static void MarcarNueva(string baseDatos)
    {
        using var cn = Abrir(baseDatos);
        ComprimirTablas(cn);
        Escribir(cn, null, ClaveEstado, "listo");
    }

    /// <summary>
    /// Returns the finished flag, rows converted, year reached, total savings, and two flags for a
    /// busy lock and a deferred compaction; a busy or deferred result changes nothing, so the
    /// caller can simply call again.
    /// </summary>
    public static AvanceOptimizacion ConvertirLote(string baseDatos, int tamano = 500,
        CancellationToken cancelar = default, DateTime? ahora = null)
    {
        using var cn = Abrir(baseDatos);
        if (Leer(cn, null, ClaveEstado) == "listo")
        {
            // An already finished base returns before asking for the lock.
            return new(true, 0, null, Ahorro(cn), false, false);
        }

        // Otra compactacion abierta trabajaria sobre los mismos registros y un
        // mismo lote se aplicaria dos veces.
        if (!TomarBloqueo(cn))
        {
            // The lock timeout is zero, so a second caller gets the busy flag at once instead of
            // waiting.
            return new(false, 0, null, 0, true, false);
        }

        var bloqueo = new TurnoSql(cn, Bloqueo);
        DateTime antigua;
        Guid ultimo;
        List<(Guid Uuid, byte[] Contenido, long Original)> migrar;
        (Guid Uuid, byte[] Contenido, byte[] Huella, DateTime Fecha) siguiente;
        long ahorrado;
        try
        {
            (antigua, ultimo) = Cursor(cn);
            var lote = new List<(Guid Uuid, byte[] Contenido, byte[] Huella, DateTime Fecha)>();
            // Keyset paging: rows strictly before the cursor in (Fecha, Uuid) descending order.
            // Rows sharing the cursor's date are split by Uuid, so none is read twice or skipped
            // between batches.
            using (var cmd = new SqlCommand($@"SELECT TOP ({tamano}) x.Uuid, x.Contenido, x.Huella, c.Fecha
FROM Cfdi.Xml x JOIN Cfdi.Comprobantes c ON c.Uuid = x.Uuid
WHERE c.Fecha < @f OR (c.Fecha = @f AND x.Uuid < @u)
ORDER BY c.Fecha DESC, x.Uuid DESC", cn) { CommandTimeout = 600 })
            {
                cmd.Parameters.AddWithValue("@f", antigua);
                cmd.Parameters.AddWithValue("@u", ultimo);
                using var lector = cmd.ExecuteReader();
                while (lector.Read())
                {
                    lote.Add((lector.GetGuid(0), (byte[])lector[1], (byte[])lector[2], lector.GetDateTime(3)));
                }
            }

            // An empty batch means the cursor has passed the oldest row and only the final phase
            // is left.
            if (lote.Count == 0)
            {
                if (!PuedeCompactarAhora(cn, ahora ?? DateTime.Now))
                {
                    // The state is not written, so the next call reads an empty batch again and
                    // re-checks the gate.
                    return new(false, 0, null, Ahorro(cn), false, true);
                }
                // Compression, shrinking and the state mark run in this order; if cancellation
                // throws during compression, "listo" is never written and the phase is retried
                // later.
                ComprimirTablas(cn, cancelar);
                Compactar(cn);
                Escribir(cn, null, ClaveEstado, "listo");
                return new(true, 0, null, Ahorro(cn), false, false);
            }

            migrar = [];
            var conCertificado = new List<byte[]>();
            foreach (var (uuid, contenido, huella, _) in lote)
            {
                // Cancelling here leaves nothing of this batch written and the cursor where it
                // was.
                cancelar.ThrowIfCancellationRequested();
                if (AlmacenXml.EsOptimizado(contenido))
                {
                    continue;
                }
                byte[] xml;
                try
                {
                    xml = ServicioCargas.Descomprimir(contenido);
                }
                catch (InvalidDataException)
                {
                    continue; // no se pudo descomprimir; se deja tal cual
                }
                if (!SHA256.HashData(xml).AsSpan().SequenceEqual(huella))
                {
                    continue; // la huella no coincide; se deja tal cual
                }
                var preparado = AlmacenXml.Preparar(xml);
                // Only rows from which a certificate was split off are rewritten.
                if (preparado.Certificado is null)
                {
                    continue;
                }
                // A row is rewritten only if it shrinks; for example, 12,000 gzip bytes replaced
                // by 7,000 record a saving of 5,000.
                if (preparado.Contenido.Length < contenido.Length)
                {
                    migrar.Add((uuid, preparado.Contenido, contenido.Length));
                    conCertificado.Add(preparado.Certificado);
                }
            }

            // El cursor recorre de lo mas nuevo a lo mas viejo.
            siguiente = lote[^1];
            ahorrado = 0;

            // One transaction: if anything fails, the cursor stays put and the whole batch is
            // redone on the next call.
            using (var tx = cn.BeginTransaction())
            {
                // Certificates are stored before the rows that now depend on them.
                AlmacenXml.AsegurarCertificados(cn, tx, conCertificado);
                foreach (var (uuid, contenido, original) in migrar)
                {
                    using var update = new SqlCommand(
                        "UPDATE Cfdi.Xml SET Contenido = @c WHERE Uuid = @u AND SUBSTRING(Contenido, 1, 1) = 0x1F",
                        cn, tx);
                    // Size -1 sends the value as varbinary(max).
                    update.Parameters.Add("@c", System.Data.SqlDbType.VarBinary, -1).Value = contenido;
                    update.Parameters.AddWithValue("@u", uuid);
                    // Savings count only when the guarded update actually hit the row.
                    if (update.ExecuteNonQuery() == 1)
                    {
                        ahorrado += original - contenido.Length;
                    }
                }
                // The cursor moves to the last row read, even when no row in the batch was
                // converted. It is stored in round-trip "O" format so Cursor can parse it back
                // exactly.
                Escribir(cn, tx, ClaveCursor, siguiente.Fecha.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "|" + siguiente.Uuid);
                // The previous total is read inside the same transaction before adding this batch.
                Escribir(cn, tx, ClaveAhorro, (Ahorro(cn, tx) + ahorrado).ToString(System.Globalization.CultureInfo.InvariantCulture));
                tx.Commit();
            }
            // The count is rows converted, not rows read; the year shows how far back the cursor
            // has gone.
            return new(false, migrar.Count, siguiente.Fecha.Year, Ahorro(cn), false, false);
        }
        finally
        {
            bloqueo?.Dispose();
        }
    }

    /// <summary>
    /// Vuelve a comprimir en pagina cada tabla e indice que aun no lo esta.
    /// </summary>
    private static void ComprimirTablas(SqlConnection cn, CancellationToken cancelar = default)
    {
        // Lists one REBUILD statement per user table or index with an uncompressed partition.
        // index_id 0 or 1 is the heap or clustered index and rebuilds the table; others rebuild
        // the index. DISTINCT merges partitions of the same object.
        var oraciones = new List<string>();
        try
        {
            using var cmd = new SqlCommand(@"SELECT DISTINCT CASE WHEN i.index_id <= 1
    THEN 'ALTER TABLE ' + QUOTENAME(s.name) + '.' + QUOTENAME(t.name) + ' REBUILD WITH (DATA_COMPRESSION = PAGE)'
    ELSE 'ALTER INDEX ' + QUOTENAME(i.name) + ' ON ' + QUOTENAME(s.name) + '.' + QUOTENAME(t.name) + ' REBUILD WITH (DATA_COMPRESSION = PAGE)' END
FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.indexes i ON i.object_id = t.object_id
JOIN sys.partitions p ON p.object_id = i.object_id AND p.index_id = i.index_id
WHERE p.data_compression = 0 AND t.is_ms_shipped = 0 AND t.name <> '__EFMigrationsHistory'", cn);
            using var lector = cmd.ExecuteReader();
            while (lector.Read())
            {
                oraciones.Add(lector.GetString(0));
            }
        }
        catch (SqlException) { return; }

        // Primero las tablas y despues los indices.
        foreach (var oracion in oraciones.OrderBy(s => s.StartsWith("ALTER INDEX", StringComparison.Ordinal)))
        {
            cancelar.ThrowIfCancellationRequested();
            try
            {
                using var remodelado = new SqlCommand(oracion, cn) { CommandTimeout = 3600 };
                remodelado.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                Bitacora.Log.Information("No se comprimieron las tablas ({Numero}): {Mensaje}", ex.Number, ex.Message);
                // The first failure stops the remaining rebuilds and is only logged, so the caller
                // still goes on to shrink and mark the base finished.
                break;
            }
        }
    }

    /// <summary>
    /// Solo se compacta de noche o cuando los datos de la base ocupan menos de un
    /// giga, para no frenar al usuario mientras trabaja.
    /// </summary>
    private static bool PuedeCompactarAhora(SqlConnection cn, DateTime ahora)
    {
        // 20:00 through 06:59 is always allowed.
        if (ahora.Hour >= 20 || ahora.Hour < 7)
        {
            return true;
        }
        using var cmd = new SqlCommand(
            "SELECT SUM(CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint)) / 128 FROM sys.database_files WHERE type = 0", cn);
        // SpaceUsed is in 8 KB pages, so dividing by 128 gives MB. For example, 131,072 pages give
        // 1024 MB, which is not below the limit. A NULL result is not a long and returns false.
        return cmd.ExecuteScalar() is long megabytes && megabytes < 1024;
    }

    private static void Compactar(SqlConnection cn)
    {
        // Se deja un 15 % de colchon sobre lo usado para que el archivo de datos no
        // tenga que volver a crecer enseguida; el registro se reduce a 64 MB.
        try
        {
            // Target size example: 1000 MB used gives CEILING(1150) + 8 = 1158 MB for the data
            // file.
            using var cmd = new SqlCommand(@"DECLARE @archivo sysname, @usado int;
SELECT @archivo = name, @usado = CAST(FILEPROPERTY(name, 'SpaceUsed') AS int) / 128 FROM sys.database_files WHERE type = 0;
DECLARE @meta int = CEILING(@usado * 1.15) + 8;
DBCC SHRINKFILE (@archivo, @meta) WITH NO_INFOMSGS;
CHECKPOINT;
SELECT @archivo = name FROM sys.database_files WHERE type = 1;
DBCC SHRINKFILE (@archivo, 64) WITH NO_INFOMSGS;", cn) { CommandTimeout = 7200 };
            cmd.ExecuteNonQuery();
        }
        catch (SqlException) { /* No todos los archivos son achicables */ }
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it.
    /// </summary>
    private static SqlConnection Abrir(string baseDatos)
    {
        var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        return cn;
    }

    private static bool TomarBloqueo(SqlConnection cn)
    {
        using var cmd = new SqlCommand("sp_getapplock", cn) { CommandType = System.Data.CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@Resource", Bloqueo);
        cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
        // A session-owned lock outlives the commit in ConvertirLote and ends with its release or
        // with the connection.
        cmd.Parameters.AddWithValue("@LockOwner", "Session");
        cmd.Parameters.AddWithValue("@LockTimeout", 0);
        var resultado = cmd.Parameters.Add("@r", System.Data.SqlDbType.Int);
        resultado.Direction = System.Data.ParameterDirection.ReturnValue;
        cmd.ExecuteNonQuery();
        // sp_getapplock returns a negative value when the lock was not granted.
        return (int)resultado.Value >= 0;
    }

    private static (DateTime Fecha, Guid Uuid) Cursor(SqlConnection cn)
    {
        // El cursor recorre de lo mas nuevo a lo mas viejo; sin valor guardado
        // arranca desde el final.
        var valor = Leer(cn, null, ClaveCursor)?.Split('|');
        if (valor is [var f, var u]
            && DateTime.TryParse(f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var antigua)
            && Guid.TryParse(u, out var ultimo))
        {
            return (antigua, ultimo);
        }
        // The default lies after every real row, so the first batch starts from the newest. An
        // unreadable cursor also restarts here; rows already optimized are then skipped.
        return (new DateTime(9999, 12, 31), Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
    }

    /// <summary>
    /// A missing or unparseable value counts as zero.
    /// </summary>
    private static long Ahorro(SqlConnection cn, SqlTransaction? tx = null)
        => long.TryParse(Leer(cn, tx, ClaveAhorro), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static string? Leer(SqlConnection cn, SqlTransaction? tx, string clave)
    {
        // A missing row or a NULL value comes back as null.
        using var cmd = new SqlCommand("SELECT Valor FROM Sistema.Parametros WHERE Clave = @c", cn, tx);
        cmd.Parameters.AddWithValue("@c", clave);
        return cmd.ExecuteScalar() as string;
    }

    private static void Escribir(SqlConnection cn, SqlTransaction? tx, string clave, string valor)
    {
        // The update-then-insert runs in the caller's transaction, so cursor and savings roll back
        // together with the batch.
        using var cmd = new SqlCommand(@"UPDATE Sistema.Parametros SET Valor = @v WHERE Clave = @c;
IF @@ROWCOUNT = 0 INSERT Sistema.Parametros (Clave, Valor) VALUES (@c, @v);", cn, tx);
        cmd.Parameters.AddWithValue("@c", clave);
        cmd.Parameters.AddWithValue("@v", valor);
        cmd.ExecuteNonQuery();
    }
}
