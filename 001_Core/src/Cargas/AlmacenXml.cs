using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace Core.Cargas;

/// <summary>
/// Lo que queda de guardar un XML: el contenido sin el certificado y,
/// si se quitó, el certificado para archivarlo aparte.
/// </summary>
public sealed record XmlParaGuardar(byte[] Contenido, byte[]? Certificado);

/// <summary>
/// El XML se guarda sin el certificado, que se archiva aparte una sola
/// vez por huella. Entregarlo lo rearma y verifica que el rearmado sea
/// idéntico bit por bit al XML que llegó.
/// </summary>
public static class AlmacenXml
{
    private const byte Formato2 = 2;
    /// <summary>
    /// Layout: byte 0 is the format, bytes 1–4 hold the position as an Int32 in platform byte
    /// order, bytes 5–36 hold the certificate hash and bytes 37–68 the whole-XML hash. That makes
    /// 69 bytes before the compressed data.
    /// </summary>
    private const int Encabezado = 1 + 4 + 32 + 32; // formato, índice, huella certificado, huella xml

    private static readonly byte[] Marca = " Certificado=\""u8.ToArray();

    // Certificados ya leídos y verificados, por huella.
    private static readonly ConcurrentDictionary<string, byte[]> Leidos = new();

    public static bool EsOptimizado(byte[] contenido) =>
        contenido.Length > 0 && contenido[0] == Formato2;

    /// <summary>
    /// Lo que se guarda: el XML comprimido sin el certificado, con la
    /// posición donde estaba, su huella y la huella del XML completo.
    /// </summary>
    public static XmlParaGuardar Preparar(byte[] xml)
    {
        var sitio = xml.AsSpan().IndexOf(Marca);
        if (sitio < 0) return new XmlParaGuardar(ServicioCargas.Comprimir(xml), null);

        sitio += Marca.Length;
        // The certificate ends at the next quote after the marker.
        var fin = Array.IndexOf(xml, (byte)'"', sitio);
        // Values that are unterminated or shorter than 500 bytes stay inside the XML, which is
        // stored whole.
        if (fin < 0 || fin - sitio < 500)
            return new XmlParaGuardar(ServicioCargas.Comprimir(xml), null);

        var certificado = xml[sitio..fin];

        // Se arma el arreglo sin el certificado.
        var sin = new byte[xml.Length - certificado.Length];
        // With a 10,000-byte XML whose certificate spans 3,000–5,000, sin is 8,000 bytes.
        // xml[5,000..] lands at sin[3,000], so sitio is also the point where the certificate goes
        // back in.
        xml.AsSpan(0, sitio).CopyTo(sin);
        xml.AsSpan(fin).CopyTo(sin.AsSpan(sitio));
        var comprimido = ServicioCargas.Comprimir(sin);

        var contenido = new byte[Encabezado + comprimido.Length];
        contenido[0] = Formato2;
        BitConverter.TryWriteBytes(contenido.AsSpan(1, 4), sitio);
        SHA256.HashData(certificado, contenido.AsSpan(5, 32));
        SHA256.HashData(xml, contenido.AsSpan(37, 32));
        comprimido.CopyTo(contenido, Encabezado);

        // Cinturón y tirantes: si el rearmado no saliera igual bit por bit
        // se guarda el XML entero.
        try
        {
            // Only Rearmar's own check failures are caught here. Any mismatch falls back to
            // storing the whole XML, so nothing is saved that can't be rebuilt exactly.
            if (Rearmar(contenido, certificado).AsSpan().SequenceEqual(xml))
                return new XmlParaGuardar(contenido, certificado);
        }
        catch (InvalidOperationException) { }
        return new XmlParaGuardar(ServicioCargas.Comprimir(xml), null);
    }

    /// <summary>El XML tal como llegó.</summary>
    public static byte[] Abrir(string baseDatos, byte[] contenido)
    {
        if (!EsOptimizado(contenido))
            return ServicioCargas.Descomprimir(contenido);
        // Without this check, reading the certificate hash at 5..37 would fail on short content
        // with a less clear error.
        if (contenido.Length < Encabezado)
            throw new InvalidOperationException("XML guardado incompleto.");
        return Rearmar(contenido, Certificado(baseDatos, contenido[5..37]));
    }

    /// <summary>La huella, para armar el certificado del guardado aparte.</summary>
    public static byte[]? HuellaCertificado(byte[] contenido) =>
        EsOptimizado(contenido) && contenido.Length >= Encabezado
            ? contenido[5..37] : null;

    /// <summary>
    /// Un certificado por huella, dentro de la transacción de la carga,
    /// para no referenciar huellas de una carga abortada; con candado de
    /// rango, para que dos cargas no inserten la misma huella a la vez.
    /// </summary>
    public static void AsegurarCertificados(SqlConnection cn, SqlTransaction tx,
        IEnumerable<byte[]> certificados)
    {
        // Deduplicating by hex text compares contents; plain arrays would compare references and
        // run the insert once per copy.
        foreach (var c in certificados.DistinctBy(Convert.ToHexString))
        {
            // UPDLOCK with HOLDLOCK keeps the key range locked until the transaction ends, so a
            // concurrent load waits instead of inserting the same Huella.
            using var cmd = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM Cfdi.Certificados WITH (UPDLOCK, HOLDLOCK) WHERE Huella = @h) " +
                "INSERT Cfdi.Certificados (Huella, Contenido) VALUES (@h, @c)", cn, tx);
            cmd.Parameters.Add("@h", SqlDbType.Binary, 32).Value = SHA256.HashData(c);
            cmd.Parameters.Add("@c", SqlDbType.VarBinary, -1).Value = c;
            cmd.ExecuteNonQuery();
        }
    }

    public static byte[] Certificado(string baseDatos, byte[] huella)
    {
        var clave = Convert.ToHexString(huella);
        if (Leidos.TryGetValue(clave, out var c)) return c;

        using var cn = new SqlConnection(Storage.ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        using var cmd = new SqlCommand("SELECT Contenido FROM Cfdi.Certificados WHERE Huella = @h", cn);
        cmd.Parameters.Add("@h", SqlDbType.Binary, 32).Value = huella;
        c = cmd.ExecuteScalar() as byte[]
            ?? throw new InvalidOperationException("Falta el certificado con que se guardó este XML: no se puede entregar. Avisa a soporte.");

        // Nunca se entrega un certificado que no coincida con su huella.
        if (!SHA256.HashData(c).AsSpan().SequenceEqual(huella))
            throw new InvalidOperationException("El certificado guardado no coincide con su huella. Avisa a soporte.");

        // Only certificates that passed the hash check are cached. A failed lookup caches nothing,
        // so a later call queries again.
        Leidos[clave] = c;
        return c;
    }

    private static byte[] Rearmar(byte[] contenido, byte[] certificado)
    {
        var indice = BitConverter.ToInt32(contenido, 1);
        var sin = ServicioCargas.Descomprimir(contenido[Encabezado..]);
        if (indice < 0 || indice > sin.Length)
            throw new InvalidOperationException("XML guardado dañado.");

        var xml = new byte[sin.Length + certificado.Length];
        sin.AsSpan(0, indice).CopyTo(xml);
        certificado.CopyTo(xml, indice);
        sin.AsSpan(indice).CopyTo(xml.AsSpan(indice + certificado.Length));

        // Compared with the hash of the XML as it arrived, so a wrong certificate or a bad index
        // is refused rather than returned.
        if (!SHA256.HashData(xml).AsSpan().SequenceEqual(contenido.AsSpan(37, 32)))
            throw new InvalidOperationException("El XML guardado no coincide con su huella: no se entrega. Avisa a soporte.");
        return xml;
    }
}
