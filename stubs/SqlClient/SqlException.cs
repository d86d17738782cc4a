// Sustituto de Microsoft.Data.SqlClient.SqlException: el error de PostgreSQL con el número que
// SQL Server daría en los casos que el programa revisa.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

[Serializable]
public sealed class SqlException : DbException
{
    internal SqlException(string mensaje, int numero, Exception? interna = null)
        : base(mensaje, interna)
    {
        Number = numero;
    }

    /// <summary>El número de error de SQL Server.</summary>
    public int Number { get; }

    /// <summary>Convierte un error de PostgreSQL en el de SQL Server equivalente.</summary>
    public static SqlException Desde(PostgresException ex)
    {
        var numero = ex.SqlState switch
        {
            "23505" => (ex.ConstraintName ?? "").StartsWith("PK", StringComparison.OrdinalIgnoreCase)
                       || (ex.ConstraintName ?? "").EndsWith("_pkey", StringComparison.Ordinal) ? 2627 : 2601,
            "23503" => 547,
            "42P04" => 1801,
            "57014" => -2,
            "55P03" => 1222,
            "40P01" => 1205,
            _ => 50000,
        };
        // Sin InnerException: GetBaseException debe dar este SqlException.
        return new SqlException(ex.MessageText, numero);
    }
}
