using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Pruebas;

/// <summary>
/// Apunta la conexión guardada del programa al PostgreSQL que levanta stubs/entorno.sh
/// (SQL_SERVIDOR, inicio de sesión sa).
/// </summary>
public static class Base
{
    public static string Servidor => Environment.GetEnvironmentVariable("SQL_SERVIDOR")
        ?? throw new InvalidOperationException("Corre las pruebas con: bash stubs/entorno.sh dotnet test Program.sln");

    public static void Conectar() => ConfiguracionConexionSql.Guardar(Servidor, "sa", "sa");

    /// <summary>Borra una base, si existe, para empezar de cero.</summary>
    public static void Borrar(string baseDatos)
    {
        SqlConnection.ClearAllPools();
        using var cn = new SqlConnection(ConfiguracionSql.Armar(Servidor, "sa", "sa", "master"));
        cn.Open();
        using var cmd = new SqlCommand($"DROP DATABASE IF EXISTS \"{baseDatos}\" WITH (FORCE)", cn);
        cmd.ExecuteNonQuery();
    }
}
