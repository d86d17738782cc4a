using Core.Consultas;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Conciliacion;

/// <summary>
/// Lo que el usuario captura a mano para la conciliación: la fecha en que se pagó una factura y
/// los días de crédito de un cliente o proveedor. Cada captura vuelve a calcular la conciliación,
/// para que el estado de las facturas la refleje en seguida.
/// </summary>
public static class ServicioCapturas
{
    /// <summary>
    /// Anota la fecha de pago de un CFDI, o la borra con <paramref name="fecha"/> null. La fecha
    /// capturada gana a los días de crédito y a las condiciones de pago.
    /// </summary>
    public static void FechaPago(string baseDatos, Guid uuid, DateTime? fecha, string usuario)
    {
        // Un año fuera de rango no se guarda en silencio.
        fecha = FechasDeUsuario.ParaGuardar(fecha, "pago");
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            if (!db.Comprobantes.AsNoTracking().Any(c => c.Uuid == uuid))
                throw new InvalidOperationException("Ese CFDI no está cargado.");

            var capturada = db.FechasPago.Find(uuid);
            if (fecha is { } f)
            {
                if (capturada == null)
                    db.FechasPago.Add(new FechaPagoCapturada { Uuid = uuid, FechaPago = f.Date, Usuario = usuario });
                else
                {
                    capturada.FechaPago = f.Date;
                    capturada.Usuario = usuario;
                }
            }
            else if (capturada != null)
                db.FechasPago.Remove(capturada);
            else
                return; // No había fecha que borrar.
            db.SaveChanges();
        }

        Bitacora.Log.Information("Fecha de pago de {Uuid} {Accion} por {Usuario}",
            uuid, fecha is { } d ? $"capturada ({d:dd/MM/yyyy})" : "borrada", usuario);
        ServicioConciliacion.Recalcular(baseDatos);
    }

    /// <summary>
    /// Guarda los días de crédito de un cliente (<paramref name="cliente"/> true) o de un proveedor,
    /// por su clave; null los quita y la fecha de pago vuelve a salir de las condiciones.
    /// </summary>
    public static void DiasCredito(string baseDatos, bool cliente, string clave, int? dias)
    {
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            Tercero? tercero = cliente ? db.Clientes.Find(clave) : db.Proveedores.Find(clave);
            if (tercero == null)
                throw new InvalidOperationException(cliente ? "Ese cliente no está en el catálogo." : "Ese proveedor no está en el catálogo.");
            if (tercero.DiasCredito == dias) return;
            tercero.DiasCredito = dias;
            db.SaveChanges();
        }

        Bitacora.Log.Information("Días de crédito del {Lado} {Clave}: {Dias}",
            cliente ? "cliente" : "proveedor", clave, dias?.ToString() ?? "sin dato");
        ServicioConciliacion.Recalcular(baseDatos);
    }
}
