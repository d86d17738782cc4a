/*
 * Handles the signed-in user through a COM-visible bridge: first-administrator creation, login,
 * lock and unlock, logout, password changes and user administration. Each public method wraps its
 * work in Puente.Ejecutar or Puente.EjecutarAsync and runs the service calls on a background task.
 * Successful entry or creation first occupies the session in ControlSesiones and then sets
 * ContextoUI; Salir releases it and clears the context. Entrar and Desbloquear share one static
 * counter of consecutive failures, and the third failure logs the event and schedules the program
 * to close. The key of the last user to log in is kept in a text file for the next start.
 */
using System.Runtime.InteropServices;
using Core.Seguridad;
using Core.Storage;

namespace UI.Bridge;

/// <summary>Usuarios: alta con contraseña temporal, entrada y cambio obligatorio, salida y bloqueo.</summary>
[ComVisible(true)]
public class SesionBridge
{
    // ── Último usuario que entró ─────────────────────────────────
    /// <summary>Archivo en la carpeta de datos donde se recuerda la clave del último usuario.</summary>
    private static string ArchivoUltimo => Path.Combine(CarpetasApp.Datos, "ultimo_usuario.txt");

    /// <summary>
    /// Returns the trimmed file contents, or null when the file is missing, holds only whitespace,
    /// or reading it raises an IOException.
    /// </summary>
    internal static string? UltimoUsuario()
    {
        try
        {
            var texto = File.Exists(ArchivoUltimo) ? File.ReadAllText(ArchivoUltimo).Trim() : null;
            return string.IsNullOrWhiteSpace(texto) ? null : texto;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The directory is created first so the write also works when the data folder does not exist
    /// yet.
    /// </summary>
    private static void GuardarUltimoUsuario(string clave)
    {
        // Un fallo al recordar la clave no debe impedir la entrada.
        try { Directory.CreateDirectory(Path.GetDirectoryName(ArchivoUltimo)!); File.WriteAllText(ArchivoUltimo, clave); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ── Tres intentos fallidos seguidos cierran el programa ────────
    private const int IntentosPermitidos = 3;
    /// <summary>
    /// Static, so one count is shared by every instance and by both Entrar and Desbloquear; only a
    /// successful login or unlock resets it.
    /// </summary>
    private static int _fallidos;

    /// <summary>Anota el fallo; a los tres seguidos agenda un cierre limpio y avisa.</summary>
    private static string Fallido(string clave, string mensaje)
    {
        _fallidos++;
        // With three allowed attempts, the first failure leaves the count at 1 and the message
        // says 2 attempts remain; the second says 1 remains; the third reaches 3 and falls through
        // to the close.
        if (_fallidos < IntentosPermitidos)
            return $"{mensaje} Te quedan {IntentosPermitidos - _fallidos} intento(s).";

        // The key is trimmed and upper-cased, or replaced by "?" when blank, so the log entry
        // always has a user field.
        BitacoraNegocio.Registrar(string.IsNullOrWhiteSpace(clave) ? "?" : clave.Trim().ToUpperInvariant(),
            "Cierre por intentos fallidos", $"{IntentosPermitidos} intentos fallidos seguidos");
        // Not awaited: the message is returned straight away, and the exit request runs 2.5
        // seconds later on its own task.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2500);                     // da tiempo a que el aviso llegue a pantalla
            UI.Forms.FormPrincipal.SalirCuandoTermine();
        });
        return $"{IntentosPermitidos} intentos fallidos: por seguridad, el programa se va a cerrar.";
    }

    public Task<string> CrearPrimerAdministrador(string clave, string nombre, string contrasena)
        => Puente.EjecutarAsync(async () =>
        {
            var usuario = await Task.Run(() => ServicioUsuarios.CrearPrimerAdministrador(clave, nombre, contrasena));
            // The session is occupied before ContextoUI is set, so if Ocupar throws, the context
            // keeps its previous user. Empresa is cleared so no company carries over to the new
            // user.
            await Task.Run(() => ControlSesiones.Ocupar(usuario.Clave));

            ContextoUI.Usuario = usuario; ContextoUI.Empresa = null;
            return ADto(usuario);
        }, nameof(CrearPrimerAdministrador));

    public Task<string> Entrar(string clave, string contrasena)
        => Puente.EjecutarAsync(async () =>
        {
            // A null user from the service means the credentials did not match; the exception
            // carries Fallido's text, including the remaining attempts or the closing notice.
            var usuario = await Task.Run(() => ServicioUsuarios.Entrar(clave, contrasena))
                          ?? throw new InvalidOperationException(Fallido(clave, "Usuario o contraseña incorrectos."));

            _fallidos = 0;                              // entró: el contador vuelve a cero

            // If Ocupar throws, the last user is not saved and the context stays unchanged.
            await Task.Run(() => ControlSesiones.Ocupar(usuario.Clave));
            GuardarUltimoUsuario(usuario.Clave);        // al siguiente arranque recuerda a quién dejó
            ContextoUI.Usuario = usuario; ContextoUI.Empresa = null; ContextoUI.Bloqueada = false;

            return ADto(usuario);
        }, nameof(Entrar));

    /// <summary>Termina la sesión de inmediato y la deja anotada en la bitácora.</summary>
    public string Salir()
        => Puente.Ejecutar(() =>
        {
            var usuario = ContextoUI.Usuario;
            if (usuario is not null)
                BitacoraNegocio.Registrar(usuario.Clave, ContextoUI.Bloqueada ? "Salida desde el bloqueo" : "Salida");
            ControlSesiones.Liberar();
            ContextoUI.Usuario = null; ContextoUI.Empresa = null; ContextoUI.Bloqueada = false;

            return null;
        }, nameof(Salir));

    /// <summary>Oculta el sistema; la sesión sigue abierta y se recupera con la contraseña.</summary>
    public string Bloquear()
        => Puente.Ejecutar(() =>
        {
            var usuario = ContextoUI.RequerirUsuario();
            if (!usuario.TieneContrasena) return null;    // no hay clave que pedir: no se bloquea
            // The log entry is written only on the change from unlocked to locked, so repeated
            // calls do not add duplicate entries.
            if (!ContextoUI.Bloqueada)
                BitacoraNegocio.Registrar(usuario.Clave, "Bloqueo por inactividad");
            ContextoUI.Bloqueada = true;
            return null;
        }, nameof(Bloquear));

    public Task<string> Desbloquear(string contrasena)
        => Puente.EjecutarAsync(async () =>
        {
            var usuario = ContextoUI.RequerirUsuario();
            // Failures here add to the same counter as failed logins, so two wrong logins followed
            // by one wrong unlock password also close the program.
            if (!await Task.Run(() => ServicioUsuarios.Verificar(usuario, contrasena)))
                throw new InvalidOperationException(Fallido(usuario.Clave, "Contraseña incorrecta."));
            _fallidos = 0;                              // acertó: empieza a contar desde cero

            ContextoUI.Bloqueada = false;
            return null;
        }, nameof(Desbloquear));

    public Task<string> CambiarContrasena(string actual, string nueva)
        => Puente.EjecutarAsync(async () =>
        {
            var nuevoUsuario = await Task.Run(() => ServicioUsuarios.CambiarPropia(ContextoUI.RequerirUsuario(), actual, nueva));
            // The user returned by the service replaces the one in the context, so later reads and
            // the returned DTO show its current state.
            ContextoUI.Usuario = nuevoUsuario;
            return ADto(nuevoUsuario);
        }, nameof(CambiarContrasena));

    public Task<string> RestablecerAdministrador(string contrasenaSql, string claveAdministrador, string nueva)
        => Puente.EjecutarAsync(async () =>
        {
            // Works without a signed-in user: authorization comes from the SQL password, and
            // ContextoUI is not changed.
            await Task.Run(() => ServicioUsuarios.RestablecerAdministradorConSql(contrasenaSql, claveAdministrador, nueva));
            return null;
        }, nameof(RestablecerAdministrador));

    // ── Usuarios ─────────────────────────────────────────────────
    public Task<string> ListarUsuarios()
        => Puente.EjecutarAsync(async () =>
        {
            // The administrator check runs on the calling thread before the listing.
            // ContextoUI.Usuario is passed to it even when it is null.
            ServicioUsuarios.ExigirAdministrador(ContextoUI.Usuario);
            return await Task.Run(ServicioUsuarios.Listar);
        }, nameof(ListarUsuarios));

    public Task<string> AltaUsuario(string clave, string nombre, string rol, string contrasenaTemporal, string permisosJson)
        => Puente.EjecutarAsync(async () =>
        {
            var quien = ContextoUI.RequerirUsuario();
            // The permissions JSON is parsed before the background call. The acting user is passed
            // along so the service can decide what they may do.
            var permisos = Puente.Leer<PermisosUsuario>(permisosJson);
            await Task.Run(() => ServicioUsuarios.Alta(quien, clave, nombre, rol, contrasenaTemporal, permisos));
            return null;
        }, nameof(AltaUsuario));

    public Task<string> ModificarUsuario(int id, string nombre, string rol, bool activo, string permisosJson)
        => Puente.EjecutarAsync(async () =>
        {
            var quien = ContextoUI.RequerirUsuario();
            var permisos = Puente.Leer<PermisosUsuario>(permisosJson);
            await Task.Run(() => ServicioUsuarios.Modificar(quien, id, nombre, rol, activo, permisos));
            return null;
        }, nameof(ModificarUsuario));

    public Task<string> RestablecerContrasena(int id, string contrasenaTemporal)
        => Puente.EjecutarAsync(async () =>
        {
            var quien = ContextoUI.RequerirUsuario();
            await Task.Run(() => ServicioUsuarios.Restablecer(quien, id, contrasenaTemporal));
            return null;
        }, nameof(RestablecerContrasena));

    // ── Conversión ───────────────────────────────────────────────
    // Sin usuario no hay nada que convertir: devuelve nulo.
    internal static UsuarioSesionDto? ADto(UsuarioSesion? u) => u is null ? null : new UsuarioSesionDto(
        u.Clave,
        u.Nombre,
        u.Rol,
        u.EsAdministrador,
        u.DebeCambiarContrasena,
        new AlcanceDto(u.Alcance.Emitido, [.. u.Alcance.Tipos], u.Alcance.EsTotal, u.Alcance.VeNomina),
        u.TieneContrasena);
}

/// <summary>
/// TieneContrasena defaults to true when not given.
/// </summary>
public sealed record UsuarioSesionDto(string Clave, string Nombre, string Rol, bool EsAdministrador,
                           bool DebeCambiarContrasena, AlcanceDto Alcance, bool TieneContrasena = true);

/// <summary>
/// Emitido is nullable. ADto fills Tipos with a new list copied from the user's scope.
/// </summary>
public sealed record AlcanceDto(bool? Emitido, List<string> Tipos, bool EsTotal, bool VeNomina);
