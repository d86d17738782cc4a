/*
 * Builds signed and stamped CFDI XML for tests. The static constructor creates a test certificate
 * chain with BouncyCastle and writes the root, the intermediate and the known stamping certificate
 * into the folder the program reads its certificates from; a module initializer forces this before
 * any test runs. Factura, Pago and Nomina build unsigned comprobante elements on a shared
 * Encabezado. Sellar signs the original string produced by the program's own XSLT with a per-RFC
 * certificate and appends a TimbreFiscalDigital signed by a stamping key. Retencion builds and
 * stamps retention documents directly. The Escenario extensions start a load through the bridge
 * and poll its progress until it finishes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Core.Revision;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Pruebas;

/// <summary>Un CFDI ya sellado y timbrado.</summary>
public sealed record Cfdi(Guid Uuid, byte[] Xml)
{
    /// <summary>Lo escribe en la carpeta con ese nombre; da la ruta.</summary>
    public string En(string carpeta, string nombre)
    {
        // The folder is created first, so a path under a folder that does not exist yet still
        // works. An existing file with the same name is overwritten.
        var ruta = Path.Combine(carpeta, nombre);
        Directory.CreateDirectory(carpeta);
        File.WriteAllBytes(ruta, Xml);
        return ruta;
    }

    /// <summary>El mismo XML con un texto cambiado después de sellarse.</summary>
    public Cfdi Cambiado(string de, string a) => this with { Xml = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Xml).Replace(de, a)) };
}

/// <summary>
/// CFDI de prueba: XML 4.0 (y 3.3) con su timbre, sellados con RSA y SHA-256 sobre la cadena
/// original que arman los XSLT del programa, con certificados hechos aquí: una raíz y una AC que el
/// programa confía porque están donde busca las raíces del SAT (<see cref="CertificadosSat.Carpeta"/>),
/// un certificado de sello (CSD) por RFC y el de timbrado del SAT.
/// </summary>
public static class Cfdis
{
    /// <summary>
    /// Factura and Sellar choose between C4 and C3 by version, and Retencion chooses between Ret1
    /// and Ret2 the same way.
    /// </summary>
    public static readonly XNamespace C4 = "http://www.sat.gob.mx/cfd/4", C3 = "http://www.sat.gob.mx/cfd/3",
        Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital", Pago20 = "http://www.sat.gob.mx/Pagos20",
        Nomina12 = "http://www.sat.gob.mx/nomina12", Ret1 = "http://www.sat.gob.mx/esquemas/retencionpago/1",
        Ret2 = "http://www.sat.gob.mx/esquemas/retencionpago/2";

    /// <summary>
    /// These are written into NoCertificadoSAT, so the stamp states which stamping certificate
    /// signed it. They match the serials built from the same digits in the static constructor.
    /// </summary>
    public const string NoCertificadoSat = "30001000000500000001", NoCertificadoSatNuevo = "30001000000500000002";
    /// <summary>
    /// A single random source shared by every key pair generated here.
    /// </summary>
    private static readonly SecureRandom Azar = new();
    /// <summary>
    /// Filled once by the static constructor. Sat is placed where the program finds it; SatNuevo is
    /// not, so stamps it signs come from a certificate the program does not have.
    /// </summary>
    private static readonly (X509Certificate Cert, AsymmetricKeyParameter Llave) Raiz, Sat, SatNuevo;
    /// <summary>La autoridad de pruebas que el programa ya confía: firma también los certificados del SAT sustituto.</summary>
    internal static readonly (X509Certificate Cert, AsymmetricKeyParameter Llave) Ac;
    /// <summary>
    /// Compiled transforms keyed by XSLT file name, read and filled under a lock so concurrent
    /// callers compile each file only once.
    /// </summary>
    private static readonly Dictionary<string, XslCompiledTransform> Xslt = [];
    /// <summary>
    /// One certificate and key per issuer RFC, created on first use, so every document from the
    /// same issuer carries the same certificate.
    /// </summary>
    private static readonly Dictionary<string, (X509Certificate Cert, AsymmetricKeyParameter Llave)> Csd = [];

    /// <summary>Un certificado de timbrado del SAT que el programa aún no tiene (DER).</summary>
    public static byte[] CertificadoSatNuevo => SatNuevo.Cert.GetEncoded();

    /// <summary>
    /// Order matters: the root is self-signed, Ac is signed by the root, and both stamping
    /// certificates are signed by Ac, so each issuer must exist before it signs the next.
    /// </summary>
    static Cfdis()
    {
        Raiz = Certificado("CN=AC RAIZ DE PRUEBAS,O=SERVICIO DE ADMINISTRACION TRIBUTARIA", "30001000000100000001", null, true);
        Ac = Certificado("CN=AC DE PRUEBAS,O=SERVICIO DE ADMINISTRACION TRIBUTARIA", "30001000000200000001", Raiz, true);
        Sat = Certificado("CN=SAT TIMBRADO DE PRUEBAS,2.5.4.45=SAT970701NN3", NoCertificadoSat, Ac, false);
        SatNuevo = Certificado("CN=SAT TIMBRADO DE PRUEBAS 2,2.5.4.45=SAT970701NN3", NoCertificadoSatNuevo, Ac, false);
        // Donde el programa busca las raíces del SAT y los certificados de timbrado que ya tiene.
        var carpeta = CertificadosSat.Carpeta;
        // CreateDirectory also creates the parent folder, so the root and AC files below can be
        // written even on a clean machine.
        Directory.CreateDirectory(Path.Combine(carpeta, "Timbrado"));
        File.WriteAllText(Path.Combine(carpeta, "pruebas-raiz.crt"), Pem(Raiz.Cert));
        File.WriteAllText(Path.Combine(carpeta, "pruebas-ac.crt"), Pem(Ac.Cert));
        // The trusted root and AC are written as PEM text, and the known stamping certificate as
        // DER bytes in the Timbrado subfolder.
        File.WriteAllBytes(Path.Combine(carpeta, "Timbrado", "pruebas-sat.cer"), Sat.Cert.GetEncoded());
    }

    /// <summary>Antes de cualquier prueba: el programa lee sus raíces una sola vez.</summary>
    [ModuleInitializer]
    internal static void Preparar() => RuntimeHelpers.RunClassConstructor(typeof(Cfdis).TypeHandle);

    /// <summary>
    /// Generates a 1024-bit RSA pair and a certificate valid from 2015 to 2040. With no issuer it
    /// names itself as issuer and signs with its own key. With an issuer it takes the issuer's
    /// subject and signs with the issuer's key. The basic constraints extension is marked critical
    /// and carries the authority flag.
    /// </summary>
    internal static (X509Certificate Cert, AsymmetricKeyParameter Llave) Certificado(string sujeto, string numero,
        (X509Certificate Cert, AsymmetricKeyParameter Llave)? emisor, bool autoridad)
    {
        var generador = new RsaKeyPairGenerator();
        generador.Init(new KeyGenerationParameters(Azar, 1024));
        var par = generador.GenerateKeyPair();
        var g = new X509V3CertificateGenerator();
        // El número de certificado del SAT: su serie son los dígitos en ASCII.
        g.SetSerialNumber(new BigInteger(1, Encoding.ASCII.GetBytes(numero)));
        g.SetSubjectDN(new X509Name(sujeto));
        g.SetIssuerDN(emisor?.Cert.SubjectDN ?? new X509Name(sujeto));
        g.SetNotBefore(new DateTime(2015, 1, 1));
        g.SetNotAfter(new DateTime(2040, 1, 1));
        g.SetPublicKey(par.Public);
        g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(autoridad));
        // The returned key is always the new pair's private key, never the issuer's, so the result
        // can in turn sign certificates or documents.
        return (g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", emisor?.Llave ?? par.Private)), par.Private);
    }

    /// <summary>
    /// InsertLineBreaks wraps the base64 text every 76 characters between the BEGIN and END lines.
    /// </summary>
    private static string Pem(X509Certificate c) =>
        "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(c.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";

    private static (X509Certificate Cert, AsymmetricKeyParameter Llave) CsdDe(string rfc)
    {
        // The count is read before the new entry is added, so the first RFC gets number
        // 30001000000300001000, the second 30001000000300001001, and so on. Asking again for an
        // RFC returns its stored pair.
        lock (Csd)
            return Csd.TryGetValue(rfc, out var c) ? c
                : Csd[rfc] = Certificado($"CN={rfc},2.5.4.45={rfc}", "3000100000030000" + (1000 + Csd.Count), Ac, false);
    }

    /// <summary>
    /// Signs the UTF-8 bytes of the string with SHA-256 and RSA, and returns the signature as
    /// base64, as used for Sello and SelloSAT.
    /// </summary>
    internal static string Firmar(AsymmetricKeyParameter llave, string cadena)
    {
        var firmador = SignerUtilities.GetSigner("SHA256WITHRSA");
        firmador.Init(true, llave);
        var bytes = Encoding.UTF8.GetBytes(cadena);
        firmador.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(firmador.GenerateSignature());
    }

    /// <summary>La cadena original con el XSLT del programa.</summary>
    internal static string Cadena(XDocument documento, string xslt)
    {
        // The transform is loaded from the program's XSLT folder with document() and scripts
        // disabled. XmlUrlResolver lets includes and imports resolve relative to the file. The
        // transform itself runs outside the lock.
        XslCompiledTransform? t;
        lock (Xslt)
            if (!Xslt.TryGetValue(xslt, out t))
            {
                Xslt[xslt] = t = new XslCompiledTransform();
                t.Load(Path.Combine(ValidadorSello.CarpetaXslt, xslt), new XsltSettings(false, false), new XmlUrlResolver());
            }
        using var sw = new StringWriter();
        using (var r = documento.CreateReader()) t.Transform(r, null, sw);
        return sw.ToString();
    }

    /// <summary>
    /// Amounts always have two decimals with a dot, whatever the machine culture: 1000m gives
    /// "1000.00", and 0.5m gives "0.50".
    /// </summary>
    private static string N(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Dates use the local form with no time zone offset, for example 2024-03-01T00:00:00.
    /// </summary>
    private static string F(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Comprobante de ingreso (I) o egreso (E) con un concepto e IVA del 16 %, sin sellar.
    /// </summary>
    public static XElement Factura(string emisor, string receptor, decimal subTotal, DateTime fecha,
        string tipo = "I", string metodo = "PUE", string forma = "03", string version = "4.0", string? nombreEmisor = null)
    {
        // IVA is 16 % rounded to two places (Math.Round defaults to rounding half to even). A
        // subtotal of 1000 gives 160.00 and a total of 1160.00; 10 gives 1.60 and 11.60.
        var ns = version == "4.0" ? C4 : C3;
        var iva = Math.Round(subTotal * 0.16m, 2);
        var c = Encabezado(ns, version, tipo, fecha, subTotal, subTotal + iva, emisor, receptor, nombreEmisor, "G03");
        c.SetAttributeValue("MetodoPago", metodo);
        c.SetAttributeValue("FormaPago", forma);
        // The same transfer appears twice. The concept gets a copy through the XElement copy
        // constructor, and the original goes into the document-level tax totals.
        var traslado = new XElement(ns + "Traslado", new XAttribute("Base", N(subTotal)), new XAttribute("Impuesto", "002"),
            new XAttribute("TipoFactor", "Tasa"), new XAttribute("TasaOCuota", "0.160000"), new XAttribute("Importe", N(iva)));
        c.Add(new XElement(ns + "Conceptos", new XElement(ns + "Concepto",
                new XAttribute("ClaveProdServ", "84111506"), new XAttribute("Cantidad", "1"), new XAttribute("ClaveUnidad", "E48"),
                new XAttribute("Descripcion", "Servicio"), new XAttribute("ValorUnitario", N(subTotal)), new XAttribute("Importe", N(subTotal)),
                version == "4.0" ? new XAttribute("ObjetoImp", "02") : null,
                new XElement(ns + "Impuestos", new XElement(ns + "Traslados", new XElement(traslado))))),
            new XElement(ns + "Impuestos", new XAttribute("TotalImpuestosTrasladados", N(iva)),
                new XElement(ns + "Traslados", traslado)));
        return c;
    }

    /// <summary>Agrega los CFDI relacionados (01 nota de crédito, 04 sustitución...).</summary>
    public static XElement Relacionar(this XElement c, string tipoRelacion, params Guid[] uuids)
    {
        // Needs the Emisor element from Encabezado. The relations go right before it, following
        // the schema's element order. Call this before Sellar so the relations are part of the
        // signed string. It returns the same element so calls can be chained.
        var ns = c.Name.Namespace;
        c.Element(ns + "Emisor")!.AddBeforeSelf(new XElement(ns + "CfdiRelacionados", new XAttribute("TipoRelacion", tipoRelacion),
            uuids.Select(u => new XElement(ns + "CfdiRelacionado", new XAttribute("UUID", u.ToString().ToUpperInvariant())))));
        return c;
    }

    /// <summary>Recepción de pagos (P) con complemento de Pagos 2.0: un pago que salda parcialidades.</summary>
    public static XElement Pago(string emisor, string receptor, DateTime fechaPago,
        params (Guid Factura, int Parcialidad, decimal SaldoAnterior, decimal Pagado)[] documentos)
    {
        // A payment comprobante has subtotal and total 0, and its currency is changed to XXX after
        // the header sets MXN.
        var c = Encabezado(C4, "4.0", "P", fechaPago, 0m, 0m, emisor, receptor, null, "CP01");
        c.Attribute("Moneda")!.Value = "XXX";
        c.Add(new XElement(C4 + "Conceptos", new XElement(C4 + "Concepto", new XAttribute("ClaveProdServ", "84111506"),
                new XAttribute("Cantidad", "1"), new XAttribute("ClaveUnidad", "ACT"), new XAttribute("Descripcion", "Pago"),
                new XAttribute("ValorUnitario", "0"), new XAttribute("Importe", "0"), new XAttribute("ObjetoImp", "01"))),
            new XElement(C4 + "Complemento", new XElement(Pago20 + "Pagos", new XAttribute("Version", "2.0"),
                new XElement(Pago20 + "Totales", new XAttribute("MontoTotalPagos", N(documentos.Sum(d => d.Pagado)))),
                new XElement(Pago20 + "Pago", new XAttribute("FechaPago", F(fechaPago)), new XAttribute("FormaDePagoP", "03"),
                    new XAttribute("MonedaP", "MXN"), new XAttribute("TipoCambioP", "1"), new XAttribute("Monto", N(documentos.Sum(d => d.Pagado))),
                    documentos.Select(d => new XElement(Pago20 + "DoctoRelacionado",
                        new XAttribute("IdDocumento", d.Factura.ToString().ToUpperInvariant()), new XAttribute("MonedaDR", "MXN"),
                        new XAttribute("EquivalenciaDR", "1"), new XAttribute("NumParcialidad", d.Parcialidad),
                        new XAttribute("ImpSaldoAnt", N(d.SaldoAnterior)), new XAttribute("ImpPagado", N(d.Pagado)),
                        new XAttribute("ImpSaldoInsoluto", N(d.SaldoAnterior - d.Pagado)), new XAttribute("ObjetoImpDR", "01")))))));
        return c;
    }

    /// <summary>Recibo de nómina (N) con complemento de Nómina 1.2: un sueldo gravado y su ISR.</summary>
    public static XElement Nomina(string patron, string empleado, decimal sueldo, decimal isr, DateTime fechaPago)
    {
        // Total is the salary minus the ISR, which also goes in as Descuento. A salary of 15000
        // with ISR 2000 gives a total of 13000.00.
        var c = Encabezado(C4, "4.0", "N", fechaPago, sueldo, sueldo - isr, patron, empleado, null, "CN01");
        c.SetAttributeValue("Descuento", N(isr));
        c.SetAttributeValue("MetodoPago", "PUE");
        c.Add(new XElement(C4 + "Conceptos", new XElement(C4 + "Concepto", new XAttribute("ClaveProdServ", "84111505"),
                new XAttribute("Cantidad", "1"), new XAttribute("ClaveUnidad", "ACT"), new XAttribute("Descripcion", "Pago de nómina"),
                new XAttribute("ValorUnitario", N(sueldo)), new XAttribute("Importe", N(sueldo)), new XAttribute("Descuento", N(isr)),
                new XAttribute("ObjetoImp", "01"))),
            new XElement(C4 + "Complemento", new XElement(Nomina12 + "Nomina", new XAttribute("Version", "1.2"),
                new XAttribute("TipoNomina", "O"), new XAttribute("FechaPago", fechaPago.ToString("yyyy-MM-dd")),
                new XAttribute("FechaInicialPago", fechaPago.AddDays(-14).ToString("yyyy-MM-dd")),
                new XAttribute("FechaFinalPago", fechaPago.ToString("yyyy-MM-dd")), new XAttribute("NumDiasPagados", "15"),
                new XAttribute("TotalPercepciones", N(sueldo)), new XAttribute("TotalDeducciones", N(isr)),
                new XElement(Nomina12 + "Receptor", new XAttribute("Curp", "XEXX010101HNEXXXA4"), new XAttribute("TipoContrato", "01"),
                    new XAttribute("TipoRegimen", "02"), new XAttribute("NumEmpleado", "1"), new XAttribute("PeriodicidadPago", "04"),
                    new XAttribute("SalarioDiarioIntegrado", N(sueldo / 15)), new XAttribute("ClaveEntFed", "JAL")),
                new XElement(Nomina12 + "Percepciones", new XAttribute("TotalSueldos", N(sueldo)),
                    new XAttribute("TotalGravado", N(sueldo)), new XAttribute("TotalExento", "0.00"),
                    new XElement(Nomina12 + "Percepcion", new XAttribute("TipoPercepcion", "001"), new XAttribute("Clave", "001"),
                        new XAttribute("Concepto", "Sueldo"), new XAttribute("ImporteGravado", N(sueldo)), new XAttribute("ImporteExento", "0.00"))),
                new XElement(Nomina12 + "Deducciones", new XAttribute("TotalImpuestosRetenidos", N(isr)),
                    new XElement(Nomina12 + "Deduccion", new XAttribute("TipoDeduccion", "002"), new XAttribute("Clave", "002"),
                        new XAttribute("Concepto", "ISR"), new XAttribute("Importe", N(isr)))))));
        return c;
    }

    /// <summary>
    /// Shared root for Factura, Pago and Nomina. Exportacion, DomicilioFiscalReceptor and
    /// RegimenFiscalReceptor are only added for 4.0, because XElement skips null content. Folio is
    /// Ticks modulo 100000, so two documents with the same date and time get the same folio.
    /// </summary>
    private static XElement Encabezado(XNamespace ns, string version, string tipo, DateTime fecha, decimal subTotal, decimal total,
        string emisor, string receptor, string? nombreEmisor, string uso)
    {
        var v4 = version == "4.0";
        return new XElement(ns + "Comprobante", new XAttribute(XNamespace.Xmlns + "cfdi", ns.NamespaceName),
            new XAttribute("Version", version), new XAttribute("Serie", "A"), new XAttribute("Folio", fecha.Ticks % 100000),
            new XAttribute("Fecha", F(fecha)), new XAttribute("SubTotal", N(subTotal)), new XAttribute("Moneda", "MXN"),
            new XAttribute("Total", N(total)), new XAttribute("TipoDeComprobante", tipo),
            v4 ? new XAttribute("Exportacion", "01") : null, new XAttribute("LugarExpedicion", "44100"),
            new XElement(ns + "Emisor", new XAttribute("Rfc", emisor), new XAttribute("Nombre", nombreEmisor ?? "EMISOR " + emisor),
                new XAttribute("RegimenFiscal", "601")),
            new XElement(ns + "Receptor", new XAttribute("Rfc", receptor), new XAttribute("Nombre", "RECEPTOR " + receptor),
                v4 ? new XAttribute("DomicilioFiscalReceptor", "44100") : null, v4 ? new XAttribute("RegimenFiscalReceptor", "601") : null,
                new XAttribute("UsoCFDI", uso)));
    }

    /// <summary>
    /// Sella el comprobante con el CSD de su emisor y lo timbra: el timbre guarda su sello y lo sella
    /// el certificado de timbrado del SAT (o uno que el programa aún no tiene).
    /// </summary>
    public static Cfdi Sellar(XElement c, bool timbradoConocido = true)
    {
        var ns = c.Name.Namespace;
        // Needs an Emisor with an Rfc. NoCertificado (computed by the program's own
        // CertificadosSat.NumeroDe) and the base64 certificate are set before the original string
        // is built, so whatever the XSLT takes from them is covered by the seal.
        var (cert, llave) = CsdDe(c.Element(ns + "Emisor")!.Attribute("Rfc")!.Value);
        c.SetAttributeValue("NoCertificado", CertificadosSat.NumeroDe(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.GetEncoded())));
        c.SetAttributeValue("Certificado", Convert.ToBase64String(cert.GetEncoded()));
        // The element is wrapped in a new XDocument so the XSLT can match it from the document
        // root. The 4.0 or 3.3 stylesheet is chosen by namespace.
        var sello = Firmar(llave, Cadena(new XDocument(c), ns == C4 ? "cadenaoriginal_4_0.xslt" : "cadenaoriginal_3_3.xslt"));
        c.SetAttributeValue("Sello", sello);
        // The stamp is dated one minute after the comprobante's Fecha and carries its Sello. It is
        // signed by Sat, or by SatNuevo when timbradoConocido is false.
        var timbre = Timbre(Guid.NewGuid(), DateTime.Parse(c.Attribute("Fecha")!.Value, CultureInfo.InvariantCulture).AddMinutes(1), sello,
            timbradoConocido ? Sat : SatNuevo);
        var complemento = c.Element(ns + "Complemento");
        // Factura has no Complemento, so one is added. Pago and Nomina already have one, and the
        // stamp goes in after their complement. The element passed in is modified, not copied.
        if (complemento is null) c.Add(complemento = new XElement(ns + "Complemento"));
        complemento.Add(timbre);
        return new Cfdi(Guid.Parse(timbre.Attribute("UUID")!.Value), Bytes(c));
    }

    /// <summary>
    /// SelloSAT is computed last, over the TFD original string of the stamp's other attributes.
    /// NoCertificadoSAT is picked by comparing the given tuple with Sat.
    /// </summary>
    private static XElement Timbre(Guid uuid, DateTime fecha, string selloCfd, (X509Certificate Cert, AsymmetricKeyParameter Llave) sat)
    {
        var t = new XElement(Tfd + "TimbreFiscalDigital", new XAttribute(XNamespace.Xmlns + "tfd", Tfd.NamespaceName),
            new XAttribute("Version", "1.1"), new XAttribute("UUID", uuid.ToString().ToUpperInvariant()),
            new XAttribute("FechaTimbrado", F(fecha)), new XAttribute("RfcProvCertif", "SAT970701NN3"),
            new XAttribute("SelloCFD", selloCfd), new XAttribute("NoCertificadoSAT", sat == Sat ? NoCertificadoSat : NoCertificadoSatNuevo));
        t.SetAttributeValue("SelloSAT", Firmar(sat.Llave, Cadena(new XDocument(t), "cadenaoriginal_TFD_1_1.xslt")));
        return t;
    }

    /// <summary>
    /// The XML declaration is prepended by hand, and the element is written without indentation.
    /// </summary>
    private static byte[] Bytes(XElement c) =>
        Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + c.ToString(SaveOptions.DisableFormatting));

    /// <summary>CFDI de retenciones e información de pagos, versión "1.0" o "2.0", timbrado.</summary>
    public static Cfdi Retencion(string version, string emisor, string receptor, int ejercicio, decimal monto, decimal isr, DateTime fecha)
    {
        // A picks the 1.0 or 2.0 attribute name. For example, the issuer RFC is RFCEmisor in 1.0
        // and RfcE in 2.0, and the tax codes change from "01" to "001".
        var v2 = version == "2.0";
        var ns = v2 ? Ret2 : Ret1;
        string A(string v1, string n2) => v2 ? n2 : v1;
        var uuid = Guid.NewGuid();
        var r = new XElement(ns + "Retenciones", new XAttribute(XNamespace.Xmlns + "retenciones", ns.NamespaceName),
            new XAttribute("Version", version), new XAttribute("FolioInt", "R1"), new XAttribute("FechaExp", F(fecha)),
            new XAttribute("CveRetenc", "14"),
            new XElement(ns + "Emisor", new XAttribute(A("RFCEmisor", "RfcE"), emisor), new XAttribute("NomDenRazSocE", "EMISOR " + emisor)),
            new XElement(ns + "Receptor", new XAttribute(A("Nacionalidad", "NacionalidadR"), "Nacional"),
                new XElement(ns + "Nacional", new XAttribute(A("RFCRecep", "RfcR"), receptor), new XAttribute("NomDenRazSocR", "RECEPTOR " + receptor))),
            new XElement(ns + "Periodo", new XAttribute("MesIni", "1"), new XAttribute("MesFin", "12"), new XAttribute(A("Ejerc", "Ejercicio"), ejercicio)),
            new XElement(ns + "Totales", new XAttribute(A("montoTotOperacion", "MontoTotOperacion"), N(monto)),
                new XAttribute(A("montoTotGrav", "MontoTotGrav"), N(monto)), new XAttribute(A("montoTotExent", "MontoTotExent"), "0.00"),
                new XAttribute(A("montoTotRet", "MontoTotRet"), N(isr)),
                new XElement(ns + "ImpRetenidos", new XAttribute("BaseRet", N(monto)), new XAttribute(A("Impuesto", "ImpuestoRet"), v2 ? "001" : "01"),
                    new XAttribute(A("montoRet", "MontoRet"), N(isr)), new XAttribute("TipoPagoRet", v2 ? "01" : "Pago definitivo"))),
            new XElement(ns + "Complemento", Timbre(uuid, fecha.AddMinutes(1), "", Sat)));
        return new Cfdi(uuid, Bytes(r));
    }

    /// <summary>Una carpeta nueva y vacía para los archivos de una prueba.</summary>
    public static string Carpeta() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pruebas-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Carga las rutas como la página (cargas.Iniciar y Avance hasta que termina); da el resumen.</summary>
    public static JsonElement Cargar(this Escenario e, params string[] rutas)
    {
        // Olvidar clears any finished job left over from earlier, so Terminar only sees this load.
        // The paths are sent as a JSON array of strings.
        e.Datos("cargas", "Olvidar");
        e.Datos("cargas", "Iniciar", JsonSerializer.Serialize(rutas));
        return e.Terminar("cargas");
    }

    /// <summary>Espera a que el trabajo del carril termine; falla con su error.</summary>
    public static JsonElement Terminar(this Escenario e, string objeto)
    {
        // Polls Avance up to 600 times, 100 ms apart, which is about a minute. A null snapshot, or
        // one not yet finished, keeps polling.
        for (var t = 0; t < 600; t++)
        {
            var foto = e.Datos(objeto, "Avance");
            if (foto.ValueKind == JsonValueKind.Object && foto.GetProperty("terminado").GetBoolean())
            {
                // Olvidar runs before the result is read. A string in "error" becomes an exception
                // with that message; otherwise "resultado" is returned.
                e.Datos(objeto, "Olvidar");
                return foto.GetProperty("error").ValueKind == JsonValueKind.String
                    ? throw new InvalidOperationException(foto.GetProperty("error").GetString())
                    : foto.GetProperty("resultado");
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("El trabajo no terminó.");
    }
}
