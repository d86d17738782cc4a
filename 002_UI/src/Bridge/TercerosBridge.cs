using System.Runtime.InteropServices;
using Core.Consultas;
using Core.Empresas;
using Core.Sat;

namespace UI.Bridge;

/// <summary>
/// Clientes y proveedores de la empresa activa, cruzados contra la lista 69-B del SAT,
/// y la captura de sus días de crédito.
/// </summary>
[ComVisible(true)]
public class TercerosBridge
{
    public Task<string> Listar(bool clientes)
        => Puente.EjecutarAsync(async () =>
        {
            // The side is checked before the company, so a caller without access to that side
            // fails first on that.
            Permisos.RequerirLado(clientes);
            EmpresaDto empresa = ContextoUI.RequerirEmpresa();
            List<TerceroDto> lista = await Task.Run(() =>
                ServicioConsultas.Terceros(empresa.BaseDatos, clientes, ServicioLista69B.Consultor()));
            return lista;
        }, nameof(Listar));

    /// <summary>
    /// Captura los días de crédito en un tercero: un número de días o "" para quitar el dato.
    /// Solo el administrador, con la empresa abierta para escribir.
    /// </summary>
    public Task<string> DiasCredito(bool cliente, string clave, string? dias)
        => Puente.EjecutarAsync(async () =>
        {
            // All three checks run before the text is parsed, so a denied caller never gets a
            // format error.
            Permisos.RequerirAdministrador();
            ContextoUI.RequerirUsuario();
            EmpresaDto empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();

            // Blank or null means clear the value. "30" becomes 30, and "treinta" is rejected with
            // a message.
            int? valor = !string.IsNullOrWhiteSpace(dias)
                ? (int.TryParse(dias, out int d) ? d : throw new InvalidOperationException("Escribe un número de días."))
                : null;

            await Task.Run(() => Core.Conciliacion.ServicioCapturas.DiasCredito(empresa.BaseDatos, cliente, clave, valor));
            return null;
        }, nameof(DiasCredito));

    /// <summary>Cuándo se descargó la lista 69-B.</summary>
    public string FechaLista69B()
        => Puente.Ejecutar(() => ServicioLista69B.FechaDescarga(), nameof(FechaLista69B));

    public Task<string> Lista69B(bool clientes)
        => Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirLado(clientes);
            EmpresaDto empresa = ContextoUI.RequerirEmpresa();
            // The summary and the related parties are fetched one after the other in the same
            // background task.
            var r = await Task.Run(() => new
            {
                estado = ServicioLista69B.Resumen(),
                terceros = ServicioConsultas.Relacionados69B(empresa.BaseDatos, clientes, ServicioLista69B.Consultor()),
            });
            return r;
        }, nameof(Lista69B));
}
