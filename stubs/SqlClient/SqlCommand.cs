// Sustituto de Microsoft.Data.SqlClient.SqlCommand: traduce el T-SQL y lo corre en PostgreSQL.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private static readonly Regex Estructura = new(@"\b(CREATE|ALTER|DROP)\s+(TABLE|SCHEMA|DATABASE)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private string _texto = "";
    private SqlConnection? _conexion;
    private NpgsqlCommand? _enCurso;

    public SqlCommand() { }
    public SqlCommand(string cmdText) => _texto = cmdText;
    public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText) => _conexion = connection;
    public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction? transaction) : this(cmdText, connection) => Transaction = transaction;

#pragma warning disable CS8765
    public override string CommandText { get => _texto; set => _texto = value ?? ""; }
#pragma warning restore CS8765
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new SqlConnection? Connection { get => _conexion; set => _conexion = value; }
    protected override DbConnection? DbConnection { get => _conexion; set => _conexion = (SqlConnection?)value; }

    public new SqlTransaction? Transaction { get; set; }
    protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (SqlTransaction?)value; }

    public new SqlParameterCollection Parameters { get; } = new();
    protected override DbParameterCollection DbParameterCollection => Parameters;

    public new SqlParameter CreateParameter() => new();
    protected override DbParameter CreateDbParameter() => CreateParameter();

    public override void Cancel() => _enCurso?.Cancel();
    /// <summary>
    /// This does nothing here, unlike SqlClient, which prepares the statement on the server.
    /// </summary>
    public override void Prepare() { }

    public override int ExecuteNonQuery() => Correr(c => c.ExecuteNonQuery(), l => l.Afectadas);

    public override object? ExecuteScalar() => Correr(c => c.ExecuteScalar(),
        l => l.Resultados.FirstOrDefault(r => r.Columns.Count > 0) is { Rows.Count: > 0 } r ? r.Rows[0][0] : null);

    public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
    public new SqlDataReader ExecuteReader(CommandBehavior behavior) => Correr(c => new SqlDataReader(c.ExecuteReader(behavior), c),
        l => new SqlDataReader(new DataTableReader(l.Resultados.Count > 0 ? [.. l.Resultados] : [new DataTable()]), null));
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    internal static bool CambiaEstructura(string texto) => Estructura.IsMatch(texto);

    /// <summary>Arma la orden de PostgreSQL, la corre y convierte su error en <see cref="SqlException"/>.
    /// Un lote con variables, control de flujo u órdenes de administración corre sentencia por sentencia.</summary>
    private T Correr<T>(Func<NpgsqlCommand, T> ejecutar, Func<Lote, T> deLote)
    {
        var cn = _conexion ?? throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
        if (cn.State != ConnectionState.Open) throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");
        var tx = Transaction ?? cn.Transaccion;
        var tokens = CommandType == CommandType.Text ? TraductorTSql.Tokens(_texto) : null;
        if (tokens is not null && Lote.Necesita(tokens))
        {
            var lote = new Lote(cn, tx, CommandTimeout, Parameters.Cast<SqlParameter>());
            lote.Ejecutar(tokens);
            return deLote(lote);
        }
        var texto = Texto(cn, tokens, out var tsql);
        var orden = new NpgsqlCommand(texto, cn.Interna, tx?.Interna) { CommandTimeout = CommandTimeout };
        SqlParameter? retorno = null;
        foreach (SqlParameter p in Parameters)
        {
            if (p.Direction == ParameterDirection.ReturnValue) { retorno = p; continue; }
            // Each parameter is cloned before it is bound, so Output and InputOutput parameters
            // never receive values back, unlike SqlClient, which fills them after execution.
            var copia = p.Clone();
            copia.ParameterName = SqlParameterCollection.Nombre(p.ParameterName);
            // T-SQL convierte el texto solo; PostgreSQL lo deduce si va sin tipo.
            if (tsql && !p.TipoFijado && p.Value is string) copia.NpgsqlDbType = NpgsqlDbType.Unknown;
            if (p.Value is null) copia.Value = DBNull.Value;
            orden.Parameters.Add(copia);
        }
        _enCurso = orden;
        try
        {
            T r;
            if (retorno is not null)
            {
                var v = orden.ExecuteScalar();
                retorno.Value = v is null or DBNull ? 0 : Convert.ToInt32(v);
                // With a ReturnValue parameter, ExecuteNonQuery gives -1 and ExecuteReader and
                // ExecuteScalar give null. The return value is the first column of the first row.
                // SqlClient takes it from the procedure's RETURN, and its ExecuteReader never
                // returns null.
                r = typeof(T) == typeof(int) ? (T)(object)-1 : default!;
            }
            else r = ejecutar(orden);
            if (Estructura.IsMatch(texto)) Catalogo.Invalidar(cn.Interna);
            return r;
        }
        catch (PostgresException ex)
        {
            if (Estructura.IsMatch(texto)) Catalogo.Invalidar(cn.Interna);
            throw SqlException.Desde(ex);
        }
        catch (NpgsqlException ex) when (ex.InnerException is TimeoutException or IOException)
        {
            throw new SqlException("Execution Timeout Expired. " + ex.Message, -2, ex);
        }
        finally
        {
            _enCurso = null;
        }
    }

    /// <summary>El texto para PostgreSQL: un procedimiento se llama con sus parámetros por nombre;
    /// el T-SQL se traduce.</summary>
    private string Texto(SqlConnection cn, List<Token>? tokens, out bool tsql)
    {
        tsql = true;
        if (tokens is null)
        {
            var argumentos = Parameters.Cast<SqlParameter>()
                .Where(p => p.Direction != ParameterDirection.ReturnValue)
                .Select(p => $"{TraductorTSql.Comillas(SqlParameterCollection.Nombre(p.ParameterName))} => @{SqlParameterCollection.Nombre(p.ParameterName)}");
            return $"SELECT {_texto.Trim('[', ']')}({string.Join(", ", argumentos)})";
        }
        // El texto que EF Core escribe para PostgreSQL trae nombres entre comillas dobles: sus
        // parámetros de texto conservan su tipo. Todo pasa por el traductor, que deja lo de EF igual.
        tsql = !tokens.Any(t => t.Tipo == TipoToken.Identificador && t.Texto.StartsWith("\"", StringComparison.Ordinal));
        return TraductorTSql.Traducir(tokens, new BaseDe(cn.Interna));
    }
}
