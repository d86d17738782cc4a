using Core.Storage.General;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace Core.Seguridad;

/// <summary>Un usuario del sistema.</summary>
public sealed record UsuarioDto(
    int Id,
    string Clave,
    string Nombre,
    string Rol,
    bool Activo,
    DateTime? UltimoAcceso,
    bool VerIngresos = true,
    bool VerPagos = true,
    bool VerEgresos = true,
    DateTime? VenceEl = null,
    IReadOnlyList<string>? Empresas = null,
    bool TieneContrasena = true);

/// <summary>Otra computadora que ya está usando el sistema.</summary>
public sealed record SesionOcupada(string Usuario, string Equipo, string UsuarioWindows, DateTime Desde);

/// <summary>Resultado de ocupar un lugar.</summary>
public sealed record ResultadoOcupar(bool Ok, Guid? Id, int Limite, List<SesionOcupada> Ocupadas);

/// <summary>Control de sesiones simultáneas.</summary>
public static class SesionesSimultaneas
{
    /// <summary>
    /// Cada sesión avisa con un latido. Quien se fue sin despedirse deja de avisar;
    /// a los 3 minutos su lugar se considera libre.
    /// </summary>
    public static readonly TimeSpan Vencimiento = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Intenta ocupar un lugar. Si ya cupo el límite de la licencia de la serie, no ocupa nada
    /// y devuelve las personas que sí están dentro, para mostrárselas al usuario.
    /// <para>Un candado exclusivo deja entrar a una sola computadora a la vez; así la cuenta no se la
    /// pueden ganar varias máquinas que abrieran al mismo tiempo.</para>
    /// </summary>
    public static ResultadoOcupar Ocupar(string serie, int limite, string usuario, Guid? actual = null)
    {
        using var db = GeneralDbContext.Crear();
        // The application lock below is owned by this transaction, so the transaction must be open
        // before it; commit or rollback is what releases the lock.
        using var tx = db.Database.BeginTransaction();

        // exclusivo con esta misma conexión: el segundo espera a que el primero salga de su conteo.
        // SIN esto, las computadoras que abren al mismo tiempo contaban las
        // mismas ocupadas en el mismo instante y se metían todas a la vez, saltándose el máximo.
        db.Database.ExecuteSqlRaw(
            "DECLARE @r int;\n" +
            "EXEC @r = sp_getapplock @Resource = 'XMLAuditorPro.Sesiones', @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;\n" +
            "IF @r < 0 THROW 50002, 'Otra computadora está entrando en este momento; intenta otra vez.', 1;");

        // Expired seats are purged inside the lock and before the count, so a seat silent for over
        // 180 seconds never blocks a new entry.
        var segundos = (int)Vencimiento.TotalSeconds;
        db.Database.ExecuteSqlInterpolated(
            $"DELETE FROM Seguridad.SesionesActivas WHERE UltimoLatido < DATEADD(SECOND, -{segundos}, SYSUTCDATETIME())");

        // A computer re-entering with its own id gives up its old row first, so it is not counted
        // against itself.
        if (actual is { } id)
            db.Database.ExecuteSqlInterpolated($"DELETE FROM Seguridad.SesionesActivas WHERE Id = {id}");

        var ocupadas = db.SesionesActivas.AsNoTracking()
                         .Where(s => s.Serie == serie)
                         .OrderBy(s => s.Inicio)
                         .Select(s => new SesionOcupada(s.Usuario, s.Equipo, s.UsuarioWindows, s.Inicio))
                         .ToList();

        // With a limit of zero or less no seat is ever granted.
        if (ocupadas.Count >= limite)
        {
            // Rolling back also undoes the purge and the removal of the caller's own row, so that
            // row stays in place.
            tx.Rollback();
            return new ResultadoOcupar(false, null, limite, ocupadas);
        }

        var nueva = Guid.NewGuid();
        db.Database.ExecuteSqlInterpolated(
            $"INSERT INTO Seguridad.SesionesActivas (Id, Serie, Usuario, Equipo, UsuarioWindows, Inicio, UltimoLatido)\nVALUES ({nueva}, {serie}, {Recortar(usuario, 50)}, {Recortar(Environment.MachineName, 100)}, {Recortar(Environment.UserName, 150)}, SYSUTCDATETIME(), SYSUTCDATETIME())");

        tx.Commit();
        // On success this list holds only the others already inside, not the seat just taken.
        return new ResultadoOcupar(true, nueva, limite, ocupadas);
    }

    /// <summary>El latido de que esta sesión sigue en pie. <c>false</c> si su lugar ya fue liberado tras el vencimiento,
    /// caso en el que esta computadora queda fuera y debe volver a entrar.</summary>
    public static bool Latido(Guid id)
    {
        using var db = GeneralDbContext.Crear();
        // Zero rows updated means the row was deleted, either purged as stale by another computer
        // or freed here.
        return db.Database.ExecuteSqlInterpolated(
            $"UPDATE Seguridad.SesionesActivas SET UltimoLatido = SYSUTCDATETIME() WHERE Id = {id}") > 0;
    }

    /// <summary>Libera el lugar al salir.</summary>
    public static void Liberar(Guid id)
    {
        using var db = GeneralDbContext.Crear();
        db.Database.ExecuteSqlInterpolated($"DELETE FROM Seguridad.SesionesActivas WHERE Id = {id}");
    }

    /// <summary>Quién está dentro ahora en una serie.</summary>
    public static List<SesionOcupada> Activas(string serie)
    {
        using var db = GeneralDbContext.Crear();
        var segundos = (int)Vencimiento.TotalSeconds;
        // This query does not purge, so it filters out stale heartbeats itself with the same
        // 180-second window.
        return db.SesionesActivas.FromSqlInterpolated(
                $"SELECT * FROM Seguridad.SesionesActivas WHERE Serie = {serie} AND UltimoLatido >= DATEADD(SECOND, -{segundos}, SYSUTCDATETIME())")
                 .AsNoTracking().OrderBy(s => s.Inicio)
                 .Select(s => new SesionOcupada(s.Usuario, s.Equipo, s.UsuarioWindows, s.Inicio))
                 .ToList();
    }

    /// <summary>Mensaje que se le muestra a la persona cuando no entra porque ya cupo el límite.</summary>
    public static string MensajeLleno(ResultadoOcupar r)
    {
        // Start times are written with SYSUTCDATETIME, so they are marked as UTC before converting
        // to local time for display.
        var lista = string.Join("\n", r.Ocupadas.Select(o =>
            $"• {o.Usuario} en {o.Equipo} (desde las {DateTime.SpecifyKind(o.Desde, DateTimeKind.Utc).ToLocalTime():HH:mm})"));

        var cuantos = r.Limite == 1
            ? "Tu licencia permite 1 usuario a la vez y ya está dentro:"
            : $"Tu licencia permite {r.Limite} usuarios a la vez y ya están dentro:";

        return cuantos + "\n" + lista + "\n\n" +
               "Pide a alguien que salga de XML Auditor Pro (arriba a la derecha, su nombre → Salir) y vuelve a intentar. " +
               $"Si una computadora se apagó sin salir, su lugar se libera solo en {Vencimiento.TotalMinutes:0} minutos. " +
               "Para más usuarios al mismo tiempo, amplía tu licencia con AllaTix.";
    }

    /// <summary>
    /// Cuts values to the lengths used in the insert above; shorter text passes through unchanged.
    /// </summary>
    private static string Recortar(string texto, int largo) => texto.Length > largo ? texto[..largo] : texto;
}
