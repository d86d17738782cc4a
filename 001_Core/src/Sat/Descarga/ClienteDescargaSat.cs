using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Core.Sat.Descarga;

/// <summary>
/// La descarga masiva del SAT son tres servicios SOAP de los de verdad, de los que no
/// se doblan: hay que mandarles un sobre XML firmado y leer un sobre XML de respuesta.
/// Los sobres se arman y se leen en <see cref="MensajesDescarga"/>.
/// </summary>
public sealed class ClienteDescargaSat : IClienteDescargaSat
{
    /// <summary>
    /// Url() builds the retention endpoints by replacing the host prefixes
    /// "cfdidescargamasivasolicitud." and "cfdidescargamasiva.". If a host here stops starting with
    /// one of them, Replace finds nothing and retention calls go to the CFDI server without any
    /// error.
    /// </summary>
    public const string UrlAutenticacion = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";
    public const string UrlSolicitud = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
    public const string UrlVerificacion = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
    public const string UrlDescarga = "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

    /// <summary>
    /// Mismos servicios, pero en el hermano de Retenciones e Información de Pagos:
    /// misma e.firma, mismo XML, otro servidor.
    /// </summary>
    private static string Url(string url, bool retenciones) => retenciones
        ? url.Replace("cfdidescargamasivasolicitud.", "retendescargamasivasolicitud.").Replace("cfdidescargamasiva.", "retendescargamasiva.")
        : url;

    // Un solo HttpClient para toda la vida del programa: así se aprovecha el pool de
    // conexiones. El timeout de 5 minutos es para que una conexión colgada no congele
    // el proceso de descarga.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    // El SAT tira el token a los cinco minutos. Lo reusamos un rato menos que eso.
    //
    // UNO SOLO POR SERVICIO DEL SAT: el token de Recibidos no le sirve a los servicios
    // de Retenciones e Información de Pagos. Y uno por RFC: el token es de la e.firma que lo pidió.
    private readonly Dictionary<(string Rfc, bool Retenciones), (string Token, DateTime Hasta)> _tokens = [];

    public async Task<RespuestaSolicitud> SolicitarAsync(
        EFirma efirma, PeticionDescarga peticion, CancellationToken cancelar)
    {
        var operacion = MensajesDescarga.Operacion(peticion);
        var destino = Url(UrlSolicitud, peticion.Retenciones);
        // The operation name ends the SOAPAction, so the header always names the same operation
        // the envelope carries.
        var accion = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/" + operacion;
        var sobre = MensajesDescarga.Solicitud(efirma, peticion);

        // The token only travels in the Authorization header. The envelope is signed without it,
        // so it can be built before the token is known.
        var token = await TokenAsync(efirma, peticion.Retenciones, cancelar);
        var respuesta = MensajesDescarga.LeerSolicitud(await LlamarAsync(destino, accion, sobre, token, cancelar));
        // Signature rejections come back as an ordinary reply with CodEstatus 300-305, not as a
        // SOAP fault, so LlamarAsync does not catch them and they are checked here after parsing.
        RevisarFirma(respuesta.CodEstatus, respuesta.Mensaje);
        return respuesta;
    }

    public async Task<RespuestaVerificacion> VerificarAsync(
        EFirma efirma, string idSolicitud, CancellationToken cancelar, bool retenciones = false)
    {
        var destino = Url(UrlVerificacion, retenciones);
        const string accion = "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga";
        var sobre = MensajesDescarga.Verificacion(efirma, idSolicitud);

        var token = await TokenAsync(efirma, retenciones, cancelar);
        var r = MensajesDescarga.LeerVerificacion(await LlamarAsync(destino, accion, sobre, token, cancelar));
        RevisarFirma(r.CodEstatus, r.Mensaje);
        return r;
    }

    public async Task<RespuestaDescarga> DescargarAsync(
        EFirma efirma, string idPaquete, CancellationToken cancelar, bool retenciones = false)
    {
        var destino = Url(UrlDescarga, retenciones);
        const string accion = "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar";
        var sobre = MensajesDescarga.Descarga(efirma, idPaquete);

        var token = await TokenAsync(efirma, retenciones, cancelar);
        var r = MensajesDescarga.LeerDescarga(await LlamarAsync(destino, accion, sobre, token, cancelar));
        RevisarFirma(r.CodEstatus, r.Mensaje);
        return r;
    }

    /* ---------------- token ---------------- */

    private async Task<string> TokenAsync(EFirma efirma, bool retenciones, CancellationToken cancelar)
    {
        // There is one cache entry per RFC and service: false for CFDI, true for retenciones.
        if (_tokens.TryGetValue((efirma.Rfc, retenciones), out var guardado) && DateTime.UtcNow < guardado.Hasta)
        {
            return guardado.Token;
        }

        // The same instant is signed into the authentication message and starts the expiry. A
        // message signed at 10:00:00 UTC gives a token reused until 10:04:00, however long the
        // reply took.
        var ahora = DateTime.UtcNow;
        var respuesta = await LlamarAsync(
            Url(UrlAutenticacion, retenciones),
            "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica",
            MensajesDescarga.Autenticacion(efirma, ahora), null, cancelar);

        var token = MensajesDescarga.LeerToken(respuesta);
        // Un minuto de margen contra el vencimiento que regala el SAT (5 minutos).
        _tokens[(efirma.Rfc, retenciones)] = (token, ahora.AddMinutes(4));
        return token;
    }

    /* ---------------- transporte ---------------- */

    /// <summary>
    /// Manda el sobre SOAP por POST como <c>text/xml</c>, con el encabezado SOAPAction y,
    /// en los servicios que no son de autenticación, el token en <c>Authorization</c>.
    /// Si el SAT contesta con un sobre de falla, o con un estado HTTP de error, lanza la
    /// excepción correspondiente.
    /// </summary>
    private static async Task<string> LlamarAsync(
        string url, string accion, string sobre, string? token, CancellationToken cancelar)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, DireccionesSat.De(DireccionesSat.VariableDescarga, url))
        {
            Content = new StringContent(sobre, Encoding.UTF8, "text/xml"),
        };
        pedido.Headers.TryAddWithoutValidation("SOAPAction", "\"" + accion + "\"");
        if (token is not null)
        {
            pedido.Headers.TryAddWithoutValidation("Authorization", "WRAP access_token=\"" + token + "\"");
        }

        using var respuesta = await Http.SendAsync(pedido, cancelar);
        // The body is read before the status is checked. A SOAP fault usually arrives with HTTP
        // 500, and this way it is reported with its own text, not just the code.
        var cuerpo = await respuesta.Content.ReadAsStringAsync(cancelar);

        var falla = MensajesDescarga.LeerFalla(cuerpo);
        if (falla is not null)
        {
            // Con el reloj de esta computadora desfasado, el mensaje firmado cae fuera de
            // la ventana de validez y el SAT lo rechaza como e.firma inválida. Si la hora
            // del SAT difiere más de 4 minutos de la local, se le muestra a la persona la
            // diferencia para que corrija la hora.
            if (token is null && respuesta.Headers.Date is { } fechaSat)
            {
                // The value is positive when the local clock is ahead of the server's Date header.
                // Local 10:07 against SAT 10:01 gives 6 and the clock message. A 3-minute gap
                // falls through to the plain e.firma message.
                var diferencia = (DateTimeOffset.UtcNow - fechaSat).TotalMinutes;
                if (Math.Abs(diferencia) > 4)
                {
                    throw new ErrorEFirmaException(
                        $"El reloj de esta computadora está desfasado {Math.Abs(diferencia):N0} minutos respecto al SAT, " +
                        "y por eso no acepta la e.firma. Corrige la fecha y hora de Windows " +
                        "(Configuración → Hora → Sincronizar ahora) e intenta de nuevo.");
                }
            }

            // Without a token this was the authentication call, so any fault counts as an e.firma
            // problem. DeError in ExplicacionesSat sorts these by their text: "e.firma" for this
            // one, "respondió con un error" for the other.
            throw token is null
                ? new ErrorEFirmaException("El SAT no aceptó la e.firma: " + falla)
                : new InvalidOperationException("El SAT respondió con un error: " + falla);
        }

        // The "Intenta más tarde" text is what DeError matches for every non-success status, 4xx
        // included.
        if (!respuesta.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"El servicio de descarga del SAT respondió {(int)respuesta.StatusCode}. Intenta más tarde.");
        }

        return cuerpo;
    }

    /// <summary>
    /// En la solicitud, la verificación y la descarga el SAT reporta los rechazos de la
    /// firma con sus propios números (300 a 305).
    /// </summary>
    private static void RevisarFirma(int codigo, string mensaje)
    {
        // Codes outside 300-305, success codes included, return to the caller untouched.
        if (codigo is < 300 or > 305) return;

        // 300, 301 and 305 get the generic text. The 304 text contains "vencida", so DeError shows
        // it as "La e.firma ya no sirve". The 302/303 text lands in DeError's "no aceptó" branch.
        var texto = codigo switch
        {
            302 or 303 => $"El SAT dice que la firma no corresponde al RFC ({codigo}: {mensaje}). Revisa que sea la e.firma de la empresa.",
            304 => $"El SAT dice que la e.firma está revocada o vencida ({codigo}: {mensaje}).",
            _ => $"El SAT rechazó la e.firma ({codigo}: {mensaje}).",
        };

        // Son fallas de la llave que la persona puede arreglar a mano.
        throw new ErrorEFirmaException(texto);
    }
}
