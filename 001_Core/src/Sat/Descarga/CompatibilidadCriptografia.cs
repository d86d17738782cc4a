// Lo que .NET Framework 4.8 no trae de criptografía y usan CertificadosSat y EFirma (en .NET moderno
// viene de fábrica). Lo resuelve BouncyCastle; sus errores salen como CryptographicException, que es
// lo que atrapa el código que llama.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PemReader = Org.BouncyCastle.Utilities.IO.Pem.PemReader;

namespace Core
{
    internal static class CompatibilidadCriptografia
    {
        extension(X509ChainPolicy politica)
        {
            /// <summary>
            /// Con <see cref="X509ChainTrustMode.CustomRootTrust"/> la cadena acepta una raíz que no
            /// está en el almacén del equipo. Que esa raíz sea una de las propias lo revisa
            /// <see cref="TerminaEn"/> después de armar la cadena.
            /// </summary>
            public X509ChainTrustMode TrustMode
            {
                get => (politica.VerificationFlags & X509VerificationFlags.AllowUnknownCertificateAuthority) != 0
                    ? X509ChainTrustMode.CustomRootTrust
                    : X509ChainTrustMode.System;
                set => politica.VerificationFlags = value == X509ChainTrustMode.CustomRootTrust
                    ? politica.VerificationFlags | X509VerificationFlags.AllowUnknownCertificateAuthority
                    : politica.VerificationFlags & ~X509VerificationFlags.AllowUnknownCertificateAuthority;
            }

            /// <summary>Las raíces propias van con los intermedios, en <c>ExtraStore</c>.</summary>
            public X509Certificate2Collection CustomTrustStore => politica.ExtraStore;
        }

        /// <summary>True si el último eslabón de la cadena ya armada es una de las raíces.</summary>
        public static bool TerminaEn(this X509Chain cadena, IEnumerable<X509Certificate2> raices)
        {
            var eslabones = cadena.ChainElements;
            if (eslabones.Count == 0)
            {
                return false;
            }

            var ultimo = eslabones[eslabones.Count - 1].Certificate;
            return raices.Any(r => r.RawData.AsSpan().SequenceEqual(ultimo.RawData));
        }

        extension(X509Certificate2)
        {
            /// <summary>El primer certificado (<c>-----BEGIN CERTIFICATE-----</c>) del texto PEM.</summary>
            public static X509Certificate2 CreateFromPem(string certPem)
            {
                try
                {
                    using var lector = new PemReader(new StringReader(certPem));
                    for (var objeto = lector.ReadPemObject(); objeto is not null; objeto = lector.ReadPemObject())
                    {
                        if (objeto.Type == "CERTIFICATE")
                        {
                            return new X509Certificate2(objeto.Content);
                        }
                    }
                }
                catch (Exception e) when (e is not CryptographicException)
                {
                    throw new CryptographicException("El texto PEM no se pudo leer: " + e.Message, e);
                }

                throw new CryptographicException("El texto PEM no trae un certificado.");
            }
        }

        /// <summary>
        /// Los RDN del nombre; con <paramref name="reversed"/> del último al primero, como se
        /// escriben en texto (CN primero).
        /// </summary>
        public static IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(
            this X500DistinguishedName nombre, bool reversed = true)
        {
            Rdn[] rdns;
            try
            {
                rdns = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(nombre.RawData)).Cast<Asn1Encodable>()
                    .Select(Rdn.GetInstance).ToArray();
            }
            catch (Exception e)
            {
                throw new CryptographicException("El nombre del certificado no se pudo leer: " + e.Message, e);
            }

            var lista = rdns.Select(r => new X500RelativeDistinguishedName(r)).ToList();
            if (reversed)
            {
                lista.Reverse();
            }

            return lista;
        }

        /// <summary>
        /// Importa la llave privada RSA de un PKCS#8 cifrado con la contraseña (el .key del SAT).
        /// Una contraseña equivocada o algo que no es una llave RSA dan CryptographicException.
        /// </summary>
        public static void ImportEncryptedPkcs8PrivateKey(this RSA rsa, ReadOnlySpan<char> password,
            ReadOnlySpan<byte> source, out int bytesRead)
        {
            RsaPrivateCrtKeyParameters llave;
            int leidos;
            try
            {
                using var flujo = new MemoryStream(source.ToArray());
                var objeto = new Asn1InputStream(flujo).ReadObject()
                    ?? throw new CryptographicException("El archivo de la llave está vacío.");
                leidos = (int)flujo.Position;
                llave = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.DecryptKey(password.ToArray(),
                    EncryptedPrivateKeyInfo.GetInstance(objeto));
            }
            catch (Exception e) when (e is not CryptographicException)
            {
                throw new CryptographicException("La llave privada no se pudo abrir: " + e.Message, e);
            }

            // RSACryptoServiceProvider pide cada parte del largo exacto: D como el módulo, las
            // demás de la mitad.
            var largo = llave.Modulus.ToByteArrayUnsigned().Length;
            var mitad = (largo + 1) / 2;
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Bytes(llave.Modulus, largo),
                Exponent = llave.PublicExponent.ToByteArrayUnsigned(),
                D = Bytes(llave.Exponent, largo),
                P = Bytes(llave.P, mitad),
                Q = Bytes(llave.Q, mitad),
                DP = Bytes(llave.DP, mitad),
                DQ = Bytes(llave.DQ, mitad),
                InverseQ = Bytes(llave.QInv, mitad),
            });
            bytesRead = leidos;
        }

        /// <summary>El número sin signo, con ceros a la izquierda hasta <paramref name="largo"/>.</summary>
        private static byte[] Bytes(Org.BouncyCastle.Math.BigInteger numero, int largo)
        {
            var bytes = numero.ToByteArrayUnsigned();
            if (bytes.Length >= largo)
            {
                return bytes;
            }

            var relleno = new byte[largo];
            Buffer.BlockCopy(bytes, 0, relleno, largo - bytes.Length, bytes.Length);
            return relleno;
        }
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>Con qué raíces se arma una cadena: las del equipo o las que se den.</summary>
    internal enum X509ChainTrustMode
    {
        System = 0,
        CustomRootTrust = 1,
    }

    /// <summary>Un RDN de un nombre X.500 (uno o varios atributos con su valor).</summary>
    internal sealed class X500RelativeDistinguishedName
    {
        private readonly Org.BouncyCastle.Asn1.X500.Rdn _rdn;

        internal X500RelativeDistinguishedName(Org.BouncyCastle.Asn1.X500.Rdn rdn) => _rdn = rdn;

        public bool HasMultipleElements => _rdn.IsMultiValued;

        /// <summary>El OID del único atributo.</summary>
        public Oid GetSingleElementType() => new(Unico().Type.Id);

        /// <summary>El valor del único atributo como texto; null si no es texto.</summary>
        public string? GetSingleElementValue() => Unico().Value is Org.BouncyCastle.Asn1.IAsn1String texto ? texto.GetString() : null;

        private Org.BouncyCastle.Asn1.X500.AttributeTypeAndValue Unico() => HasMultipleElements
            ? throw new InvalidOperationException("El RDN tiene varios atributos.")
            : _rdn.GetFirst();
    }
}
