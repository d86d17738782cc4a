using Core.Storage;
using Microsoft.EntityFrameworkCore;
using Core.Storage.General;

namespace Core.Empresas;

/// <summary>
/// Versión mínima con que se puede seguir trabajando sobre la base general compartida.
/// Cada equipo registra la suya al entrar y la guardada sólo sube; si la guardada es mayor que la propia,
/// esta sesión queda bloqueada hasta actualizar.
///
/// Se guarda en los parámetros de la base general y no en una tabla propia.
/// </summary>
public static class VersionMinima
{
    public const string Clave = "Programa.VersionMinima";

    /// <summary>La versión que pide la base general cuando es mayor que la propia.</summary>
    public static string? Requerida { get; private set; }

    /// <summary>Si esta sesión debe actualizarse antes de seguir trabajando.</summary>
    public static bool Bloqueado => Requerida != null;

    /// <summary>El aviso que se muestra cuando la sesión está bloqueada.</summary>
    public static string Mensaje(string requerida) =>
        "Hay una versión nueva de XML Auditor Pro (" + requerida + ") en otro equipo que usa este mismo SQL Server. " +
        "Actualiza este equipo para seguir trabajando (no se pierde nada).";

    /// <summary>
    /// Compara la versión propia con la guardada: si la guardada es mayor, bloquea la sesión y la devuelve;
    /// si no, guarda la propia cuando es mayor o cuando no había ninguna.
    /// </summary>
    public static string? Registrar(Version actual)
    {
        // The whole read, compare and write runs while this turno is held. It is keyed by the
        // general base's name.
        using var turno = TurnoSql.Tomar(ConfiguracionSql.CadenaServidor(), "XMLAuditorPro.VersionMinima." + ConfiguracionSql.NombreBaseGeneral,
            TimeSpan.FromSeconds(30));
        using GeneralDbContext db = GeneralDbContext.Crear();
        Parametro? marca = db.Parametros.FirstOrDefault(p => p.Clave == Clave);
        Version? guardada = Leer(marca?.Valor);
        if (guardada != null && guardada > Normalizar(actual))
        {
            // ToString(3) gives major.minor.build, for example 2.4.1.
            string pedida = guardada.ToString(3);
            Requerida = pedida;
            return pedida;
        }
        // An equal version writes nothing, so the stored value only ever rises.
        if (guardada == null || Normalizar(actual) > guardada)
        {
            if (marca == null) db.Parametros.Add(new Parametro { Clave = Clave, Valor = Normalizar(actual).ToString(3) });
            else marca.Valor = Normalizar(actual).ToString(3);
            db.SaveChanges();
        }
        // Registering clears a block left by an earlier Revisar.
        Requerida = null;
        return null;
    }

    /// <summary>
    /// Vuelve a leer la versión guardada sin escribir nada; bloquea la sesión si es mayor que la propia.
    /// </summary>
    public static bool Revisar(Version actual)
    {
        using GeneralDbContext db = GeneralDbContext.Crear();
        Version? pedida = Leer(db.Parametros.AsNoTracking().Where(p => p.Clave == Clave).Select(p => p.Valor).FirstOrDefault());
        // This only sets a block and never clears one. Only Registrar resets Requerida.
        if (pedida != null && pedida > Normalizar(actual)) Requerida = pedida.ToString(3);
        return Bloqueado;
    }

    /// <summary>
    /// Unreadable text counts as no stored version, and Registrar will overwrite it. "2.4" parses
    /// with Build -1 and is read as 2.4.0.
    /// </summary>
    private static Version? Leer(string? valor) =>
        Version.TryParse(valor, out Version? v) ? Normalizar(v) : null;

    // Lo que se compara es major.minor.build: la revisión no cuenta.
    private static Version Normalizar(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
}
