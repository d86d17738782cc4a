using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.Sat.Descarga;

/// <summary>
/// La e.firma del SAT: el <c>.cer</c> con la llave pública y el <c>.key</c> con la
/// privada cifrada con la contraseña. Es la llave de la descarga masiva y firma cada
/// pedido con sha1RSA.
/// </summary>
public sealed class EFirma : IDisposable
{
    private const string OidRfc = "2.5.4.45";
    private const string OidUnidad = "2.5.4.11";

    private readonly RSA _llave;

    private EFirma(X509Certificate2 certificado, RSA llave, string rfc, string nombre)
    {
        Certificado = certificado;
        _llave = llave;
        Rfc = rfc;
        Nombre = nombre;
    }

    public X509Certificate2 Certificado { get; }
    public string Rfc { get; }
    public string Nombre { get; }

    /// <summary>
    /// Abre la pareja y la revisa: que el .key corresponda al .cer, que no sea un sello
    /// digital, que tenga RFC y que la e.firma esté vigente (el SAT igual la rechaza, pero
    /// mejor decirlo antes con un mensaje que con una falla en mitad de la descarga).
    /// </summary>
    public static EFirma Abrir(byte[] cer, byte[] key, string contrasena, DateTime? hoy = null,
        bool validarVigencia = true)
    {
        X509Certificate2 certificado;
        try
        {
            certificado = new X509Certificate2(cer);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("El archivo .cer no es un certificado válido.");
        }

        // Ownership of the key and the certificate passes to EFirma only on success. Every failure
        // path disposes both.
        var llave = RSA.Create();
        try
        {
            // Only an encrypted PKCS#8 key is accepted. A wrong password and a file that is not a
            // key both raise CryptographicException, hence the one combined message.
            llave.ImportEncryptedPkcs8PrivateKey(contrasena.AsSpan(), key, out _);
        }
        catch (CryptographicException)
        {
            llave.Dispose();
            certificado.Dispose();
            throw new InvalidOperationException("La contraseña de la e.firma no es correcta, o el archivo .key no es una llave privada.");
        }

        try
        {
            using var publica = certificado.GetRSAPublicKey()
                ?? throw new InvalidOperationException("El certificado no tiene llave RSA.");

            // Matching moduli means the .key and the .cer are the same key pair. Only public
            // parameters are compared.
            if (!publica.ExportParameters(false).Modulus!
                    .AsSpan().SequenceEqual(llave.ExportParameters(false).Modulus))
            {
                throw new InvalidOperationException("El archivo .key no corresponde a ese certificado .cer.");
            }

            if (Atributo(certificado.SubjectName, OidUnidad) is not null)
            {
                throw new InvalidOperationException("Ese certificado es un sello digital (CSD), no tu e.firma. La descarga del SAT solo acepta la e.firma.");
            }

            // El Subject trae el RFC como OID 2.5.4.45; el SAT a veces anexa "/<CURP>".
            // Va la parte de antes de la barra, mayúsculas, sin espacios.
            var rfc = (Atributo(certificado.SubjectName, OidRfc) ?? "")
                .Split('/')[0].Trim().ToUpperInvariant();

            // A missing attribute becomes "" (length 0) and gets this message. Only 12 or 13
            // characters count as an RFC.
            if (rfc.Length is < 12 or > 13)
            {
                throw new InvalidOperationException("El certificado no trae un RFC. ¿Es una e.firma del SAT?");
            }

            // The dates are compared in local time, as X509Certificate2 returns NotBefore and
            // NotAfter. hoy replaces the clock.
            var ahora = hoy ?? DateTime.Now;
            if (validarVigencia && ahora > certificado.NotAfter)
            {
                throw new InvalidOperationException($"La e.firma venció el {certificado.NotAfter:dd/MM/yyyy}. Renuévala en el SAT.");
            }

            if (validarVigencia && ahora < certificado.NotBefore)
            {
                throw new InvalidOperationException($"La e.firma todavía no entra en vigor (desde el {certificado.NotBefore:dd/MM/yyyy}).");
            }

            var nombre = certificado.GetNameInfo(X509NameType.SimpleName, false);
            return new EFirma(certificado, llave, rfc, nombre);
        }
        catch
        {
            // This also runs for the exceptions thrown above, so nothing leaks on a rejected pair.
            llave.Dispose();
            certificado.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Firma los bytes con sha1RSA, como exige el SAT.
    /// </summary>
    public byte[] FirmarSha1(byte[] datos) =>
        _llave.SignData(datos, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

    /// <summary>
    /// El certificado entero en base64.
    /// </summary>
    public string CertificadoBase64 => Convert.ToBase64String(Certificado.RawData);

    /// <summary>
    /// El número de serie del certificado en decimal.
    /// </summary>
    public string SerieDecimal => new BigInteger([.. Certificado.GetSerialNumber(), 0]).ToString();

    /// <summary>
    /// El nombre del emisor del certificado, tal como lo da .NET.
    /// </summary>
    public string NombreEmisorCertificado => Certificado.IssuerName.Name;

    /// <summary>
    /// El valor de un atributo del nombre, buscándolo por su OID en lugar de por sus siglas.
    /// </summary>
    private static string? Atributo(X500DistinguishedName nombre, string oid)
    {
        // Multi-valued RDNs are skipped, and the first single match wins.
        foreach (var rdn in nombre.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
            {
                return rdn.GetSingleElementValue();
            }
        }
        return null;
    }

    public DateTime VigenteDesde => Certificado.NotBefore;
    public DateTime VigenteHasta => Certificado.NotAfter;

    public void Dispose()
    {
        _llave.Dispose();
        Certificado.Dispose();
    }
}
