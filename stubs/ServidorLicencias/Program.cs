// Sustituto del servidor de licencias de XML Auditor Pro (el que LicenseCore.Online.ValidadorEnLinea
// llama por JSON sobre HTTP): validar y activar series, liberar un equipo, buscar un cliente por
// RFC, las colonias de un código postal y el cupo de usuarios simultáneos. Aquí no hay licencias:
// RECHAZA toda petición con {"ok":false,"error":"..."}, que el programa lee como una negativa.
// Escucha solo en 127.0.0.1. Uso: ServidorLicencias <puerto>
// (y el programa con XMLAUDITOR_LICENCIAS=http://127.0.0.1:<puerto>/api/v1/).
using System.Net;
using System.Text;

namespace ServidorLicencias;

internal static class Program
{
    /// <summary>La razón de cada negativa, según el final de la ruta pedida.</summary>
    private static readonly (string Ruta, string Error)[] Negativas =
    {
        ("licencias/validar", "Esta serie no está registrada en el servidor de licencias."),
        ("licencias/activar", "No se puede activar: esta serie no está registrada en el servidor de licencias."),
        ("licencias/liberar-equipo", "No se puede liberar el equipo: esta serie no está registrada en el servidor de licencias."),
        ("licencias/usuarios-simultaneos", "Esta serie no está registrada en el servidor de licencias."),
        ("clientes/buscar-por-rfc", "No hay clientes registrados en el servidor de licencias."),
        ("codigos-postales/colonias", "El servidor de licencias no tiene catálogo de códigos postales."),
    };

    private static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var puerto) || puerto <= 0 || puerto > 65535)
        {
            Console.Error.WriteLine("Uso: ServidorLicencias <puerto>");
            return 2;
        }

        using var oyente = new HttpListener();
        oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        oyente.Start();
        Console.WriteLine($"Servidor de licencias sustituto en http://127.0.0.1:{puerto}/ (rechaza todo)");
        Console.Out.Flush();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            oyente.Stop();
        };

        while (oyente.IsListening)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = oyente.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop() from Ctrl+C ends the wait.
                break;
            }
            try
            {
                Responder(contexto);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                // The client went away mid-answer; the next request is served as usual.
            }
        }
        return 0;
    }

    private static void Responder(HttpListenerContext contexto)
    {
        var pedido = contexto.Request;
        // The body is read and dropped: nothing in it can change the answer.
        using (var cuerpo = pedido.InputStream) cuerpo.CopyTo(Stream.Null);

        var ruta = pedido.Url.AbsolutePath.TrimEnd('/');
        // Toda ruta se rechaza; las que el programa pide, con su propio motivo.
        var negativa = Negativas.FirstOrDefault(n => ruta.EndsWith("/" + n.Ruta, StringComparison.OrdinalIgnoreCase));
        Console.WriteLine($"{pedido.HttpMethod} {ruta} -> 403");

        var bytes = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"" + Escapar(negativa.Error ?? "El servidor de licencias rechaza todo.") + "\"}");
        var respuesta = contexto.Response;
        respuesta.StatusCode = 403;
        respuesta.ContentType = "application/json; charset=utf-8";
        respuesta.ContentLength64 = bytes.Length;
        respuesta.OutputStream.Write(bytes, 0, bytes.Length);
        respuesta.Close();
    }

    private static string Escapar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
