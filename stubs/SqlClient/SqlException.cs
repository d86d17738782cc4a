// Sustituto de Microsoft.Data.SqlClient.SqlException: el error de PostgreSQL con el número que
// SQL Server daría en los casos que el programa revisa.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

[Serializable]
public sealed class SqlException : DbException
{
    internal SqlException(string mensaje, int numero, Exception? interna = null, PostgresException? postgres = null)
        : base(mensaje, interna)
    {
        Number = numero;
        Postgres = postgres;
    }

    /// <summary>El número de error de SQL Server.</summary>
    public int Number { get; }
    public byte Class => (byte)(Number >= 50000 ? 16 : 14);
    public byte State => 1;
    public override int ErrorCode => Number;

    /// <summary>El error original de PostgreSQL (no es InnerException: GetBaseException debe dar este).</summary>
    public PostgresException? Postgres { get; }

    /// <summary>Convierte un error de PostgreSQL en el de SQL Server equivalente.</summary>
    public static SqlException Desde(PostgresException ex)
    {
        var numero = ex.SqlState switch
        {
            "23505" => (ex.ConstraintName ?? "").StartsWith("PK", StringComparison.OrdinalIgnoreCase)
                       || (ex.ConstraintName ?? "").EndsWith("_pkey", StringComparison.Ordinal) ? 2627 : 2601,
            "23503" or "23514" => 547,
            "23502" => 515,
            "3D000" => 4060,
            "42P04" => 1801,
            "42P01" => 208,
            "42703" => 207,
            "42883" => 2812,
            "42601" => 102,
            "57014" => -2,
            "55P03" => 1222,
            "40P01" => 1205,
            "22012" => 8134,
            "22001" => 8152,
            "22003" => 8115,
            "P0001" when int.TryParse(ex.Hint, out var n) => n,
            "P0001" => 50000,
            _ => 50000,
        };
        var mensaje = ex.SqlState == "3D000"
            ? $"Cannot open database requested by the login. The login failed. ({ex.MessageText})"
            : ex.MessageText;
        return new SqlException(mensaje, numero, null, ex);
    }
}
