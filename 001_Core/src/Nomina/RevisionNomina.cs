using System.Collections.Generic;

namespace Core.Nomina
{
    /// <summary>
    /// Resultado estructurado de la revisión de nómina de un año.
    /// </summary>
    public sealed record RevisionNomina(
        int Anio,
        List<int> Anios,
        List<ResumenMesNomina> Meses,
        List<AlertaNomina> Alertas,
        List<EmpleadoNomina> Empleados,
        int FaltantesSat);
}
