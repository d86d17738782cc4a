/*
 * Manages application user accounts in the general database: creating the first administrator,
 * signing in, unlocking, listing, creating and editing users, and setting passwords. Every public
 * method opens its own GeneralDbContext, so calls share nothing but the database rows and the
 * audit entries written through BitacoraNegocio. A password is stored as a PBKDF2-SHA256 hash with
 * its own salt and iteration count, and an empty hash means the user has no password.
 * Administrative operations first check the caller's session with ExigirAdministrador, then
 * validate the role and permissions before touching the database. Company assignments are
 * rewritten after the user row is saved.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Consultas;
using Core.Storage;
using Core.Storage.General;
using Microsoft.EntityFrameworkCore;

namespace Core.Seguridad;

/// <summary>
/// Usuarios de la aplicación: la misma base para todos, donde el administrador
/// da de alta, baja y cambia el perfil. La contraseña vive solo en esta base.
/// </summary>
public static class ServicioUsuarios
{
    /// <summary>
    /// Used only when a password is set. Each user row keeps its own iteration count, so changing
    /// this value affects new hashes while Coincide still verifies older ones with the count stored
    /// on the row.
    /// </summary>
    private const int Iteraciones = 210_000;
    /// <summary>
    /// Minimum length for a non-empty password. An empty password is accepted and means no password
    /// at all.
    /// </summary>
    private const int LargoMinimo = 5;

    public const string ClaveAdministradorInicial = "ADMINISTRADOR";

    /// <summary>
    /// Crea el usuario ADMINISTRADOR la primera vez, sin contraseña, para que se entre sin más.
    /// </summary>
    public static void AsegurarAdministradorInicial()
    {
        using var db = GeneralDbContext.Crear();
        // The check is by key only, so an existing row is left untouched whatever its password or
        // state. Once this has run the table is never empty, and CrearPrimerAdministrador always
        // throws.
        if (db.Usuarios.Any(u => u.Clave == ClaveAdministradorInicial)) return;

        // ADMINISTRADOR nace sin contraseña, para que se entre sin más. Quien quiera
        // protegerlo le pone una.
        db.Usuarios.Add(Nuevo(ClaveAdministradorInicial, "Administrador", "", "Administrador", false));
        db.SaveChanges();
        BitacoraNegocio.Registrar(ClaveAdministradorInicial, "Administrador inicial", "Creado sin contraseña");
    }

    public static bool HayUsuarios()
    {
        using var db = GeneralDbContext.Crear();
        return db.Usuarios.Any();
    }

    /// <summary>
    /// Alta del primer administrador, cuando la base no tiene ningún usuario todavía.
    /// Solo funciona mientras la lista está vacía: después cualquier alta la hace un
    /// administrador ya identificado.
    /// </summary>
    public static UsuarioSesion CrearPrimerAdministrador(string clave, string nombre, string contrasena)
    {
        using var db = GeneralDbContext.Crear();
        if (db.Usuarios.Any())
            throw new InvalidOperationException("Ya hay usuarios dados de alta. Entra con tu usuario.");

        var u = Nuevo(clave, nombre, contrasena, Roles.Administrador, false);
        db.Usuarios.Add(u);
        db.SaveChanges();

        // ASesion runs after SaveChanges so the generated Id is available. For an administrator it
        // skips the company query.
        var sesion = ASesion(db, u);
        BitacoraNegocio.Registrar(sesion.Clave, "Primer administrador", $"{u.Clave} ({u.Nombre})");
        return sesion;
    }

    /// <summary>Entra con usuario y contraseña. Devuelve null si no coinciden o no está activo.</summary>
    public static UsuarioSesion? Entrar(string clave, string contrasena)
    {
        using var db = GeneralDbContext.Crear();
        // The key is matched after trimming and upper-casing, so " ana " and "ANA" find the same
        // user.
        var u = db.Usuarios.FirstOrDefault(x => x.Clave == Normalizar(clave));
        // A missing user, an inactive one and a wrong password all return null to the caller. Only
        // the audit entry tells them apart.
        if (u is null || !u.Activo || !Coincide(u, contrasena))
        {
            BitacoraNegocio.Registrar(
                Normalizar(clave),
                "Intento fallido de entrada",
                u is null ? "Usuario inexistente" : !u.Activo ? "Usuario inactivo" : "Contraseña incorrecta");
            return null;
        }

        // Expiry compares whole days with a strict greater-than, so access still works during the
        // expiry day itself and fails from the next day. Unlike the other failures, this throws
        // instead of returning null, after the password was already accepted.
        if (u.VenceEl is { } venceEl && DateTime.Today > venceEl.Date)
        {
            BitacoraNegocio.Registrar(u.Clave, "Acceso vencido", $"Venció el {venceEl:dd/MM/yyyy}");
            throw new InvalidOperationException(
                $"Tu acceso venció el {venceEl:dd/MM/yyyy}. Pide al administrador que lo extienda.");
        }

        // The last-access time is saved only on a successful entry, before the session is built.
        u.UltimoAcceso = DateTime.Now;
        db.SaveChanges();
        BitacoraNegocio.Registrar(u.Clave, "Entrada", $"Perfil {u.Rol}");
        return ASesion(db, u);
    }

    /// <summary>
    /// Comprueba la contraseña de quien ya está identificado. Sirve para desbloquear
    /// la pantalla: el usuario y su perfil no cambian.
    /// </summary>
    public static bool Verificar(UsuarioSesion quien, string contrasena)
    {
        using var db = GeneralDbContext.Crear();
        // The user is reloaded by Id instead of trusting the session, so a user deactivated after
        // signing in fails to unlock. Nothing is saved, hence AsNoTracking.
        var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == quien.Id);
        var coincide = u is not null && u.Activo && Coincide(u, contrasena);
        BitacoraNegocio.Registrar(
            quien.Clave,
            coincide ? "Desbloqueo" : "Intento fallido de desbloqueo",
            null);
        return coincide;
    }

    public static IReadOnlyList<UsuarioDto> Listar()
    {
        using var db = GeneralDbContext.Crear();
        // All assignments are loaded once and grouped by user in memory, with each user's RFCs
        // sorted, instead of querying once per user.
        var empresas = db.UsuariosEmpresas.AsNoTracking().ToList()
            .GroupBy(x => x.UsuarioId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(x => x.Rfc).OrderBy(x => x).ToList());

        // Users without assignments get an empty list, and the last argument reports whether a
        // password hash exists. A stored role of "Usuario" is shown as Roles.Contador, the same
        // mapping ASesion uses.
        return db.Usuarios.AsNoTracking().OrderBy(u => u.Nombre).ToList()
            .Select(u => new UsuarioDto(
                u.Id, u.Clave, u.Nombre, u.Rol == "Usuario" ? Roles.Contador : u.Rol, u.Activo, u.UltimoAcceso,
                u.VerIngresos, u.VerPagos, u.VerEgresos, u.VenceEl,
                empresas.GetValueOrDefault(u.Id, []), u.Hash.Length > 0))
            .ToList();
    }

    public static void Alta(
        UsuarioSesion quien, string clave, string nombre, string rol, string contrasenaTemporal,
        PermisosUsuario? permisos = null)
    {
        ExigirAdministrador(quien);
        ValidarRol(rol);
        // Validation runs before the database is opened, so an invalid role or permission set
        // throws without any write.
        var p = ValidarPermisos(rol, permisos);

        using var db = GeneralDbContext.Crear();
        if (db.Usuarios.Any(u => u.Clave == Normalizar(clave)))
            throw new InvalidOperationException($"Ya existe el usuario \"{Normalizar(clave)}\".");

        // A non-empty temporary password marks the user to change it. An empty one creates a user
        // with no password and no such mark.
        var u = Nuevo(clave, nombre, contrasenaTemporal, rol, debeCambiar: !string.IsNullOrEmpty(contrasenaTemporal));
        Aplicar(u, p);
        db.Usuarios.Add(u);
        db.SaveChanges();
        // Runs after SaveChanges because the new row's Id is needed for the assignment rows.
        PonerEmpresas(db, u.Id, rol, p);
        BitacoraNegocio.Registrar(quien.Clave, "Alta de usuario", $"{Normalizar(clave)} ({rol})");
    }

    public static void Modificar(
        UsuarioSesion quien, int id, string nombre, string rol, bool activo,
        PermisosUsuario? permisos = null)
    {
        ExigirAdministrador(quien);
        ValidarRol(rol);
        var p = ValidarPermisos(rol, permisos);

        using var db = GeneralDbContext.Crear();
        var u = db.Usuarios.Find(id) ?? throw new InvalidOperationException("El usuario ya no existe.");

        // ADMINISTRADOR no se puede volver no-administrador ni desactivar.
        if (u.Clave == ClaveAdministradorInicial && (rol != Roles.Administrador || !activo))
            throw new InvalidOperationException("El usuario ADMINISTRADOR siempre es administrador y está activo. Si quieres protegerlo, ponle contraseña.");

        // This check applies only when the user is currently an administrator and would lose the
        // role or be deactivated, and it counts the other active administrators. For example, with
        // two active administrators, demoting one succeeds and demoting the remaining one then
        // throws.
        if (u.Rol == Roles.Administrador && (rol != Roles.Administrador || !activo)
            && !db.Usuarios.Any(x => x.Id != id && x.Activo && x.Rol == Roles.Administrador))
            throw new InvalidOperationException("Debe quedar al menos un administrador activo.");

        u.Nombre = RequerirTexto(nombre, "el nombre");
        // Rol is assigned before Aplicar because Aplicar uses the new role to decide whether to
        // keep the expiry date.
        u.Rol = rol;
        u.Activo = activo;
        Aplicar(u, p);
        db.SaveChanges();
        PonerEmpresas(db, u.Id, rol, p);
        BitacoraNegocio.Registrar(quien.Clave, "Cambio de usuario", $"{u.Clave}: {rol}, {(activo ? "activo" : "inactivo")}");
    }

    /// <summary>Pone una contraseña nueva. Vacía, el usuario vuelve a entrar sin ella.</summary>
    public static void Restablecer(UsuarioSesion quien, int id, string contrasenaTemporal)
    {
        ExigirAdministrador(quien);
        using var db = GeneralDbContext.Crear();
        var u = db.Usuarios.Find(id) ?? throw new InvalidOperationException("El usuario ya no existe.");
        PonerContrasena(u, contrasenaTemporal);
        // As in Alta, a non-empty temporary password sets the must-change flag and an empty one
        // clears it.
        u.DebeCambiarContrasena = !string.IsNullOrEmpty(contrasenaTemporal);
        db.SaveChanges();
        BitacoraNegocio.Registrar(quien.Clave, "Restablecer contraseña", u.Clave);
    }

    /// <summary>El usuario cambia su propia contraseña, pidiéndole la actual.</summary>
    public static UsuarioSesion CambiarPropia(UsuarioSesion quien, string actual, string nueva)
    {
        using var db = GeneralDbContext.Crear();
        var u = db.Usuarios.Find(quien.Id) ?? throw new InvalidOperationException("El usuario ya no existe.");
        // When the user has no hash, Coincide accepts any current password, and the
        // distinct-password rule is skipped.
        if (!Coincide(u, actual)) throw new InvalidOperationException("La contraseña actual no es correcta.");
        // Si el usuario ya tiene contraseña, la nueva debe ser distinta.
        if (actual == nueva && u.Hash.Length > 0)
            throw new InvalidOperationException("La contraseña nueva debe ser distinta de la actual.");
        PonerContrasena(u, nueva);
        u.DebeCambiarContrasena = false;
        db.SaveChanges();
        // A fresh session is returned so the caller sees DebeCambiarContrasena cleared and the
        // updated TieneContrasena.
        return ASesion(db, u);
    }

    /// <summary>
    /// Restablece la contraseña de un administrador cuando ya no se puede entrar,
    /// siempre que se dé la contraseña de SQL Server guardada en este equipo.
    /// Además lo deja activo y sin obligación de cambiarla.
    /// </summary>
    public static void RestablecerAdministradorConSql(string contrasenaSql, string claveAdministrador, string nueva)
    {
        // This path takes no session. The SQL Server password stored on this machine is what
        // authorizes it.
        if (!ConfiguracionConexionSql.EsLaContrasena(contrasenaSql))
            throw new InvalidOperationException("La contraseña de SQL Server no es la que está guardada en este equipo.");

        using var db = GeneralDbContext.Crear();
        // Only a user whose stored role is administrator qualifies, and the key is normalized as
        // in Entrar.
        var u = db.Usuarios.FirstOrDefault(x => x.Clave == Normalizar(claveAdministrador) && x.Rol == Roles.Administrador)
            ?? throw new InvalidOperationException("No existe un administrador con ese usuario.");

        // An empty new password is accepted here too and leaves the administrator without a
        // password.
        PonerContrasena(u, nueva);
        u.Activo = true;
        u.DebeCambiarContrasena = false;
        db.SaveChanges();
        BitacoraNegocio.Registrar(u.Clave, "Restablecer administrador con la contraseña de SQL", u.Clave);
    }

    public static void ExigirAdministrador(UsuarioSesion? quien)
    {
        // Relies on the flag in the session object. The database is not consulted.
        if (quien is null || !quien.EsAdministrador)
            throw new UnauthorizedAccessException("Solo un administrador puede hacer esto.");
    }

    private static Usuario Nuevo(string clave, string nombre, string contrasena, string rol, bool debeCambiar)
    {
        var u = new Usuario
        {
            Clave = Normalizar(clave),
            Nombre = RequerirTexto(nombre, "el nombre"),
            Rol = rol,
            Activo = true,
            DebeCambiarContrasena = debeCambiar,
            FechaAlta = DateTime.Now,
        };

        // The key is checked after normalization, so surrounding spaces do not count toward the 2
        // to 50 character limit, while inner spaces are rejected.
        if (u.Clave.Length is < 2 or > 50 || u.Clave.Any(char.IsWhiteSpace))
            throw new InvalidOperationException("El usuario debe tener de 2 a 50 caracteres, sin espacios.");

        // The password is set last, so a bad key or name throws before any hashing work.
        PonerContrasena(u, contrasena);
        return u;
    }

    /// <summary>
    /// Una contraseña vacía deja al usuario entrando sin ella (se identifica solo por
    /// su usuario).
    /// </summary>
    private static void PonerContrasena(Usuario usuario, string? contrasena)
    {
        if (string.IsNullOrEmpty(contrasena))
        {
            usuario.Sal = [];
            usuario.Hash = [];
            usuario.Iteraciones = 0;
            return;
        }
        // With the minimum of 5, "abcd" throws while "abcde" is hashed.
        if (contrasena.Length < LargoMinimo)
            throw new InvalidOperationException($"La contraseña debe tener al menos {LargoMinimo} caracteres.");

        // A new random 16-byte salt is drawn on every set, so the same password gives a different
        // hash each time.
        usuario.Sal = RandomNumberGenerator.GetBytes(16);
        usuario.Iteraciones = Iteraciones;
        usuario.Hash = Rfc2898DeriveBytes.Pbkdf2(
            contrasena, usuario.Sal, usuario.Iteraciones, HashAlgorithmName.SHA256, 32);
    }

    /// <summary>
    /// Sin contraseña alguna la entrada pasa directo (ver PonerContrasena): cualquier
    /// texto coincide con un hash vacío.
    /// </summary>
    private static bool Coincide(Usuario usuario, string? contrasena)
    {
        if (usuario.Hash.Length == 0) return true;
        // Uses the salt and iteration count stored with the user, not the current constant. A null
        // attempt is hashed as an empty string.
        var probado = Rfc2898DeriveBytes.Pbkdf2(
            contrasena ?? "", usuario.Sal, usuario.Iteraciones, HashAlgorithmName.SHA256, 32);
        // FixedTimeEquals takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(probado, usuario.Hash);
    }

    private static UsuarioSesion ASesion(GeneralDbContext db, Usuario u)
    {
        var rol = u.Rol == "Usuario" ? Roles.Contador : u.Rol;
        // Administrators get a null company list. Other roles get their assigned RFCs, which may
        // be an empty list.
        IReadOnlyList<string>? rfcs = rol == Roles.Administrador
            ? null
            : db.UsuariosEmpresas.AsNoTracking().Where(x => x.UsuarioId == u.Id).Select(x => x.Rfc).ToList();
        return new UsuarioSesion(
            u.Id, u.Clave, u.Nombre, rol, u.DebeCambiarContrasena,
            Alcance.De(rol, u.VerIngresos, u.VerPagos, u.VerEgresos), rfcs,
            TieneContrasena: u.Hash.Length > 0);
    }

    private static PermisosUsuario ValidarPermisos(string rol, PermisosUsuario? permisos)
    {
        // The defaults allow all three CFDI types with no expiry and no companies. Omitting
        // permissions therefore succeeds only for an administrator, and any other role fails the
        // company check below.
        permisos ??= new PermisosUsuario(true, true, true, null, []);
        if ((rol == Roles.Compras || rol == Roles.Ventas)
            && !permisos.VerIngresos && !permisos.VerPagos && !permisos.VerEgresos)
            throw new InvalidOperationException("Marca al menos un tipo de CFDI (ingresos, pagos o egresos).");
        // A null result from ParaGuardar counts as a missing expiry date.
        if (rol == Roles.Auditor
            && FechasDeUsuario.ParaGuardar(permisos.VenceEl, "vencimiento") is null)
            throw new InvalidOperationException("El auditor externo necesita una fecha de vencimiento.");
        if (rol != Roles.Administrador && permisos.Rfcs.Count == 0)
            throw new InvalidOperationException("Asigna al menos una empresa.");
        return permisos;
    }

    private static void Aplicar(Usuario u, PermisosUsuario p)
    {
        u.VerIngresos = p.VerIngresos;
        u.VerPagos = p.VerPagos;
        u.VerEgresos = p.VerEgresos;
        // Expiry is kept only for auditors and truncated to the date. Any other role has it
        // cleared, which also removes an old expiry when an auditor changes role.
        u.VenceEl = u.Rol == Roles.Auditor ? p.VenceEl?.Date : null;
    }

    private static void PonerEmpresas(GeneralDbContext db, int usuarioId, string rol, PermisosUsuario p)
    {
        // Existing assignments are always deleted first, so the list is replaced rather than
        // merged. For an administrator this leaves none.
        db.UsuariosEmpresas.Where(x => x.UsuarioId == usuarioId).ExecuteDelete(db);
        if (rol == Roles.Administrador) return; // el administrador ve todo
        // RFCs are trimmed and upper-cased, blanks are dropped and duplicates removed, so [" abc
        // ", "ABC", ""] stores a single ABC.
        foreach (var rfc in p.Rfcs.Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).Distinct())
            db.UsuariosEmpresas.Add(new UsuarioEmpresa { UsuarioId = usuarioId, Rfc = rfc });
        db.SaveChanges();
    }

    private static string Normalizar(string? clave) => (clave ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the trimmed value, or throws naming the missing field when the value is null, empty
    /// or only whitespace.
    /// </summary>
    private static string RequerirTexto(string? valor, string que)
        => !string.IsNullOrWhiteSpace(valor)
            ? valor.Trim()
            : throw new InvalidOperationException($"Falta {que}.");

    private static void ValidarRol(string rol)
    {
        if (!Roles.Todos.Contains(rol)) throw new InvalidOperationException("Rol no válido.");
    }
}
