// Sustituto de Microsoft.Data.SqlClient.SqlConnection: la conexión es una de PostgreSQL (Npgsql).
// La base de datos de SQL Server es la base de PostgreSQL del mismo nombre; "Servidor,puerto" es
// el servidor de PostgreSQL. Solo trae los miembros que el programa usa.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    private string _cadena = "";

    public SqlConnection() => Interna = new NpgsqlConnection();

    public SqlConnection(string connectionString) : this() => ConnectionString = connectionString;

    /// <summary>La conexión de PostgreSQL que hace el trabajo.</summary>
    public NpgsqlConnection Interna { get; }

    /// <summary>La transacción abierta con <see cref="BeginTransaction()"/>, si hay.</summary>
    internal SqlTransaction? Transaccion { get; set; }

    public override string ConnectionString
    {
        get => _cadena;
#pragma warning disable CS8765
        set
        {
            _cadena = value ?? "";
            Interna.ConnectionString = CadenaSqlServer.ANpgsql(_cadena);
        }
#pragma warning restore CS8765
    }

    public override string Database => Interna.Database ?? "";
    public override string DataSource => CadenaSqlServer.Leer(_cadena).Servidor;
    /// <summary>
    /// This gives PostgreSQL's version string, unlike SqlClient, which reports a SQL Server version
    /// such as "16.00.1000".
    /// </summary>
    public override string ServerVersion => Interna.ServerVersion;
    public override ConnectionState State => Interna.State;

    public override void Open()
    {
        try
        {
            Interna.Open();
        }
        catch (PostgresException ex)
        {
            throw SqlException.Desde(ex);
        }
        catch (NpgsqlException ex)
        {
            throw new SqlException(ex.Message, 53, ex);
        }
        Catalogo.Preparar(this);
    }

    public override void Close()
    {
        Transaccion = null;
        Interna.Close();
    }

    public override void ChangeDatabase(string databaseName) => Interna.ChangeDatabase(databaseName);

    public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

    public new SqlTransaction BeginTransaction(IsolationLevel iso) => (SqlTransaction)BeginDbTransaction(iso);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        var nivel = isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel;
        Transaccion = new SqlTransaction(this, Interna.BeginTransaction(nivel));
        return Transaccion;
    }

    public new SqlCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    /// <summary>Vacía los grupos de conexiones para que ninguna quede abierta contra una base.</summary>
    public static void ClearAllPools() => NpgsqlConnection.ClearAllPools();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Interna.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Traduce una cadena de conexión de SQL Server a una de Npgsql.</summary>
internal static class CadenaSqlServer
{
    internal sealed record Partes(string Servidor, string Host, int Puerto, string Base, string Usuario,
        string? Contrasena, int Espera, bool Pool);

    internal static Partes Leer(string cadena)
    {
        var b = new DbConnectionStringBuilder { ConnectionString = cadena };
        string? Valor(params string[] claves)
        {
            foreach (var c in claves)
                if (b.TryGetValue(c, out var v) && v is not null && v.ToString() != "") return v.ToString();
            return null;
        }
        bool Si(string? v) => v is not null && (v.Equals("true", StringComparison.OrdinalIgnoreCase)
            || v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("sspi", StringComparison.OrdinalIgnoreCase));

        var servidor = Valor("Server", "Data Source", "Address", "Addr", "Network Address") ?? "localhost";
        var (host, puerto) = Instancias.Resolver(servidor);
        var baseDatos = Valor("Database", "Initial Catalog") ?? "";
        // A connection string naming master connects to postgres, and Database then reports
        // postgres, where SqlClient reports master.
        if (baseDatos == "" || baseDatos.Equals("master", StringComparison.OrdinalIgnoreCase)) baseDatos = "postgres";
        var integrada = Si(Valor("Integrated Security", "Trusted_Connection"));
        // With Integrated Security or Trusted_Connection no password is sent, and the user comes
        // from PGUSER or is postgres. SqlClient would sign in with the Windows account instead.
        var usuario = integrada ? null : Valor("User ID", "UID", "User", "User Id");
        usuario ??= Environment.GetEnvironmentVariable("PGUSER") ?? "postgres";
        var espera = int.TryParse(Valor("Connect Timeout", "Connection Timeout", "Timeout"), out var s) ? s : 15;
        var pool = Valor("Pooling") is not { } p || Si(p);
        return new Partes(servidor, host, puerto, baseDatos, usuario, integrada ? null : Valor("Password", "PWD"), espera, pool);
    }

    internal static string ANpgsql(string cadena)
    {
        if (string.IsNullOrWhiteSpace(cadena)) return "";
        var p = Leer(cadena);
        var n = new NpgsqlConnectionStringBuilder
        {
            Host = p.Host,
            Port = p.Puerto,
            Database = p.Base,
            Username = p.Usuario,
            Password = p.Contrasena,
            Timeout = Math.Max(1, Math.Min(p.Espera, 1024)),
            Pooling = p.Pool,
            Enlist = false,
            PersistSecurityInfo = true,
            ApplicationName = "SqlServer",
        };
        return n.ConnectionString;
    }
}

/// <summary>
/// El servidor de una cadena de SQL Server: "equipo,puerto" da el puerto; "equipo\INSTANCIA" se le
/// pregunta al servicio SQL Server Browser del equipo (UDP 1434), como lo hace SqlClient; sin
/// ninguno, el puerto de PGPORT o 5432.
/// </summary>
public static class Instancias
{
    public static (string Host, int Puerto) Resolver(string servidor)
    {
        var s = servidor.Trim();
        if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
        var puerto = int.TryParse(Environment.GetEnvironmentVariable("PGPORT"), out var d) ? d : 5432;
        var coma = s.IndexOf(',');
        if (coma >= 0)
        {
            puerto = int.Parse(s.Substring(coma + 1).Trim());
            s = s.Substring(0, coma);
        }
        string? instancia = null;
        var diagonal = s.IndexOf('\\');
        if (diagonal >= 0)
        {
            instancia = s.Substring(diagonal + 1);
            s = s.Substring(0, diagonal);
        }
        if (s is "" or "." or "(local)" or "(localdb)" || s.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            s = "127.0.0.1";
        if (instancia is not null && coma < 0)
            puerto = Conocidos.GetOrAdd($"{s}\\{instancia}", _ => PuertoDe(s, instancia)) ?? throw new SqlException(
                $"A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. (instancia {instancia})", -1);
        return (s, puerto);
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int?> Conocidos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>El puerto TCP de una instancia con nombre, según SQL Server Browser.</summary>
    private static int? PuertoDe(string host, string instancia)
    {
        try
        {
            using var udp = new System.Net.Sockets.UdpClient();
            udp.Client.ReceiveTimeout = 2000;
            var pedido = new byte[] { 0x04 }.Concat(System.Text.Encoding.ASCII.GetBytes(instancia)).ToArray();
            udp.Send(pedido, pedido.Length, host, 1434);
            var remoto = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            var r = udp.Receive(ref remoto);
            var partes = System.Text.Encoding.ASCII.GetString(r, 3, r.Length - 3).Split(';');
            var tcp = Array.FindIndex(partes, p => p.Equals("tcp", StringComparison.OrdinalIgnoreCase));
            return tcp >= 0 && int.TryParse(partes[tcp + 1], out var p) ? p : null;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return null;
        }
    }
}
