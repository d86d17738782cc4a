using Core.Seguridad;
using Microsoft.EntityFrameworkCore;

namespace Core.Documentos;

/// <summary>Una vista guardada: las columnas que el usuario eligió para una pantalla de documentos.</summary>
public sealed record VistaDto(
    int Id,
    string Nombre,
    string Vista,
    List<string> Columnas,
    bool Compartida,
    bool Mia,
    string Usuario);

public static class ServicioVistas
{
    /// <summary>Sus vistas y las que se compartieron en esta pantalla.</summary>
    public static List<VistaDto> Listar(UsuarioSesion quien, string vista)
    {
        using var db = Storage.General.GeneralDbContext.Crear();
        // The first ToList ends the database query, because ADto deserializes JSON and compares
        // against the caller, which can only run in memory.
        return db.Vistas.AsNoTracking()
            .Where(v => v.Vista == vista && (v.Usuario == quien.Clave || v.Compartida))
            .OrderBy(v => v.Nombre).ToList()
            .Select(v => ADto(v, quien)).ToList();
    }

    /// <summary>Crea o actualiza la vista del usuario. Solo quien edita la suya cambia entre "mías" y "de todos".</summary>
    public static VistaDto Guardar(UsuarioSesion quien, string vista, string nombre, List<string> columnas,
        bool compartida)
    {
        // A null name becomes empty and the name is trimmed before the length check, so a blank or
        // whitespace-only name is rejected.
        nombre = (nombre ?? "").Trim();
        if (nombre.Length > 100 || nombre.Length == 0)
            throw new InvalidOperationException("Ponle un nombre a la vista (hasta 100 caracteres).");
        if (!VistasDocumentos.Todas.Contains(vista)) throw new InvalidOperationException("Vista desconocida.");

        var cols = CatalogoColumnas.ClavesValidas(vista, columnas);
        using var db = Storage.General.GeneralDbContext.Crear();
        // Keyed by owner, screen and name, so saving under an existing name overwrites that
        // layout, and another user's layout with the same name is never touched.
        var v = db.Vistas.FirstOrDefault(v => v.Usuario == quien.Clave && v.Vista == vista && v.Nombre == nombre);
        if (v == null)
        {
            v = new Storage.General.VistaGuardada { Usuario = quien.Clave, Vista = vista, Nombre = nombre };
            db.Vistas.Add(v);
        }
        v.ColumnasJson = System.Text.Json.JsonSerializer.Serialize(cols);
        v.Compartida = compartida;
        v.Fecha = DateTime.Now;
        db.SaveChanges();
        return ADto(v, quien);
    }

    public static void Borrar(UsuarioSesion quien, int id)
    {
        using var db = Storage.General.GeneralDbContext.Crear();
        var v = db.Vistas.Find(id) ?? throw new InvalidOperationException("La vista ya no existe.");
        // Una vista ajena solo la borra un administrador, y solo si está compartida.
        if (v.Usuario != quien.Clave && !(v.Compartida && quien.EsAdministrador))
            throw new UnauthorizedAccessException("Solo quien la creó puede borrarla.");
        db.Vistas.Remove(v);
        db.SaveChanges();
    }

    /// <summary>
    /// A stored JSON null yields an empty column list.
    /// </summary>
    private static VistaDto ADto(Storage.General.VistaGuardada v, UsuarioSesion quien) => new(v.Id, v.Nombre, v.Vista,
        System.Text.Json.JsonSerializer.Deserialize<List<string>>(v.ColumnasJson) ?? [], v.Compartida, v.Usuario == quien.Clave, v.Usuario);
}
