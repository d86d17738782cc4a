// Parte del sustituto de SQL Server: lo que cada base de PostgreSQL necesita para entender el T-SQL
// traducido (funciones de SQL Server que PostgreSQL no tiene), y los nombres exactos de sus
// esquemas, tablas y columnas (SQL Server no distingue mayúsculas; PostgreSQL sí, entre comillas).
using System.Collections.Concurrent;
using Npgsql;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Stands in for what SQL Server has built in: its functions and catalog views, object names that
/// match without regard to case under the usual collation, and three-part names that reach other
/// databases. Here these are installed in, or looked up from, each PostgreSQL database the
/// connections reach.
/// </summary>
internal static class Catalogo
{
    /// <summary>Sube cuando cambia <see cref="Funciones"/>, para que cada base la instale de nuevo.</summary>
    private const int Version = 5;

    private static readonly ConcurrentDictionary<string, bool> Preparadas = new();
    private static readonly ConcurrentDictionary<string, (HashSet<string> Exactos, Dictionary<string, string> SinMayusculas)> Nombres = new();

    private static string Clave(NpgsqlConnection cn) => $"{cn.Host}:{cn.Port}/{cn.Database}";

    /// <summary>Instala las funciones de SQL Server en la base, una vez por proceso.</summary>
    public static void Preparar(SqlConnection cn)
    {
        var clave = Clave(cn.Interna);
        if (Preparadas.ContainsKey(clave)) return;
        lock (Preparadas)
        {
            if (Preparadas.ContainsKey(clave)) return;
            if (InstaladaVersion(cn.Interna) < Version)
            {
                // Dos procesos pueden llegar a la vez: el candado de la base los forma.
                using var tx = cn.Interna.BeginTransaction();
                using var candado = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7310021)", cn.Interna, tx);
                candado.ExecuteNonQuery();
                // The installed functions cover less than SQL Server does. dateadd knows only the
                // second datepart and gives NULL for any other. serverproperty answers only
                // InstanceDefaultBackupPath. sp_getapplock ignores LockMode and takes every lock
                // as exclusive. SQL Server, by contrast, accepts all its dateparts, properties and
                // lock modes.
                using var instalar = new NpgsqlCommand(Funciones.Replace("{version}", Version.ToString()), cn.Interna, tx);
                instalar.ExecuteNonQuery();
                tx.Commit();
            }
            Preparadas[clave] = true;
        }
    }

    private static int InstaladaVersion(NpgsqlConnection cn)
    {
        // El bit de SQL Server (1 y 0 como verdadero y falso) vive en pg_cast, que un respaldo no lleva.
        using var hay = new NpgsqlCommand("SELECT to_regproc('public._sustituto_sql') IS NOT NULL AND " +
            "(SELECT castcontext = 'i' FROM pg_cast WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype)", cn);
        if (!(bool)hay.ExecuteScalar()!) return 0;
        using var cual = new NpgsqlCommand("SELECT public._sustituto_sql()", cn);
        return (int)cual.ExecuteScalar()!;
    }

    /// <summary>El nombre exacto de un esquema, tabla o columna de la base, o null.</summary>
    public static string? NombreReal(NpgsqlConnection cn, string nombre)
    {
        var clave = Clave(cn);
        // Names are read once per database and kept until Invalidar or Olvidar runs. A schema,
        // table or column added without one of those calls stays unknown here, while SQL Server
        // resolves it at once.
        if (!Nombres.TryGetValue(clave, out var nombres))
        {
            nombres = Cargar(cn);
            Nombres[clave] = nombres;
        }
        // Escrito tal cual existe, gana; si no, el que coincida sin ver mayúsculas.
        if (nombres.Exactos.Contains(nombre)) return nombre;
        return nombres.SinMayusculas.TryGetValue(nombre, out var real) ? real : null;
    }

    /// <summary>Olvida los nombres tras un cambio de estructura (se vuelven a leer al usarse).</summary>
    public static void Invalidar(NpgsqlConnection cn) => Nombres.TryRemove(Clave(cn), out _);

    /// <summary>Olvida lo que se sabía de otra base del servidor (se creó o restauró de nuevo).</summary>
    public static void Olvidar(NpgsqlConnection cn, string baseDatos)
    {
        var clave = $"{cn.Host}:{cn.Port}/{baseDatos}";
        Nombres.TryRemove(clave, out _);
        Preparadas.TryRemove(clave, out _);
        foreach (var k in Importados.Keys.Where(k => k.EndsWith("|" + baseDatos, StringComparison.Ordinal) || k.StartsWith(clave + "|", StringComparison.Ordinal)))
            Importados.TryRemove(k, out _);
    }

    private static readonly ConcurrentDictionary<string, bool> Importados = new();

    /// <summary>
    /// Deja listo, en la base de <paramref name="cn"/>, el esquema local "base.esquema" con las tablas
    /// de otra base del mismo servidor (postgres_fdw). Null si no existe esa base. Se vuelve a importar si
    /// falta ahí <paramref name="tabla"/>: la importación se deshizo con la transacción en que se hizo, o la
    /// tabla es posterior a ella.
    /// </summary>
    public static string? Remoto(NpgsqlConnection cn, string baseDatos, string esquema, string tabla)
    {
        // SQL Server reads another database on the same instance directly through a three-part
        // name. Here that database's schema is imported through postgres_fdw into a local schema
        // named real.esquema. The empty string tells the caller that the current database needs no
        // such schema.
        var real = BaseReal(cn, baseDatos);
        if (real is null) return null;
        if (real == cn.Database) return "";
        var local = $"{real}.{esquema}";
        var clave = $"{Clave(cn)}|{local}|{real}";
        if (Importados.ContainsKey(clave) && Importada(cn, local, tabla)) return local;
        lock (Importados)
        {
            var servidor = "sql_" + real;
            var b = new NpgsqlConnectionStringBuilder(cn.ConnectionString);
            using var cmd = new NpgsqlCommand($@"
CREATE EXTENSION IF NOT EXISTS postgres_fdw;
DO $f$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_foreign_server WHERE srvname = {Literal(servidor)}) THEN
        CREATE SERVER {TraductorTSql.Comillas(servidor)} FOREIGN DATA WRAPPER postgres_fdw
            OPTIONS (host {Literal(b.Host!)}, port {Literal(b.Port.ToString())}, dbname {Literal(real)});
    END IF;
END $f$;
CREATE USER MAPPING IF NOT EXISTS FOR CURRENT_USER SERVER {TraductorTSql.Comillas(servidor)}
    OPTIONS (user {Literal(b.Username ?? "postgres")}, password {Literal(b.Password ?? "")});
DROP SCHEMA IF EXISTS {TraductorTSql.Comillas(local)} CASCADE;
CREATE SCHEMA {TraductorTSql.Comillas(local)};
IMPORT FOREIGN SCHEMA {TraductorTSql.Comillas(esquema)} FROM SERVER {TraductorTSql.Comillas(servidor)} INTO {TraductorTSql.Comillas(local)};", cn);
            try { cmd.ExecuteNonQuery(); }
            catch (PostgresException ex) { throw SqlException.Desde(ex); }
            Importados[clave] = true;
            Invalidar(cn);
        }
        return local;
    }

    /// <summary>Si el esquema local tiene la tabla.</summary>
    private static bool Importada(NpgsqlConnection cn, string local, string tabla)
    {
        using var cmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM pg_namespace n JOIN pg_class c ON c.relnamespace = n.oid " +
            "AND lower(c.relname) = lower(@t) WHERE n.nspname = @e)", cn);
        cmd.Parameters.AddWithValue("e", local);
        cmd.Parameters.AddWithValue("t", tabla);
        return (bool)cmd.ExecuteScalar()!;
    }

    /// <summary>El nombre exacto de una base del servidor, o null.</summary>
    private static string? BaseReal(NpgsqlConnection cn, string baseDatos)
    {
        // The database name matches without regard to case, as in SQL Server, and the ORDER BY
        // prefers the exact spelling when two databases differ only in case. Null means the server
        // has no such database.
        if (baseDatos.Equals(cn.Database, StringComparison.OrdinalIgnoreCase)) return cn.Database;
        using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE lower(datname) = lower(@n) ORDER BY datname = @n DESC LIMIT 1", cn);
        cmd.Parameters.AddWithValue("n", baseDatos);
        return cmd.ExecuteScalar() as string;
    }

    private static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

    private static (HashSet<string>, Dictionary<string, string>) Cargar(NpgsqlConnection cn)
    {
        var exactos = new HashSet<string>(StringComparer.Ordinal);
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        const string sql = @"
SELECT n.nspname FROM pg_namespace n
WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema'
UNION SELECT c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r','v','m','f','p') AND n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema'
UNION SELECT a.attname FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r','v','m','f','p')
  AND n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema'";
        using var cmd = new NpgsqlCommand(sql, cn);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var n = rd.GetString(0);
            exactos.Add(n);
            // Si hay dos formas del mismo nombre, gana la que trae mayúsculas (la de EF).
            if (!r.TryGetValue(n, out var ya) || ya == ya.ToLowerInvariant()) r[n] = n;
        }
        return (exactos, r);
    }

    /// <summary>Funciones de SQL Server, en el esquema public de cada base.</summary>
    private const string Funciones = @"
-- bit de SQL Server: 1 y 0 valen como verdadero y falso
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- El programa solo pide candados exclusivos (LockMode Exclusive), de la sesión o de la transacción.
CREATE OR REPLACE FUNCTION public.sp_getapplock(""Resource"" text, ""LockMode"" text, ""LockOwner"" text, ""LockTimeout"" integer)
RETURNS integer LANGUAGE plpgsql AS $f$
DECLARE
    clave bigint := hashtextextended(""Resource"", 0);
    sesion boolean := lower(""LockOwner"") = 'session';
    limite timestamptz := clock_timestamp() + make_interval(secs => ""LockTimeout"" / 1000.0);
    ok boolean;
    espero boolean := false;
BEGIN
    LOOP
        ok := CASE WHEN sesion THEN pg_try_advisory_lock(clave) ELSE pg_try_advisory_xact_lock(clave) END;
        IF ok THEN RETURN CASE WHEN espero THEN 1 ELSE 0 END; END IF;
        IF clock_timestamp() >= limite THEN RETURN -1; END IF;
        espero := true;
        PERFORM pg_sleep(0.05);
    END LOOP;
END $f$;

CREATE OR REPLACE FUNCTION public.sp_releaseapplock(""Resource"" text, ""LockOwner"" text)
RETURNS integer LANGUAGE plpgsql AS $f$
BEGIN
    IF pg_advisory_unlock(hashtextextended(""Resource"", 0)) THEN
        RETURN 0;
    END IF;
    RETURN -999;
END $f$;

CREATE OR REPLACE FUNCTION public.len(text) RETURNS integer IMMUTABLE LANGUAGE sql AS $f$ SELECT length(rtrim($1)) $f$;
CREATE OR REPLACE FUNCTION public.charindex(text, text) RETURNS integer IMMUTABLE LANGUAGE sql AS $f$ SELECT strpos($2, $1) $f$;
CREATE OR REPLACE FUNCTION public.year(timestamp) RETURNS integer IMMUTABLE LANGUAGE sql AS $f$ SELECT extract(year FROM $1)::int $f$;
CREATE OR REPLACE FUNCTION public.month(timestamp) RETURNS integer IMMUTABLE LANGUAGE sql AS $f$ SELECT extract(month FROM $1)::int $f$;
CREATE OR REPLACE FUNCTION public.dateadd(text, double precision, timestamp) RETURNS timestamp IMMUTABLE LANGUAGE sql AS $f$
SELECT $3 + CASE lower($1) WHEN 'second' THEN make_interval(secs => $2::int) END $f$;
CREATE OR REPLACE FUNCTION public.db_id(text) RETURNS integer STABLE LANGUAGE sql AS
$f$ SELECT oid::int FROM pg_database WHERE lower(datname) = lower(CASE WHEN lower($1) = 'master' THEN 'postgres' ELSE $1 END) $f$;
CREATE OR REPLACE FUNCTION public.object_id(text) RETURNS integer STABLE LANGUAGE sql AS
$f$ SELECT c.oid::int FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
    WHERE lower(n.nspname || '.' || c.relname) = lower(replace(replace(replace(CASE WHEN position('.' IN $1) = 0 THEN 'dbo.' || $1 ELSE $1 END, '[', ''), ']', ''), '""', ''))
    LIMIT 1 $f$;

DO $f$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
    END IF;
END $f$;

CREATE OR REPLACE FUNCTION public.db_name(integer) RETURNS text STABLE LANGUAGE sql AS
$f$ SELECT datname::text FROM pg_database WHERE oid = $1 $f$;
CREATE OR REPLACE FUNCTION public.is_srvrolemember(text) RETURNS integer STABLE LANGUAGE sql AS
$f$ SELECT CASE lower($1) WHEN 'sysadmin' THEN rolsuper::int WHEN 'dbcreator' THEN (rolsuper OR rolcreatedb)::int ELSE 0 END
    FROM pg_roles WHERE rolname = current_user $f$;
CREATE OR REPLACE FUNCTION public.suser_sid() RETURNS bytea STABLE LANGUAGE sql AS
$f$ SELECT int4send(oid::int) FROM pg_roles WHERE rolname = current_user $f$;
CREATE OR REPLACE FUNCTION public.serverproperty(text) RETURNS text STABLE LANGUAGE sql AS
$f$ SELECT CASE lower($1)
    WHEN 'instancedefaultbackuppath' THEN regexp_replace(current_setting('data_directory'), '/[^/]*$', '') || '/Respaldos'
    END $f$;
CREATE OR REPLACE FUNCTION public.databasepropertyex(text, text) RETURNS text STABLE LANGUAGE sql AS
$f$ SELECT CASE lower($2) WHEN 'status' THEN CASE WHEN datallowconn THEN 'ONLINE' ELSE 'OFFLINE' END END
    FROM pg_database WHERE lower(datname) = lower($1) $f$;

CREATE OR REPLACE FUNCTION public.has_dbaccess(text) RETURNS integer STABLE LANGUAGE sql AS
$f$ SELECT CASE WHEN datallowconn AND has_database_privilege(datname, 'CONNECT') THEN 1 ELSE 0 END FROM pg_database
    WHERE lower(datname) = lower(CASE WHEN lower($1) = 'master' THEN 'postgres' ELSE $1 END) $f$;
-- CONVERT a texto: un GUID sale en mayúsculas y un bit como 1 o 0, como en SQL Server.
CREATE OR REPLACE FUNCTION public._texto(anyelement) RETURNS text IMMUTABLE LANGUAGE sql AS
$f$ SELECT CASE WHEN pg_typeof($1) = 'boolean'::regtype THEN CASE WHEN $1::text = 'true' THEN '1' ELSE '0' END ELSE $1::text END $f$;
CREATE OR REPLACE FUNCTION public._texto(text) RETURNS text IMMUTABLE LANGUAGE sql AS $f$ SELECT $1 $f$;
CREATE OR REPLACE FUNCTION public._texto(uuid) RETURNS text IMMUTABLE LANGUAGE sql AS $f$ SELECT upper($1::text) $f$;
-- TRY_CONVERT: el texto en el tipo del segundo argumento, o NULL si no se puede.
CREATE OR REPLACE FUNCTION public._intentar(texto text, tipo anyelement) RETURNS anyelement IMMUTABLE LANGUAGE plpgsql AS $f$
BEGIN
    tipo := texto;
    RETURN tipo;
EXCEPTION WHEN others THEN
    RETURN NULL;
END $f$;
-- El patrón de LIKE de T-SQL como expresión regular: % y _ comodines, [x] un carácter tal cual, [a-z] y [^a-z] clases.
CREATE OR REPLACE FUNCTION public._like(patron text) RETURNS text IMMUTABLE STRICT LANGUAGE plpgsql AS $f$
DECLARE
    r text := '^';
    i integer := 1;
    c text;
    fin integer;
BEGIN
    WHILE i <= length(patron) LOOP
        c := substr(patron, i, 1);
        fin := CASE WHEN c = '[' THEN strpos(substr(patron, i + 2), ']') ELSE 0 END;
        IF c = '%' THEN
            r := r || '.*';
        ELSIF c = '_' THEN
            r := r || '.';
        ELSIF fin > 0 THEN
            c := substr(patron, i + 1, fin);
            r := r || CASE WHEN fin = 1 THEN CASE WHEN c ~ '^[[:alnum:] ]$' THEN c ELSE '\' || c END
                           ELSE '[' || replace(c, '\', '\\') || ']' END;
            i := i + fin + 1;
        ELSIF c ~ '^[[:alnum:] ]$' THEN
            r := r || c;
        ELSE
            r := r || '\' || c;
        END IF;
        i := i + 1;
    END LOOP;
    RETURN r || '$';
END $f$;

-- Vistas de catálogo de SQL Server, sobre las de PostgreSQL.
CREATE SCHEMA IF NOT EXISTS sys;
CREATE OR REPLACE VIEW sys.databases AS
    SELECT CASE WHEN datname = 'postgres' THEN 'master' ELSE datname::text END AS name, oid::int AS database_id,
        CASE WHEN datallowconn THEN 0 ELSE 6 END AS state, int4send(datdba::int) AS owner_sid
    FROM pg_database WHERE NOT datistemplate;
CREATE OR REPLACE VIEW sys.master_files AS
    SELECT d.oid::int AS database_id, f.file_id, f.type,
        CASE WHEN f.type = 0 THEN d.datname::text ELSE d.datname || '_log' END AS name,
        CASE WHEN f.type = 0 THEN current_setting('data_directory') || '/base/' || d.datname || '.mdf'
             ELSE current_setting('data_directory') || '/pg_wal/' || d.datname || '_log.ldf' END AS physical_name,
        CASE WHEN f.type = 0 THEN (pg_database_size(d.oid) / 8192)::int ELSE 0 END AS size
    FROM pg_database d CROSS JOIN (VALUES (1, 0), (2, 1)) AS f(file_id, type)
    WHERE NOT d.datistemplate AND d.datallowconn;
CREATE OR REPLACE VIEW sys.database_files AS
    SELECT m.type, m.name
    FROM sys.master_files m WHERE m.database_id = (SELECT oid::int FROM pg_database WHERE datname = current_database());

CREATE OR REPLACE FUNCTION public.quotename(text) RETURNS text IMMUTABLE LANGUAGE sql AS
$f$ SELECT '[' || replace($1, ']', ']]') || ']' $f$;
-- Páginas de 8 KB del archivo de datos de la base: la base entera.
CREATE OR REPLACE FUNCTION public.fileproperty(text, text) RETURNS integer STABLE LANGUAGE sql AS
$f$ SELECT CASE WHEN lower($2) = 'spaceused' AND $1 = current_database() THEN (pg_database_size(current_database()) / 8192)::int END $f$;

-- Tablas e índices del usuario. La compresión de página de SQL Server es, aquí, comprimir las filas
-- anchas (toast_tuple_target mínimo) de una tabla y llenar las páginas (fillfactor 100) de un
-- índice: lo que deja ALTER TABLE/INDEX ... REBUILD WITH (DATA_COMPRESSION = PAGE).
CREATE OR REPLACE VIEW sys.schemas AS
    SELECT n.oid::int AS schema_id, n.nspname::text AS name FROM pg_namespace n
    WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema', 'sys');
CREATE OR REPLACE VIEW sys.tables AS
    SELECT c.oid::int AS object_id, c.relname::text AS name, s.schema_id, 0 AS is_ms_shipped
    FROM pg_class c JOIN sys.schemas s ON s.schema_id = c.relnamespace::int WHERE c.relkind IN ('r', 'p');
CREATE OR REPLACE VIEW sys.indexes AS
    SELECT t.object_id, 0 AS index_id, NULL::text AS name, 0 AS data_compression FROM sys.tables t
    WHERE NOT EXISTS (SELECT 1 FROM pg_index x WHERE x.indrelid = t.object_id AND x.indisprimary)
    UNION ALL
    SELECT x.indrelid::int, CASE WHEN x.indisprimary THEN 1
            ELSE 1 + row_number() OVER (PARTITION BY x.indrelid, x.indisprimary ORDER BY x.indexrelid)::int END,
        i.relname::text,
        CASE WHEN 'fillfactor=100' = ANY (coalesce(i.reloptions, '{}')) THEN 2 ELSE 0 END
    FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid JOIN sys.tables t ON t.object_id = x.indrelid::int;
CREATE OR REPLACE VIEW sys.partitions AS
    SELECT i.object_id, i.index_id,
        CASE WHEN i.index_id > 1 THEN i.data_compression
             WHEN 'toast_tuple_target=128' = ANY (coalesce(c.reloptions, '{}')) THEN 2 ELSE 0 END AS data_compression
    FROM sys.indexes i JOIN pg_class c ON c.oid = i.object_id;

CREATE OR REPLACE FUNCTION public._sustituto_sql() RETURNS integer IMMUTABLE LANGUAGE sql AS $f$ SELECT {version} $f$;
";
}

/// <summary>La base de una conexión, como la ve el traductor.</summary>
internal sealed class BaseDe(NpgsqlConnection cn) : IBase
{
    public string? NombreReal(string nombre) => Catalogo.NombreReal(cn, nombre);
    public string? Remoto(string baseDatos, string esquema, string tabla) => Catalogo.Remoto(cn, baseDatos, esquema, tabla);
}
