using Core.Seguridad;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Empresas;

/// <summary>Una restauración hecha: qué base, desde qué archivo y el respaldo que se hizo antes de restaurar.</summary>
/// <param name="BaseDatos">La base que se restauró.</param>
/// <param name="Archivo">El respaldo del que volvió.</param>
/// <param name="RespaldoPrevio">El respaldo que se hizo antes con lo de la propia base, para volver a él si esto sale mal.</param>
public sealed record RestauracionHecha(string BaseDatos, string Archivo, string RespaldoPrevio);

/// <summary>
/// Respalda y restaura las bases en el SQL Server. Sólo lo puede hacer un administrador.
/// </summary>
public static class ServicioRespaldo
{
    /// <summary>
    /// Respalda la base general y las bases de las empresas con el RFC que se le dé, cada una en su propio .bak.
    /// Lo hace el servidor de SQL Server, en su carpeta de respaldos, y deja constancia en la bitácora.
    /// </summary>
    public static List<RespaldoHecho> Respaldar(UsuarioSesion quien, string? rfc)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        // With a null rfc only companies whose Rfc is null match. The general base is always
        // first, so it is backed up even when no company matches.
        List<string> bases = [.. ServicioEmpresas.Listar().Where(e => e.Rfc == rfc).Select(e => e.BaseDatos).Prepend(ConfiguracionSql.NombreBaseGeneral)];
        using var cn = new SqlConnection(ConfiguracionSql.CadenaServidor());
        cn.Open();
        string carpeta = CarpetaRespaldos(cn);
        // The stamp goes down to the second and keeps names from separate runs apart. INIT
        // overwrites any file already at that path.
        string cuando = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var hechos = new List<RespaldoHecho>();
        foreach (string nombre in bases)
        {
            // Example: folder D:\Respaldos\ with base Emp gives D:\Respaldos\Emp_<stamp>.bak.
            // TrimEnd keeps the backslash from doubling.
            string archivo = $"{carpeta.TrimEnd('\\')}\\{nombre}_{cuando}.bak";
            // TIMEOUT largo: un respaldo grande no cabe en los 30 segundos por omisión. COPY_ONLY, para no alterar la cadena de respaldos del plan.
            using var respaldar = new SqlCommand(
                $"BACKUP DATABASE [{nombre.Replace("]", "]]")}] TO DISK = @archivo WITH COPY_ONLY, INIT, NAME = @nombre", cn)
            { CommandTimeout = 3600 };
            respaldar.Parameters.AddWithValue("@archivo", archivo);
            // Disponibles relies on the NAME starting with "XML Auditor Pro" to mark backups made
            // by this program.
            respaldar.Parameters.AddWithValue("@nombre", $"XML Auditor Pro {nombre} {cuando}");
            respaldar.ExecuteNonQuery();
            hechos.Add(new RespaldoHecho(nombre, archivo));
        }
        // This is logged only after every base was backed up. If one fails, the .bak files already
        // written stay on disk and nothing is logged.
        BitacoraNegocio.Registrar(quien.Clave, "Respaldo", string.Join("; ", hechos.Select(h => h.Archivo)));
        return hechos;
    }

    /// <summary>
    /// Los últimos respaldos completos de la base de la empresa que registra msdb en este SQL Server, marcando
    /// los que ya no están en disco cuando se puede saber.
    /// </summary>
    public static List<RespaldoDisponible> Disponibles(UsuarioSesion quien, int idEmpresa)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        EmpresaDto empresa = ServicioEmpresas.Obtener(idEmpresa);
        using var cn = new SqlConnection(ConfiguracionSql.CadenaServidor());
        cn.Open();

        var lista = new List<RespaldoDisponible>();
        // Type 'D' means full database backups only, and device types 2 and 102 are disk files. At
        // most 50 are returned, newest first.
        using (var consulta = new SqlCommand(
            "SELECT TOP 50 b.backup_finish_date, m.physical_device_name, b.backup_size, b.user_name, b.name\n" +
            "FROM msdb.dbo.backupset b JOIN msdb.dbo.backupmediafamily m ON m.media_set_id = b.media_set_id\n" +
            "WHERE b.database_name = @base AND b.type = 'D' AND m.device_type IN (2, 102)\n" +
            "ORDER BY b.backup_finish_date DESC", cn))
        {
            consulta.Parameters.AddWithValue("@base", empresa.BaseDatos);
            using SqlDataReader r = consulta.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new RespaldoDisponible(
                    r.GetDateTime(0),
                    r.GetString(1),
                    Convert.ToInt64(r.GetDecimal(2)),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    !r.IsDBNull(4) && r.GetString(4).StartsWith("XML Auditor Pro", StringComparison.Ordinal),
                    true));
            }
        }

        // Sin sysadmin no se le puede preguntar al SQL si esos archivos existen; se dejan todos.
        using (var roles = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin')", cn))
        {
            // IS_SRVROLEMEMBER may return 0 or NULL. Anything other than 1 leaves the list
            // unchecked.
            if (roles.ExecuteScalar() is not 1) return lista;
        }
        for (int i = 0; i < lista.Count; i++)
        {
            try
            {
                // Lo revisa el SQL Server, que es quien ve la carpeta del archivo, no esta terminal.
                using var existe = new SqlCommand(
                    "DECLARE @e int; EXEC master.dbo.xp_fileexist @a, @e OUTPUT; SELECT @e", cn);
                existe.Parameters.AddWithValue("@a", lista[i].Archivo);
                // xp_fileexist sets 0 when the file is not found. Any other result keeps Existe
                // true.
                if (existe.ExecuteScalar() is int n && n == 0) lista[i] = lista[i] with { Existe = false };
            }
            catch (SqlException) { break; }
        }
        return lista;
    }

    /// <summary>
    /// Restaura la base de una empresa desde un respaldo de esa misma base. Antes de tocar nada respalda lo que
    /// hay ahora en la base, para poder volver a ello.
    /// </summary>
    public static RestauracionHecha Restaurar(UsuarioSesion quien, int idEmpresa, string archivo)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        EmpresaDto empresa = ServicioEmpresas.Obtener(idEmpresa);
        string nombre = empresa.BaseDatos;
        // Only company bases are restored here, never the general base.
        if (string.Equals(nombre, ConfiguracionSql.NombreBaseGeneral, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La base general no se restaura desde aquí.");
        // A ] inside the name is doubled so the bracketed identifier cannot be closed early.
        string nombreEntreCorchetes = "[" + nombre.Replace("]", "]]") + "]";

        using var cn = new SqlConnection(ConfiguracionSql.CadenaServidor());
        cn.Open();

        // Antes de nada: que este usuario pueda restaurar. Falla claro aquí, no a media restauración.
        const string PUEDO = "SELECT CASE WHEN IS_SRVROLEMEMBER('sysadmin') = 1 OR IS_SRVROLEMEMBER('dbcreator') = 1 OR (SELECT owner_sid FROM sys.databases WHERE name = @b) = SUSER_SID() THEN 1 ELSE 0 END";
        using (var puedo = new SqlCommand(PUEDO, cn))
        {
            puedo.Parameters.AddWithValue("@b", nombre);
            // The CASE yields an int, so only a boxed 1 passes. The owner check lets a non-admin
            // restore a base it owns.
            if (puedo.ExecuteScalar() is not 1)
                throw new InvalidOperationException("El usuario de SQL Server de este equipo no tiene permiso de restaurar" +
                " bases (necesita ser sysadmin o dbcreator). Pídele a TI que lo haga o que le dé ese permiso.");
        }

        // Que el archivo sí sea de esta base: no se restaura nada de un respaldo de otra.
        using (var encabezado = new SqlCommand("RESTORE HEADERONLY FROM DISK = @a", cn) { CommandTimeout = 600 })
        {
            encabezado.Parameters.AddWithValue("@a", archivo);
            using SqlDataReader r = encabezado.ExecuteReader();
            // HEADERONLY returns one row per backup set in the file. Only the first set is
            // checked.
            if (!r.Read()) throw new InvalidOperationException("El archivo no trae ningún respaldo.");
            string baseDelRespaldo = r.GetString(r.GetOrdinal("DatabaseName"));
            if (!string.Equals(baseDelRespaldo, nombre, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Ese respaldo es de la base {baseDelRespaldo}, no de {nombre}. No se restaura.");
            // El tipo llega como número; 1 es un respaldo completo.
            if (Convert.ToInt32(r[r.GetOrdinal("BackupType")]) != 1)
                throw new InvalidOperationException("Ese archivo no es un respaldo completo.");
        }

        // Que el archivo esté íntegro. VERIFYONLY no restaura nada ni toca la base: revisa que el respaldo se pueda leer completo.
        using (var verificar = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @a", cn) { CommandTimeout = 3600 })
        {
            verificar.Parameters.AddWithValue("@a", archivo);
            try { verificar.ExecuteNonQuery(); }
            catch (SqlException ex) { throw new InvalidOperationException("El respaldo está dañado o incompleto: " + ex.Message); }
        }

        // Lo de ahora de la base, por seguridad, antes de tocarla.
        string carpeta = CarpetaRespaldos(cn);
        string cuando = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string antes = $"{carpeta.TrimEnd('\\')}\\{nombre}_antes_de_restaurar_{cuando}.bak";
        // If the source file already has this exact name, _2, _3 and so on are appended. Otherwise
        // INIT would overwrite the very file about to be restored.
        for (int intento = 2; string.Equals(antes, archivo, StringComparison.OrdinalIgnoreCase); intento++)
            antes = $"{carpeta.TrimEnd('\\')}\\{nombre}_antes_de_restaurar_{cuando}_{intento}.bak";
        using (var respaldar = new SqlCommand(
            "BACKUP DATABASE " + nombreEntreCorchetes + " TO DISK = @a WITH COPY_ONLY, INIT, NAME = @n", cn) { CommandTimeout = 3600 })
        {
            respaldar.Parameters.AddWithValue("@a", antes);
            respaldar.Parameters.AddWithValue("@n", $"XML Auditor Pro {nombre} antes de restaurar {cuando}");
            // If this backup fails, the base has not been touched yet.
            respaldar.ExecuteNonQuery();
        }

        // Dónde viven hoy los archivos de datos y de log de esta base: lo restaurado se mueve ahí, y no a las
        // rutas que traiga el respaldo.
        var donde = new Dictionary<int, string>();
        // In sys.master_files, type 0 is data and 1 is log. TryAdd keeps the lowest file_id of
        // each type.
        using (var viven = new SqlCommand("SELECT type, physical_name FROM sys.master_files WHERE database_id = DB_ID(@b) ORDER BY file_id", cn))
        {
            viven.Parameters.AddWithValue("@b", nombre);
            using SqlDataReader r = viven.ExecuteReader();
            while (r.Read()) donde.TryAdd(Convert.ToInt32(r[0]), r.GetString(1));
        }
        var clausulasMove = new List<string>();
        // Los nombres y las rutas van como parámetros, no pegados en el SQL.
        var mover = new List<SqlParameter> { new SqlParameter("@a", archivo) };
        using (var archivos = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @a", cn) { CommandTimeout = 600 })
        {
            archivos.Parameters.AddWithValue("@a", archivo);
            using SqlDataReader r = archivos.ExecuteReader();
            int indice = 0;
            while (r.Read())
            {
                string logico = r.GetString(r.GetOrdinal("LogicalName"));
                // Any type other than L is placed beside the current data file.
                bool log = r.GetString(r.GetOrdinal("Type")) == "L";
                // A file gets a MOVE only if its type has a current location. Example: with indice
                // 2 and current file Emp.mdf, the target becomes <nombre>_2.mdf in the same
                // folder.
                if (donde.TryGetValue(log ? 1 : 0, out string? destino))
                {
                    // Del tercer archivo en adelante se usa otro nombre, para que no choque con los primeros.
                    if (indice > 1) destino = Path.Combine(Path.GetDirectoryName(destino)!, $"{nombre}_{indice}{Path.GetExtension(destino)}");
                    clausulasMove.Add($"MOVE @l{indice} TO @f{indice}");
                    mover.Add(new SqlParameter($"@l{indice}", logico));
                    mover.Add(new SqlParameter($"@f{indice}", destino));
                    indice++;
                }
            }
        }

        // Se saca de línea con ROLLBACK IMMEDIATE: las conexiones abiertas a la base se cortan sin esperar.
        using var fueraDeLinea = new SqlCommand("USE master; ALTER DATABASE " + nombreEntreCorchetes + " SET OFFLINE WITH ROLLBACK IMMEDIATE", cn)
        { CommandTimeout = 600 };
        // USE master takes this connection out of the base so it can be set offline.
        fueraDeLinea.ExecuteNonQuery();
        // TIMEOUT de dos horas: una restauración grande no cabe en los 30 segundos por omisión.
        try
        {
            // REPLACE lets the restore overwrite the existing base of the same name.
            using var restaurar = new SqlCommand(
                "RESTORE DATABASE " + nombreEntreCorchetes + " FROM DISK = @a WITH REPLACE" + (clausulasMove.Count > 0 ? ", " + string.Join(", ", clausulasMove) : ""), cn)
            { CommandTimeout = 7200 };
            restaurar.Parameters.AddRange([.. mover]);
            restaurar.ExecuteNonQuery();
        }
        catch
        {
            // Si la restauración falla con la base ya fuera de línea, se vuelve a poner en línea o se queda inservible.
            try { using var volver = new SqlCommand("ALTER DATABASE " + nombreEntreCorchetes + " SET ONLINE", cn) { CommandTimeout = 600 }; volver.ExecuteNonQuery(); }
            catch (SqlException) { } // si tampoco se puede volver a poner en línea, se dice el error de la restauración, que es lo que importa
            // A bare throw rethrows the original restore error with its stack.
            throw;
        }

        // Las conexiones del pool a la base restaurada quedaron cortadas al sacarla de línea; se sueltan todas.
        SqlConnection.ClearAllPools();

        // Se aplican las migraciones que le falten a lo restaurado.
        using (var bdRestaurada = EmpresaDbContext.Crear(nombre)) bdRestaurada.Database.Migrate();

        // This is logged only when the restore and migrations succeed. The entry names the
        // pre-restore backup so it can be found again.
        BitacoraNegocio.Registrar(quien.Clave, "Restaurar", $"{empresa.Rfc} {nombre}: desde {archivo}; antes se respaldó en {antes}");
        return new RestauracionHecha(nombre, archivo, antes);
    }

    /// <summary>La carpeta de respaldos de la instancia: la predeterminada, la del registro o, si no, la de la base master.</summary>
    internal static string CarpetaRespaldos(SqlConnection cn)
    {
        // The fallbacks are tried in order: instance default path, then registry BackupDirectory,
        // then master's data folder.
        string? carpeta = LeerCarpetaRespaldos("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))");
        if (string.IsNullOrWhiteSpace(carpeta))
            carpeta = LeerCarpetaRespaldos("DECLARE @r nvarchar(4000); EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @r OUTPUT; SELECT @r");
        if (string.IsNullOrWhiteSpace(carpeta))
            carpeta = LeerCarpetaRespaldos("SELECT LEFT(physical_name, LEN(physical_name) - CHARINDEX('\\', REVERSE(physical_name))) FROM sys.master_files WHERE database_id = 1 AND file_id = 1");
        if (!string.IsNullOrWhiteSpace(carpeta)) return carpeta;
        throw new InvalidOperationException("No se pudo saber la carpeta de respaldos del SQL Server.");

        string? LeerCarpetaRespaldos(string sql)
        {
            try
            {
                using var consulta = new SqlCommand(sql, cn);
                // A NULL result is not a string, so it returns null and the next fallback is
                // tried.
                return consulta.ExecuteScalar() as string;
            }
            catch (SqlException) { return null; } // si la consulta no se puede, se sigue con la siguiente
        }
    }
}
