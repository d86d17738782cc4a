using System.Globalization;
using System.Text.Json;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Contpaqi;

/// <summary>Lo que la pantalla de CONTPAQi consulta y resuelve: la última vuelta, lo que no se mandó y la papelera.</summary>
public static partial class SincronizacionAdd
{
    /// <summary>Guarda cómo terminó la última vuelta de un enlace (la anterior se reemplaza).</summary>
    public static void RegistrarVuelta(string baseDatos, string enlace, VueltaAdd vuelta) =>
        Guardar(baseDatos, ClaveDelEnlace(ClaveUltimaVuelta, enlace), JsonSerializer.Serialize(vuelta));

    /// <summary>Cómo terminó la última vuelta de un enlace, o <c>null</c> si no hay ninguna anotada.</summary>
    public static VueltaAdd? UltimaVuelta(string baseDatos, string enlace)
    {
        var valor = Leer(baseDatos, ClaveDelEnlace(ClaveUltimaVuelta, enlace));
        if (string.IsNullOrWhiteSpace(valor)) return null;
        try { return JsonSerializer.Deserialize<VueltaAdd>(valor); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// La baja masiva pendiente de un enlace: desde cuándo y cuántos se fueron de golpe a la papelera; <c>null</c> si
    /// no hay ninguna por resolver.
    /// </summary>
    public static (DateTime Fecha, int Cuantos)? PapeleraMasiva(string baseDatos, string enlace)
    {
        // Se guarda como "fecha|cuántos".
        var partes = Leer(baseDatos, ClaveDelEnlace(ClavePapeleraMasiva, enlace))?.Split('|');
        return partes is [var fecha, var cuantos]
               && DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
               && int.TryParse(cuantos, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? (f, n)
            : null;
    }

    /// <summary>
    /// Lo que no está en su ADD, con el porqué: retenido, rechazado, por reintentar, no soportado, de otra empresa o
    /// en la papelera. Lo más reciente primero.
    /// </summary>
    public static List<EnvioAdd> NoEnviados(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        return db.EnviosAdd.AsNoTracking()
            .Where(e => e.Resultado != nameof(ResultadoCargaAdd.Cargado) && e.Resultado != nameof(ResultadoCargaAdd.Duplicado))
            .OrderByDescending(e => e.Fecha)
            .ToList();
    }

    /// <summary>
    /// De qué lado está cada UUID: <c>true</c> emitido a un cliente, <c>false</c> recibido de un proveedor. Los que no
    /// están en los comprobantes de la empresa no vienen.
    /// </summary>
    public static Dictionary<Guid, bool> LadoDe(string baseDatos, IEnumerable<Guid> uuids)
    {
        var lados = new Dictionary<Guid, bool>();
        using var db = EmpresaDbContext.Crear(baseDatos);
        foreach (var parte in uuids.Distinct().Chunk(Lote))
            foreach (var c in db.Comprobantes.AsNoTracking().Where(c => parte.Contains(c.Uuid)).Select(c => new { c.Uuid, c.Emitido }))
                lados[c.Uuid] = c.Emitido;
        return lados;
    }

    /// <summary>
    /// Lo que el ADD rechazó vuelve a quedar pendiente, en todos los ADD de la empresa, para que el siguiente envío lo
    /// intente de nuevo. Devuelve cuántos eran.
    /// </summary>
    public static int ReintentarRechazados(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var rechazado = nameof(ResultadoCargaAdd.Rechazado);
        var eran = db.EnviosAdd.Where(e => e.Resultado == rechazado).ExecuteDelete(db);
        if (eran > 0)
            Bitacora.Log.Information("{N} rechazados por el ADD vuelven a quedar pendientes en {Base}", eran, baseDatos);
        return eran;
    }

    /// <summary>
    /// Autoriza mandar a este ADD, en el siguiente envío, los CFDI que timbró Comercial y no están en él (los retenidos
    /// por <see cref="InicioTimbradoPorComercial"/>). La autorización se usa una vez: en cuanto están en el ADD se
    /// quita. Devuelve cuántos quedaron autorizados.
    /// </summary>
    public static int MandarDeTodosModos(string baseDatos, Guid guidAdd, IReadOnlyCollection<Guid> uuids)
    {
        var pedidos = uuids.Distinct().ToList();
        if (pedidos.Count == 0) return 0;
        using var db = EmpresaDbContext.Crear(baseDatos);
        var retenido = nameof(ResultadoCargaAdd.Retenido);
        var deComercial = db.EnviosAdd.AsNoTracking()
            .Where(e => e.GuidAdd == guidAdd && e.Resultado == retenido && pedidos.Contains(e.Uuid))
            .ToList()
            .Where(e => e.Detalle != null && e.Detalle.StartsWith(InicioTimbradoPorComercial, StringComparison.Ordinal))
            .Select(e => e.Uuid)
            .ToList();
        if (deComercial.Count == 0) return 0;

        var controles = db.ControlesAdd.Where(c => c.GuidAdd == guidAdd && deComercial.Contains(c.Uuid)).ToDictionary(c => c.Uuid);
        var ahora = DateTime.Now;
        foreach (var uuid in deComercial)
        {
            if (!controles.TryGetValue(uuid, out var control))
                db.ControlesAdd.Add(control = new ControlAdd { Uuid = uuid, GuidAdd = guidAdd });
            control.Autorizado = ahora;
        }
        db.SaveChanges();
        return deComercial.Count;
    }

    /// <summary>
    /// Resuelve la baja masiva de un enlace. Con <paramref name="regresar"/>, lo que se fue de golpe a la papelera sale
    /// de ella y el siguiente envío lo vuelve a revisar para mandarlo al ADD; sin él, se queda en la papelera. En los
    /// dos casos la marca se quita. Devuelve cuántos salieron de la papelera.
    /// </summary>
    public static int ResolverPapeleraMasiva(string baseDatos, string enlace, bool regresar)
    {
        if (PapeleraMasiva(baseDatos, enlace) is not { } marca) return 0;
        var movidos = 0;
        using var db = EmpresaDbContext.Crear(baseDatos);
        if (regresar)
        {
            var guidAdd = GuidDelEnlace(baseDatos, enlace);
            var desde = marca.Fecha;
            // Lo de la baja y lo que llegó después sin resolverse: lo vencido ya no se regresa.
            var filas = db.EnviosAdd.Where(e => e.GuidAdd == guidAdd && e.Resultado == Papelera && e.Fecha >= desde).ToList();
            db.EnviosAdd.RemoveRange(filas);
            movidos = filas.Count;
        }
        var clave = ClaveDelEnlace(ClavePapeleraMasiva, enlace);
        if (db.Parametros.Find(clave) is { } fila) db.Parametros.Remove(fila);
        db.SaveChanges();
        Bitacora.Log.Information("Baja masiva de la papelera del enlace {Enlace} en {Base}: {Que}", enlace, baseDatos,
            regresar ? $"{movidos} salen de la papelera" : "se queda en la papelera");
        return movidos;
    }
}
