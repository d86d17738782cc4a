using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Logging;

namespace LicenseCore.Online;

/// <summary>
/// Habla con el servidor de licencias (JSON sobre HTTP): valida y activa series, libera el
/// equipo, busca clientes por RFC, da las colonias de un código postal y el cupo de usuarios
/// simultáneos. La dirección sale de la variable de entorno <see cref="VariableDireccion"/>.
/// Sin respuesta se devuelve null (o false); una negativa del servidor llega como tal, con su
/// razón. Solo una respuesta buena del servidor guarda un vencimiento.
/// </summary>
public static class ValidadorEnLinea
{
    /// <summary>Variable de entorno con la dirección base del servidor de licencias.</summary>
    public const string VariableDireccion = "XMLAUDITOR_LICENCIAS";

    private const string DireccionPredeterminada = "https://licencias.soporte-activacion.example/api/v1/";

    /// <summary>Días que se tolera no tener respuesta del servidor desde la última buena.</summary>
    private const int DiasTolerancia = 4;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Revalida la serie. Si el servidor la da por vigente, guarda su vencimiento para este
    /// usuario. Null: sin respuesta.
    /// </summary>
    public static async Task<RespuestaValidacion?> ValidarAsync(string serie)
    {
        var r = await EnviarAsync("licencias/validar", new
        {
            serie = LicenseManager.Normalizar(serie),
            equipo = AlmacenLicencia.Equipo,
            version = LicenseManager.VersionPrograma().ToString(),
        }).ConfigureAwait(false);
        return r is null ? null : Interpretar(serie, r);
    }

    /// <summary>
    /// Activa la serie en este equipo con los datos de la empresa y el nombre que el usuario le
    /// da al equipo. Null: sin respuesta.
    /// </summary>
    public static async Task<RespuestaValidacion?> ActivarAsync(string serie, DatosEmpresa? empresa, string? nombreEquipo)
    {
        var normal = LicenseManager.Normalizar(serie);
        if (!LicenseManager.FormaValida(normal))
            return new RespuestaValidacion(false, "La serie no tiene el formato correcto (XXXX-XXXX-XXXX-XXXX).", null);
        var r = await EnviarAsync("licencias/activar", new
        {
            serie = normal,
            equipo = AlmacenLicencia.Equipo,
            nombreEquipo,
            version = LicenseManager.VersionPrograma().ToString(),
            empresa,
        }).ConfigureAwait(false);
        return r is null ? null : Interpretar(serie, r);
    }

    /// <summary>
    /// True si la última respuesta buena del servidor para la serie actual llegó hace
    /// <see cref="DiasTolerancia"/> días o menos y su vencimiento no ha pasado.
    /// </summary>
    public static bool DentroDeTolerancia()
    {
        var serie = LicenseManager.SerieActual();
        if (serie is null) return false;
        var vigencia = LicenseManager.VigenciaDe(serie);
        if (vigencia?.UltimaRespuestaUtc is not DateTime ultima || vigencia.Vencimiento is not DateTime vencimiento)
            return false;
        var ahora = DateTime.UtcNow;
        // A last answer dated ahead of now means the clock was moved back: that does not count.
        return ultima <= ahora.AddMinutes(10)
            && ahora - ultima <= TimeSpan.FromDays(DiasTolerancia)
            && vencimiento.Date >= DateTime.Today;
    }

    /// <summary>
    /// Pide al servidor liberar ESTE equipo de la serie. Si lo hace, la serie deja de estar
    /// activada aquí. Devuelve el error que mostrar cuando no se pudo.
    /// </summary>
    public static async Task<(bool Ok, string? Error)> LiberarEquipoAsync(string serie)
    {
        var r = await EnviarAsync("licencias/liberar-equipo", new
        {
            serie = LicenseManager.Normalizar(serie),
            equipo = AlmacenLicencia.Equipo,
        }).ConfigureAwait(false);
        if (r is null)
            return (false, "No se pudo conectar con el servidor de licencias. Verifica tu conexión e intenta de nuevo.");
        if (r.Ok != true)
            return (false, r.Error ?? r.Motivo ?? "El servidor de licencias no liberó este equipo.");
        try
        {
            LicenseManager.QuitarDeEsteEquipo(serie);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // The server already released it: the next online check refuses this machine anyway.
            Bitacora.Log.Warning(ex, "El equipo se liberó en el servidor, pero no se pudo quitar aquí su licencia");
        }
        return (true, null);
    }

    /// <summary>El cliente registrado con ese RFC; null si no lo hay o no hubo respuesta.</summary>
    public static async Task<ClienteEncontrado?> BuscarClientePorRfcAsync(string rfc)
    {
        var r = await EnviarAsync("clientes/buscar-por-rfc", new { rfc = rfc.Trim().ToUpperInvariant() })
            .ConfigureAwait(false);
        if (r?.Ok != true || r.Encontrado != true) return null;
        // A client with no name at all cannot be confirmed, so it counts as not found.
        if (string.IsNullOrWhiteSpace(r.RazonSocial) && string.IsNullOrWhiteSpace(r.Nombre)) return null;
        return new ClienteEncontrado(Vacio(r.RazonSocial), Vacio(r.Nombre));
    }

    /// <summary>Colonias, municipio y estado del código postal; null si no existe o no hubo respuesta.</summary>
    public static async Task<ColoniasPorCodigoPostal?> ConsultarCodigoPostalAsync(string codigoPostal)
    {
        var cp = codigoPostal.Trim();
        // Mexican postcodes are five digits; anything else is not sent.
        if (cp.Length != 5 || !cp.All(c => c >= '0' && c <= '9')) return null;
        var r = await EnviarAsync("codigos-postales/colonias", new { codigoPostal = cp }).ConfigureAwait(false);
        if (r?.Ok != true || r.Colonias is null) return null;
        var colonias = r.Colonias.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToArray();
        return colonias.Length == 0 ? null : new ColoniasPorCodigoPostal(colonias, Vacio(r.Municipio), Vacio(r.Estado));
    }

    /// <summary>
    /// El cupo de usuarios simultáneos de la última respuesta buena (null: la licencia no lo
    /// limita). Sin ninguna respuesta guardada se permite uno solo.
    /// </summary>
    public static int? UsuariosSimultaneosGuardados()
    {
        var serie = LicenseManager.SerieActual();
        var vigencia = serie is null ? null : LicenseManager.VigenciaDe(serie);
        return vigencia is { CupoRecibido: true } ? vigencia.UsuariosSimultaneos : 1;
    }

    /// <summary>
    /// Consulta el cupo de usuarios simultáneos y lo recuerda. Null si no hubo respuesta, el
    /// servidor se negó o no lo limita.
    /// </summary>
    public static async Task<int?> ConsultarUsuariosSimultaneosAsync(string serie)
    {
        var r = await EnviarAsync("licencias/usuarios-simultaneos", new
        {
            serie = LicenseManager.Normalizar(serie),
            equipo = AlmacenLicencia.Equipo,
        }).ConfigureAwait(false);
        if (r?.Ok != true) return null;
        try
        {
            LicenseManager.GuardarCupo(serie, r.UsuariosSimultaneos);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Bitacora.Log.Warning(ex, "No se pudo guardar el cupo de usuarios simultáneos");
        }
        return r.UsuariosSimultaneos;
    }

    // ---------- Comunicación ----------

    /// <summary>
    /// Lee la respuesta de validación o activación. Solo una respuesta vigente con vencimiento
    /// futuro se guarda; lo demás vuelve como negativa con su razón.
    /// </summary>
    private static RespuestaValidacion Interpretar(string serie, RespuestaServidor r)
    {
        var vencimiento = LeerFecha(r.FechaVencimiento);
        if (r.Ok != true || r.Vigente != true)
        {
            var motivo = r.Motivo ?? r.Error ?? "El servidor de licencias no reconoce esta licencia como vigente.";
            Bitacora.Log.Information("El servidor de licencias rechazó la serie {Serie}: {Motivo}",
                LicenseManager.Enmascarar(LicenseManager.Normalizar(serie)), motivo);
            return new RespuestaValidacion(false, motivo, vencimiento);
        }
        if (vencimiento is not DateTime fecha)
            return new RespuestaValidacion(false, "El servidor de licencias no indicó hasta cuándo es válida la licencia.", null);
        if (fecha.Date < DateTime.Today)
            return new RespuestaValidacion(false, $"La licencia venció el {fecha:dd/MM/yyyy}.", fecha);

        try
        {
            LicenseManager.GuardarRespuestaBuena(serie, fecha, r.UsuariosSimultaneos, r.VersionMayor);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // The answer still stands; the gate just stays closed until a later answer can be kept.
            Bitacora.Log.Warning(ex, "No se pudo guardar la vigencia de la licencia");
        }
        return new RespuestaValidacion(true, null, fecha);
    }

    /// <summary>
    /// Solo cuenta el día que dio el servidor (los 10 primeros caracteres, aaaa-mm-dd), sin
    /// convertir zonas horarias que lo pudieran mover.
    /// </summary>
    private static DateTime? LeerFecha(string? texto)
    {
        texto = texto?.Trim();
        if (texto is null || texto.Length < 10) return null;
        return DateTime.TryParseExact(texto.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var fecha) ? fecha : null;
    }

    private static string? Vacio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto!.Trim();

    /// <summary>
    /// La dirección base del servidor de licencias; null si la configurada no sirve. Por http solo
    /// se habla con este mismo equipo (el servidor de pruebas); afuera, solo https.
    /// </summary>
    private static Uri? Direccion()
    {
        var texto = Environment.GetEnvironmentVariable(VariableDireccion);
        if (string.IsNullOrWhiteSpace(texto)) texto = DireccionPredeterminada;
        texto = texto!.Trim();
        if (!texto.EndsWith("/")) texto += "/";
        if (!Uri.TryCreate(texto, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme == Uri.UriSchemeHttps) return uri;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback ? uri : null;
    }

    /// <summary>
    /// Manda la consulta y lee la respuesta JSON, sea cual sea el código HTTP. Null si no hubo
    /// respuesta que leer (sin conexión, tiempo agotado, respuesta que no es del servidor).
    /// </summary>
    private static async Task<RespuestaServidor?> EnviarAsync(string ruta, object cuerpo)
    {
        var direccion = Direccion();
        if (direccion is null)
        {
            Bitacora.Log.Error("La dirección del servidor de licencias ({Variable}) no es válida: debe ser https",
                VariableDireccion);
            return null;
        }
        try
        {
            using var contenido = new StringContent(JsonSerializer.Serialize(cuerpo, Opciones), Encoding.UTF8, "application/json");
            using var respuesta = await Http.PostAsync(new Uri(direccion, ruta), contenido).ConfigureAwait(false);
            var texto = await respuesta.Content.ReadAsStringAsync().ConfigureAwait(false);
            RespuestaServidor? r = null;
            try
            {
                r = JsonSerializer.Deserialize<RespuestaServidor>(texto, Opciones);
            }
            catch (JsonException)
            {
            }
            // An "ok" on a failed HTTP status is not trusted either.
            if (r?.Ok is null || (r.Ok == true && !respuesta.IsSuccessStatusCode))
            {
                Bitacora.Log.Warning("Respuesta no válida del servidor de licencias en {Ruta} (HTTP {Codigo})",
                    ruta, (int)respuesta.StatusCode);
                return null;
            }
            return r;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or System.Net.WebException or System.Net.Sockets.SocketException)
        {
            Bitacora.Log.Warning(ex, "Sin respuesta del servidor de licencias en {Ruta}", ruta);
            return null;
        }
    }
}
