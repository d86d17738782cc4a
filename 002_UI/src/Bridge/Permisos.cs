using System.Linq.Expressions;
using Core.Seguridad;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace UI.Bridge;

/// <summary>
/// Dos guardas distintos:
///   - ADMINISTRADOR: entrar a la configuración y borrar.
///   - ALCANCE: qué facturas puede ver el que entró.
/// </summary>
internal static class Permisos
{
    private const string SoloConsulta =
        "Tu perfil es de consulta: esto solo lo puede hacer el administrador.";
    private const string SinAcceso =
        "Tu perfil no tiene acceso a esta información.";

    // ---------- Administrador ----------

    public static UsuarioSesion RequerirAdministrador()
    {
        var usuario = ContextoUI.RequerirUsuario();
        if (!usuario.EsAdministrador)
        {
            throw new UnauthorizedAccessException(SoloConsulta);
        }
        return usuario;
    }

    // ---------- Alcance ----------

    public static Alcance Alcance => ContextoUI.RequerirUsuario().Alcance;

    /// <summary>Lo que solo ve un perfil con todo (nómina, retenciones, lista negra).</summary>
    public static void RequerirTotal()
    {
        if (!Alcance.EsTotal)
        {
            throw new UnauthorizedAccessException(SinAcceso);
        }
    }

    /// <summary>Qué lado de facturas puede abrir.</summary>
    public static void RequerirFacturas(bool emitido)
    {
        if (!Alcance.VeFacturas(emitido))
        {
            throw new UnauthorizedAccessException(SinAcceso);
        }
    }

    public static void RequerirLado(bool emitido)
    {
        if (!Alcance.PermiteLado(emitido))
        {
            throw new UnauthorizedAccessException(SinAcceso);
        }
    }

    public static void RequerirNomina()
    {
        if (!Alcance.VeNomina)
        {
            throw new UnauthorizedAccessException(SinAcceso);
        }
    }

    /// <summary>
    /// El guardia de los que reciben un UUID suelto (XML, ver el desglose…). Busca el CFDI en la
    /// base y decide con su lado y su tipo, no con lo que diga el texto pedido.
    /// </summary>
    /// <remarks>
    /// No existe en la base (de otra carga, o todavía sin traer) no se corta aquí: el servicio
    /// responde "aún no está en la base" y la app conoce luego el archivo. Cortarlo daría un
    /// mensaje de acceso que no tiene que ver con lo que de verdad pasó.
    /// </remarks>
    public static void RequerirCfdi(string baseDatos, Guid uuid)
    {
        // Read once, so the early return and the check below use the same scope. Each read of the
        // property looks up the user again.
        var alcance = Alcance;
        if (alcance.EsTotal)
        {
            // El que todo lo ve no espera a la base.
            return;
        }

        using var contexto = EmpresaDbContext.Crear(baseDatos);
        var datos = contexto.Comprobantes
            .AsNoTracking()
            .Where(x => x.Uuid == uuid)
            .Select(x => new { x.Emitido, x.Tipo })
            .FirstOrDefault();

        // A UUID that is not in the database passes here. Only a CFDI that is found and whose side
        // and type the scope rejects throws.
        if (datos is not null && !alcance.Permite(datos.Emitido, datos.Tipo))
        {
            throw new UnauthorizedAccessException(SinAcceso);
        }
    }

    /// <summary>Quita de una lista las filas de otro alcance, sin enterarse de qué es cada fila.</summary>
    /// <remarks>
    /// Las consultas piden muchas filas al mismo tiempo, así que el alcance no se puede vigilar
    /// una a una: se quitan después, a la orilla, por el lado y por el tipo del CFDI de cada una.
    /// </remarks>
    public static List<T> Filtrar<T>(
        string baseDatos,
        IEnumerable<T> filas,
        Func<T, Guid?> uuid)
    {
        var alcance = Alcance;
        // Materialised once because the rows are walked twice, for the UUIDs and for the final
        // filter. A total profile gets this same list back.
        var lista = filas.ToList();
        if (alcance.EsTotal)
        {
            // El perfil que todo lo ve no paga ni una consulta.
            return lista;
        }

        // Rows without a UUID are skipped, and a UUID repeated across rows is queried only once.
        var uuids = lista.Select(uuid).Where(u => u.HasValue).Select(u => u!.Value).Distinct().ToList();

        using var contexto = EmpresaDbContext.Crear(baseDatos);

        var permitidos = new HashSet<Guid>();
        // De a dos mil, como el resto de las consultas por UUID.
        foreach (var lote in uuids.Chunk(2000))
        {
            // Each batch holds at most 2000 ids. For example, 4500 UUIDs run three queries of
            // 2000, 2000 and 500.
            var ids = lote.ToList();
            var comprobantes = contexto.Comprobantes
                .AsNoTracking()
                .Where(x => ids.Contains(x.Uuid))
                .Select(x => new { x.Uuid, x.Emitido, x.Tipo })
                .ToList();

            foreach (var c in comprobantes)
            {
                if (alcance.Permite(c.Emitido, c.Tipo))
                {
                    permitidos.Add(c.Uuid);
                }
            }
        }

        // Unlike RequerirCfdi, a row is kept only if its UUID was found and allowed. Rows with no
        // UUID, or with a UUID absent from the database, are dropped for a limited profile.
        return lista.Where(f => uuid(f) is { } idDeLaFila && permitidos.Contains(idDeLaFila)).ToList();
    }
}
