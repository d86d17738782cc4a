using System.Net;
using System.Net.Sockets;
using System.Text;
using Core.Logging;

namespace Core.Conexion;

/// <summary>
/// Las instancias de SQL Server de este equipo, como las anuncia el servicio SQL Server Browser
/// (protocolo SSRP por UDP 1434).
/// </summary>
public static class DetectorInstanciasSql
{
    /// <summary>Puerto del servicio SQL Server Browser.</summary>
    private const int PuertoBrowser = 1434;

    /// <summary>"EQUIPO" para la instancia predeterminada y "EQUIPO\NOMBRE" para las demás.</summary>
    public static List<string> Buscar()
    {
        var instancias = new List<string>();
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.ReceiveTimeout = 2000;
            // CLNT_UCAST_EX: pide todas las instancias del equipo.
            udp.Send([0x03], 1, new IPEndPoint(IPAddress.Loopback, PuertoBrowser));
            var remoto = new IPEndPoint(IPAddress.Any, 0);
            var respuesta = udp.Receive(ref remoto);
            // SVR_RESP: 0x05, largo de 2 bytes y el texto "ServerName;X;InstanceName;Y;...;;" por instancia.
            if (respuesta.Length < 3 || respuesta[0] != 0x05) return instancias;
            var texto = Encoding.ASCII.GetString(respuesta, 3, respuesta.Length - 3);
            foreach (var bloque in texto.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var partes = bloque.Split(';');
                string? Valor(string clave)
                {
                    var i = Array.FindIndex(partes, p => p.Equals(clave, StringComparison.OrdinalIgnoreCase));
                    return i >= 0 && i + 1 < partes.Length ? partes[i + 1] : null;
                }
                var equipo = Valor("ServerName") ?? Environment.MachineName;
                var instancia = Valor("InstanceName");
                if (instancia is null) continue;
                instancias.Add(instancia.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? equipo : $@"{equipo}\{instancia}");
            }
        }
        catch (SocketException ex)
        {
            // Sin el servicio Browser no hay a quién preguntar: la lista queda vacía.
            Bitacora.Log.Information("SQL Server Browser no respondió: {Mensaje}", ex.Message);
        }
        return instancias;
    }
}
