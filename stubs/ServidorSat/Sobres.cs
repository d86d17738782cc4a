// Parte del sustituto de los servicios web del SAT: los sobres SOAP de sus respuestas.
using System.Globalization;
using System.Security;

namespace ServidorSat;

/// <summary>Los sobres SOAP de respuesta, como los escribe el SAT.</summary>
internal static class Sobres
{
    public const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string NsDescarga = "http://DescargaMasivaTerceros.sat.gob.mx";
    public const string NsAutenticacion = "http://DescargaMasivaTerceros.gob.mx";
    public const string NsUtil = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    public const string NsSecExt = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

    public static string Sobre(string cuerpo, string encabezado = "") =>
        $"<s:Envelope xmlns:s=\"{NsSoap}\" xmlns:u=\"{NsUtil}\">" +
        (encabezado.Length > 0 ? $"<s:Header>{encabezado}</s:Header>" : "") +
        $"<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">{cuerpo}</s:Body></s:Envelope>";

    public static string Falla(string codigo, string texto) =>
        $"<s:Envelope xmlns:s=\"{NsSoap}\"><s:Body><s:Fault><faultcode xmlns:a=\"{NsSecExt}\">{Esc(codigo)}</faultcode>" +
        $"<faultstring xml:lang=\"es-MX\">{Esc(texto)}</faultstring></s:Fault></s:Body></s:Envelope>";

    public static string Token(string token, DateTime creadoUtc, DateTime expiraUtc) => Sobre(
        $"<AutenticaResponse xmlns=\"{NsAutenticacion}\"><AutenticaResult>{Esc(token)}</AutenticaResult></AutenticaResponse>",
        $"<o:Security s:mustUnderstand=\"1\" xmlns:o=\"{NsSecExt}\"><u:Timestamp u:Id=\"_0\">" +
        $"<u:Created>{Fecha(creadoUtc)}</u:Created><u:Expires>{Fecha(expiraUtc)}</u:Expires></u:Timestamp></o:Security>");

    /// <summary>La respuesta de SolicitaDescargaEmitidos/Recibidos/Folio.</summary>
    public static string Solicitud(string operacion, string rfc, int codigo, string mensaje, string? id) => Sobre(
        $"<{operacion}Response xmlns=\"{NsDescarga}\"><{operacion}Result" +
        (id is null ? "" : $" IdSolicitud=\"{Esc(id)}\"") +
        $" RfcSolicitante=\"{Esc(rfc)}\" CodEstatus=\"{codigo}\" Mensaje=\"{Esc(mensaje)}\"/></{operacion}Response>");

    public static string Verificacion(int codigo, string mensaje, int estado, int codigoEstado, int numero, IEnumerable<string> paquetes) => Sobre(
        $"<VerificaSolicitudDescargaResponse xmlns=\"{NsDescarga}\"><VerificaSolicitudDescargaResult CodEstatus=\"{codigo}\"" +
        $" EstadoSolicitud=\"{estado}\" CodigoEstadoSolicitud=\"{codigoEstado}\" NumeroCFDIs=\"{numero}\" Mensaje=\"{Esc(mensaje)}\">" +
        string.Concat(paquetes.Select(p => $"<IdsPaquetes>{Esc(p)}</IdsPaquetes>")) +
        "</VerificaSolicitudDescargaResult></VerificaSolicitudDescargaResponse>");

    public static string Descarga(int codigo, string mensaje, byte[]? paquete) => Sobre(
        $"<RespuestaDescargaMasivaTercerosSalida xmlns=\"{NsDescarga}\">" +
        (paquete is null ? "" : $"<Paquete>{Convert.ToBase64String(paquete)}</Paquete>") + "</RespuestaDescargaMasivaTercerosSalida>",
        $"<h:respuesta CodEstatus=\"{codigo}\" Mensaje=\"{Esc(mensaje)}\" xmlns:h=\"{NsDescarga}\" xmlns=\"{NsDescarga}\"/>");

    public static string Consulta(string codigo, string estado, string esCancelable, string estatusCancelacion, string efos) => Sobre(
        "<ConsultaResponse xmlns=\"http://tempuri.org/\"><ConsultaResult xmlns:a=\"http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio\">" +
        $"<a:CodigoEstatus>{Esc(codigo)}</a:CodigoEstatus><a:EsCancelable>{Esc(esCancelable)}</a:EsCancelable><a:Estado>{Esc(estado)}</a:Estado>" +
        $"<a:EstatusCancelacion>{Esc(estatusCancelacion)}</a:EstatusCancelacion><a:ValidacionEFOS>{Esc(efos)}</a:ValidacionEFOS>" +
        "</ConsultaResult></ConsultaResponse>");

    private static string Fecha(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string Esc(string texto) => SecurityElement.Escape(texto) ?? "";
}
