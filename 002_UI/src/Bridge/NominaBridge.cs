using System.Runtime.InteropServices;
using Core.Empresas;
using Core.Nomina;

namespace UI.Bridge;

/// <summary>
/// La búsqueda de nómina en la base de datos guardada. Funciona igual con la
/// empresa abierta o cerrada: no requiere conectarse a CONTPAQi.
/// </summary>
[ComVisible(true)]
public class NominaBridge
{
    public Task<string> Revisar(string anio) => Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirNomina();
        var empresa = ContextoUI.RequerirEmpresa();
        // A year that does not parse, including empty or null, is passed as null instead of being
        // rejected.
        int? ejerciciofiscal = int.TryParse(anio, out var a) ? a : null;
        return await Task.Run(() => ServicioNomina.Revisar(empresa.BaseDatos, ejerciciofiscal));
    }, "Revisar");
}
