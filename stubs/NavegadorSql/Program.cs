// Sustituto del servicio SQL Server Browser (protocolo SSRP, UDP 1434): anuncia en 127.0.0.1 la
// instancia con nombre del sustituto de SQL Server (el PostgreSQL que levanta stubs/entorno.sh) y
// su puerto TCP. Uso: NavegadorSql <instancia> <puerto>
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NavegadorSql;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var puerto))
        {
            Console.Error.WriteLine("Uso: NavegadorSql <instancia> <puerto>");
            return 2;
        }
        var instancia = args[0];
        var anuncio = $"ServerName;{Environment.MachineName};InstanceName;{instancia};IsClustered;No;Version;15.0.2000.5;tcp;{puerto};;";
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        Console.WriteLine($"SQL Server Browser sustituto en 127.0.0.1:1434 ({instancia} -> {puerto})");
        Console.Out.Flush();
        while (true)
        {
            var remoto = new IPEndPoint(IPAddress.Any, 0);
            var pedido = udp.Receive(ref remoto);
            if (pedido.Length == 0) continue;
            // 0x03: todas las instancias (DetectorInstanciasSql); 0x04 + nombre: una sola, si es la nuestra (SqlClient).
            var pedida = pedido[0] == 0x04 ? Encoding.ASCII.GetString(pedido, 1, pedido.Length - 1).TrimEnd('\0') : null;
            if (pedido[0] is not (0x03 or 0x04) || (pedida is not null && !pedida.Equals(instancia, StringComparison.OrdinalIgnoreCase)))
                continue;
            var texto = Encoding.ASCII.GetBytes(anuncio);
            var respuesta = new byte[3 + texto.Length];
            respuesta[0] = 0x05;
            BitConverter.GetBytes((ushort)texto.Length).CopyTo(respuesta, 1);
            texto.CopyTo(respuesta, 3);
            udp.Send(respuesta, respuesta.Length, remoto);
        }
    }
}
