// Sustituto de Microsoft.Data.SqlClient.SqlTransaction: envuelve la transacción de Npgsql.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlTransaction : DbTransaction
{
    private readonly SqlConnection _conexion;

    internal SqlTransaction(SqlConnection conexion, NpgsqlTransaction interna)
    {
        _conexion = conexion;
        Interna = interna;
    }

    public NpgsqlTransaction Interna { get; }

    /// <summary>
    /// Keeps returning the connection after Commit or Rollback, unlike SqlClient, which gives null
    /// once the transaction is done.
    /// </summary>
    protected override DbConnection DbConnection => _conexion;
    public override IsolationLevel IsolationLevel => Interna.IsolationLevel;

    public override void Commit()
    {
        try { Interna.Commit(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
        finally { Terminar(); }
    }

    public override void Rollback()
    {
        try { Interna.Rollback(); }
        finally { Terminar(); }
    }

    private void Terminar()
    {
        if (ReferenceEquals(_conexion.Transaccion, this)) _conexion.Transaccion = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Interna.Dispose();
            Terminar();
        }
        base.Dispose(disposing);
    }
}
