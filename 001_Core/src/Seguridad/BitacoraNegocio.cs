using Core.Logging;
using Core.Storage.General;

namespace Core.Seguridad;

/// <summary>Bitácora de lo que hacen los usuarios (tabla Seguridad.Bitacora de la base general).</summary>
public static class BitacoraNegocio
{
    /// <summary>Anota una acción. Si la base no responde, queda en el log y no interrumpe la acción.</summary>
    public static void Registrar(string usuario, string accion, string? detalle = null)
    {
        try
        {
            using var db = GeneralDbContext.Crear();
            db.Bitacora.Add(new EventoBitacora
            {
                Fecha = DateTime.Now,
                Usuario = Recortar(usuario, 50),
                UsuarioWindows = Recortar(UsuarioWindows(), 150),
                Equipo = Recortar(Environment.MachineName, 100),
                Accion = Recortar(accion, 100),
                Detalle = detalle,
            });
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            Bitacora.Log.Warning(ex, "No se pudo anotar en la bitácora: {Usuario} {Accion} {Detalle}", usuario, accion, detalle);
        }
    }

    /// <summary>El usuario de Windows con su dominio.</summary>
    public static string UsuarioWindows() => $@"{Environment.UserDomainName}\{Environment.UserName}";

    private static string Recortar(string s, int largo) => s.Length <= largo ? s : s.Substring(0, largo);
}
