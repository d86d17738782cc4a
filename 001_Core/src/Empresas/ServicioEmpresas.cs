using System.Text.RegularExpressions;
using Core.Logging;
using Core.Storage;
using Core.Storage.Empresa;
using Core.Storage.General;
using Core.Seguridad;
using Core.Cfdi;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Empresas;

/// <summary>Alta y consulta de empresas (catálogo en la base general).</summary>
public static partial class ServicioEmpresas
{
    /// <summary>
    /// 3–4 letters (Ñ and &amp; allowed), 6 digits and 3 alphanumerics: 3+6+3 = 12 characters for a
    /// legal entity, 4+6+3 = 13 for an individual.
    /// </summary>
    private static readonly Regex FormatoRfc = new(@"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}$");

    /// <summary>Asegura la base general (la migra si hace falta).</summary>
    public static void PrepararBaseGeneral()
    {
        // TurnoSql atraviesa procesos y máquinas: dos instancias no migran
        // la base general al mismo tiempo.
        using var turno = TurnoSql.Tomar(
            ConfiguracionSql.CadenaServidor(),
            "XMLAuditorPro.Migrar." + ConfiguracionSql.NombreBaseGeneral, TimeSpan.FromMinutes(3));

        // Runs inside the lock above, which is released only after this context is disposed.
        using var db = GeneralDbContext.Crear();
        db.Database.Migrate();
    }

    /// <summary>Lista de empresas (sin archivo, todo desde la base general).</summary>
    public static IReadOnlyList<EmpresaDto> Listar()
    {
        using var db = GeneralDbContext.Crear();
        return db.Empresas
            .AsNoTracking()
            .OrderBy(e => e.RazonSocial).ThenByDescending(e => e.Periodo)
            .Select(e => new EmpresaDto(e.Id, e.Rfc, e.RazonSocial, e.Periodo,
                e.BaseDatos, e.PeriodoDesde, e.PeriodoHasta, e.Cerrada, e.FechaAlta, e.BaseContabilidad))
            .ToList();
    }

    /// <summary>Empresa por Id (para refrescar después de migraciones).</summary>
    public static EmpresaDto Obtener(int id)
    {
        using var db = GeneralDbContext.Crear();
        var e = db.Empresas.AsNoTracking().FirstOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("La empresa ya no existe.");
        return new EmpresaDto(e.Id, e.Rfc, e.RazonSocial, e.Periodo,
            e.BaseDatos, e.PeriodoDesde, e.PeriodoHasta, e.Cerrada, e.FechaAlta, e.BaseContabilidad);
    }

    /// <summary>
    /// Da de alta una empresa: valida el RFC, le crea su base y registra el periodo 1.
    /// Si ya existe, no la duplica.
    /// </summary>
    public static EmpresaDto Alta(UsuarioSesion quien, string rfc, string razonSocial)
    {
        // Permission is checked before any input is validated or touched.
        ServicioUsuarios.ExigirAdministrador(quien);
        rfc = ValidarRfc(rfc);
        razonSocial = (razonSocial ?? "").Trim();
        if (razonSocial.Length == 0)
            throw new InvalidOperationException("Falta la razón social.");

        using var db = GeneralDbContext.Crear();
        // One catalog row per RFC. Extra periods are not created here, so any existing row blocks
        // a new alta.
        if (db.Empresas.Any(e => e.Rfc == rfc))
            throw new InvalidOperationException(
                $"La empresa {rfc} ya está dada de alta. Para separar años, abre un periodo nuevo desde Empresas.");

        var empresa = new Empresa
        {
            Rfc = rfc,
            RazonSocial = razonSocial,
            Periodo = 1,
            BaseDatos = NombreBaseLibre(db, rfc, 1),
            FechaAlta = DateTime.Now
        };
        // The database is created and migrated before the catalog row is saved. If the save fails,
        // the database stays behind and NombreBaseLibre will not reuse its name.
        CrearBase(empresa.BaseDatos);
        Cargas.OptimizadorEspacio.MarcarNueva(empresa.BaseDatos);
        db.Empresas.Add(empresa);
        db.SaveChanges();
        BitacoraNegocio.Registrar(quien.Clave, "Alta de empresa", $"{rfc} {razonSocial} → {empresa.BaseDatos}");

        // Read back through a fresh context to return the stored values.
        return Obtener(empresa.Id);
    }

    /// <summary>Cambia la razón social.</summary>
    public static void CambiarRazonSocial(UsuarioSesion quien, int id, string razonSocial)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        using var db = GeneralDbContext.Crear();
        var e = db.Empresas.Find(id)
            ?? throw new InvalidOperationException("La empresa ya no existe.");
        // Blank input throws before anything is changed.
        e.RazonSocial = string.IsNullOrWhiteSpace(razonSocial)
            ? throw new InvalidOperationException("Falta la razón social.")
            : razonSocial.Trim();
        db.SaveChanges();
    }

    /// <summary>Deja a la empresa con un solo enlace a CONTPAQi (o con ninguno).</summary>
    public static void ConfigurarContabilidad(UsuarioSesion quien, int id, string? baseContabilidad)
        => ConfigurarEnlaces(quien, id, string.IsNullOrWhiteSpace(baseContabilidad)
            ? Array.Empty<string>() : [baseContabilidad.Trim()]);

    /// <summary>
    /// Con qué sistemas CONTPAQi comparte la empresa, en orden de prioridad.
    /// En la tabla empresa se guarda solo el primero.
    /// </summary>
    public static List<string> Enlaces(string rfc)
    {
        using var db = GeneralDbContext.Crear();
        return db.EnlacesContpaqi.AsNoTracking().Where(e => e.Rfc == rfc)
            .OrderBy(e => e.Orden).ThenBy(e => e.Id).Select(e => e.Enlace).ToList();
    }

    /// <summary>
    /// Cambia los sistemas con que comparte la empresa (en orden de prioridad).
    /// Dos enlaces al mismo ADD cuentan como uno; en los periodos abiertos las
    /// claves de los enlaces que salen se pasan al nuevo del mismo ADD o se olvidan.
    /// </summary>
    public static void ConfigurarEnlaces(UsuarioSesion quien, int id, IReadOnlyList<string> enlaces)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        using var db = GeneralDbContext.Crear();
        var empresa = db.Empresas.Find(id)
            ?? throw new InvalidOperationException("La empresa ya no existe.");

        var nuevos = new List<string>();
        var guids = new HashSet<Guid>();
        // Blank and null entries are dropped. Validar may throw, which aborts before anything is
        // changed. Duplicates of the same ADD keep the first, and order is the priority.
        foreach (var enlace in enlaces.Select(e => e?.Trim() ?? "").Where(e => e.Length > 0))
        {
            var add = Contpaqi.SincronizacionAdd.Validar(enlace, empresa.Rfc);
            if (guids.Add(add.GuidAdd))
                nuevos.Add(enlace);
        }

        var hermanos = db.Empresas.Where(x => x.Rfc == empresa.Rfc).ToList();
        var antes = db.EnlacesContpaqi.Where(e => e.Rfc == empresa.Rfc).ToList();

        // Un enlace que sale se renombra al nuevo que apunta al mismo ADD, si lo hay
        var nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var viejo in antes.Select(a => a.Enlace)
                     .Where(a => !nuevos.Contains(a, StringComparer.OrdinalIgnoreCase)))
        {
            try
            {
                // If the outgoing link, or a candidate new link, cannot be resolved, the exception
                // is swallowed and no rename is recorded. Its keys are then forgotten in the loop
                // below.
                var guid = Contpaqi.SincronizacionAdd.Resolver(viejo).GuidAdd;
                // Only a new link that was not already configured can inherit an outgoing link's
                // keys. An existing link on the same ADD keeps its own keys, and the outgoing ones
                // are forgotten.
                var quedo = nuevos.FirstOrDefault(n =>
                    !antes.Any(a => a.Enlace.Equals(n, StringComparison.OrdinalIgnoreCase))
                    && Contpaqi.SincronizacionAdd.Resolver(n).GuidAdd == guid);
                if (quedo != null)
                    nombres[viejo] = quedo;
            }
            catch (Exception ex) when (ex is InvalidOperationException or SqlException or FormatException)
            { }
        }

        // Closed periods keep their keys untouched.
        foreach (var hermano in hermanos.Where(e => !e.Cerrada))
        {
            // The keys are moved to per-link storage before any rename or forget, so those steps
            // act on per-link keys in every open period.
            Contpaqi.SincronizacionAdd.MigrarClavesPorEnlace(hermano.BaseDatos, hermano.BaseContabilidad);

            // Los que salen: se mueven sus claves al nuevo del mismo ADD o se olvidan
            foreach (var viejo in antes.Select(a => a.Enlace)
                         .Where(a => !nuevos.Contains(a, StringComparer.OrdinalIgnoreCase)))
            {
                if (nombres.TryGetValue(viejo, out var quedo))
                    Contpaqi.SincronizacionAdd.RenombrarClavesDeEnlace(hermano.BaseDatos, viejo, quedo);
                else
                    Contpaqi.SincronizacionAdd.OlvidarEnvio(hermano.BaseDatos, viejo);
            }
        }
        // All rows are replaced, so Orden always runs 0..n-1 in list order. Example: ["A", "B"]
        // gets Orden 0 and 1.
        db.EnlacesContpaqi.RemoveRange(antes);
        db.EnlacesContpaqi.AddRange(nuevos.Select((e, i) =>
            new EnlaceContpaqi { Rfc = empresa.Rfc, Enlace = e, Orden = i }));
        // Every period, closed ones included, points at the first link, or at null when the list
        // is empty.
        foreach (var hermano in hermanos)
            hermano.BaseContabilidad = nuevos.FirstOrDefault();
        db.SaveChanges();

        // Sin esto los catálogos en memoria seguían con los enlaces viejos
        Contpaqi.SincronizacionAdd.OlvidarCatalogos();
        BitacoraNegocio.Registrar(quien.Clave, "CONTPAQi",
            $"{empresa.Rfc}: {(nuevos.Count == 0
                ? "ya no usa CONTPAQi" : "enlaces " + string.Join(", ", nuevos))}");
    }

    /// <summary>
    /// Quita los enlaces duplicados: dos sistemas que apuntan al mismo ADD son
    /// uno solo. Se deja el primero y se juntan ahí las claves de los demás
    /// (en bases abiertas; las cerradas no se tocan).
    /// </summary>
    public static void DepurarEnlacesRepetidos(string rfc)
    {
        using var db = GeneralDbContext.Crear();
        // El orden importa: de cada ADD se conserva el primero
        var enlaces = db.EnlacesContpaqi
            .Where(e => e.Rfc == rfc)
            .OrderBy(e => e.Orden).ThenBy(e => e.Id)
            .ToList();
        // With fewer than two links there is nothing to merge.
        if (enlaces.Count < 2)
            return;

        // Agrupar por el ADD real de cada enlace; los que no se pueden leer se dejan en paz
        var porAdd = new Dictionary<Guid, EnlaceContpaqi>();
        // Pairs of (link removed, link that absorbs its keys).
        var quitar = new List<(EnlaceContpaqi quien, EnlaceContpaqi rinde)>();
        foreach (var enlace in enlaces)
        {
            Guid guid;
            try { guid = Contpaqi.SincronizacionAdd.Resolver(enlace.Enlace).GuidAdd; }
            catch (Exception ex) when (ex is InvalidOperationException or SqlException or FormatException)
            { continue; }

            // Rows come ordered by Orden then Id, so the first link seen for an ADD is kept and
            // later ones merge into it.
            if (porAdd.TryGetValue(guid, out var ya)) quitar.Add((enlace, ya));
            else porAdd[guid] = enlace;
        }
        if (quitar.Count == 0)
            return;

        var hermanos = db.Empresas.Where(x => x.Rfc == rfc).ToList();

        // Lo juntado se mueve en las bases abiertas
        foreach (var hermana in hermanos.Where(e => !e.Cerrada))
            foreach (var (que, rinde) in quitar)
                Contpaqi.SincronizacionAdd.RenombrarClavesDeEnlace(hermana.BaseDatos, que.Enlace, rinde.Enlace);

        // Si el que pesaba desaparecía, la base en uso apuntaría a un enlace que ya no existe
        db.EnlacesContpaqi.RemoveRange(quitar.Select(r => r.quien));
        // Cannot throw. Each ADD in porAdd keeps one link that is not in quitar. The survivor is
        // the first remaining link by Orden, which may be a link that could not be resolved.
        // Example: A(g1), B(g1), C(g2) removes B, merges B into A and leaves A.
        var queda = enlaces.Except(quitar.Select(r => r.quien)).First().Enlace;
        foreach (var hermana in hermanos)
            hermana.BaseContabilidad = queda;
        db.SaveChanges();
        Contpaqi.SincronizacionAdd.OlvidarCatalogos();

        // Dejarlo en la bitácora y en el log
        foreach (var (que, rinde) in quitar)
        {
            // No session here, so the program's own name stands as the author.
            BitacoraNegocio.Registrar("XML Auditor Pro", "CONTPAQi",
                $"{rfc}: se juntó el enlace {que.Enlace} con {rinde.Enlace} (son el mismo ADD)");
            Bitacora.Log.Information("Enlace {Quitado} de {Rfc} juntado con {Queda}: mismo ADD",
                que.Enlace, rfc, rinde.Enlace);
        }
    }

    /// <summary>
    /// Quita un enlace cuyo ADD ya no usa ningún sistema: se olvida su envío
    /// en las bases abiertas y todos los periodos pasan a usar el primero
    /// de los enlaces que quedan.
    /// </summary>
    public static void QuitarEnlaceAbandonado(string rfc, string enlace)
    {
        using var db = GeneralDbContext.Crear();
        // Unknown link: nothing to do.
        var fila = db.EnlacesContpaqi.FirstOrDefault(e => e.Rfc == rfc && e.Enlace == enlace);
        if (fila == null)
            return;

        db.EnlacesContpaqi.Remove(fila);
        // Saved before calling Enlaces, which reads through its own context and would otherwise
        // still see the removed row.
        db.SaveChanges();

        // El primero de los que quedaron es el que usan todos los periodos
        var quedaron = Enlaces(rfc);
        foreach (var hermana in db.Empresas.Where(x => x.Rfc == rfc).ToList())
        {
            if (!hermana.Cerrada)
                Contpaqi.SincronizacionAdd.OlvidarEnvio(hermana.BaseDatos, enlace);
            // Null when no links remain.
            hermana.BaseContabilidad = quedaron.FirstOrDefault();
        }
        db.SaveChanges();

        // Cached catalogs are dropped so they are rebuilt without the removed link.
        Contpaqi.SincronizacionAdd.OlvidarCatalogos();
        BitacoraNegocio.Registrar("XML Auditor Pro", "CONTPAQi",
            $"{rfc}: se quitó solo el enlace {enlace}: ningún sistema usa ya ese ADD " +
            "y Comercial escribe en el de otro enlace (se activó la interfaz)");
        Bitacora.Log.Information("Enlace {Enlace} de {Rfc} quitado: ADD abandonado al activar la interfaz",
            enlace, rfc);
    }

    /// <summary>
    /// El envío a CONTPAQi se configura por enlace, en todos los periodos
    /// abiertos de la empresa.
    /// </summary>
    public static void ConfigurarEnvioContpaqi(UsuarioSesion quien, int id, string enlace,
        bool activo, DateTime desde, bool todo = false)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        using var db = GeneralDbContext.Crear();
        var emp = db.Empresas.Find(id) ?? throw new InvalidOperationException("La empresa ya no existe.");

        // Only open periods are changed. Closed periods keep their send settings.
        foreach (var hermana in db.Empresas.Where(x => x.Rfc == emp.Rfc && !x.Cerrada).ToList())
            Contpaqi.SincronizacionAdd.ConfigurarEnvio(hermana.BaseDatos, enlace, activo, desde, todo);

        BitacoraNegocio.Registrar(quien.Clave, "CONTPAQi",
            $"{emp.Rfc} ({Contpaqi.SincronizacionAdd.Nombre(enlace)}): " +
            (activo
                ? (todo ? "mandar a CONTPAQi lo que falte, de toda la historia"
                    : $"mandar a CONTPAQi lo que falte, con fecha desde el {desde:dd/MM/yyyy}")
                : "no mandar nada a CONTPAQi"));
    }

    /// <summary>La lectura de CONTPAQi, por enlace, en todos los periodos abiertos.</summary>
    public static void ConfigurarLecturaContpaqi(UsuarioSesion quien, int id, string enlace, bool todo, DateTime desde)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        using var db = GeneralDbContext.Crear();
        var emp = db.Empresas.Find(id) ?? throw new InvalidOperationException("La empresa ya no existe.");

        foreach (var hermana in db.Empresas.Where(x => x.Rfc == emp.Rfc && !x.Cerrada).ToList())
            Contpaqi.SincronizacionAdd.ConfigurarLectura(hermana.BaseDatos, enlace, todo, desde);

        BitacoraNegocio.Registrar(quien.Clave, "CONTPAQi",
            $"{emp.Rfc} ({Contpaqi.SincronizacionAdd.Nombre(enlace)}): traer de CONTPAQi " +
            (todo ? "toda la historia" : $"desde el {desde:dd/MM/yyyy}"));
    }

    public static Contpaqi.ConfiguracionLecturaAdd ConfiguracionLecturaContpaqi(int id, string enlace)
    {
        var emp = Obtener(id);
        // Same key migration as on Abrir, so reading the configuration works even for a period
        // that has not been opened since keys moved to per-link storage.
        Contpaqi.SincronizacionAdd.MigrarClavesPorEnlace(emp.BaseDatos, emp.BaseContabilidad);
        return Contpaqi.SincronizacionAdd.ConfiguracionLectura(emp.BaseDatos, enlace);
    }

    public static Contpaqi.ConfiguracionEnvioAdd ConfiguracionEnvioContpaqi(int id, string enlace)
    {
        var emp = Obtener(id);
        Contpaqi.SincronizacionAdd.MigrarClavesPorEnlace(emp.BaseDatos, emp.BaseContabilidad);
        return Contpaqi.SincronizacionAdd.ConfiguracionEnvio(emp.BaseDatos, enlace);
    }

    /// <summary>
    /// El nombre propio más frecuente en los CFDI (el emisor en los emitidos,
    /// el receptor en los recibidos); null si no hay.
    /// </summary>
    public static string? NombreEnXml(int id)
    {
        using var db = EmpresaDbContext.Crear(Obtener(id).BaseDatos);
        // The issuer name for issued invoices, the receiver name for received ones. Ties between
        // equally frequent names have no fixed winner.
        return db.Comprobantes.AsNoTracking().Select(c => c.Emitido ? c.NombreEmisor : c.NombreReceptor)
            .Where(n => n != "").GroupBy(n => n).OrderByDescending(g => g.Count()).Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>Abre una empresa: migra su base y la deja lista.</summary>
    public static EmpresaDto Abrir(int id)
    {
        var emp = Obtener(id);

        // Lock on the company database itself. Migration and the follow-up steps run under it, so
        // two instances never run them together. DepurarEnlacesRepetidos runs after the lock is
        // released.
        using (TurnoSql.Tomar(ConfiguracionSql.CadenaEmpresa(emp.BaseDatos), "XMLAuditorPro.Migrar",
            TimeSpan.FromMinutes(3)))
        {
            using (var db = EmpresaDbContext.Crear(emp.BaseDatos))
                db.Database.Migrate();

            // Reprocesa lo que haga falta
            ServicioReproceso.ActualizarSiHaceFalta(emp.BaseDatos);

            // Huérfanas que ya llegaron con su XML: no se quedan sin revisar
            Consultas.ServicioConsultas.ObservarNotasHuerfanasYaCargadas(emp.BaseDatos);

            // Separa los comprobantes de extranjeros
            Cargas.ServicioCargas.SepararExtranjeros(emp.BaseDatos);

            // Claves guardadas por enlace
            Contpaqi.SincronizacionAdd.MigrarClavesPorEnlace(emp.BaseDatos, emp.BaseContabilidad);
        }

        // Junta los enlaces que apuntan al mismo ADD; si falla, solo queda en el log
        try { DepurarEnlacesRepetidos(emp.Rfc); }
        catch (Exception ex) { Bitacora.Log.Warning(ex, "No se pudieron revisar los enlaces repetidos de {Rfc}", emp.Rfc); }

        return Obtener(id);
    }

    /// <summary>Valida y normaliza un RFC mexicano.</summary>
    public static string ValidarRfc(string rfc)
    {
        // Null becomes empty, fails the pattern and throws. Lowercase input is accepted after
        // upper-casing.
        rfc = (rfc ?? "").Trim().ToUpperInvariant();
        if (!FormatoRfc.IsMatch(rfc))
            throw new InvalidOperationException("El RFC no tiene un formato válido (12 caracteres persona moral, 13 persona física).");
        return rfc;
    }

    /// <summary>Crea la base de una empresa y la deja migrada.</summary>
    internal static void CrearBase(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        db.Database.Migrate();
        ServicioReproceso.ActualizarSiHaceFalta(baseDatos);
    }

    /// <summary>Busca un nombre de base libre (+B, +C... si ya existe).</summary>
    internal static string NombreBaseLibre(GeneralDbContext db, string rfc, int periodo)
    {
        // Ñ y & no son letra ni dígito en SQL Server sin comillas
        var seguro = rfc.Replace('Ñ', 'N').Replace("&", "Y");
        var basePropuesta = ConfiguracionSql.NombreBaseEmpresa(seguro, periodo);
        var candidato = basePropuesta;
        char letra = 'B';

        // Checks both the catalog and the server, so a database left behind without a catalog row
        // is skipped too. Example: if X and XB are taken, the result is XC.
        while (db.Empresas.Any(e => e.BaseDatos == candidato) || ExisteBase(candidato))
        {
            candidato = $"{basePropuesta}{letra}";
            letra++;
        }

        return candidato;
    }

    private static bool ExisteBase(string nombre)
    {
        using var cn = new SqlConnection(ConfiguracionSql.CadenaServidor());
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @n";
        cmd.Parameters.AddWithValue("@n", nombre);
        // COUNT(*) returns int, so the cast matches the scalar type.
        return (int)cmd.ExecuteScalar()! > 0;
    }
}
