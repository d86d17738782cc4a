using System.Threading;
using System.Threading.Tasks;

namespace Core.Sat.Descarga;

/// <summary>
/// Contrato del cliente de descarga del SAT. Recibir el cliente en vez de crearlo permite probar la
/// lógica de descarga contra un falso sin tocar el servicio real.
/// </summary>
public interface IClienteDescargaSat
{
	Task<RespuestaSolicitud> SolicitarAsync(EFirma efirma, PeticionDescarga peticion, CancellationToken cancelar);
	/// <summary>
	/// Here and in DescargarAsync, retenciones defaults to false, so calls for retention CFDI must
	/// pass true explicitly; SolicitarAsync takes no such flag.
	/// </summary>
	Task<RespuestaVerificacion> VerificarAsync(EFirma efirma, string idSolicitud, CancellationToken cancelar, bool retenciones = false);
	Task<RespuestaDescarga> DescargarAsync(EFirma efirma, string idPaquete, CancellationToken cancelar, bool retenciones = false);
}
