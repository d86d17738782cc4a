/*
 * Exposes company operations to a COM-visible UI: listing filtered by the user's access, creation,
 * renaming, opening, opening a new period, backups and restore. Each method runs its body inside
 * Puente.EjecutarAsync under its own name. It first requires a logged-in user through ContextoUI,
 * and administrator rights through Permisos for the changing operations. It then runs the service
 * call on Task.Run. Several methods keep ContextoUI.Empresa, the shared active company, in step
 * when the company they change is the one open.
 */
using System.Runtime.InteropServices;
using Core.Empresas;
using Core.Seguridad;

namespace UI.Bridge;

/// <summary>Directorio de empresas, alta, apertura y respaldos.</summary>
[ComVisible(true)]
public class EmpresasBridge
{
    /// <summary>
    /// Lists every company from the service, then keeps only those whose RFC the current user may
    /// enter; both steps run off the calling thread.
    /// </summary>
    public Task<string> Listar() => Puente.EjecutarAsync(async () =>
    {
        var usuario = ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioEmpresas.Listar()
                                     .Where(e => usuario.PuedeEntrarA(e.Rfc))
                                     .ToList());
    }, "Listar");

    /// <summary>
    /// The administrator check comes before reading the user, and the user is passed to the service
    /// as the author of the change.
    /// </summary>
    public Task<string> Alta(string rfc, string razonSocial) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioEmpresas.Alta(quien, rfc, razonSocial));
    }, "Alta");

    public Task<string> CambiarRazonSocial(int id, string razonSocial) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();
        await Task.Run(() => ServicioEmpresas.CambiarRazonSocial(quien, id, razonSocial));
        // Only when the renamed company is the open one is the context replaced, reread from the
        // service so Activa reports the new name.
        if (ContextoUI.Empresa?.Id == id)
            ContextoUI.Empresa = ServicioEmpresas.Obtener(id);
        return null;
    }, "CambiarRazonSocial");

    /// <summary>
    /// Needs only a logged-in user, not administrator rights.
    /// </summary>
    public Task<string> NombreEnXml(int id) => Puente.EjecutarAsync(async () =>
    {
        ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioEmpresas.NombreEnXml(id));
    }, "NombreEnXml");

    public Task<string> Abrir(int id) => Puente.EjecutarAsync(async () =>
    {
        var quien = ContextoUI.RequerirUsuario();
        // El RFC de la empresa se lee de su tabla; nunca lo manda el cliente.
        if (!quien.PuedeEntrarA(ServicioEmpresas.Obtener(id).Rfc))
            throw new UnauthorizedAccessException("No tienes acceso a esta empresa.");

        // The access check above runs before opening, so a refused user leaves ContextoUI.Empresa
        // unchanged.
        var empresa = await Task.Run(() => ServicioEmpresas.Abrir(id));
        ContextoUI.Empresa = empresa;
        return empresa;
    }, "Abrir");

    /// <summary>Abre el periodo siguiente al que tenía la empresa.</summary>
    public Task<string> AbrirPeriodoNuevo(int id) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();

        // The result carries the updated company in Nueva; it replaces the context only if that
        // company is open, and the whole result is returned.
        var hecho = await Task.Run(() => ServicioPeriodos.AbrirPeriodoNuevo(quien, id));

        if (ContextoUI.Empresa?.Id == id)
            ContextoUI.Empresa = hecho.Nueva;

        return hecho;
    }, "AbrirPeriodoNuevo");

    /// <summary>
    /// Unlike its neighbours, this takes an RFC rather than a company id.
    /// </summary>
    public Task<string> Respaldar(string rfc) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioRespaldo.Respaldar(quien, rfc));
    }, "Respaldar");

    public Task<string> RespaldosDisponibles(int id) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioRespaldo.Disponibles(quien, id));
    }, "RespaldosDisponibles");

    public Task<string> Restaurar(int id, string archivo) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        var quien = ContextoUI.RequerirUsuario();

        // Restore is refused only when the target is the open company and a SAT download or
        // CONTPAQi sync is running; other companies can be restored meanwhile.
        if (ContextoUI.Empresa?.Id == id
            && (TrabajoEnCurso.Sat.Ocupado || TrabajoEnCurso.Contpaqi.Ocupado))
            throw new InvalidOperationException(
                "Se está descargando del SAT o sincronizando con CONTPAQi esta empresa. " +
                "Espera a que termine y vuelve a intentarlo.");

        return await Task.Run(() => ServicioRespaldo.Restaurar(quien, id, archivo));
    }, "Restaurar");

    /// <summary>
    /// Synchronous; returns whatever company is currently held in the context, which is null until
    /// one is opened.
    /// </summary>
    public string Activa() => Puente.Ejecutar(() => ContextoUI.Empresa, "Activa");
}
