// Sustituto de Microsoft.Data.SqlClient.SqlParameter: deriva de NpgsqlParameter (los mapeos de
// tipos de Npgsql lo exigen) y traduce SqlDbType al tipo de PostgreSQL.
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : NpgsqlParameter
{
    private SqlDbType? _tipo;

    public SqlParameter() { }

    /// <summary>
    /// A null value is stored as DBNull, unlike SqlClient, where a null Value leaves the parameter
    /// unsent, so a procedure reports it as not supplied.
    /// </summary>
    public SqlParameter(string parameterName, object? value) : base(parameterName, value ?? DBNull.Value) { }

    public SqlParameter(string parameterName, SqlDbType dbType) : base() { ParameterName = parameterName; SqlDbType = dbType; }

    public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) { if (size > 0) Size = size; }

    public SqlDbType SqlDbType
    {
        // Without an explicit type this gives NVarChar whatever the value, unlike SqlClient, which
        // infers the type from the value, for example Int for an int.
        get => _tipo ?? SqlDbType.NVarChar;
        set
        {
            _tipo = value;
            // Every other SqlDbType, such as Bit, BigInt, Decimal or UniqueIdentifier, is bound as
            // text, unlike SqlClient, which sends each as its own type.
            NpgsqlDbType = value switch
            {
                SqlDbType.Int => NpgsqlDbType.Integer,
                SqlDbType.DateTime => NpgsqlDbType.Timestamp,
                SqlDbType.Binary or SqlDbType.VarBinary => NpgsqlDbType.Bytea,
                _ => NpgsqlDbType.Text,
            };
        }
    }

    /// <summary>Si el programa fijó el tipo; si no, el texto se manda sin tipo y PostgreSQL lo deduce.</summary>
    internal bool TipoFijado => _tipo is not null;
}

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _lista = new();

    public SqlParameter Add(SqlParameter value) { _lista.Add(value); return value; }
    public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));
    public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));
    public SqlParameter AddWithValue(string parameterName, object? value) => Add(new SqlParameter(parameterName, value));
    public void AddRange(SqlParameter[] values) => _lista.AddRange(values);

    public override int Add(object value) { _lista.Add((SqlParameter)value); return _lista.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v); }
    public override void Clear() => _lista.Clear();
    public override bool Contains(object value) => _lista.Contains((SqlParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_lista).CopyTo(array, index);
    public override int Count => _lista.Count;
    public override IEnumerator GetEnumerator() => _lista.GetEnumerator();
    public override int IndexOf(object value) => _lista.IndexOf((SqlParameter)value);
    public override int IndexOf(string parameterName) =>
        _lista.FindIndex(p => Nombre(p.ParameterName).Equals(Nombre(parameterName), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _lista.Insert(index, (SqlParameter)value);
    public override void Remove(object value) => _lista.Remove((SqlParameter)value);
    public override void RemoveAt(int index) => _lista.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _lista.RemoveAt(IndexOf(parameterName));
    public override object SyncRoot => _lista;
    protected override DbParameter GetParameter(int index) => _lista[index];
    protected override DbParameter GetParameter(string parameterName) => _lista[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _lista[index] = (SqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => _lista[IndexOf(parameterName)] = (SqlParameter)value;

    internal static string Nombre(string n) => n.TrimStart('@', ':');
}
