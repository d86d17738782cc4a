/*
 * Hold month-by-month download status, grouped into sides flagged as issued or not.
 */
namespace Core.Sat.Descarga;

public sealed record MesDescarga(int Anio, int Mes, string Estado, string Detalle, int Faltan = 0);
public sealed record LadoDescarga(string Lado, bool Emitido, List<MesDescarga> Meses);
