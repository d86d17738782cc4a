using Npgsql;

namespace Pruebas;

/// <summary>
/// Las bases de CONTPAQi del sustituto (stubs/Contpaqi/contpaqi.sql) en el PostgreSQL de las pruebas: los catálogos
/// del servidor (DB_Directory, GeneralesSQL, CompacWAdmin, nomGenerales) y, de una empresa, las de Contabilidad,
/// Comercial, Nóminas y el par de documentos de su ADD, con sus tablas vacías. Las filas las pone cada prueba.
/// </summary>
public static class ContpaqiSustituto
{
    /// <summary>La base de los documentos (metadatos) de un ADD, como la nombra DB_Directory.</summary>
    public static string Metadata(Guid add) => $"document_{add}_metadata";

    /// <summary>La base del contenido (XML) de los documentos de un ADD.</summary>
    public static string Contenido(Guid add) => $"document_{add}_content";

    /// <summary>
    /// Crea, si faltan, los cuatro catálogos y las bases que se nombren, y en cada una sus tablas (las que ya están
    /// se quedan como están).
    /// </summary>
    public static void Crear(string? contabilidad = null, string? comercial = null, string? nominas = null, Guid? add = null)
    {
        var bases = new List<(string Nombre, string Clase)>
        {
            ("DB_Directory", "DB_Directory"), ("GeneralesSQL", "GeneralesSQL"), ("CompacWAdmin", "CompacWAdmin"), ("nomGenerales", "nomGenerales"),
        };
        if (contabilidad is not null) bases.Add((contabilidad, "Contabilidad"));
        if (comercial is not null) bases.Add((comercial, "Comercial"));
        if (nominas is not null) bases.Add((nominas, "Nominas"));
        if (add is { } g)
        {
            bases.Add((Metadata(g), "DocumentosMetadata"));
            bases.Add((Contenido(g), "DocumentosContenido"));
        }

        var secciones = Secciones();
        using (var cn = Abrir("postgres"))
            foreach (var (nombre, _) in bases)
            {
                using var existe = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @n", cn);
                existe.Parameters.AddWithValue("n", nombre);
                if (Convert.ToInt32(existe.ExecuteScalar()) == 0)
                {
                    using var crear = new NpgsqlCommand($"CREATE DATABASE \"{nombre.Replace("\"", "\"\"")}\"", cn);
                    try { crear.ExecuteNonQuery(); }
                    catch (PostgresException ex) when (ex.SqlState == "42P04") { }
                }
            }
        foreach (var (nombre, clase) in bases)
        {
            using var cn = Abrir(nombre);
            using var cmd = new NpgsqlCommand(secciones[clase], cn);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>El texto de cada sección «-- base: clase» del guion.</summary>
    private static Dictionary<string, string> Secciones()
    {
        var r = new Dictionary<string, string>();
        string? clase = null;
        foreach (var renglon in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "contpaqi.sql")))
        {
            if (renglon.StartsWith("-- base: ", StringComparison.Ordinal)) r[clase = renglon["-- base: ".Length..].Trim()] = "";
            else if (clase is not null) r[clase] += renglon + "\n";
        }
        return r;
    }

    /// <summary>Una conexión directa (sin el sustituto de SQL Server) a una base del servidor de las pruebas.</summary>
    internal static NpgsqlConnection Abrir(string baseDatos)
    {
        var servidor = Base.Servidor.Split(',');
        var cn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = servidor[0], Port = servidor.Length > 1 ? int.Parse(servidor[1]) : 5432,
            Username = "sa", Password = "sa", Database = baseDatos, Pooling = false,
        }.ConnectionString);
        cn.Open();
        return cn;
    }
}
