// Sustituto de los servicios web del SAT que el programa llama (Core.Sat): la descarga masiva
// (Autenticacion, SolicitaDescarga Emitidos/Recibidos/Folio, VerificaSolicitudDescarga y Descargar,
// de CFDI y de Retenciones), la consulta del estatus de un CFDI (ConsultaCFDIService), el listado
// completo del 69-B y el repositorio de certificados (rdc). Habla los mismos sobres SOAP que
// Core.Sat.Descarga.MensajesDescarga y ServicioEstatusSat arman y leen, y saca cada respuesta de los
// archivos de su carpeta de datos (ver Datos.cs). Escucha solo en 127.0.0.1.
// Uso: ServidorSat <puerto> <carpeta de datos>
// (y el programa con XMLAUDITOR_SAT_DESCARGA, XMLAUDITOR_SAT_ESTATUS, XMLAUDITOR_SAT_69B y
// XMLAUDITOR_SAT_CERTIFICADOS=http://127.0.0.1:<puerto>/, ver Core.Sat.DireccionesSat).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ServidorSat;

/// <summary>Lo que se contesta: estado HTTP, tipo, cuerpo y una nota para la bitácora.</summary>
internal sealed record Respuesta(int Codigo, string Tipo, byte[] Cuerpo, string Nota)
{
    public static Respuesta Xml(string sobre, string nota, int codigo = 200) =>
        new(codigo, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(sobre), nota);

    public static Respuesta Nada(int codigo, string nota) => new(codigo, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(nota), nota);
}

internal static class Program
{
    /// <summary>Cada acción SOAP y quién la contesta.</summary>
    private static readonly (string Accion, Func<Datos, Llamada, Respuesta> Atender)[] Acciones =
    {
        ("http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica", Descarga.Autenticar),
        ("http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaEmitidos", Descarga.Solicitar),
        ("http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaRecibidos", Descarga.Solicitar),
        ("http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaFolio", Descarga.Solicitar),
        ("http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga", Descarga.Verificar),
        ("http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar", Descarga.Descargar),
        ("http://tempuri.org/IConsultaCFDIService/Consulta", Consulta.Atender),
    };

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var puerto) || puerto <= 0 || puerto > 65535)
        {
            Console.Error.WriteLine("Uso: ServidorSat <puerto> <carpeta de datos>");
            return 2;
        }
        var datos = new Datos(Path.GetFullPath(args[1]));
        Directory.CreateDirectory(datos.Carpeta);

        using var oyente = new HttpListener();
        oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        oyente.Start();
        Console.WriteLine($"Servicios del SAT sustitutos en http://127.0.0.1:{puerto}/ con los datos de {datos.Carpeta}");
        Console.Out.Flush();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            oyente.Stop();
        };

        // Uno a la vez: las solicitudes y sus paquetes se leen y escriben sin candados.
        while (oyente.IsListening)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = oyente.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }
            try
            {
                Responder(contexto, datos);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                // The client went away mid-answer; the next request is served as usual.
            }
        }
        return 0;
    }

    private static void Responder(HttpListenerContext contexto, Datos datos)
    {
        var pedido = contexto.Request;
        string cuerpo;
        using (var lector = new StreamReader(pedido.InputStream, Encoding.UTF8)) cuerpo = lector.ReadToEnd();
        var ruta = Uri.UnescapeDataString(pedido.Url.AbsolutePath);
        var ahora = datos.AhoraUtc();

        Respuesta r;
        if (pedido.HttpMethod == "GET")
        {
            r = Archivos.Servir(datos, ruta);
        }
        else
        {
            // El programa manda por POST un sobre bien formado, con la acción SOAP de su servicio.
            var accion = (pedido.Headers["SOAPAction"] ?? "").Trim().Trim('"');
            var atiende = Acciones.First(a => a.Accion == accion);
            XmlDocument sobre = new() { PreserveWhitespace = true };
            sobre.LoadXml(cuerpo);
            var token = Regex.Match(pedido.Headers["Authorization"] ?? "", "access_token=\"([^\"]*)\"");
            r = atiende.Atender(datos, new Llamada(sobre, accion[(accion.LastIndexOf('/') + 1)..],
                ruta.IndexOf("/retendescargamasiva", StringComparison.OrdinalIgnoreCase) >= 0,
                token.Success ? token.Groups[1].Value : null, ahora));
        }

        datos.Anotar($"{pedido.HttpMethod} {ruta} -> {r.Codigo} {r.Nota}");
        var respuesta = contexto.Response;
        respuesta.StatusCode = r.Codigo;
        respuesta.ContentType = r.Tipo;
        // La hora del SAT es la de su reloj (ajustes.txt, reloj_minutos): el programa la compara con la suya.
        respuesta.Headers.Set("Date", ahora.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
        respuesta.ContentLength64 = r.Cuerpo.Length;
        respuesta.OutputStream.Write(r.Cuerpo, 0, r.Cuerpo.Length);
        respuesta.Close();
    }
}

/// <summary>Un sobre recibido: la operación, si llegó al servidor de Retenciones, el token y la hora del SAT.</summary>
internal sealed record Llamada(XmlDocument Sobre, string Operacion, bool Retenciones, string? Token, DateTime AhoraUtc)
{
    /// <summary>El primer elemento dentro de s:Body.</summary>
    public XmlElement? Operando =>
        Sobre.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body")
            ?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
}
