/*
 * Tests startup, connection setup, user administration, login, locking, the minimum program
 * version and licence seats by calling the bridge objects "app", "sesion", "empresas" and "cargas"
 * by name through a test scenario. Llamar returns the whole response with its ok and error fields,
 * which Error checks, while Datos is used where the call must succeed. Several tests change shared
 * state (the saved connection, the stored version parameter, the licence registration and static
 * ControlSesiones fields) and put it back in finally blocks so later tests start the same way.
 */
using System.Text.Json;
using Core.Empresas;
using Core.Seguridad;
using Core.Storage;
using Core.Storage.General;
using LicenseCore;
using Microsoft.Data.SqlClient;
using UI.Bridge;
using Xunit;

namespace Pruebas;

/// <summary>Arranque, conexión, usuarios, sesión, bloqueo, versión mínima y lugares de la licencia, por sus puentes.</summary>
public class SesionPruebas : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so Base.Conectar runs
    /// both before and after every test here.
    /// </summary>
    public SesionPruebas() => Base.Conectar();

    public void Dispose() => Base.Conectar();

    /// <summary>
    /// Permissions JSON that allows all three views, with no expiry and an empty RFC list. It is
    /// the last argument EntrarCon passes to AltaUsuario.
    /// </summary>
    private const string Todo = """{"verIngresos":true,"verPagos":true,"verEgresos":true,"venceEl":null,"rfcs":[]}""";

    /// <summary>
    /// Fails the test if the call succeeded, and otherwise returns its error text. The
    /// null-forgiving operator assumes a failed response always carries an error string.
    /// </summary>
    private static string Error(JsonElement r)
    {
        Assert.False(r.GetProperty("ok").GetBoolean());
        return r.GetProperty("error").GetString()!;
    }

    /// <summary>Da de alta (como administrador) un usuario con contraseña y entra con él.</summary>
    private static JsonElement EntrarCon(Escenario e, string clave, string rol, string contrasena)
    {
        // Created while the administrator is still logged in, because adding users is an
        // administrator action.
        e.Datos("sesion", "AltaUsuario", clave, "Usuario " + clave, rol, contrasena, Todo);
        // Logging out first makes the next Entrar return the new user's session rather than the
        // administrator's.
        e.Datos("sesion", "Salir");
        return e.Datos("sesion", "Entrar", clave, contrasena);
    }

    [Fact]
    public void EstadoArranque_prepara_la_base_general_y_dice_la_sesion_y_el_ultimo_usuario()
    {
        using var e = new Escenario().Entrar();
        var estado = e.Datos("app", "EstadoArranque");
        Assert.True(estado.GetProperty("conexionLista").GetBoolean());
        Assert.True(estado.GetProperty("hayUsuarios").GetBoolean());
        Assert.Equal(Escenario.Administrador, estado.GetProperty("usuario").GetProperty("clave").GetString());
        Assert.Equal(Escenario.Administrador, estado.GetProperty("ultimoUsuario").GetString());
        // A null versionRequerida is the normal case, where the database asks for no newer program
        // version.
        Assert.Equal(JsonValueKind.Null, estado.GetProperty("versionRequerida").ValueKind);
    }

    [Fact]
    public void La_instancia_que_anuncia_el_Browser_se_guarda_como_conexion_y_CONTPAQi_aparte_se_revisa()
    {
        using var e = new Escenario();
        // Single fails unless exactly one instance is announced, and it must be this machine's
        // SQLEXPRESS instance.
        var instancia = e.Datos("app", "BuscarInstanciasSql").EnumerateArray().Select(x => x.GetString()).Single();
        Assert.Equal(Environment.MachineName + @"\SQLEXPRESS", instancia);

        // The false flag means no separate CONTPAQi server, so its server, user and password are
        // left empty.
        e.Datos("app", "ProbarYGuardarConexion", instancia, "sa", "sa", false, "", "", "");
        var guardada = e.Datos("app", "ConexionGuardada");
        Assert.Equal(instancia, guardada.GetProperty("servidor").GetString());
        Assert.False(guardada.GetProperty("separadas").GetBoolean());
        // Adding "2" to the instance name points at a server that does not exist, so the
        // connection test must fail.
        Assert.Contains("No se pudo conectar", Error(e.Llamar("app", "ProbarYGuardarConexion", instancia + "2", "sa", "sa", false, "", "", "")));

        // CONTPAQi en "otra" instancia (el mismo servidor por su otro nombre): sin sus bases, no se guarda.
        var creada = false;
        try
        {
            var r = e.Llamar("app", "ProbarYGuardarConexion", Base.Servidor, "sa", "sa", true, instancia, "sa", "sa");
            // When the main server has no CONTPAQi databases, the call is refused and the
            // previously saved connection must stay in place.
            if (!r.GetProperty("ok").GetBoolean())
            {
                Assert.Contains("no encontré CONTPAQi", Error(r));
                Assert.Equal(instancia, e.Datos("app", "ConexionGuardada").GetProperty("servidor").GetString());
                // Creates an empty nomGenerales database and retries. The creada flag makes sure
                // the finally block drops only a database this test created.
                Crear("nomGenerales");
                creada = true;
                e.Datos("app", "ProbarYGuardarConexion", Base.Servidor, "sa", "sa", true, instancia, "sa", "sa");
            }
            guardada = e.Datos("app", "ConexionGuardada");
            Assert.Equal(Base.Servidor, guardada.GetProperty("servidor").GetString());
            Assert.True(guardada.GetProperty("separadas").GetBoolean());
            Assert.Equal(instancia, guardada.GetProperty("servidorContpaqi").GetString());
        }
        finally
        {
            // Clears the CONTPAQi settings on every path so later tests see a single connection
            // again.
            ConfiguracionConexionSql.OlvidarContpaqi();
            if (creada) Base.Borrar("nomGenerales");
        }
    }

    [Fact]
    public void AbrirCarpetaBitacora_crea_la_carpeta()
    {
        using var e = new Escenario();
        // Called with Llamar and its result is not checked; only the folder's existence matters.
        e.Llamar("app", "AbrirCarpetaBitacora");
        Assert.True(Directory.Exists(Core.Logging.Bitacora.CarpetaLogs));
    }

    [Fact]
    public void Sin_usuarios_el_primer_administrador_se_crea_y_queda_dentro()
    {
        using var e = new Escenario().Entrar();
        // While any user exists, creating a first administrator is refused.
        Assert.Contains("Ya hay usuarios", Error(e.Llamar("sesion", "CrearPrimerAdministrador", "PRIMERO", "Primero", "secreto1")));
        using (var db = GeneralDbContext.Crear())
        {
            // Both user tables are emptied in one SaveChanges so that the no-users path can be
            // reached.
            db.UsuariosEmpresas.RemoveRange(db.UsuariosEmpresas);
            db.Usuarios.RemoveRange(db.Usuarios);
            db.SaveChanges();
        }
        // The key is given as "primero" and read back as "PRIMERO", so the stored key is
        // upper-cased.
        Assert.True(e.Datos("sesion", "CrearPrimerAdministrador", "primero", "Primero", "secreto1").GetProperty("esAdministrador").GetBoolean());
        Assert.Equal("PRIMERO", e.Datos("app", "EstadoArranque").GetProperty("usuario").GetProperty("clave").GetString());
    }

    [Fact]
    public void Tres_contrasenas_malas_seguidas_cierran_el_programa()
    {
        using var e = new Escenario().Entrar();
        EntrarCon(e, "TRESVECES", Roles.Administrador, "secreto1");
        e.Datos("sesion", "Salir");
        // Each wrong password lowers the remaining-attempts count: 2, then 1, and the third
        // attempt announces that the program will close.
        Assert.Contains("Te quedan 2", Error(e.Llamar("sesion", "Entrar", "TRESVECES", "mala1")));
        Assert.Contains("Te quedan 1", Error(e.Llamar("sesion", "Entrar", "TRESVECES", "mala2")));
        Assert.Contains("se va a cerrar", Error(e.Llamar("sesion", "Entrar", "TRESVECES", "mala3")));
        // EsperarCierre also accepts a form that was disposed without raising FormClosed.
        Assert.True(e.Ventana.EsperarCierre());
        // La buena vuelve a cero la cuenta de fallos, para las pruebas que sigan.
        e.Datos("sesion", "Entrar", "TRESVECES", "secreto1");
        e.Datos("sesion", "Salir");
    }

    [Fact]
    public void Bloqueada_solo_atiende_su_lista_y_vuelve_con_la_contrasena_nueva()
    {
        using var e = new Escenario().Entrar();
        // A user created with a password comes back with debeCambiarContrasena set until the
        // password is changed.
        Assert.True(EntrarCon(e, "BLOQUEO", Roles.Administrador, "temporal1").GetProperty("debeCambiarContrasena").GetBoolean());
        Assert.False(e.Datos("sesion", "CambiarContrasena", "temporal1", "definitiva1").GetProperty("debeCambiarContrasena").GetBoolean());

        e.Datos("sesion", "Bloquear");
        // While locked, ordinary calls fail, and so does changing the password.
        Assert.Contains("bloqueada", Error(e.Llamar("empresas", "Listar")));
        Assert.Contains("bloqueada", Error(e.Llamar("sesion", "CambiarContrasena", "definitiva1", "otra12345")));
        // InfoLicencia and EstadoArranque still answer while locked, and EstadoArranque reports
        // the lock.
        e.Datos("app", "InfoLicencia");
        Assert.True(e.Datos("app", "EstadoArranque").GetProperty("bloqueada").GetBoolean());
        // The old password is refused with a remaining-attempts message. Only the new password
        // unlocks.
        Assert.Contains("Te quedan 2", Error(e.Llamar("sesion", "Desbloquear", "temporal1")));
        e.Datos("sesion", "Desbloquear", "definitiva1");
        e.Datos("empresas", "Listar");

        e.Datos("sesion", "Salir");
        // After logging out no user is reported, and bridge calls fail with a session-ended
        // message.
        Assert.Equal(JsonValueKind.Null, e.Datos("app", "EstadoArranque").GetProperty("usuario").ValueKind);
        Assert.Contains("La sesión terminó", Error(e.Llamar("empresas", "Listar")));
    }

    [Fact]
    public void Con_la_contrasena_de_SQL_se_restablece_un_administrador()
    {
        using var e = new Escenario().Entrar();
        EntrarCon(e, "OLVIDADIZO", Roles.Administrador, "perdida1");
        e.Datos("sesion", "Salir");
        // Restoring an administrator requires the SQL password that was saved with the connection.
        // "otra" does not match it, but "sa" does.
        Assert.Contains("no es la que está guardada", Error(e.Llamar("sesion", "RestablecerAdministrador", "otra", "OLVIDADIZO", "nueva123")));
        // The key is given in lower case and still finds OLVIDADIZO.
        e.Datos("sesion", "RestablecerAdministrador", "sa", "olvidadizo", "nueva123");
        Assert.Equal("OLVIDADIZO", e.Datos("sesion", "Entrar", "OLVIDADIZO", "nueva123").GetProperty("clave").GetString());
    }

    [Fact]
    public void El_administrador_da_de_alta_y_cambia_usuarios_y_uno_de_consulta_no_hace_lo_del_administrador()
    {
        using var e = new Escenario().Entrar();
        // verPagos is off and the RFC is written in lower case. The listing below shows that it is
        // stored in upper case.
        const string permisos = """{"verIngresos":true,"verPagos":false,"verEgresos":true,"venceEl":null,"rfcs":["usr010101aa1"]}""";
        e.Datos("sesion", "AltaUsuario", "CONSULTA", "Consulta", Roles.Contador, "temporal1", permisos);
        var u = e.Datos("sesion", "ListarUsuarios").EnumerateArray().Single(x => x.GetProperty("clave").GetString() == "CONSULTA");
        Assert.Equal("USR010101AA1", u.GetProperty("empresas").EnumerateArray().Single().GetString());
        Assert.False(u.GetProperty("verPagos").GetBoolean());
        var id = u.GetProperty("id").GetInt32();
        e.Datos("sesion", "ModificarUsuario", id, "Solo Consulta", Roles.Contador, true, permisos);
        e.Datos("sesion", "RestablecerContrasena", id, "otra12345");
        e.Datos("sesion", "Salir");

        var dentro = e.Datos("sesion", "Entrar", "consulta", "otra12345");
        Assert.Equal("Solo Consulta", dentro.GetProperty("nombre").GetString());
        Assert.True(dentro.GetProperty("debeCambiarContrasena").GetBoolean());
        // A Contador user cannot register companies or list users. Its company list comes back
        // empty.
        Assert.Contains("solo lo puede hacer el administrador", Error(e.Llamar("empresas", "Alta", "USR010101AA1", "NO")));
        Assert.Contains("Solo un administrador", Error(e.Llamar("sesion", "ListarUsuarios")));
        Assert.Equal(0, e.Datos("empresas", "Listar").GetArrayLength());
    }

    [Fact]
    public void Con_una_version_mas_nueva_en_la_base_solo_responden_sus_cuatro_nombres()
    {
        using var e = new Escenario().Entrar();
        // Stores "999.0.0" as the required version. Startup then reports it and shows no user.
        VersionGuardada("999.0.0");
        try
        {
            var estado = e.Datos("app", "EstadoArranque");
            Assert.Equal("999.0.0", estado.GetProperty("versionRequerida").GetString());
            Assert.Equal(JsonValueKind.Null, estado.GetProperty("usuario").ValueKind);
            // InfoLicencia and cargas Avance still respond under a newer required version.
            e.Datos("app", "InfoLicencia");
            e.Datos("cargas", "Avance");
            // Each of these calls must fail with the required version in parentheses in its
            // message.
            foreach (var (objeto, metodo, argumentos) in new (string, string, object[])[]
                     { ("empresas", "Listar", []), ("sesion", "Entrar", [Escenario.Administrador, ""]), ("sesion", "Desbloquear", [""]), ("app", "ConexionGuardada", []) })
                Assert.Contains("(999.0.0)", Error(e.Llamar(objeto, metodo, argumentos)));
            e.Datos("sesion", "Salir");
        }
        finally
        {
            // Removes the parameter and then registers the running program's version, so the
            // marker exists again for other tests.
            VersionGuardada(null);
            VersionMinima.Registrar(AppBridge.VersionPrograma);
        }
    }

    /// <summary>
    /// Single requires the version parameter row to exist. Passing null deletes that row instead of
    /// writing a value.
    /// </summary>
    private static void VersionGuardada(string? version)
    {
        using var db = GeneralDbContext.Crear();
        var marca = db.Parametros.Single(p => p.Clave == VersionMinima.Clave);
        if (version is null) db.Parametros.Remove(marca);
        else marca.Valor = version;
        db.SaveChanges();
    }

    [Fact]
    public void Con_el_cupo_de_la_licencia_ocupado_no_entra_otro_y_el_latido_y_la_salida_cuidan_el_lugar()
    {
        const string serie = "CUPO-EFGH-JKLM-NPQR";
        // Registering this serial number makes it the current licence. The finally block removes
        // the registration.
        LicenseManager.RegistrarSerie(serie);
        try
        {
            // El servidor sustituto no da cupo: vale el que guarda la licencia (uno, sin respuesta buena).
            ControlSesiones.Configurar(LicenseManager.SerieActual()!);
            // The seat limit comes from the stored licence, which here is 1.
            Assert.Equal(1, ControlSesiones.Limite);
            using var e = new Escenario().Entrar();
            Assert.Equal(Escenario.Administrador, Assert.Single(SesionesSimultaneas.Activas(ControlSesiones.Serie)).Usuario);

            // Un lugar que se perdió (vencido y purgado por otro equipo) el latido lo vuelve a ganar.
            var id = typeof(ControlSesiones).GetField("_id", Privado)!;
            SesionesSimultaneas.Liberar((Guid)id.GetValue(null)!);
            typeof(ControlSesiones).GetMethod("Latir", Privado)!.Invoke(null, null);
            // After the heartbeat, exactly one seat is active again, and Latido succeeds for the
            // same id.
            Assert.Single(SesionesSimultaneas.Activas(ControlSesiones.Serie));
            Assert.True(SesionesSimultaneas.Latido((Guid)id.GetValue(null)!));

            e.Datos("sesion", "Salir");
            Assert.Empty(SesionesSimultaneas.Activas(ControlSesiones.Serie));
            // Another holder named OTRO takes the only seat, so logging in is refused with a
            // message that names the limit and the holder.
            var otro = SesionesSimultaneas.Ocupar(ControlSesiones.Serie, 1, "OTRO");
            var lleno = Error(e.Llamar("sesion", "Entrar", Escenario.Administrador, ""));
            Assert.Contains("permite 1 usuario a la vez", lleno);
            Assert.Contains("OTRO", lleno);
            // Once that seat is freed, the administrator can log in again.
            SesionesSimultaneas.Liberar(otro.Id!.Value);
            e.Datos("sesion", "Entrar", Escenario.Administrador, "");
        }
        finally
        {
            // Frees this process's seat and resets the private Limite setter to null, so the next
            // Configurar starts clean.
            ControlSesiones.Liberar();
            typeof(ControlSesiones).GetProperty("Limite", Privado)!.SetValue(null, null);
            AlmacenLicencia.QuitarRegistro();
        }
    }

    /// <summary>
    /// Non-public static binding flags for reaching ControlSesiones members through reflection.
    /// </summary>
    private const System.Reflection.BindingFlags Privado = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

    /// <summary>
    /// Connects to master as sa and creates a database with the given name inside double quotes.
    /// The only caller passes a fixed name.
    /// </summary>
    private static void Crear(string baseDatos)
    {
        using var cn = new SqlConnection(ConfiguracionSql.Armar(Base.Servidor, "sa", "sa", "master"));
        cn.Open();
        using var cmd = new SqlCommand($"CREATE DATABASE \"{baseDatos}\"", cn);
        cmd.ExecuteNonQuery();
    }
}
