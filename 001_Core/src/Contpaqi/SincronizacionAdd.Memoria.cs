using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

public static partial class SincronizacionAdd
{
    /// <summary>Comprobantes de los que ya no vale la pena pedir el respaldo.</summary>
    private static readonly ConcurrentDictionary<Guid, byte> Ilegibles = new();

    /// <summary>Datos guardados SOLO a nivel de empresa: se limpian también en cada empresa de su mismo <c>Add</c>.</summary>
    private static readonly string[] ClavesPorEnlace =
    [
        "Contpaqi.GuidAdd", "Contpaqi.LeidoHasta", "Contpaqi.RespaldoFallo", "Contpaqi.ReintentoLectura",
        "Contpaqi.LecturaInicial", "Contpaqi.Respaldo", "EnvioAdd.Activo", "EnvioAdd.Desde",
        "LecturaAdd.Desde", "EnvioAdd.UltimaVuelta",
    ];

    /// <summary>Fallas de las que no se pregunta de nuevo: el cambio necesario es en ADD y ya.</summary>
    private static readonly string[] SinReintento = ["NoSoportado", "NoEsDeLaEmpresa", "Rechazado"];

    /// <summary>Nóminas PF ya confirmadas como sin RFC del receptor.</summary>
    private static readonly ConcurrentDictionary<string, byte> NominasSinRfc = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object CandadoEmpresas = new();

    /// <summary>
    /// Enlace "ADD:" → la base de Contabilidad que le toca.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> CtDeEnlace =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// GuidComprobante que ya se mandaron a revisar en este proceso.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<Guid>> RevisadosEnEsteProceso = new();

    private static string MotivoDudaTimbrados(string sistema, string rfc, DatosCatalogos datos)
    {
        if (!HayDudaDeTimbrados(sistema, rfc, datos.Empresas, datos.Fallas, datos.Duenos, datos.RfcPorAdd))
        {
            return null;
        }

        return MotivoDuda("otra empresa de " + sistema + " con este RFC timbró facturas",
            datos.Fallas.Where(f => f.Sistema == sistema),
            "Lo emitido espera hasta poder revisarlo.");
    }

    /// <summary>
    /// Arma una empresa de ADD a partir de una fila: Add, RFC y GuidEmpresa.
    /// </summary>
    internal static EmpresaContpaqi? LeerEmpresa(string sistema, string baseEmpresa, SqlDataReader r)
    {
        if (!Guid.TryParse(Convert.ToString(r[0]), out var add))
        {
            return null;
        }

        return new(sistema, baseEmpresa, add, (r.IsDBNull(1) ? "" : Convert.ToString(r[1]) ?? "").Trim().ToUpperInvariant(),
            Guid.TryParse(Convert.ToString(r[2]), out var g) ? g : null);
    }

    /// <summary>Una empresa de ADD.</summary>
    public sealed record EmpresaContpaqi(string Sistema, string Base, Guid Add, string Rfc, Guid? GuidEmpresa = null);

    /// <summary>Falla al leer una empresa del catálogo de ADD.</summary>
    public sealed record FallaCatalogo(string Sistema, string Base, string Mensaje, bool NoExiste = false);

    /// <summary>Empresa dueña de un <c>Add</c> en un sistema.</summary>
    public sealed record Dueno(Guid Empresa, Guid Add, string Sistema, Guid? AddActivo = null);

    private sealed record DatosCatalogos(
        List<EmpresaContpaqi> Empresas, List<FallaCatalogo> Fallas, List<Dueno> Duenos, Dictionary<Guid, string> RfcPorAdd);
}
