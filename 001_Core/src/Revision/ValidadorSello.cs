using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Core.Cfdi;
using Core.Logging;

namespace Core.Revision;

/// <summary>
/// Comprueba la autenticidad del CFDI: que el certificado con que se selló es el declarado en el XML,
/// es del RFC emisor, lo emitió el SAT y estaba vigente en la fecha del comprobante; que el sello del
/// emisor cuadra con la cadena original; y que el timbre corresponde al comprobante y lo selló el SAT.
/// </summary>
/// <remarks>
/// Si el sello del emisor solo cuadra poniendo en forma combinante un acento escrito suelto (como
/// «TUBER´IAS»), no se levanta hallazgo: se anota en la bitácora.
/// </remarks>
public static class ValidadorSello
{
    /// <summary>
    /// Carpeta con los XSLT del SAT (cadenaoriginal_4_0.xslt, cadenaoriginal_3_3.xslt y
    /// cadenaoriginal_TFD_1_1.xslt). Es configurable para que las pruebas señalen la suya.
    /// </summary>
    public static string CarpetaXslt { get; set; } = Path.Combine(AppContext.BaseDirectory, "Datos", "Xslt");

    /// <summary>
    /// Lazy caches the result, including null. If a file is missing at first use, that transform
    /// stays null for the life of the process, and changing CarpetaXslt afterwards has no effect on
    /// it.
    /// </summary>
    private static readonly Lazy<XslCompiledTransform?> Xslt40 = new(() => Compilar("cadenaoriginal_4_0.xslt"));
    private static readonly Lazy<XslCompiledTransform?> Xslt33 = new(() => Compilar("cadenaoriginal_3_3.xslt"));
    private static readonly Lazy<XslCompiledTransform?> XsltTimbre = new(() => Compilar("cadenaoriginal_TFD_1_1.xslt"));

    /// <summary>Las reglas que este validador puede levantar (para el catálogo de mensajes).</summary>
    public static readonly string[] Reglas =
    [
        "SelloNoRevisado", "CertificadoInvalido", "NoCertificadoNoCoincide", "CertificadoDeOtroRfc",
        "CertificadoNoEsDelSat", "CertificadoNoVigente", "CadenaNoRevisada",
        "SelloInvalido", "SelloNoCoincide", "TimbreDeOtroCfdi", "SelloSatPendiente",
        "CertificadoSatNoValido", "SelloSatNoCoincide", "SelloConAcentoCambiado"
    ];

    /// <summary>
    /// Las reglas que impiden mandar el CFDI: todas, menos el sello del SAT pendiente de revisar y el
    /// acento cambiado.
    /// </summary>
    public static readonly string[] ReglasQueImpidenMandar = Reglas.Where(r =>
        r != "SelloSatPendiente" && r != "SelloConAcentoCambiado").ToArray();

    /// <summary>Acentos escritos sueltos y su forma combinante.</summary>
    private static readonly Dictionary<char, char> Combinantes = new()
    {
        ['´'] = '́', ['`'] = '̀', ['¨'] = '̈', ['˜'] = '̃', ['ˆ'] = '̂', ['¸'] = '̧'
    };

    // Un acento de ésos, sobre una letra, que está suelto y no compuesto: el que rompe la cadena original.
    private static readonly Regex AcentoSuelto = new(@"(?<=\p{L})[´`¨˜ˆ¸]");

    private static readonly object Candado = new();

    public static List<HallazgoRevision> Revisar(CfdiLeido cfdi)
    {
        try
        {
            return RevisarSinProteger(cfdi);
        }
        catch (Exception ex)
        {
            Bitacora.Log.Warning(ex, "No se pudo revisar el sello de {Uuid}", cfdi.Uuid);
            // Any unexpected failure collapses into this single Advertencia. SelloNoRevisado still
            // counts among ReglasQueImpidenMandar.
            return [new HallazgoRevision("SelloNoRevisado", "Advertencia", "No se pudo revisar el sello: " + ex.Message)];
        }
    }

    private static List<HallazgoRevision> RevisarSinProteger(CfdiLeido cfdi)
    {
        var lista = new List<HallazgoRevision>();
        var raiz = cfdi.Documento.Root!;

        // El sello del emisor que guarda el timbre tiene que ser el mismo sello del XML.
        var timbre = LectorCfdi.Complemento(raiz)?.Element(LectorCfdi.Tfd + "TimbreFiscalDigital");
        var selloTimbre = timbre?.Attribute("SelloCFD")?.Value;
        // Without a timbre or its SelloCFD, there is nothing to compare. Only a present, different
        // seal raises the finding.
        if (selloTimbre is not null && selloTimbre != cfdi.Sello)
            lista.Add(new HallazgoRevision("TimbreDeOtroCfdi", "Grave",
                "El timbre no corresponde a este comprobante: el sello que timbró el SAT es distinto al sello del XML."));

        // Certificado del emisor con que se selló.
        X509Certificate2 certificado;
        try
        {
            var certBytes = Convert.FromBase64String(raiz.Attribute("Certificado")?.Value ?? string.Empty);
            // A missing attribute decodes to an empty array. Throwing sends it to the same finding
            // as unreadable Base64.
            if (certBytes.Length == 0) throw new FormatException("sin certificado");
            certificado = new X509Certificate2(certBytes);
        }
        catch (Exception)
        {
            lista.Add(new HallazgoRevision("CertificadoInvalido", "Grave",
                "El XML no trae el certificado del emisor o no se puede leer: no se puede comprobar su sello."));
            // Returning here skips every later check. A TimbreDeOtroCfdi finding already added
            // stays in the list.
            return lista;
        }
        using var liberarCertificado = certificado;

        // Que el número de serie sea el declarado en el XML y que el certificado sea del RFC emisor.
        var noCert = raiz.Attribute("NoCertificado")?.Value ?? string.Empty;
        if (NumeroDeSerie(certificado) != noCert)
            lista.Add(new HallazgoRevision("NoCertificadoNoCoincide", "Grave",
                $"El número de certificado del XML ({noCert}) no es el del certificado que trae ({NumeroDeSerie(certificado)})."));
        // This is a case-insensitive substring match on the whole Subject, not a comparison
        // against one field.
        if (!certificado.Subject.Contains(cfdi.RfcEmisor, StringComparison.OrdinalIgnoreCase))
            lista.Add(new HallazgoRevision("CertificadoDeOtroRfc", "Grave",
                "El certificado con que se selló no es del RFC emisor " + cfdi.RfcEmisor + "."));

        // Que haya sido expedido por el SAT. Sin los certificados del SAT en la instalación no se puede
        // revisar; se dice, sin darle al contribuyente hallazgo de más.
        if (!CertificadosSat.HayRaices)
            lista.Add(new HallazgoRevision("CadenaNoRevisada", "Advertencia",
                "No se pudo revisar quién emitió el certificado: faltan los certificados del SAT en la instalación."));
        else if (!CertificadosSat.EsDelSat(certificado, out var origen))
            lista.Add(new HallazgoRevision("CertificadoNoEsDelSat", "Grave",
                ("El certificado con que se selló no lo emitió el SAT (o es un certificado de pruebas): el CFDI no es válido. " + origen).Trim()));

        // Vigencia: se compara contra la fecha de certificación cuando el XML la trae; si no, contra la
        // de emisión, con un margen de doce horas.
        var fechaCfdi = cfdi.FechaTimbrado != default ? cfdi.FechaTimbrado : cfdi.Fecha;
        // The twelve-hour margin applies on both ends. With NotBefore at 10:00 on a given day, a
        // CFDI dated 23:00 the day before still passes.
        if (fechaCfdi < certificado.NotBefore.AddHours(-12) || fechaCfdi > certificado.NotAfter.AddHours(12))
            lista.Add(new HallazgoRevision("CertificadoNoVigente", "Grave",
                $"El certificado con que se selló no estaba vigente el {fechaCfdi:dd/MM/yyyy} (vigencia del {certificado.NotBefore:dd/MM/yyyy} al {certificado.NotAfter:dd/MM/yyyy})."));

        // El sello del SAT en el timbre.
        if (timbre is not null) RevisarSelloSat(timbre, lista);

        // Cadena original + verificación del sello.
        var xslt = cfdi.Version == "4.0" ? Xslt40.Value : Xslt33.Value;
        // Without the SAT XSLT, the emitter's seal is not checked and no finding says so.
        if (xslt is null) return lista;
        string cadena;
        // All three transforms share this one lock, so only one cadena original is built at a time
        // across every call into this class.
        lock (Candado)
        {
            using var sw = new StringWriter();
            using (var r = cfdi.Documento.CreateReader())
                xslt.Transform(r, null, sw);
            cadena = sw.ToString();
        }
        byte[] sello;
        try { sello = Convert.FromBase64String(cfdi.Sello); }
        catch (FormatException) { lista.Add(new HallazgoRevision("SelloInvalido", "Grave", "El sello del emisor no es un texto Base64 válido.")); return lista; }

        using var rsa = certificado.GetRSAPublicKey();
        // With no RSA public key, Cuadra is always false, and the CFDI gets SelloNoCoincide.
        bool Cuadra(string cadenaAPrueba) => rsa is not null
            && rsa.VerifyData(Encoding.UTF8.GetBytes(cadenaAPrueba), sello, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // The combining-accent retry runs only after the plain check fails. Both attempts verify
        // the same decoded sello.
        if (!Cuadra(cadena))
        {
            // Si no cuadra, se prueba con los acentos sueltos puestos en su forma combinante; si así
            // cuadra, solo se anota en la bitácora.
            var ajustada = AcentosCombinantes(cadena);
            // When the string has no loose accent, AcentosCombinantes returns the same text, so
            // this skips a second verification that could only repeat the failure.
            if (ajustada != cadena && Cuadra(ajustada))
                Bitacora.Log.Debug("Sello de {Uuid} válido con el acento combinante ({Ejemplo})",
                    cfdi.Uuid, EjemploAcento(cadena));
            else
                lista.Add(new HallazgoRevision("SelloNoCoincide", "Grave",
                    "El sello del emisor no coincide con el contenido: el XML fue modificado después de sellarse."));
        }

        return lista;
    }

    /// <summary>
    /// Nota para el contribuyente cuando el sello del emisor no cuadra con la cadena original tal cual,
    /// pero sí con los acentos sueltos en forma combinante; null en cualquier otro caso.
    /// </summary>
    public static string? NotaDeAcento(CfdiLeido cfdi)
    {
        try
        {
            // Solo si se tienen el certificado y el sello del emisor; de otra forma no hay con qué comparar.
            byte[] certBytes;
            byte[] sello;
            certBytes = Convert.FromBase64String(cfdi.Documento.Root!.Attribute("Certificado")?.Value ?? string.Empty);
            sello = Convert.FromBase64String(cfdi.Sello);
            using var certificado = new X509Certificate2(certBytes);
            using var rsa = certificado.GetRSAPublicKey();
            if (rsa is null) return null;
            bool Cuadra(string cadena) => rsa.VerifyData(Encoding.UTF8.GetBytes(cadena), sello, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var original = CadenaOriginal(cfdi);
            var ajustada = AcentosCombinantes(original);
            // The note appears only when the adjusted text differs and the seal fails on the
            // original but holds on the adjusted one.
            return ajustada != original && !Cuadra(original) && Cuadra(ajustada)
                ? "El sello cuadra con el XML que firmó el emisor; esta copia trae un acento escrito de otra forma ("
                  + EjemploAcento(original) + "), como suele entregarlo la descarga del SAT."
                : null;
        }
        catch (Exception)
        {
            // A missing certificate, bad Base64, or missing XSLT (thrown by CadenaOriginal) all
            // end here as null.
            return null;
        }
    }

    /// <summary>Cambia cada acento suelto que va tras una letra por su forma combinante.</summary>
    public static string AcentosCombinantes(string cadena) =>
        AcentoSuelto.Replace(cadena, m => Combinantes[m.Value[0]].ToString());

    /// <summary>El pedazo de la palabra que lleva el acento suelto, para decírselo al contribuyente.</summary>
    private static string EjemploAcento(string cadena)
    {
        var m = AcentoSuelto.Match(cadena);
        if (!m.Success) return "un acento";
        var ini = m.Index;
        while (ini > 0 && char.IsLetter(cadena[ini - 1])) ini--;
        var fin = m.Index + 1;
        while (fin < cadena.Length && char.IsLetter(cadena[fin])) fin++;
        return '«' + cadena[ini..fin] + '»';
    }

    /// <summary>
    /// Sello del timbrado del SAT: se comprueba con su certificado de timbrado; si aún no se tiene ese
    /// certificado, queda pendiente sin dar por malo el timbre.
    /// </summary>
    private static void RevisarSelloSat(XElement timbre, List<HallazgoRevision> hallazgos)
    {
        var noCertSat = timbre.Attribute("NoCertificadoSAT")?.Value ?? string.Empty;
        var sat = CertificadosSat.DeTimbrado(noCertSat);
        if (sat is null)
        {
            hallazgos.Add(new HallazgoRevision("SelloSatPendiente", "Info",
                "Pendiente de revisar el sello del SAT: falta su certificado de timbrado " + noCertSat
                + ". Se baja solo en cuanto el SAT lo entregue (o en Ayuda → Actualización de CSD)."));
            // A pending certificate means the SAT seal is never verified, and no Grave finding is
            // raised for it.
            return;
        }

        // The timbrado certificate goes through the same SAT-issuer check as the emitter's. When
        // it fails, the seal is not verified.
        if (!CertificadosSat.EsDelSat(sat, out var origenSat))
        {
            hallazgos.Add(new HallazgoRevision("CertificadoSatNoValido", "Grave",
                ("El certificado de timbrado " + noCertSat + " no lo emitió el SAT. " + origenSat).Trim()));
            return;
        }

        var xslt = XsltTimbre.Value;
        if (xslt is null) return;
        string cadena;
        lock (Candado)
        {
            using var sw = new StringWriter();
            // Copying the timbre into its own document makes the transform see only the timbre,
            // not the whole CFDI around it.
            using (var r = new XDocument(new XElement(timbre)).CreateReader())
                xslt.Transform(r, null, sw);
            cadena = sw.ToString();
        }
        byte[] sello;
        try { sello = Convert.FromBase64String(timbre.Attribute("SelloSAT")?.Value ?? string.Empty); }
        catch (FormatException) { sello = []; }
        using var rsa = sat.GetRSAPublicKey();
        if (sello.Length == 0 || rsa is null
            || !rsa.VerifyData(Encoding.UTF8.GetBytes(cadena), sello, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            hallazgos.Add(new HallazgoRevision("SelloSatNoCoincide", "Grave",
                "El sello del SAT no coincide: el timbre fue alterado o no lo hizo el SAT."));
    }

    /// <summary>Cadena original del CFDI (para diagnóstico).</summary>
    public static string CadenaOriginal(CfdiLeido cfdi) => CadenaOriginal(cfdi.Documento, cfdi.Version);

    /// <summary>Cadena original con el XSLT del SAT para la versión.</summary>
    public static string CadenaOriginal(XDocument documento, string version)
    {
        // Unlike Revisar, which skips quietly, this throws when the XSLT for the version is
        // missing. Any version other than "4.0" uses the 3.3 transform.
        var xslt = (version == "4.0" ? Xslt40.Value : Xslt33.Value)
            ?? throw new InvalidOperationException("No están los XSLT del SAT.");
        lock (Candado)
        {
            using var sw = new StringWriter();
            using var r = documento.CreateReader();
            xslt.Transform(r, null, sw);
            return sw.ToString();
        }
    }

    private static string NumeroDeSerie(X509Certificate2 c) => CertificadosSat.NumeroDe(c);

    private static XslCompiledTransform? Compilar(string archivo)
    {
        var ruta = Path.Combine(CarpetaXslt, archivo);
        if (!File.Exists(ruta)) return null;
        var transformacion = new XslCompiledTransform();
        // XsltSettings(false, false) turns off document() and embedded scripts. The XmlUrlResolver
        // lets xsl:include and xsl:import resolve relative to the XSLT file.
        transformacion.Load(ruta, new XsltSettings(false, false), new XmlUrlResolver());
        return transformacion;
    }
}
