using System.Data.Common;

namespace Core.Storage;

/// <summary>Las cadenas de conexión, armadas con la conexión guardada en este equipo.</summary>
public static class ConfiguracionSql
{
    /// <summary>La base con usuarios, empresas, bitácora y lista 69-B.</summary>
    public const string NombreBaseGeneral = "XMLAuditorPro";

    /// <summary>Si CONTPAQi está en otro SQL Server (se lee por espejo).</summary>
    public static bool InstanciasSeparadas => ConfiguracionConexionSql.CargarContpaqi() is not null;

    public static bool HayConexion() => ConfiguracionConexionSql.Cargar() is not null;

    /// <summary>El nombre de la base de una empresa en un periodo.</summary>
    public static string NombreBaseEmpresa(string rfc, int periodo) => $"XMLAuditorPro_{rfc}_{periodo}";

    public static string Armar(string servidor, string usuario, string password, string baseDatos) =>
        new DbConnectionStringBuilder
        {
            ["Server"] = servidor,
            ["Database"] = baseDatos,
            ["User ID"] = usuario,
            ["Password"] = password,
            ["TrustServerCertificate"] = "True",
            ["Application Name"] = "XML Auditor Pro",
        }.ConnectionString;

    public static string CadenaGeneral() => CadenaEmpresa(NombreBaseGeneral);

    /// <summary>La cadena al servidor, sin base (la de sistema).</summary>
    public static string CadenaServidor() => CadenaEmpresa("master");

    public static string CadenaEmpresa(string baseDatos)
    {
        var (servidor, usuario, password) = ConfiguracionConexionSql.Cargar()
            ?? throw new InvalidOperationException("No hay conexión a SQL Server configurada en este equipo.");
        return Armar(servidor, usuario, password, baseDatos);
    }

    /// <summary>La cadena al SQL Server donde está CONTPAQi (el mismo si no es otro).</summary>
    public static string CadenaContpaqi()
    {
        if (ConfiguracionConexionSql.CargarContpaqi() is not { } c) return CadenaServidor();
        return Armar(c.Item1, c.Item2, c.Item3, "master");
    }
}
