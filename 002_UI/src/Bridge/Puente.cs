using System.Runtime.CompilerServices;
using System.Text.Json;
using Core.Empresas;
using Core.Logging;
using Core.Storage;

namespace UI.Bridge;

/// <summary>
/// Lo que los puentes tienen en común: el bloqueo, la respuesta y el error.
/// </summary>
public static class Puente
{
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // ---------- Bloqueo por inactividad ----------

    /// <summary>
    /// Lo único que se atiende con la pantalla bloqueada: quitar el bloqueo, salir, bloquear,
    /// y lo que la app muestra antes de dejarte entrar.
    /// </summary>
    private static readonly HashSet<string> PermitidosBloqueado = new()
    {
        "Desbloquear", "Salir", "Bloquear", "EstadoArranque", "Avance", "InfoLicencia", "Entrar",
    };

    private static void RevisarBloqueo(string metodo)
    {
        var faltante = VersionMinima.Requerida;
        // The version check comes first. With an outdated program, even Desbloquear and Entrar are
        // refused; only the four names in PermitidosVersionVieja answer.
        if (faltante is not null && !PermitidosVersionVieja.Contains(metodo))
        {
            // Antes de tocar nada, antes del reloj de inactividad.
            throw new InvalidOperationException(VersionMinima.Mensaje(faltante));
        }

        if (ContextoUI.Bloqueada && !PermitidosBloqueado.Contains(metodo))
        {
            throw new UnauthorizedAccessException(
                "La sesión está bloqueada por inactividad. Escribe tu contraseña para continuar.");
        }
    }

    /// <summary>
    /// Lo único que responde cuando hay que actualizar antes de poder tocar nada: el estado
    /// del arranque, el avance, la licencia y salir.
    /// </summary>
    private static readonly HashSet<string> PermitidosVersionVieja = new()
    {
        "EstadoArranque", "Avance", "InfoLicencia", "Salir",
    };

    /// <summary>
    /// The name comes from the calling bridge method, so the allow-lists match bridge method names.
    /// Renaming one changes what answers while locked.
    /// </summary>
    public static string Ejecutar(Func<object?> trabajo, [CallerMemberName] string metodo = "")
    {
        try
        {
            RevisarBloqueo(metodo);
            return Ok(trabajo());
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public static async Task<string> EjecutarAsync(Func<Task<object?>> trabajo, [CallerMemberName] string metodo = "")
    {
        try
        {
            RevisarBloqueo(metodo);
            // The lock check runs before the work, so nothing is done while locked. Any exception
            // becomes an error response and none reaches the web interface.
            return Ok(await trabajo());
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public static T Leer<T>(string json)
    {
        // The JSON literal null deserialises to null and is refused here.
        return JsonSerializer.Deserialize<T>(json, Opciones)
               ?? throw new ArgumentException("Datos vacíos desde la interfaz.");
    }

    private static string Ok(object? datos) =>
        JsonSerializer.Serialize(new RespuestaPuente(true, datos, null), Opciones);

    private static string Error(Exception ex)
    {
        Bitacora.Log.Error(ex, "Error en una llamada desde la interfaz");
        // When blocking on a task wraps the failure, the user sees the inner message, not the
        // wrapper's.
        var mensaje = ex is AggregateException && ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
        return JsonSerializer.Serialize(new RespuestaPuente(false, null, mensaje), Opciones);
    }
}

/// <summary>La respuesta que recibe la interfaz de cada llamada.</summary>
public sealed record RespuestaPuente(bool Ok, object? Datos, string? Error);

/// <summary>Errores de base de datos traducidos a algo que el usuario puede entender.</summary>
public static class ErroresBase
{
    /// <summary>
    /// Convierte un fallo de escritura de EF en un mensaje útil.
    /// </summary>
    public static Exception Traducir(Microsoft.EntityFrameworkCore.DbUpdateException ex, string mensajeDuplicado)
    {
        Bitacora.Log.Warning(ex, "Error de base de datos al guardar");

        // The SqlException sits at the innermost level, under EF's wrappers.
        switch (ex.GetBaseException())
        {
            case Microsoft.Data.SqlClient.SqlException { Number: 2627 or 2601 }:
                // 2627: violación de PK/UNIQUE. 2601: UNIQUE de índice.
                return new InvalidOperationException(mensajeDuplicado);

            // 547 is a constraint conflict, such as deleting a row that others reference.
            case Microsoft.Data.SqlClient.SqlException { Number: 547 }:
                return new InvalidOperationException("No se puede: el registro está relacionado con otros datos.");

            default:
                return new InvalidOperationException("No se pudo guardar: " + ex.GetBaseException().Message);
        }
    }
}
