using System.Collections.Concurrent;
using System.Data;
using Core.Logging;
using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

/// <summary>La lectura de qué toca aquí.</summary>
public static partial class SincronizacionAdd
{
    /// <summary>
    /// Lo que <b>de verdad</b> falta bajar, para que el Servicio no jale por nada.
    /// </summary>
    public static string MotivoEmitidoEnEspera(Guid guidAdd, string rfc)
    {
        var uso = UsoDe(guidAdd);
        // A non-writable ADD never reports a pending reason.
        if (!uso.SePuedeEscribir) return null;
        // ADD a medias: no hay nada que jalar todavía.
        var duda = DudaDelAdd(guidAdd);
        if (duda != null) return duda;
        var d = Catalogos();
        string motivo = null;
        // Comercial is checked first. Nóminas is checked only when Comercial gives nothing, so at
        // most one reason is returned.
        if (uso.Comercial) motivo = MotivoPendiente("Comercial", rfc, d);
        if (motivo is null && uso.Nominas) motivo = MotivoPendiente("Nóminas", rfc, d);
        return motivo;
    }

    /// <summary>
    /// La duda de Contabilidad para un ADD, con los catálogos del servidor ya leídos.
    /// </summary>
    public static string DudaDeContabilidad(Guid guidAdd)
    {
        var d = Catalogos();
        return DudaContabilidad(guidAdd, d.Empresas, d.Fallas, d.Duenos);
    }

    /// <summary>
    /// La prueba aparte de su lectura, para probarla sin una instancia Contabilidad que
    /// leer.
    /// </summary>
    public static string DudaContabilidad(Guid guidAdd, IReadOnlyList<EmpresaContpaqi> empresas,
        IReadOnlyList<FallaCatalogo> todas, IReadOnlyList<Dueno> duenos)
    {
        var enDuda = AddsEnDuda("Contabilidad", empresas, todas, duenos);
        // Returns the reason when the set is null or contains this ADD. An ADD outside a known set
        // gets null.
        return enDuda != null && !enDuda.Contains(guidAdd) ? null : MotivoDuda("Contabilidad",
            todas.Where(f => f.Sistema == "Contabilidad"), "Lo que falta en este ADD espera hasta poder revisarlo.");
    }

    /// <summary>
    /// ¿Le tocó una duda a ESTE RFC en Timbrados o Nómina?
    /// </summary>
    public static bool HayDudaDeTimbrados(string sistema, string rfc, IReadOnlyList<EmpresaContpaqi> empresas,
        IReadOnlyList<FallaCatalogo> todas, IReadOnlyList<Dueno> duenos, IReadOnlyDictionary<Guid, string> rfcPorAdd)
    {
        var enDuda = AddsEnDuda(sistema, empresas, todas, duenos);
        // A null set of ADDs in doubt counts as doubt for every RFC. An ADD whose RFC is not in
        // rfcPorAdd also counts, because it cannot be ruled out.
        return enDuda is null || enDuda.Any(a => !rfcPorAdd.TryGetValue(a, out var r) ||
            string.Equals(r, rfc.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static DatosCatalogos Catalogos()
    {
        lock (CandadoEmpresas)
        {
            // The catalogs are reused for 10 minutes. The read happens inside the lock, so
            // concurrent callers wait for a single read instead of each hitting the server.
            if (_catalogos is not { } c || DateTime.Now - c.Hecho > TimeSpan.FromMinutes(10))
            {
                using var cn = Conectar();
                c = (DateTime.Now, LeerCatalogos(cn));
                _catalogos = c;
            }
            return c.Datos;
        }
    }

    /// <summary>
    /// Olvida los catálogos leídos: la próxima consulta los vuelve a leer.
    /// </summary>
    public static void OlvidarCatalogos()
    { lock (CandadoEmpresas) _catalogos = null; }

    /// <summary>
    /// Lee las empresas de Contabilidad, Comercial y Nóminas del servidor, junto con los
    /// dueños y el directorio de DB_Directory.
    /// </summary>
    private static DatosCatalogos LeerCatalogos(SqlConnection cn)
    {
        var empresas = new List<EmpresaContpaqi>();
        var fallas = new List<FallaCatalogo>();
        var ignoradas = BasesIgnoradas();
        void Leer(string sistema, string catalogo, string consultaBases, Func<string, string> consultaEmpresa)
        {
            var encontradas = new List<string>();
            try
            {
                // The IF DB_ID guard returns no rows when the catalog database does not exist,
                // instead of raising an error.
                using var cmd = new SqlCommand("IF DB_ID('" + catalogo + "') IS NOT NULL " + consultaBases, cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    if (!rd.IsDBNull(0) && rd.GetString(0).Trim() is { Length: > 0 } n) encontradas.Add(n);
            }
            catch (SqlException ex)
            {
                // When the list of databases itself fails, the failure has no database name and
                // the whole program is skipped.
                fallas.Add(new FallaCatalogo(sistema, null, ex.Message, false));
                return;
            }
            // Comparison ignores case, so a database listed twice is read only once.
            foreach (var bd in encontradas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // A closing bracket is doubled inside the brackets. For example, a]b becomes
                    // [a]]b].
                    var consulta = consultaEmpresa("[" + bd.Replace("]", "]]") + "]");
                    using (var probar = new SqlCommand(
                        "SELECT CASE WHEN DB_ID(@b) IS NULL THEN 0 WHEN DATABASEPROPERTYEX(@b, 'Status') = 'ONLINE' THEN 1 ELSE 2 END", cn))
                    {
                        probar.Parameters.AddWithValue("@b", bd);
                        // The state is 0 when no database has that name, 1 when it is ONLINE, and
                        // 2 when it exists but is not online.
                        int estado = Convert.ToInt32(probar.ExecuteScalar());
                        // Base de ARCHIVO o de operación vieja: no se ofrece.
                        if (estado == 0 && ignoradas.Contains(sistema + '|' + bd)) continue;
                        // El catálogo la menciona, pero no se le puede pegar nada: se avisa.
                        if (estado != 1)
                        {
                            // The last argument is true only for the missing-database case, so it
                            // separates "not there" from "not reachable".
                            fallas.Add(new FallaCatalogo(sistema, bd, estado == 0
                                ? "el catálogo la menciona pero no hay una base con ese nombre en el servidor"
                                : "la base no está en línea (restaurándose o fuera de línea)", estado == 0));
                            continue;
                        }
                    }
                    using var q = new SqlCommand(consulta, cn);
                    using var rd = q.ExecuteReader();
                    // Only the first row of the parameters table is used. A null result from
                    // LeerEmpresa adds nothing.
                    if (rd.Read() && LeerEmpresa(sistema, bd, rd) is { } e) empresas.Add(e);
                }
                catch (SqlException ex)
                {
                    fallas.Add(new FallaCatalogo(sistema, bd, ex.Message, false));
                }
            }
        }
        // Contabilidad: las bases de la lista de empresas de GeneralesSQL, por su alias.
        Leer("Contabilidad", "GeneralesSQL",
            "SELECT AliasBDD FROM GeneralesSQL.dbo.ListaEmpresas WHERE Nombre NOT LIKE '%Predeterminada%'",
            b => "SELECT TOP 1 CAST(GuidDSL AS nvarchar(64)), RFC, CAST(GuidEmpresa AS nvarchar(64)) FROM " + b + ".dbo.Parametros");
        // Comercial: cada empresa ES una base, y su nombre es la última carpeta de su ruta de datos.
        Leer("Comercial", "CompacWAdmin",
            "SELECT RIGHT(R.Ruta, CHARINDEX('\\', REVERSE(R.Ruta) + '\\') - 1) FROM CompacWAdmin.dbo.Empresas\r\n              CROSS APPLY (SELECT CASE WHEN RIGHT(RTRIM(CRUTADATOS), 1) = '\\' THEN LEFT(RTRIM(CRUTADATOS), LEN(RTRIM(CRUTADATOS)) - 1)\r\n                                       ELSE RTRIM(CRUTADATOS) END) R(Ruta) -- la ruta puede terminar en \\ (auditoría 2026-10-21)\r\n              WHERE CIDEMPRESA <> 1 AND CNOMBREEMPRESA NOT LIKE '%Predeterminada%'",
            b => "SELECT TOP 1 CAST(CGUIDDSL AS nvarchar(64)), CRFCEMPRESA, CAST(CGUIDEMPRESA AS nvarchar(64)) FROM " + b + ".dbo.admParametros");
        // Nóminas: las empresas registradas en nomGenerales.
        try
        {
            // The RFC column is assembled from its three parts. For example, "ABC" + "850102" +
            // "A1B" gives "ABC850102A1B", which is 12 characters. A missing date or homoclave
            // leaves it short, and the length check below flags that.
            using var cmd = new SqlCommand("IF DB_ID('nomGenerales') IS NOT NULL SELECT RutaEmpresa, GUIDDSL, RTRIM(RFC) + ISNULL(FORMAT(FechaConstitucion, 'yyMMdd'), '') + RTRIM(ISNULL(Homoclave, '')), GUIDEmpresa FROM nomGenerales.dbo.NOM10000 WHERE IDEmpresa <> 1 AND NombreEmpresa NOT LIKE '%Predeterminada%'", cn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (!rd.IsDBNull(0) && rd.GetString(0).Trim() is { Length: > 0 } ruta &&
                    Guid.TryParse(Convert.ToString(rd[1])!, out var g))
                {
                    // Una fila que llega sin los 12 o 13 caracteres de su RFC es un pendiente
                    // de datos y se dice cuál es, una sola vez.
                    var rfc = (rd.IsDBNull(2) ? "" : rd.GetString(2)).Trim().ToUpperInvariant();
                    // The TryAdd on the static NominasSinRfc set makes the warning appear once per
                    // path for the life of the process. The row is still added with its short RFC.
                    if (rfc.Length is < 12 or > 13 && NominasSinRfc.TryAdd(ruta, 0))
                        Bitacora.Log.Warning("La empresa {Base} de Nóminas tiene el RFC incompleto ({Rfc}): revisa su fecha de constitución y homoclave en Nóminas", ruta, rfc);
                    empresas.Add(new EmpresaContpaqi("Nóminas", ruta, g, rfc,
                        Guid.TryParse(Convert.ToString(rd[3])!, out var eg) ? eg : null));
                }
            }
        }
        catch (SqlException ex) { fallas.Add(new FallaCatalogo("Nóminas", null, ex.Message, false)); }
        // Los dueños de cada empresa, leídos una sola vez y compartidos por los tres programas.
        List<Dueno> duenos = null;
        try
        {
            using var cmd = new SqlCommand("IF OBJECT_ID('DB_Directory.dbo.Owners') IS NOT NULL\r\n                SELECT GuidOwner, GuidCompany, ApplicationType FROM DB_Directory.dbo.Owners", cn);
            using var rd = cmd.ExecuteReader();
            // The list is created only once the query has run. If that query throws, duenos stays
            // null, which tells "could not read" apart from "no owners".
            duenos = new List<Dueno>();
            while (rd.Read())
                if (!rd.IsDBNull(0) && !rd.IsDBNull(1))
                {
                    var prog = (rd.IsDBNull(2) ? "" : rd.GetString(2)).Trim().ToUpperInvariant();
                    // The three known types are mapped to the names the catalogs use. Any other
                    // value passes through trimmed and uppercased.
                    duenos.Add(ConAddActivo(new Dueno(rd.GetGuid(0), rd.GetGuid(1), prog is "COMERCIAL" ? "Comercial" : prog is "NOMINAS" ? "Nóminas" : prog is "CONTABILIDAD" ? "Contabilidad" : prog), empresas));
                }
        }
        catch (SqlException ex) { Bitacora.Log.Warning(ex, "No se pudo leer DB_Directory.Owners"); }
        var rfcPorAdd = new Dictionary<Guid, string>();
        try
        {
            using var cmd = new SqlCommand("IF DB_ID('DB_Directory') IS NOT NULL SELECT GuidCompany, RFC FROM DB_Directory.dbo.DatabaseDirectory", cn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (!rd.IsDBNull(0)) rfcPorAdd[rd.GetGuid(0)] = (rd.IsDBNull(1) ? "" : rd.GetString(1)).Trim().ToUpperInvariant();
        }
        catch (SqlException ex) { Bitacora.Log.Warning(ex, "No se pudo leer DB_Directory.DatabaseDirectory"); }
        return new DatosCatalogos(empresas, fallas, duenos, rfcPorAdd);
    }

    /// <summary>
    /// Las bases CT en línea de ESTA instancia, agrupadas por su GuidDSL: <b>no siempre
    /// la que trae su nombre</b>. Un mismo ADD puede tener más de una.
    /// </summary>
    private static Dictionary<Guid, List<string>> BasesCtPorAdd(SqlConnection cn)
    {
        // UNO a UNO: una base sin Parametros no tumba la lectura de las demás.
        var porAdd = new Dictionary<Guid, List<string>>();
        var nombres = new List<string>();
        // State 0 is ONLINE, so restoring or offline databases are never read.
        using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE name LIKE 'ct%' AND state = 0 ORDER BY name", cn))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) nombres.Add(rd.GetString(0));
        foreach (var nombre in nombres)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT TOP 1 CAST(GuidDSL AS nvarchar(64)) FROM [" + nombre.Replace("]", "]]") + "].dbo.Parametros", cn);
                // A null scalar becomes an empty string, fails TryParse, and the database is
                // skipped.
                if (Guid.TryParse(Convert.ToString(cmd.ExecuteScalar()), out var g))
                    (porAdd.TryGetValue(g, out var l) ? l : porAdd[g] = l = new()).Add(nombre);
            }
            catch (SqlException) { /* una sin Parametros o adjunta vieja no cuenta */ }
        }
        return porAdd;
    }

    public static string BaseContabilidadDe(string enlace)
    {
        if (string.IsNullOrWhiteSpace(enlace)) return null;
        // Un enlace de Contabilidad se entrega tal cual; uno "ADD:" se busca por su GuidDSL.
        if (!enlace.StartsWith("ADD:", StringComparison.OrdinalIgnoreCase)) return enlace;
        // Only successful lookups are cached, so an ADD link with no database is looked up again
        // on every call.
        if (CtDeEnlace.TryGetValue(enlace, out var hallada)) return hallada;
        try
        {
            using var cn = Conectar();
            // A link that is not a valid GUID after "ADD:" throws FormatException and yields null.
            var g = Guid.Parse(enlace["ADD:".Length..]);
            // Names are read in name order, so when one GuidDSL has several databases the
            // alphabetically first one is taken.
            var encontrada = BasesCtPorAdd(cn).GetValueOrDefault(g)?.FirstOrDefault();
            if (encontrada != null) CtDeEnlace[enlace] = encontrada;
            return encontrada;
        }
        catch (Exception ex) when (ex is SqlException or FormatException) { return null; }
    }

    /// <summary>
    /// El primero de los enlaces que lleva a una base de Contabilidad, o null.
    /// </summary>
    public static string EnlaceConContabilidad(IEnumerable<string> enlaces)
        => enlaces.FirstOrDefault(e => BaseContabilidadDe(e) != null);

    /// <summary>
    /// Trae de la base de Contabilidad de un ADD el catálogo de pólizas y lo
    /// guarda en su espejo. Devuelve las pólizas que trajo.
    /// </summary>
    public static int ActualizarEspejoPolizas(string baseDatos, string enlace)
    {
        // Las pólizas NACEN en la base de Contabilidad: se toma esa aunque el enlace sea
        // de Comercial.
        if (!ConfiguracionSql.InstanciasSeparadas) return 0;
        var baseDest = BaseContabilidadDe(enlace);
        if (baseDest == null) return 0;
        var tabla = new DataTable();
        foreach (var (columna, tipo) in new[] { ("Uuid", typeof(Guid)), ("Texto", typeof(string)), ("Ejercicio", typeof(int)), ("Periodo", typeof(int)), ("TipoPol", typeof(int)), ("Folio", typeof(int)) })
            tabla.Columns.Add(columna, tipo);
        // El nombre viene del servidor, pero se cotiza igual.
        string bd = "[" + baseDest.Replace("]", "]]") + "]";
        using (var cn = Conectar())
        using (var cmd = new SqlCommand(
            $"SELECT DISTINCT TRY_CONVERT(uniqueidentifier, a.UUID), CONCAT(t.Nombre, ' ', p.Folio, ' · ', RIGHT('0' + CONVERT(varchar(2), p.Periodo), 2), '/', p.Ejercicio), " +
            $"p.Ejercicio, p.Periodo, p.TipoPol, p.Folio FROM {bd}.dbo.AsocCFDIs a LEFT JOIN {bd}.dbo.MovimientosPoliza m ON m.Guid = a.GuidRef " +
            $"JOIN {bd}.dbo.Polizas p ON p.Guid = a.GuidRef OR p.Id = m.IdPoliza LEFT JOIN {bd}.dbo.TiposPolizas t ON t.Id = p.TipoPol " +
            "WHERE TRY_CONVERT(uniqueidentifier, a.UUID) IS NOT NULL", cn) { CommandTimeout = 600 })
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // El texto del espejo admite 120 caracteres.
                var texto = rd.GetString(1);
                // Text longer than 120 characters is cut to its first 120.
                tabla.Rows.Add(rd.GetGuid(0), texto != null && texto.Length > 120 ? texto[..120] : texto,
                    Convert.ToInt32(rd[2]), Convert.ToInt32(rd[3]), Convert.ToInt32(rd[4]), Convert.ToInt32(rd[5]));
            }
        }

        // El espejo vive en la base de la empresa: se reemplaza completo en una transacción.
        using var cnEspejo = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cnEspejo.Open();
        using var tx = cnEspejo.BeginTransaction();
        // The delete and the bulk copy share one transaction. If the copy throws, tx is disposed
        // without Commit, so the delete is rolled back and the mirror keeps its previous rows.
        new SqlCommand("DELETE FROM Contpaqi.Polizas", cnEspejo, tx).ExecuteNonQuery();
        using (var bulk = new SqlBulkCopy(cnEspejo, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "Contpaqi.Polizas", BulkCopyTimeout = 600 })
        {
            // Columns are mapped by name, so the column order of the destination table does not
            // matter.
            foreach (DataColumn col in tabla.Columns) bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
            bulk.WriteToServer(tabla);
        }
        tx.Commit();
        // This is the number of rows read. It is 0 when instances are not separate or when no
        // accounting database was found.
        return tabla.Rows.Count;
    }

    /// <summary>
    /// Nombre para que el contador lo reconozca. LEÍDO, no adivinado: se resuelve el
    /// enlace contra el servidor y, si no se puede, se devuelve el enlace tal cual.
    /// </summary>
    public static string Nombre(string enlace)
    {
        try { using var cn = Conectar(); return CargadorAdd.Resolver(cn, enlace).BaseContabilidad; }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or FormatException) { return enlace; }
    }

    /// <summary>
    /// Las bases de Contabilidad en línea del servidor, con su nombre, su RFC y si su
    /// GuidDSL está en el directorio.
    /// </summary>
    public static List<BaseContabilidadDto> BasesContabilidadAntes()
    {
        using var cn = Conectar();
        // El nombre de cada base según la lista de empresas de Contabilidad.
        var nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var q1 = new SqlCommand("IF DB_ID('GeneralesSQL') IS NOT NULL SELECT AliasBDD, Nombre FROM GeneralesSQL.dbo.ListaEmpresas", cn))
        using (var r1 = q1.ExecuteReader())
            while (r1.Read())
                if (!r1.IsDBNull(0)) nombres[r1.GetString(0)] = r1.IsDBNull(1) ? r1.GetString(0) : r1.GetString(1);
        // Solo las que ya están en línea (STATE 0).
        var bases = new List<string>();
        using (var q2 = new SqlCommand("SELECT name FROM sys.databases WHERE name LIKE 'ct%' AND state = 0 ORDER BY name", cn))
        using (var r2 = q2.ExecuteReader())
            while (r2.Read()) bases.Add(r2.GetString(0));
        var resultado = new List<BaseContabilidadDto>();
        foreach (var bd in bases)
        {
            try
            {
                using var q3 = new SqlCommand("SELECT TOP 1 RFC, CAST(GuidDSL AS nvarchar(64)) FROM [" + bd.Replace("]", "]]") + "].dbo.Parametros", cn);
                using var r3 = q3.ExecuteReader();
                if (!r3.Read()) continue;
                string rfc = r3.IsDBNull(0) ? null : r3.GetString(0).Trim().ToUpperInvariant();
                string dsl = r3.IsDBNull(1) ? null : r3.GetString(1);
                // The reader has to be closed before q4 runs on the same connection.
                r3.Close();
                bool enDirectorio = false;
                if (Guid.TryParse(dsl, out var gb))
                {
                    using var q4 = new SqlCommand("IF DB_ID('DB_Directory') IS NOT NULL SELECT COUNT(*) FROM DB_Directory.dbo.DatabaseDirectory WHERE GuidCompany = @g ELSE SELECT 0", cn);
                    q4.Parameters.AddWithValue("@g", gb.ToString());
                    enDirectorio = Convert.ToInt32(q4.ExecuteScalar()) > 0;
                }
                // A database missing from the list is shown under its own database name.
                resultado.Add(new BaseContabilidadDto(bd, nombres.GetValueOrDefault(bd, bd), rfc, enDirectorio, "", null));
            }
            catch (SqlException) { /* una sin Parametros no cuenta */ }
        }
        // Results are sorted by display name, not by database name.
        return resultado.OrderBy(x => x.Nombre).ToList();
    }

    /// <summary>
    /// Datos de la empresa de Contabilidad de un ADD (base, RFC y Guids).
    /// </summary>
    public static EmpresaAdd Resolver(string baseContabilidad)
    {
        using var cn = Conectar();
        return CargadorAdd.Resolver(cn, baseContabilidad);
    }

    public static bool Existe(string baseContabilidad)
    {
        try
        {
            using var cn = Conectar();
            // La base del enlace exacta.
            if (!baseContabilidad.StartsWith("ADD:", StringComparison.OrdinalIgnoreCase))
            {
                using var probar = new SqlCommand("SELECT HAS_DBACCESS(@b)", cn);
                probar.Parameters.AddWithValue("@b", baseContabilidad);
                // HAS_DBACCESS returns NULL for a database that does not exist. That is not an
                // int, so it returns false.
                if (probar.ExecuteScalar() is not int acceso || acceso != 1) return false;
            }
            // Resolver la base ESCRIBIBLE (la copia vigente) antes de comprobar Adds.
            var e = CargadorAdd.Resolver(cn, baseContabilidad);
            // Access is checked on the metadata database of the resolved company, not on the link.
            using var c = new SqlCommand("SELECT HAS_DBACCESS(@m)", cn);
            c.Parameters.AddWithValue("@m", e.DocumentosMetadata);
            return c.ExecuteScalar() is int n && n == 1;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Confirma que la base de Contabilidad declarada en el enlace es del RFC
    /// que el usuario escogió. Si no, aborta el cambio: el par no pertenece.
    /// </summary>
    public static EmpresaAdd Validar(string baseContabilidad, string rfcEmpresa)
    {
        var e = Resolver(baseContabilidad);
        // The chosen RFC is trimmed and compared ignoring case, and a mismatch throws.
        if (!e.Rfc.Equals(rfcEmpresa.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"La empresa de Contabilidad {baseContabilidad} tiene el RFC {e.Rfc}, no {rfcEmpresa}.");
        return e;
    }
}
