using System.Security.Principal;
using System.Text.RegularExpressions;
using Core.Logging;

namespace LicenseCore;

/// <summary>Resultado de revisar localmente una serie antes de activarla.</summary>
public enum ResultadoValidacion
{
    Ok,
    /// <summary>No se capturó ninguna serie.</summary>
    MalformatoDestino,
    /// <summary>Esa misma serie ya está registrada en este equipo.</summary>
    LicenciaYaRegistrada,
    /// <summary>La serie no tiene la forma XXXX-XXXX-XXXX-XXXX.</summary>
    LicenciaInvalida,
}

/// <summary>
/// La licencia de este equipo: la serie registrada (para todo el equipo; registrarla pide
/// permisos de Administrador) y el vencimiento que dio el servidor de licencias en su última
/// respuesta buena (de cada usuario de Windows). Sin serie, o sin un vencimiento vigente que haya
/// dado el servidor, el programa queda bloqueado: aquí no se decide ninguna vigencia.
/// </summary>
public static class LicenseManager
{
    /// <summary>4 bloques de 4 letras o dígitos separados por guiones (ej. A3F2-9B10-77CE-004D).</summary>
    private static readonly Regex FormaSerie = new(@"^[A-Z0-9]{4}(-[A-Z0-9]{4}){3}$");

    /// <summary>La serie activada en este equipo; null si no hay ninguna.</summary>
    public static string? SerieActual()
    {
        var (estado, registro) = AlmacenLicencia.LeerRegistro();
        if (estado != AlmacenLicencia.EstadoRegistro.Valido) return null;
        // A series this user released ("Cambiar de equipo") without permission to remove its record
        // no longer counts here.
        return string.Equals(AlmacenLicencia.LeerUsuario().SerieLiberada, registro!.Serie, StringComparison.Ordinal)
            ? null
            : registro.Serie;
    }

    /// <summary>
    /// True mientras no haya serie registrada o el servidor no haya dado para ella un vencimiento
    /// que siga vigente (o perpetuo). Un vencimiento que ya pasó se olvida, para volver a
    /// consultarlo en línea.
    /// </summary>
    public static bool ValidaAppBlocked()
    {
        var serie = SerieActual();
        if (serie is null) return true;
        var vigencia = VigenciaDe(serie);
        if (vigencia?.Vencimiento is not DateTime vencimiento) return true;
        if (vencimiento.Date < DateTime.Today)
        {
            Bitacora.Log.Information("La licencia {Serie} venció el {Vencimiento:dd/MM/yyyy}; se volverá a consultar en línea",
                Enmascarar(serie), vencimiento);
            OlvidarVencimientoCache();
            return true;
        }
        return false;
    }

    /// <summary>El vencimiento guardado de la serie actual para este usuario; null si no hay.</summary>
    public static DateTime? FechaExpiracionActual()
    {
        var serie = SerieActual();
        return serie is null ? null : VigenciaDe(serie)?.Vencimiento;
    }

    /// <summary>Lo que se encontró de la licencia de este equipo, en palabras.</summary>
    public static string DiagnosticoLicencia()
    {
        var (estado, registro) = AlmacenLicencia.LeerRegistro();
        switch (estado)
        {
            case AlmacenLicencia.EstadoRegistro.Ninguno:
                return "Este equipo no tiene ninguna licencia activada.";
            case AlmacenLicencia.EstadoRegistro.Ilegible:
                return "No se pudo leer la licencia registrada en este equipo (está dañada o viene de otro equipo). " +
                       "Hay que activar la serie de nuevo.";
            case AlmacenLicencia.EstadoRegistro.DeOtroEquipo:
                return $"La serie {registro!.Serie} se registró en otro equipo. Hay que activarla en este.";
        }

        var serie = registro!.Serie;
        if (string.Equals(AlmacenLicencia.LeerUsuario().SerieLiberada, serie, StringComparison.Ordinal))
            return $"La serie {serie} se liberó de este equipo (cambio de equipo). Actívala de nuevo para usarla aquí.";

        var vigencia = VigenciaDe(serie);
        if (vigencia?.Vencimiento is not DateTime vencimiento)
            return $"Serie {serie} registrada en este equipo, pero el servidor de licencias aún no ha confirmado " +
                   "su vigencia para este usuario de Windows. Se necesita conexión a internet.";
        if (vencimiento.Date < DateTime.Today)
            return $"La licencia de la serie {serie} venció el {vencimiento:dd/MM/yyyy}.";

        var texto = vencimiento.Year >= 9999
            ? $"Licencia perpetua vigente, serie {serie}."
            : $"Licencia vigente hasta el {vencimiento:dd/MM/yyyy} ({Dias(vencimiento)} días), serie {serie}.";
        if (vigencia.UltimaRespuestaUtc is DateTime ultima)
            texto += $" Última confirmación en línea: {ultima.ToLocalTime():dd/MM/yyyy HH:mm}.";
        return texto;
    }

    /// <summary>
    /// Limpia lo que ya no corresponde a este equipo: un registro que viene de otro equipo o que
    /// no se puede leer, el de una serie liberada de aquí, y la vigencia guardada de otra serie o
    /// de otro equipo.
    /// </summary>
    public static void RevisarEquipo()
    {
        try
        {
            LimpiarLoAjeno();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Housekeeping only: whatever was left stays unusable for the gate all the same.
            Bitacora.Log.Warning(ex, "No se pudo revisar la licencia guardada en este equipo");
        }
    }

    private static void LimpiarLoAjeno()
    {
        var (estado, registro) = AlmacenLicencia.LeerRegistro();
        var usuario = AlmacenLicencia.LeerUsuario();

        if (estado is AlmacenLicencia.EstadoRegistro.Ilegible or AlmacenLicencia.EstadoRegistro.DeOtroEquipo)
        {
            Bitacora.Log.Warning("La licencia registrada no es de este equipo ({Estado}); se quita", estado);
            if (!AlmacenLicencia.QuitarRegistro())
                Bitacora.Log.Warning("No hay permiso para quitar la licencia registrada que no es de este equipo");
        }
        else if (estado == AlmacenLicencia.EstadoRegistro.Valido
                 && string.Equals(usuario.SerieLiberada, registro!.Serie, StringComparison.Ordinal)
                 && AlmacenLicencia.QuitarRegistro())
        {
            Bitacora.Log.Information("Se quitó de este equipo la serie {Serie}, que ya se había liberado", Enmascarar(registro.Serie));
            AlmacenLicencia.CambiarUsuario(u => u.SerieLiberada = null);
        }

        var serie = SerieActual();
        if (usuario.Serie is not null && (usuario.Serie != serie || usuario.Equipo != AlmacenLicencia.Equipo))
        {
            Bitacora.Log.Information("Se olvida la vigencia guardada de otra serie u otro equipo");
            AlmacenLicencia.CambiarUsuario(u =>
            {
                u.Serie = null;
                u.Equipo = null;
                u.Vencimiento = null;
                u.UltimaRespuestaUtc = null;
                u.CupoRecibido = false;
                u.UsuariosSimultaneos = null;
                u.VersionMayor = null;
            });
        }
    }

    /// <summary>
    /// Olvida el vencimiento guardado (y cuándo llegó), de modo que la próxima revisión tenga que
    /// consultarlo en línea.
    /// </summary>
    public static void OlvidarVencimientoCache()
    {
        try
        {
            AlmacenLicencia.CambiarUsuario(u =>
            {
                u.Vencimiento = null;
                u.UltimaRespuestaUtc = null;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Bitacora.Log.Warning(ex, "No se pudo olvidar el vencimiento guardado de la licencia");
        }
    }

    /// <summary>True si la versión mayor de este programa pasa de la que cubre la licencia.</summary>
    public static bool VersionMayorNoCubierta()
    {
        var serie = SerieActual();
        if (serie is null || VigenciaDe(serie)?.VersionMayor is not int cubierta) return false;
        return VersionPrograma().Major > cubierta;
    }

    /// <summary>True si la licencia vigente no caduca (el servidor la da hasta el año 9999).</summary>
    public static bool EsPerpetua() => FechaExpiracionActual() is DateTime v && v.Year >= 9999;

    /// <summary>Días que le quedan a la licencia (0 si no hay vencimiento o ya pasó).</summary>
    public static int DiasRestantes() => FechaExpiracionActual() is DateTime v ? Dias(v) : 0;

    /// <summary>Revisión LOCAL de la serie que se quiere activar: que se haya capturado, su forma y que no sea la ya registrada.</summary>
    public static ResultadoValidacion ValidarSerieNueva(string serie)
    {
        if (string.IsNullOrWhiteSpace(serie)) return ResultadoValidacion.MalformatoDestino;
        var normal = Normalizar(serie);
        if (!FormaValida(normal)) return ResultadoValidacion.LicenciaInvalida;
        return normal == SerieActual() ? ResultadoValidacion.LicenciaYaRegistrada : ResultadoValidacion.Ok;
    }

    /// <summary>
    /// Registra la serie en este equipo, para todos sus usuarios (pide permisos de
    /// Administrador). Por sí sola no desbloquea nada: eso lo hace la respuesta del servidor.
    /// </summary>
    public static void RegistrarSerie(string serie)
    {
        var normal = Normalizar(serie);
        if (!FormaValida(normal))
            throw new ArgumentException("La serie no tiene el formato correcto (XXXX-XXXX-XXXX-XXXX).", nameof(serie));
        if (!EsAdministrador())
            throw new InvalidOperationException("Para registrar una serie se necesitan permisos de Administrador.");

        AlmacenLicencia.GuardarRegistro(new RegistroEquipo
        {
            Serie = normal,
            Equipo = AlmacenLicencia.Equipo,
            RegistradaUtc = DateTime.UtcNow,
        });
        AlmacenLicencia.CambiarUsuario(u =>
        {
            if (u.SerieLiberada == normal) u.SerieLiberada = null;
        });
        Bitacora.Log.Information("Serie {Serie} registrada en este equipo", Enmascarar(normal));
    }

    // ---------- Para el validador en línea ----------

    internal static string Normalizar(string serie) => serie.Trim().ToUpperInvariant();

    internal static bool FormaValida(string serie) => FormaSerie.IsMatch(serie);

    /// <summary>La serie con solo su último bloque a la vista, para la bitácora.</summary>
    internal static string Enmascarar(string serie) =>
        serie.Length <= 4 ? "****" : "****-****-****-" + serie.Substring(serie.Length - 4);

    internal static Version VersionPrograma() =>
        typeof(LicenseManager).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>Lo guardado de este usuario, solo si es de esa serie y de este equipo.</summary>
    internal static LicenciaUsuario? VigenciaDe(string serie)
    {
        var usuario = AlmacenLicencia.LeerUsuario();
        return usuario.Serie == Normalizar(serie) && usuario.Equipo == AlmacenLicencia.Equipo ? usuario : null;
    }

    /// <summary>Guarda una respuesta buena del servidor: vencimiento, cupo y versión mayor cubierta.</summary>
    internal static void GuardarRespuestaBuena(string serie, DateTime vencimiento, int? usuariosSimultaneos, int? versionMayor)
    {
        var normal = Normalizar(serie);
        AlmacenLicencia.CambiarUsuario(u =>
        {
            u.Serie = normal;
            u.Equipo = AlmacenLicencia.Equipo;
            u.Vencimiento = vencimiento.Date;
            u.UltimaRespuestaUtc = DateTime.UtcNow;
            u.CupoRecibido = true;
            u.UsuariosSimultaneos = usuariosSimultaneos;
            u.VersionMayor = versionMayor;
        });
    }

    /// <summary>Guarda el cupo de usuarios simultáneos que dio el servidor, si lo guardado es de esa serie.</summary>
    internal static void GuardarCupo(string serie, int? usuariosSimultaneos)
    {
        var normal = Normalizar(serie);
        AlmacenLicencia.CambiarUsuario(u =>
        {
            if (u.Serie != normal || u.Equipo != AlmacenLicencia.Equipo) return;
            u.CupoRecibido = true;
            u.UsuariosSimultaneos = usuariosSimultaneos;
        });
    }

    /// <summary>
    /// El servidor ya liberó este equipo de la serie: se olvida su vigencia y se quita su registro;
    /// sin permiso para quitarlo, queda marcada como liberada para este usuario.
    /// </summary>
    internal static void QuitarDeEsteEquipo(string serie)
    {
        var normal = Normalizar(serie);
        var (estado, registro) = AlmacenLicencia.LeerRegistro();
        bool quitada = estado != AlmacenLicencia.EstadoRegistro.Valido || registro!.Serie != normal
            || AlmacenLicencia.QuitarRegistro();
        AlmacenLicencia.CambiarUsuario(u =>
        {
            if (u.Serie == normal)
            {
                u.Vencimiento = null;
                u.UltimaRespuestaUtc = null;
            }
            u.SerieLiberada = quitada ? null : normal;
        });
        Bitacora.Log.Information("Serie {Serie} liberada de este equipo", Enmascarar(normal));
    }

    private static int Dias(DateTime vencimiento) => Math.Max(0, (vencimiento.Date - DateTime.Today).Days);

    private static bool EsAdministrador()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
