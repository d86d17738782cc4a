// Sustituto de Microsoft.Data.SqlClient.SqlDataReader: envuelve el lector de Npgsql.
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataReader : DbDataReader
{
    private readonly NpgsqlCommand _orden;

    internal SqlDataReader(NpgsqlDataReader interno, NpgsqlCommand orden)
    {
        Interno = interno;
        _orden = orden;
    }

    /// <summary>El lector de Npgsql (EF Core lo pide para contar las filas de cada sentencia).</summary>
    public NpgsqlDataReader Interno { get; }

    private T Leer<T>(Func<T> leer)
    {
        try { return leer(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
    }

    public override bool Read() => Leer(Interno.Read);
    public override bool NextResult() => Leer(Interno.NextResult);
    public override int Depth => Interno.Depth;
    public override bool IsClosed => Interno.IsClosed;
    public override int RecordsAffected => Interno.RecordsAffected;
    public override int FieldCount => Interno.FieldCount;
    public override bool HasRows => Interno.HasRows;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool GetBoolean(int ordinal) => Interno.GetFieldType(ordinal) == typeof(bool)
        ? Interno.GetBoolean(ordinal) : Convert.ToBoolean(Interno.GetValue(ordinal));
    public override byte GetByte(int ordinal) => Convert.ToByte(Interno.GetValue(ordinal));
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => Interno.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => Interno.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => Interno.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => Interno.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => Interno.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Interno.GetValue(ordinal));
    public override double GetDouble(int ordinal) => Convert.ToDouble(Interno.GetValue(ordinal));
    public override Type GetFieldType(int ordinal) => Interno.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => Convert.ToSingle(Interno.GetValue(ordinal));
    public override Guid GetGuid(int ordinal) => Interno.GetFieldType(ordinal) == typeof(Guid)
        ? Interno.GetGuid(ordinal) : Guid.Parse(Interno.GetValue(ordinal).ToString()!);
    public override short GetInt16(int ordinal) => Convert.ToInt16(Interno.GetValue(ordinal));
    public override int GetInt32(int ordinal) => Convert.ToInt32(Interno.GetValue(ordinal));
    public override long GetInt64(int ordinal) => Convert.ToInt64(Interno.GetValue(ordinal));
    public override string GetName(int ordinal) => Interno.GetName(ordinal);
    public override int GetOrdinal(string name) => Interno.GetOrdinal(name);
    public override string GetString(int ordinal) => Interno.GetFieldType(ordinal) == typeof(string)
        ? Interno.GetString(ordinal) : Convert.ToString(Interno.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture)!;
    public override object GetValue(int ordinal) => Interno.GetValue(ordinal);
    public override int GetValues(object[] values) => Interno.GetValues(values);
    public override bool IsDBNull(int ordinal) => Interno.IsDBNull(ordinal);
    public override T GetFieldValue<T>(int ordinal) => Interno.GetFieldValue<T>(ordinal);
    public override Stream GetStream(int ordinal) => Interno.GetStream(ordinal);
    public override DataTable GetSchemaTable() => Interno.GetSchemaTable();
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    public override void Close()
    {
        Interno.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Interno.Dispose();
            _orden.Dispose();
        }
        base.Dispose(disposing);
    }
}
