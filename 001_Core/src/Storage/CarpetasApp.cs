namespace Core.Storage;

/// <summary>Carpetas donde el programa guarda lo suyo.</summary>
public static class CarpetasApp
{
    /// <summary>Datos del usuario de Windows (e.firmas propias, descargas, temporales).</summary>
    public static string Datos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XMLAuditorPro");

    /// <summary>Datos compartidos por todos los usuarios del equipo (conexión, e.firmas del equipo).</summary>
    public static string DatosEquipo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XMLAuditorPro");

    /// <summary>Bitácora del programa.</summary>
    public static string Logs => Path.Combine(Datos, "Logs");
}
