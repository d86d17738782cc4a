using Core.Storage.Empresa;

namespace Core.Consultas;

/// <summary>Resumen de un tercero para el catálogo de Clientes/Proveedores.</summary>
public sealed record TerceroDto(string Rfc, string Nombre, int? DiasCredito,
    int Facturas, int Pendientes, int Vencidas, List<TotalMoneda> Saldo,
    bool En69B, string? Situacion69B,
    int? DiasSugeridos = null, int PagosBase = 0, string Clave = "")
{
    /// <summary>
    /// El tercero del catálogo con sus facturas: <paramref name="saldos"/> las agrupa por la clave que da
    /// <paramref name="clave"/>; pendientes, vencidas y saldo cuentan solo las que esperan complemento.
    /// </summary>
    public TerceroDto(Tercero t, Func<string, (bool, string)> lista69B, ILookup<string, SaldoTercero> saldos,
        Func<string, string, string> clave, (int? Dias, int Pagos) sugerido)
        : this(t, lista69B(t.Rfc), saldos[clave(t.Rfc, t.Nombre)].ToList(), sugerido) { }

    private TerceroDto(Tercero t, (bool Riesgo, string Situacion) en69B, List<SaldoTercero> facturas, (int? Dias, int Pagos) sugerido)
        : this(t.Rfc, t.Nombre, t.DiasCredito, facturas.Count,
            facturas.Count(f => ServicioConsultas.EsPendiente(f.Estado)),
            facturas.Count(f => ServicioConsultas.EsPendiente(f.Estado) && f.ComplementoVencido),
            ServicioConsultas.TotalesPorMoneda(facturas.Where(f => ServicioConsultas.EsPendiente(f.Estado)),
                f => f.Moneda, f => f.Saldo, f => f.IvaPendiente),
            en69B.Riesgo, en69B.Situacion, sugerido.Dias, sugerido.Pagos, t.Clave) { }
}
