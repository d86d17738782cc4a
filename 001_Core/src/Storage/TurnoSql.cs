using System.Data;
using Microsoft.Data.SqlClient;

namespace Core.Storage;

/// <summary>
/// Un candado de aplicación de SQL Server (<c>sp_getapplock</c>) de la sesión, que vale entre
/// procesos y equipos. Dura mientras su conexión siga abierta; se suelta al desecharlo.
/// </summary>
public sealed class TurnoSql(SqlConnection conexion, string recurso) : IDisposable
{
    /// <summary>Espera el candado hasta <paramref name="espera"/>; si no llega, lanza TimeoutException.</summary>
    public static TurnoSql Tomar(string cadena, string recurso, TimeSpan espera)
    {
        var cn = new SqlConnection(cadena);
        try
        {
            cn.Open();
            using var cmd = new SqlCommand("sp_getapplock", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = (int)espera.TotalSeconds + 30,
            };
            cmd.Parameters.AddWithValue("@Resource", recurso);
            cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
            cmd.Parameters.AddWithValue("@LockOwner", "Session");
            cmd.Parameters.AddWithValue("@LockTimeout", (int)espera.TotalMilliseconds);
            var r = cmd.Parameters.Add("@r", SqlDbType.Int);
            r.Direction = ParameterDirection.ReturnValue;
            cmd.ExecuteNonQuery();
            if ((int)r.Value < 0)
                throw new TimeoutException($"Otro equipo o proceso tiene ocupado \"{recurso}\"; intenta de nuevo en un momento.");
            return new TurnoSql(cn, recurso);
        }
        catch
        {
            cn.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try
        {
            if (conexion.State == ConnectionState.Open)
            {
                using var cmd = new SqlCommand("sp_releaseapplock", conexion) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddWithValue("@Resource", recurso);
                cmd.Parameters.AddWithValue("@LockOwner", "Session");
                cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            conexion.Dispose();
        }
    }
}
