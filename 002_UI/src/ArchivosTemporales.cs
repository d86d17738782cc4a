using System.IO;
using Core.Logging;
using Core.Storage;

namespace UI;

/// <summary>
/// Dónde se guarda lo que la interfaz genera para mostrar o para imprimir.
/// La carpeta anterior, en Temp, solo se sigue limpiando.
/// </summary>
static class ArchivosTemporales
{
    static string Raiz => Path.Combine(CarpetasApp.Datos, "Temp");

    static string Anterior => Path.Combine(Path.GetTempPath(), "XMLAuditorPro");

    public static string Carpeta(string nombre)
    {
        string carpeta = Path.Combine(Raiz, nombre);
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// El XML que se abre para verlo. Se deja de solo lectura; si ya existía, primero se le
    /// quita ese atributo para poder reescribirlo.
    /// </summary>
    public static async Task<string> XmlParaVer(Guid uuid, byte[] contenido)
    {
        string ruta = Path.Combine(Carpeta("Ver"), $"{uuid}.xml");

        if (File.Exists(ruta))
        {
            // A read-only file makes WriteAllBytesAsync throw, so the attribute is cleared before
            // overwriting.
            File.SetAttributes(ruta, FileAttributes.Normal);
        }

        await File.WriteAllBytesAsync(ruta, contenido);
        File.SetAttributes(ruta, FileAttributes.ReadOnly);

        return ruta;
    }

    /// <summary>
    /// Borra lo que tenga más de un día en la carpeta actual y todo lo que quede en la
    /// anterior. Lo que esté en uso se deja para la próxima vez.
    /// </summary>
    public static void Limpiar()
    {
        // Anything written in the last 24 hours is kept. A file saved yesterday at 10:00 survives
        // until 10:00 today.
        Borrar(Raiz, anteriorA: DateTime.Now.AddDays(-1));
        Borrar(Anterior, anteriorA: DateTime.MaxValue);
    }

    static void Borrar(string carpeta, DateTime anteriorA)
    {
        if (!Directory.Exists(carpeta))
        {
            return;
        }

        foreach (string archivo in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (File.GetLastWriteTime(archivo) >= anteriorA)
                {
                    continue;
                }

                // Files left read-only, such as those from XmlParaVer, would make File.Delete
                // fail.
                File.SetAttributes(archivo, FileAttributes.Normal);
                File.Delete(archivo);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Lo tiene algo abierto. En la próxima entrada se intenta otra vez.
            }
        }

        // Longest paths go first, so child folders are removed before their parents. A parent
        // emptied this way is then deleted in the same pass.
        foreach (string vacia in Directory.EnumerateDirectories(carpeta, "*", SearchOption.AllDirectories)
                                          .OrderByDescending(d => d.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(vacia).Any())
                {
                    Directory.Delete(vacia);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        try
        {
            // Only the old folder, cleaned with MaxValue, loses its root; the current one keeps it
            // for later runs.
            if (anteriorA == DateTime.MaxValue && !Directory.EnumerateFileSystemEntries(carpeta).Any())
            {
                Directory.Delete(carpeta);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void LimpiarEnSegundoPlano()
    {
        // Nobody awaits this task, so any exception has to be logged here.
        Task.Run(() =>
        {
            try
            {
                Limpiar();
            }
            catch (Exception ex)
            {
                Bitacora.Log.Warning(ex, "No se pudieron limpiar los archivos temporales");
            }
        });
    }
}
