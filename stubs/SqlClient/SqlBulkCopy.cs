// Sustituto de Microsoft.Data.SqlClient.SqlBulkCopy: copia las filas de una tabla en memoria con
// COPY de PostgreSQL, columna por columna según las asignaciones.
using System.Data;
using Npgsql;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Only Default is defined here, and WriteToServer never reads copyOptions, unlike SqlClient, whose
/// options include KeepIdentity, CheckConstraints and TableLock and change how the copy runs.
/// </summary>
[Flags]
public enum SqlBulkCopyOptions { Default = 0 }

public sealed class SqlBulkCopyColumnMapping(string sourceColumn, string destinationColumn)
{
    public string SourceColumn { get; } = sourceColumn;
    public string DestinationColumn { get; } = destinationColumn;
}

public sealed class SqlBulkCopyColumnMappingCollection : List<SqlBulkCopyColumnMapping>
{
    public SqlBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn)
    {
        var m = new SqlBulkCopyColumnMapping(sourceColumn, destinationColumn);
        Add(m);
        return m;
    }
}

public sealed class SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction? externalTransaction) : IDisposable
{
    public string DestinationTableName { get; set; } = "";
    /// <summary>
    /// This stub stores the timeout but never applies it to the COPY, unlike SqlClient, which
    /// cancels the copy after this many seconds.
    /// </summary>
    public int BulkCopyTimeout { get; set; } = 30;
    public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new();

    public void WriteToServer(DataTable table)
    {
        // With no mappings this stub lists no columns, unlike SqlClient, which then matches source
        // columns to destination columns by position.
        var mapas = ColumnMappings.ToList();
        var cn = connection.Interna;
        var destino = Destino(cn);
        var columnas = string.Join(", ", mapas.Select(m => TraductorTSql.Comillas(Catalogo.NombreReal(cn, m.DestinationColumn) ?? m.DestinationColumn)));
        var tipos = Tipos(cn, destino, mapas.Select(m => Catalogo.NombreReal(cn, m.DestinationColumn) ?? m.DestinationColumn).ToList());
        try
        {
            using var copia = cn.BeginBinaryImport($"COPY {destino} ({columnas}) FROM STDIN (FORMAT BINARY)");
            foreach (DataRow fila in table.Rows)
            {
                copia.StartRow();
                for (int i = 0; i < mapas.Count; i++)
                {
                    var v = fila[mapas[i].SourceColumn];
                    if (v is null or DBNull) copia.WriteNull();
                    else copia.Write(v, TiposNpgsql[tipos[i]]);
                }
            }
            copia.Complete();
        }
        catch (PostgresException ex)
        {
            throw SqlException.Desde(ex);
        }
    }

    /// <summary>"Esquema.Tabla" o "[Esquema].[Tabla]" con su nombre exacto.</summary>
    private string Destino(NpgsqlConnection cn)
    {
        var partes = DestinationTableName.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToList();
        return string.Join(".", partes.Select(p => TraductorTSql.Comillas(Catalogo.NombreReal(cn, p) ?? p)));
    }

    /// <summary>El tipo de cada columna destino, para escribirla en binario.</summary>
    private static List<string> Tipos(NpgsqlConnection cn, string destino, List<string> columnas)
    {
        using var cmd = new NpgsqlCommand(
            "SELECT a.attname, format_type(a.atttypid, NULL) FROM pg_attribute a WHERE a.attrelid = @t::regclass AND a.attnum > 0 AND NOT a.attisdropped", cn);
        cmd.Parameters.AddWithValue("t", destino);
        var tipos = new Dictionary<string, string>();
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) tipos[rd.GetString(0)] = rd.GetString(1);
        return columnas.Select(c => tipos.TryGetValue(c, out var t) ? t : "text").ToList();
    }

    /// <summary>Los tipos como los nombra format_type, para Npgsql (no los reconoce todos por ese nombre).</summary>
    private static readonly Dictionary<string, NpgsqlTypes.NpgsqlDbType> TiposNpgsql = new()
    {
        ["timestamp without time zone"] = NpgsqlTypes.NpgsqlDbType.Timestamp, ["integer"] = NpgsqlTypes.NpgsqlDbType.Integer,
        ["numeric"] = NpgsqlTypes.NpgsqlDbType.Numeric, ["boolean"] = NpgsqlTypes.NpgsqlDbType.Boolean,
        ["uuid"] = NpgsqlTypes.NpgsqlDbType.Uuid, ["text"] = NpgsqlTypes.NpgsqlDbType.Text, ["character varying"] = NpgsqlTypes.NpgsqlDbType.Varchar,
    };

    public void Dispose() { }
}
