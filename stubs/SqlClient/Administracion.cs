// Parte del sustituto de SQL Server: las órdenes de administración hacen el trabajo real en
// PostgreSQL. BACKUP DATABASE escribe con pg_dump un respaldo en la ruta dada y lo anota en msdb;
// RESTORE HEADERONLY/VERIFYONLY/FILELISTONLY lo leen con pg_restore y RESTORE DATABASE lo restaura;
// ALTER DATABASE SET OFFLINE/ONLINE cierra o abre la base a conexiones; DBCC SHRINKFILE y
// CHECKPOINT hacen VACUUM y CHECKPOINT; ALTER TABLE/INDEX ... REBUILD reescribe la tabla (VACUUM FULL)
// o el índice (REINDEX), con la compresión que más se le parece en PostgreSQL (ver Catalogo, sys.partitions).
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient;

internal static class Administracion
{
    private const string Valor = @"(?:@\w+|N?'(?:[^']|'')*')";
    private const string Nombre = @"(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[^\s,;]+)";

    private static readonly Regex Respaldo = new($@"^BACKUP\s+DATABASE\s+(?<base>{Nombre})\s+TO\s+DISK\s*=\s*(?<disco>{Valor})(?:.*?\bNAME\s*=\s*(?<nombre>{Valor}))?",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Lectura = new($@"^RESTORE\s+(?<que>HEADERONLY|VERIFYONLY|FILELISTONLY)\s+FROM\s+DISK\s*=\s*(?<disco>{Valor})",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Restauracion = new($@"^RESTORE\s+DATABASE\s+(?<base>{Nombre})\s+FROM\s+DISK\s*=\s*(?<disco>{Valor})(?<con>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Reconstruccion = new($@"^ALTER\s+(?<que>TABLE|INDEX)\s+(?<nombre>{Nombre}(?:\s*\.\s*{Nombre})*)(?:\s+ON\s+(?<tabla>{Nombre}(?:\s*\.\s*{Nombre})*))?\s+REBUILD\b(?<con>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Estado = new($@"^ALTER\s+DATABASE\s+(?<base>{Nombre})\s+SET\s+(?<estado>\w+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Corre una orden de administración; da la tabla que devuelve, si devuelve una.</summary>
    public static DataTable? Ejecutar(SqlConnection cn, string texto, Func<Token, object?> valor, int espera)
    {
        string Texto(string fuente) => Convert.ToString(valor(TraductorTSql.Tokens(fuente)[0])) ?? "";
        if (Respaldo.Match(texto) is { Success: true } r)
        {
            Respaldar(cn.Interna, NombreBase(r.Groups["base"].Value), Ruta(Texto(r.Groups["disco"].Value)),
                r.Groups["nombre"].Success ? Texto(r.Groups["nombre"].Value) : null, espera);
            return null;
        }
        if (Lectura.Match(texto) is { Success: true } l)
        {
            var archivo = Ruta(Texto(l.Groups["disco"].Value));
            var baseDatos = BaseDelRespaldo(cn.Interna, archivo);
            return l.Groups["que"].Value.ToUpperInvariant() switch
            {
                "HEADERONLY" => Tabla(["DatabaseName", "BackupType"], [baseDatos, 1]),
                "FILELISTONLY" => Lista(baseDatos),
                _ => null,
            };
        }
        if (Restauracion.Match(texto) is { Success: true } d)
        {
            Restaurar(cn.Interna, NombreBase(d.Groups["base"].Value), Ruta(Texto(d.Groups["disco"].Value)), espera);
            return null;
        }
        if (Estado.Match(texto) is { Success: true } e)
        {
            var nombre = NombreBase(e.Groups["base"].Value);
            switch (e.Groups["estado"].Value.ToUpperInvariant())
            {
                case "OFFLINE":
                    Orden(cn.Interna, $"ALTER DATABASE {Comillas(nombre)} ALLOW_CONNECTIONS false");
                    Cortar(cn.Interna, nombre);
                    break;
                case "ONLINE":
                    Orden(cn.Interna, $"ALTER DATABASE {Comillas(nombre)} ALLOW_CONNECTIONS true");
                    break;
            }
            return null;
        }
        if (Reconstruccion.Match(texto) is { Success: true } x)
        {
            Reconstruir(cn.Interna, x.Groups["que"].Value.ToUpperInvariant() == "TABLE", Partes(cn.Interna, x.Groups["nombre"].Value),
                x.Groups["tabla"].Success ? Partes(cn.Interna, x.Groups["tabla"].Value) : null,
                Regex.Match(x.Groups["con"].Value, @"DATA_COMPRESSION\s*=\s*(\w+)", RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant(), espera);
            return null;
        }
        if (texto.StartsWith("DBCC", StringComparison.OrdinalIgnoreCase))
        {
            // El archivo de datos se achica con VACUUM (devuelve las páginas libres del final); el
            // registro de PostgreSQL es del servidor: CHECKPOINT deja reciclar lo ya escrito.
            if (Regex.Match(texto, @"^DBCC\s+SHRINKFILE\s*\(\s*(?<archivo>[^,)\s]+)", RegexOptions.IgnoreCase) is { Success: true } f)
                Orden(cn.Interna, Convert.ToString(valor(TraductorTSql.Tokens(f.Groups["archivo"].Value)[0])) is { } archivo
                    && archivo.EndsWith("_log", StringComparison.OrdinalIgnoreCase) ? "CHECKPOINT" : "VACUUM");
            return null;
        }
        if (texto.StartsWith("CHECKPOINT", StringComparison.OrdinalIgnoreCase))
        {
            Orden(cn.Interna, "CHECKPOINT");
            return null;
        }
        throw new SqlException("Orden de administración no reconocida por el sustituto: " + texto, 102);
    }

    /// <summary>Es una orden ALTER TABLE/INDEX ... REBUILD.</summary>
    public static bool EsReconstruccion(string texto) => Reconstruccion.IsMatch(texto);

    /// <summary>Las partes de un nombre (esquema.tabla), cada una con su forma exacta en la base.</summary>
    private static List<string> Partes(NpgsqlConnection cn, string nombre) =>
        Regex.Matches(nombre, @"\[(?:[^\]]|\]\])+\]|""[^""]+""|[^\s.\[\]""]+").Cast<Match>()
            .Select(m => NombreBase(m.Value)).Select(p => Catalogo.NombreReal(cn, p) ?? p).ToList();

    /// <summary>
    /// REBUILD: la tabla se reescribe entera (VACUUM FULL, que también rehace sus índices) y un índice
    /// con REINDEX. DATA_COMPRESSION = PAGE deja comprimir las filas anchas de la tabla
    /// (toast_tuple_target mínimo) o llenar las páginas del índice (fillfactor 100).
    /// </summary>
    private static void Reconstruir(NpgsqlConnection cn, bool tabla, List<string> nombre, List<string>? de, string compresion, int espera)
    {
        string Calificado(List<string> partes) => string.Join(".", partes.Select(Comillas));
        var comprimir = compresion == "PAGE";
        var ordenes = new List<string>();
        if (tabla)
        {
            var t = Calificado(nombre);
            if (comprimir) ordenes.Add($"ALTER TABLE {t} SET (toast_tuple_target = 128)");
            ordenes.Add($"VACUUM FULL {t}");
        }
        else
        {
            // El índice vive en el esquema de su tabla.
            var indice = Calificado([de![de.Count - 2], nombre[nombre.Count - 1]]);
            if (comprimir) ordenes.Add($"ALTER INDEX {indice} SET (fillfactor = 100)");
            ordenes.Add($"REINDEX INDEX {indice}");
        }
        foreach (var orden in ordenes)
        {
            using var cmd = new NpgsqlCommand(orden, cn) { CommandTimeout = espera };
            try { cmd.ExecuteNonQuery(); }
            catch (PostgresException ex) { throw SqlException.Desde(ex); }
        }
    }

    /// <summary>Una ruta del servidor tal como la da el programa (con '\' de Windows), para este equipo.</summary>
    public static string Ruta(string ruta) => ruta.Replace('\\', '/');

    public static DataTable Tabla(string[] columnas, object?[] valores)
    {
        var t = new DataTable();
        for (int i = 0; i < columnas.Length; i++) t.Columns.Add(columnas[i], valores[i]?.GetType() ?? typeof(string));
        t.Rows.Add(valores.Select(v => v ?? DBNull.Value).ToArray());
        return t;
    }

    /// <summary>La carpeta de respaldos de la instancia: "Respaldos" junto a los datos del servidor.</summary>
    public static string CarpetaRespaldos(NpgsqlConnection cn)
    {
        using var cmd = new NpgsqlCommand("SELECT public.serverproperty('InstanceDefaultBackupPath')", cn);
        return (string)cmd.ExecuteScalar()!;
    }

    private static string NombreBase(string nombre) => nombre.StartsWith("[", StringComparison.Ordinal)
        ? nombre.Substring(1, nombre.Length - 2).Replace("]]", "]")
        : nombre.Trim('"');

    private static string Comillas(string nombre) => TraductorTSql.Comillas(nombre);

    private static void Orden(NpgsqlConnection cn, string texto)
    {
        using var cmd = new NpgsqlCommand(texto, cn);
        try { cmd.ExecuteNonQuery(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
    }

    private static void Cortar(NpgsqlConnection cn, string nombre)
    {
        NpgsqlConnection.ClearAllPools();
        using var cmd = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @n AND pid <> pg_backend_pid()", cn);
        cmd.Parameters.AddWithValue("n", nombre);
        cmd.ExecuteNonQuery();
    }

    private static void Respaldar(NpgsqlConnection cn, string baseDatos, string archivo, string? nombre, int espera)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
        if (File.Exists(archivo)) File.Delete(archivo);   // WITH INIT: se escribe encima
        Programa(cn, "pg_dump", $"-Fc --no-owner --no-privileges -f \"{archivo}\" \"{baseDatos}\"", espera, "BACKUP DATABASE");
        var tamano = new FileInfo(archivo).Length;

        // El historial de msdb, como lo guarda SQL Server.
        using var msdb = Otra(cn, "msdb");
        using var cmd = new NpgsqlCommand(@"
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo.backupmediafamily (media_set_id serial PRIMARY KEY, physical_device_name text NOT NULL, device_type int NOT NULL);
CREATE TABLE IF NOT EXISTS dbo.backupset (backup_set_id serial PRIMARY KEY, media_set_id int NOT NULL, database_name text NOT NULL,
    backup_start_date timestamp NOT NULL, backup_finish_date timestamp NOT NULL, backup_size numeric(20,0) NOT NULL,
    user_name text, name text, type char(1) NOT NULL, is_copy_only boolean NOT NULL DEFAULT true);
WITH m AS (INSERT INTO dbo.backupmediafamily (physical_device_name, device_type) VALUES (@archivo, 2) RETURNING media_set_id)
INSERT INTO dbo.backupset (media_set_id, database_name, backup_start_date, backup_finish_date, backup_size, user_name, name, type)
SELECT media_set_id, @base, LOCALTIMESTAMP, LOCALTIMESTAMP, @tamano, current_user, @nombre, 'D' FROM m;", msdb);
        cmd.Parameters.AddWithValue("archivo", archivo);
        cmd.Parameters.AddWithValue("base", baseDatos);
        cmd.Parameters.AddWithValue("tamano", (decimal)tamano);
        cmd.Parameters.AddWithValue("nombre", (object?)nombre ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>La base de la que es el respaldo (y de paso, que se pueda leer completo).</summary>
    private static string BaseDelRespaldo(NpgsqlConnection cn, string archivo)
    {
        if (!File.Exists(archivo)) throw new SqlException($"Cannot open backup device '{archivo}'. Operating system error 2(The system cannot find the file specified.).", 3201);
        var lista = Programa(cn, "pg_restore", $"-l \"{archivo}\"", 600, "RESTORE");
        var m = Regex.Match(lista, @"^;\s+dbname:\s*(.+)$", RegexOptions.Multiline);
        if (!m.Success) throw new SqlException("The media family on device is incorrectly formed. SQL Server cannot process this media family.", 3241);
        return m.Groups[1].Value.Trim();
    }

    private static DataTable Lista(string baseDatos)
    {
        var t = Tabla(["LogicalName", "Type"], [baseDatos, "D"]);
        t.Rows.Add(baseDatos + "_log", "L");
        return t;
    }

    private static void Restaurar(NpgsqlConnection cn, string baseDatos, string archivo, int espera)
    {
        BaseDelRespaldo(cn, archivo);
        using (var existe = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @n", cn))
        {
            existe.Parameters.AddWithValue("n", baseDatos);
            if (Convert.ToInt32(existe.ExecuteScalar()) > 0)
            {
                Cortar(cn, baseDatos);
                Orden(cn, $"DROP DATABASE {Comillas(baseDatos)} WITH (FORCE)");
            }
        }
        Orden(cn, $"CREATE DATABASE {Comillas(baseDatos)}");
        Catalogo.Olvidar(cn, baseDatos);
        Programa(cn, "pg_restore", $"--no-owner --no-privileges -d \"{baseDatos}\" \"{archivo}\"", espera, "RESTORE DATABASE");
    }

    /// <summary>Una conexión a otra base del mismo servidor (se crea si falta).</summary>
    private static NpgsqlConnection Otra(NpgsqlConnection cn, string baseDatos)
    {
        using (var existe = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @n", cn))
        {
            existe.Parameters.AddWithValue("n", baseDatos);
            if (Convert.ToInt32(existe.ExecuteScalar()) == 0)
            {
                try { Orden(cn, $"CREATE DATABASE {Comillas(baseDatos)}"); }
                catch (SqlException ex) when (ex.Number == 1801) { }
            }
        }
        var b = new NpgsqlConnectionStringBuilder(cn.ConnectionString) { Database = baseDatos, Password = Contrasena(cn) };
        var otra = new NpgsqlConnection(b.ConnectionString);
        otra.Open();
        return otra;
    }

    private static string? Contrasena(NpgsqlConnection cn) => new NpgsqlConnectionStringBuilder(cn.ConnectionString).Password;

    /// <summary>Corre pg_dump o pg_restore contra el servidor de la conexión; da lo que escribió.</summary>
    private static string Programa(NpgsqlConnection cn, string programa, string argumentos, int espera, string orden)
    {
        var b = new NpgsqlConnectionStringBuilder(cn.ConnectionString);
        var ruta = Directory.Exists("/usr/lib/postgresql")
            ? Directory.GetDirectories("/usr/lib/postgresql").Select(d => Path.Combine(d, "bin", programa)).Where(File.Exists)
                .OrderByDescending(p => p, StringComparer.Ordinal).FirstOrDefault() ?? programa
            : programa;
        var inicio = new ProcessStartInfo(ruta, $"-h {b.Host} -p {b.Port} -U \"{b.Username}\" {argumentos}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        inicio.EnvironmentVariables["PGPASSWORD"] = Contrasena(cn) ?? "";
        using var proceso = Process.Start(inicio)!;
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var error = proceso.StandardError.ReadToEndAsync();
        if (!proceso.WaitForExit(espera <= 0 ? int.MaxValue : espera * 1000))
        {
            proceso.Kill();
            throw new SqlException($"{orden}: se acabó el tiempo de espera.", -2);
        }
        if (proceso.ExitCode != 0)
            throw new SqlException($"{orden} is terminating abnormally. {error.Result.Trim()}", 3013);
        return salida.Result;
    }
}
