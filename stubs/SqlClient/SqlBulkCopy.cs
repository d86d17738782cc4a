// Sustituto de Microsoft.Data.SqlClient.SqlBulkCopy: copia las filas de una tabla en memoria con
// COPY de PostgreSQL, columna por columna según las asignaciones.
using System.Data;
using Npgsql;

namespace Microsoft.Data.SqlClient;

[Flags]
public enum SqlBulkCopyOptions { Default = 0, KeepIdentity = 1, CheckConstraints = 2, TableLock = 4, KeepNulls = 8, FireTriggers = 16, UseInternalTransaction = 32 }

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
    public SqlBulkCopy(SqlConnection connection) : this(connection, SqlBulkCopyOptions.Default, null) { }

    public string DestinationTableName { get; set; } = "";
    public int BulkCopyTimeout { get; set; } = 30;
    public int BatchSize { get; set; }
    public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new();

    public void WriteToServer(DataTable table)
    {
        var mapas = ColumnMappings.Count > 0
            ? ColumnMappings.ToList()
            : table.Columns.Cast<DataColumn>().Select(c => new SqlBulkCopyColumnMapping(c.ColumnName, c.ColumnName)).ToList();
        var cn = connection.Interna;
        var destino = Destino(cn);
        var columnas = string.Join(", ", mapas.Select(m => TraductorTSql.Comillas(Catalogo.NombreReal(cn, m.DestinationColumn) ?? m.DestinationColumn)));
        var tipos = Tipos(cn, destino, mapas.Select(m => Catalogo.NombreReal(cn, m.DestinationColumn) ?? m.DestinationColumn).ToList());
        try
        {
            using var copia = cn.BeginBinaryImport($"COPY {destino} ({columnas}) FROM STDIN (FORMAT BINARY)");
            foreach (DataRow fila in table.Rows)
            {
                if (fila.RowState == DataRowState.Deleted) continue;
                copia.StartRow();
                for (int i = 0; i < mapas.Count; i++)
                {
                    var v = fila[mapas[i].SourceColumn];
                    if (v is null or DBNull) copia.WriteNull();
                    else if (TiposNpgsql.TryGetValue(tipos[i], out var tipo)) copia.Write(Convertir(v, tipos[i]), tipo);
                    else copia.Write(Convertir(v, tipos[i]), tipos[i]);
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
        ["timestamp without time zone"] = NpgsqlTypes.NpgsqlDbType.Timestamp, ["timestamp with time zone"] = NpgsqlTypes.NpgsqlDbType.TimestampTz,
        ["date"] = NpgsqlTypes.NpgsqlDbType.Date, ["integer"] = NpgsqlTypes.NpgsqlDbType.Integer, ["bigint"] = NpgsqlTypes.NpgsqlDbType.Bigint,
        ["smallint"] = NpgsqlTypes.NpgsqlDbType.Smallint, ["numeric"] = NpgsqlTypes.NpgsqlDbType.Numeric, ["boolean"] = NpgsqlTypes.NpgsqlDbType.Boolean,
        ["uuid"] = NpgsqlTypes.NpgsqlDbType.Uuid, ["text"] = NpgsqlTypes.NpgsqlDbType.Text, ["character varying"] = NpgsqlTypes.NpgsqlDbType.Varchar,
        ["character"] = NpgsqlTypes.NpgsqlDbType.Char, ["bytea"] = NpgsqlTypes.NpgsqlDbType.Bytea, ["double precision"] = NpgsqlTypes.NpgsqlDbType.Double,
        ["real"] = NpgsqlTypes.NpgsqlDbType.Real,
    };

    private static object Convertir(object v, string tipo) => tipo switch
    {
        "boolean" when v is not bool => Convert.ToBoolean(v),
        "integer" when v is not int => Convert.ToInt32(v),
        "bigint" when v is not long => Convert.ToInt64(v),
        "smallint" when v is not short => Convert.ToInt16(v),
        "numeric" when v is not decimal => Convert.ToDecimal(v),
        "uuid" when v is string s => Guid.Parse(s),
        "character varying" or "text" or "character" when v is not string => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!,
        _ => v,
    };

    public void Close() { }
    public void Dispose() { }
}
