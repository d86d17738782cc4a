using System.Data;
using Core.Logging;
using Core.Storage;
using Core.Storage.Empresa;
using Core.Storage.General;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Contpaqi;

/// <summary>
/// Sincronización entre las empresas de Contpaqi y los ADD.
/// </summary>
public static partial class SincronizacionAdd
{
    private const string ClaveGuid = "Contpaqi.GuidAdd";
    private const string ClaveLeidoHasta = "Contpaqi.LeidoHasta";
    private const string ClaveRespaldoFallo = "Contpaqi.RespaldoFallo";
    private const string ClaveReintentoLectura = "Contpaqi.ReintentoLectura";
    private const string ClaveLecturaInicial = "Contpaqi.LecturaInicial";
    private const string ClaveRespaldo = "Contpaqi.Respaldo";
    private const int Lote = 1000;

    private const string ClaveEnvioActivo = "EnvioAdd.Activo";

    private const string ClaveEnvioDesde = "EnvioAdd.Desde";
    private const string ClaveLeerDesde = "LecturaAdd.Desde";
    private const string ClaveBasesIgnoradas = "Contpaqi.BasesIgnoradas";

    // Los catálogos leídos y desde cuándo.
    private static (DateTime Hecho, DatosCatalogos Datos)? _catalogos;

    private const string Autorizado = "Autorizado";

    /// <summary>Marca de lo que Comercial timbró.</summary>
    public const string InicioTimbradoPorComercial = "Comercial lo timbró";

    /// <summary>El envío 'Papelera'.</summary>
    public const string Papelera = "Papelera";

    private const string PapeleraVencida = "PapeleraVencida";

    /// <summary>Días que un documento se queda en Papelera.</summary>
    public const int DiasPapelera = 45;

    /// <summary>Cuántos retirados a la vez cuentan como baja masiva.</summary>
    public const int UmbralPapeleraMasiva = 20;

    private const string ClavePapeleraMasiva = "EnvioAdd.PapeleraMasiva";

    private const string ClaveUltimaVuelta = "EnvioAdd.UltimaVuelta";

    private static string ClaveDelEnlace(string clave, string enlace) => clave + "@" + Sufijo(enlace);

    /// <summary>
    /// Links of up to 60 characters, after trimming, are kept as they are. Longer ones become the
    /// first 40 characters, "#" and 12 hex characters of a SHA256 of the upper-cased link. For
    /// example, a 75-character link becomes 53 characters. The hashed part ignores case but the
    /// 40-character prefix does not.
    /// </summary>
    private static string Sufijo(string enlace)
    {
        enlace = enlace.Trim();
        if (enlace.Length <= 60) return enlace;
        // SHA256 y no string.GetHashCode: .NET no asegura que el hash de una cadena sea el mismo de una ejecución a la otra
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(enlace.ToUpperInvariant()))).Substring(0, 12);
        return enlace[..40] + "#" + hash;
    }

    /// <summary>Pasa las claves guardadas con el sufijo del enlace viejo al del nuevo; si la nueva ya existe, solo se borra la vieja.
    /// Con el mismo sufijo las claves ya son las del nuevo y no se tocan.</summary>
    public static void RenombrarClavesDeEnlace(string baseDatos, string viejo, string nuevo)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // El sufijo se quita de la clave tal cual quedó guardada (que ya pasó por 'Sufijo'), no se vuelve a calcular
        var sufijo = "@" + Sufijo(viejo);
        // The database filter may compare without regard to case, so the result is filtered again
        // with ordinal comparison to keep only keys that end with this exact suffix.
        var claves = db.Parametros.Where(p => p.Clave.EndsWith(sufijo)).ToList().Where(p => p.Clave.EndsWith(sufijo, StringComparison.Ordinal)).ToList();
        var sufijoNuevo = "@" + Sufijo(nuevo);
        if (claves.Count == 0 || sufijo == sufijoNuevo) return;

        var nuevas = claves.ToDictionary(p => p, p => p.Clave[..^sufijo.Length] + sufijoNuevo);
        var yaEstan = db.Parametros.Where(p => nuevas.Values.Contains(p.Clave)).Select(p => p.Clave).ToHashSet();
        // si la clave nueva ya está no se pisa, se borra la vieja
        foreach (var (p, clave) in nuevas.Where(x => !yaEstan.Contains(x.Value)))
            db.Parametros.Add(new ParametroEmpresa { Clave = clave, Valor = p.Valor });

        // Every old key is removed, including those whose new key already existed, so the value
        // already under the new link wins.
        db.Parametros.RemoveRange(claves);
        db.SaveChanges();
    }

    /// <summary>Pasa las claves sin sufijo de enlace a las del enlace principal.</summary>
    public static void MigrarClavesPorEnlace(string baseDatos, string enlacePrincipal)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        // Si ya estaba la del enlace se respeta la suya y se borra la heredada.
        var porNombre = db.Parametros.Where(p => ClavesPorEnlace.Contains(p.Clave)).ToList();
        if (porNombre.Count > 0)
        {
            // With a blank principal link the legacy values are deleted without being copied.
            if (!string.IsNullOrWhiteSpace(enlacePrincipal))
            {
                var nuevas = porNombre.Select(p => ClaveDelEnlace(p.Clave, enlacePrincipal)).ToList();
                var yaEstan = db.Parametros.Where(p => nuevas.Contains(p.Clave)).Select(p => p.Clave).ToHashSet();
                foreach (var p in porNombre.Where(p => !yaEstan.Contains(ClaveDelEnlace(p.Clave, enlacePrincipal))))
                    db.Parametros.Add(new ParametroEmpresa { Clave = ClaveDelEnlace(p.Clave, enlacePrincipal), Valor = p.Valor });
            }
            db.Parametros.RemoveRange(porNombre);
            db.SaveChanges();
        }

        // This runs even when there were no legacy keys to move.
        AsignarAddALotesViejos(db, enlacePrincipal);
    }

    #region Turno

    /// <summary>
    /// Uno a la vez: bloqueo exclusivo de sesión con <c>sp_getapplock</c>; <c>null</c> si no se obtiene dentro de la espera.
    /// </summary>
    public static IDisposable? Turno(string baseDatos, TimeSpan espera)
    {
        // The connection is not disposed here. With a session owner the lock lasts only while this
        // connection stays open, so it is handed to the returned object.
        var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        // The command timeout is 30 seconds longer than the lock wait, so the command does not
        // time out before sp_getapplock returns.
        using var cmd = new SqlCommand("sp_getapplock", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = (int)espera.TotalSeconds + 30 };
        cmd.Parameters.AddWithValue("@Resource", "XMLAuditorPro.Contpaqi");
        cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
        cmd.Parameters.AddWithValue("@LockOwner", "Session");
        cmd.Parameters.AddWithValue("@LockTimeout", (int)espera.TotalMilliseconds);
        var r = cmd.Parameters.Add("@r", SqlDbType.Int);
        r.Direction = ParameterDirection.ReturnValue;
        try { cmd.ExecuteNonQuery(); }
        catch { cn.Dispose(); throw; }

        // sp_getapplock returns 0 or 1 when the lock is granted and a negative value when it times
        // out or fails.
        if ((int)r.Value >= 0) return new TurnoSql(cn, "XMLAuditorPro.Contpaqi");
        // Without the lock the connection has nothing to hold, so it is closed.
        cn.Dispose();
        return null;
    }

    #endregion

    private static SqlConnection Conectar()
    {
        var cn = new SqlConnection(ConfiguracionSql.CadenaContpaqi());
        cn.Open();
        return cn;
    }

    #region Bases y timbrado

    /// <summary>Las empresas del directorio de Contpaqi, con los sistemas que las usan.</summary>
    public static List<BaseContabilidadDto> BasesDisponibles()
    {
        using var cn = Conectar();
        var basesCt = BasesCtPorAdd(cn);
        var sistemas = SistemasPorAdd(cn);
        var bases = new List<BaseContabilidadDto>();

        // El alias manda sobre el nombre de la empresa cuando está lleno.
        using (var cmd = new SqlCommand(
            "IF DB_ID('DB_Directory') IS NOT NULL\r\n" +
            "            SELECT d.GuidCompany, ISNULL(NULLIF(d.Alias, ''), d.NombreEmpresa), d.RFC, d.DB_DocumentsMetadata\r\n" +
            "            FROM DB_Directory.dbo.DatabaseDirectory d", cn))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                // When DB_Directory does not exist, the IF skips the SELECT, no rows are read and
                // the list comes back empty.
                var add = r.GetGuid(0);
                bases.Add(new BaseContabilidadDto(
                    "ADD:" + add,
                    r.IsDBNull(1) ? add.ToString() : r.GetString(1).Trim(),
                    r.IsDBNull(2) ? null : r.GetString(2).Trim().ToUpperInvariant(),
                    !r.IsDBNull(3),
                    NombresDeSistemas(sistemas.GetValueOrDefault(add, [])),
                    basesCt.GetValueOrDefault(add, new List<string>())));
            }

        return bases.OrderBy(x => x.Nombre).ToList();
    }

    /// <summary>Los sistemas en orden (Contabilidad, Comercial, Nóminas) unidos con " + "; "Sin sistema" si no hay ninguno.</summary>
    public static string NombresDeSistemas(IEnumerable<string> sistemas)
    {
        var orden = new[] { "Contabilidad", "Comercial", "Nóminas" };
        // Duplicates are dropped, and systems outside the three known ones sort after them
        // alphabetically. For example, ["Nóminas", "Contabilidad", "Nóminas"] gives "Contabilidad
        // + Nóminas".
        var nombres = sistemas.Distinct().OrderBy(x => Array.IndexOf(orden, x) is var i && i >= 0 ? i : 99).ThenBy(x => x).ToList();
        return nombres.Count == 0 ? "Sin sistema" : string.Join(" + ", nombres);
    }

    // Qué sistemas usan cada ADD, según las empresas de los catálogos.
    private static Dictionary<Guid, HashSet<string>> SistemasPorAdd(SqlConnection cn) =>
        LeerCatalogos(cn).Empresas.GroupBy(e => e.Add).ToDictionary(g => g.Key, g => g.Select(e => e.Sistema).ToHashSet());

    #endregion

    #region Ignoradas

    /// <summary>Las bases ignoradas, como <c>sistema|base</c>.</summary>
    public static HashSet<string> BasesIgnoradas()
    {
        // Any read or parse failure counts as no ignored databases.
        try
        {
            using var db = GeneralDbContext.Crear(null);
            var valor = db.Parametros.AsNoTracking()
                .FirstOrDefault(p => p.Clave == ClaveBasesIgnoradas)?.Valor;
            return valor == null ? [] : (System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(valor) ?? [])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is SqlException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return [];
        }
    }

    public static void IgnorarBase(string sistema, string baseDatos, bool ignorar)
    {
        using var db = GeneralDbContext.Crear(null);
        var fila = db.Parametros.FirstOrDefault(x => x.Clave == ClaveBasesIgnoradas);
        var valor = fila?.Valor;
        // A malformed stored value throws here instead of being treated as empty.
        var lista = (valor == null ? [] : System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(valor) ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var clave = sistema + "|" + baseDatos;
        if (ignorar) lista.Add(clave);
        else lista.Remove(clave);
        // The list is sorted so the same set is always stored as the same JSON.
        var json = System.Text.Json.JsonSerializer.Serialize(lista.OrderBy(x => x));
        if (fila == null) db.Parametros.Add(new Parametro { Clave = ClaveBasesIgnoradas, Valor = json });
        else fila.Valor = json;
        db.SaveChanges();

        OlvidarCatalogos();
    }

    /// <summary>
    /// Qué sistemas usan 'guidAdd', según las empresas de los catálogos.
    /// </summary>
    public static UsoAdd UsoDe(Guid guidAdd)
    {
        var sistemas = EmpresasDe(guidAdd).Select(e => e.Sistema).ToHashSet();
        return new UsoAdd(sistemas.Contains("Contabilidad"), sistemas.Contains("Comercial"), sistemas.Contains("Nóminas"));
    }

    /// <returns>
    /// Lo timbrado por Comercial y Nóminas para este ADD. La parte de un sistema es <c>null</c> si hay duda o si no se
    /// pudo leer, para no tomar 'no lo sé' por 'ninguno'.
    /// </returns>
    public static TimbradosAdd LeerTimbrados(SqlConnection cn, string rfc, Guid guidAdd, UsoAdd uso)
    {
        // Neither system uses this ADD, so the catalogs are not read.
        if (!uso.Comercial && !uso.Nominas) return TimbradosAdd.Ninguno;

        var c = Catalogos();
        var dudaComercial = HayDudaDeTimbrados("Comercial", rfc, c.Empresas, c.Fallas, c.Duenos, c.RfcPorAdd);
        // Null means in doubt and empty means nothing stamped. The loop below fills only the
        // systems that are not already null.
        Dictionary<Guid, string>? comercial = dudaComercial ? null : [];
        var dudaNominas = HayDudaDeTimbrados("Nóminas", rfc, c.Empresas, c.Fallas, c.Duenos, c.RfcPorAdd);
        HashSet<Guid>? nomina = dudaNominas ? null : [];
        // las empresas del RFC y las atadas a este ADD
        foreach (var (sistema, baseSistema) in EmpresasDelRfc(rfc).Select(e => (e.Sistema, e.Base)).Concat(EmpresasDe(guidAdd)).Where(e => e.Sistema is "Comercial" or "Nóminas").Distinct())
            try
            {
                if (sistema == "Comercial" && comercial != null)
                    foreach (var f in EspejoSistemas.LeerComercial(cn, baseSistema).Where(f => f.Rol == "Emitido"))
                        comercial.TryAdd(f.Uuid, f.Documento + " en " + baseSistema);
                else if (sistema == "Nóminas" && nomina != null)
                    nomina.UnionWith(EspejoSistemas.LeerNominas(cn, baseSistema).Select(f => f.Uuid));
            }
            catch (SqlException e)
            {
                Bitacora.Log.Warning(e, "No se pudo leer lo timbrado por {Sistema} en {Base}; lo emitido no se toca en esta vuelta", sistema, baseSistema);
                // One failed database voids the whole system's result, because a partial list
                // would read as "stamped none" for the databases that were not read. Once null,
                // the remaining databases of that system are skipped.
                if (sistema == "Comercial") comercial = null;
                else nomina = null;
            }
        return new TimbradosAdd(comercial, nomina);
    }

    /// <summary>
    /// Las empresas atadas a <paramref name="guidAdd"/>, como <c>(sistema, base)</c>.
    /// </summary>
    public static List<(string Sistema, string Base)> EmpresasDe(Guid guidAdd) =>
        Catalogos().Empresas.Where(e => e.Add == guidAdd).Select(e => (e.Sistema, e.Base)).ToList();

    /// <summary>Las empresas con este RFC.</summary>
    public static List<EmpresaContpaqi> EmpresasDelRfc(string rfc) =>
        Catalogos().Empresas.Where(e => string.Equals(e.Rfc, rfc.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Las lecturas de catálogos que fallaron.</summary>
    public static List<FallaCatalogo> FallasDeCatalogos() => Catalogos().Fallas;

    /// <summary>Las empresas leídas de los catálogos.</summary>
    public static List<EmpresaContpaqi> EmpresasDeCatalogos() => Catalogos().Empresas;

    /// <summary>Los dueños de ADD leídos de los catálogos.</summary>
    public static List<Dueno> DuenosDeCatalogos() => Catalogos().Duenos;

    /// <summary>Por qué no se pudo revisar si Comercial o Nóminas usan este ADD, o <c>null</c> si no hay duda.</summary>
    public static string? DudaDelAdd(Guid guidAdd)
    {
        var c = Catalogos();
        return Duda(guidAdd, c.Empresas, c.Fallas, c.Duenos);
    }

    /// <summary>
    /// Los ADD en duda para un sistema por sus fallas de lectura: vacío si no hay falla que cuente, <c>null</c> si no se
    /// conocen los dueños.
    /// </summary>
    public static HashSet<Guid>? AddsEnDuda(string sistema, IReadOnlyList<EmpresaContpaqi> empresas, IReadOnlyList<FallaCatalogo> fallas, IReadOnlyList<Dueno>? duenos)
    {
        if (!fallas.Any(f => f.Sistema == sistema && (f.Base != null || f.Mensaje != TodosDeSistema))) return [];
        // Unknown owners cannot narrow the doubt. Duda treats null as every ADD being in doubt.
        if (duenos == null) return null;

        var conocidas = empresas.Where(e => e.Sistema == sistema).Select(e => e.Add).ToHashSet();
        // An ADD is in doubt when its owner has no AddActivo and no company of this system was
        // read as linked to it.
        return duenos.Where(d => d.AddActivo == null && !conocidas.Contains(d.Add)).Select(d => d.Add).ToHashSet();
    }

    private static string? MotivoDuda(string que, IEnumerable<FallaCatalogo> fs, string efecto) =>
        $"No se pudo revisar si {que} usa este ADD (no se pudo leer " +
        $"{string.Join("; ", fs.Select(f => f.Base == null ? $"el catálogo de {f.Sistema}" : $"la empresa {f.Base} de {f.Sistema}: {f.Mensaje}"))}). " + efecto;

    /// <summary>
    /// Por qué no se pudo revisar si Comercial o Nóminas usan este ADD, o <c>null</c> si no hay duda.
    /// </summary>
    public static string? Duda(Guid guidAdd, IReadOnlyList<EmpresaContpaqi> empresas, IReadOnlyList<FallaCatalogo> todas, IReadOnlyList<Dueno>? duenos)
    {
        var fallas = new[] { "Comercial", "Nóminas" }
            .Where(s => AddsEnDuda(s, empresas, todas, duenos) is not { } ads || ads.Contains(guidAdd))
            .SelectMany(s => todas.Where(f => f.Sistema == s)).ToList();
        return fallas.Count > 0
            ? MotivoDuda("Comercial o Nóminas", fallas, "Lo recibido se sigue mandando; lo emitido espera hasta poder revisarlo.")
            : null;
    }

    #endregion
}
