// Sustituto de Microsoft.Data.SqlClient.SqlDataReader: envuelve el lector de Npgsql (o las tablas
// que dejó un lote de T-SQL corrido sentencia por sentencia).
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataReader : DbDataReader
{
    private readonly IDisposable? _orden;

    internal SqlDataReader(NpgsqlDataReader interno, NpgsqlCommand orden) : this((DbDataReader)interno, orden) { }

    internal SqlDataReader(DbDataReader lector, IDisposable? orden)
    {
        Lector = lector;
        _orden = orden;
    }

    private DbDataReader Lector { get; }

    /// <summary>El lector de Npgsql (EF Core lo pide para contar las filas de cada sentencia).</summary>
    public NpgsqlDataReader Interno => (NpgsqlDataReader)Lector;

    private T Leer<T>(Func<T> leer)
    {
        try { return leer(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
    }

    public override bool Read() => Leer(Lector.Read);
    public override bool NextResult() => Leer(Lector.NextResult);
    public override int Depth => Lector.Depth;
    public override bool IsClosed => Lector.IsClosed;
    public override int RecordsAffected => Lector.RecordsAffected;
    public override int FieldCount => Lector.FieldCount;
    public override bool HasRows => Lector.HasRows;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <summary>
    /// These typed getters convert the value with Convert or parsing when the field type differs,
    /// unlike SqlClient, whose getters do no conversion and throw InvalidCastException.
    /// </summary>
    public override bool GetBoolean(int ordinal) => Lector.GetFieldType(ordinal) == typeof(bool)
        ? Lector.GetBoolean(ordinal) : Convert.ToBoolean(Lector.GetValue(ordinal));
    public override byte GetByte(int ordinal) => Convert.ToByte(Lector.GetValue(ordinal));
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => Lector.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => Lector.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => Lector.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => Lector.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => Lector.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Lector.GetValue(ordinal));
    public override double GetDouble(int ordinal) => Convert.ToDouble(Lector.GetValue(ordinal));
    public override Type GetFieldType(int ordinal) => Lector.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => Convert.ToSingle(Lector.GetValue(ordinal));
    public override Guid GetGuid(int ordinal) => Lector.GetFieldType(ordinal) == typeof(Guid)
        ? Lector.GetGuid(ordinal) : Guid.Parse(Lector.GetValue(ordinal).ToString()!);
    public override short GetInt16(int ordinal) => Convert.ToInt16(Lector.GetValue(ordinal));
    public override int GetInt32(int ordinal) => Convert.ToInt32(Lector.GetValue(ordinal));
    public override long GetInt64(int ordinal) => Convert.ToInt64(Lector.GetValue(ordinal));
    public override string GetName(int ordinal) => Lector.GetName(ordinal);
    public override int GetOrdinal(string name) => Lector.GetOrdinal(name);
    public override string GetString(int ordinal) => Lector.GetFieldType(ordinal) == typeof(string)
        ? Lector.GetString(ordinal) : Convert.ToString(Lector.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture)!;
    public override object GetValue(int ordinal) => Lector.GetValue(ordinal);
    public override int GetValues(object[] values) => Lector.GetValues(values);
    public override bool IsDBNull(int ordinal) => Lector.IsDBNull(ordinal);
    public override T GetFieldValue<T>(int ordinal) => Lector.GetFieldValue<T>(ordinal);
    public override DataTable GetSchemaTable() => Lector.GetSchemaTable();
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    public override void Close()
    {
        Lector.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Lector.Dispose();
            _orden?.Dispose();
        }
        base.Dispose(disposing);
    }
}
