using Core.Cfdi;

namespace Core.Revision;

/// <summary>
/// Los puntos del "Detalle del comprobante" de la validación del SAT: miden la
/// estructura, el sello, los certificados y el timbre del comprobante.
/// </summary>
public static class PuntosValidacion
{
    /// <param name="recibido">true para comprobantes recibidos (punto 5.1), false para
    /// emitidos (punto 6.1).</param>
    /// <param name="delPortalSat">Cambia la redacción de los puntos 1.3 y 3.1 para los
    /// comprobantes emitidos desde el portal del SAT.</param>
    public static (string Codigo, string Texto)[] Textos(bool recibido, bool delPortalSat) =>
    [
        ("1.1", "Codificación del CFD/CFDI es UTF-8 . "),
        ("1.2", "El XML es un comprobante "),
        ("1.3", delPortalSat
            ? "Estructura  . Este comprobante fue emitido desde el portal del SAT, por lo que esta validación fue omitida."
            : "Estructura  "),
        ("1.4", "La versión del comprobante es correcta a su fecha de generación"),
        ("2.1", "El número de certificado del comprobante corresponde al certificado reportado "),
        ("2.2", "El certificado del comprobante en base 64 es correcto"),
        ("2.3", "El certificado del comprobante fue emitido por el SAT "),
        ("2.4", "El certificado del comprobante corresponde a un CSD o FIEL "),
        ("2.8", "El sello del comprobante es válido para el certificado reportado "),
        ("2.9", "El certificado del comprobante no debe corresponder a un certificado de prueba "),
        ("3.1", delPortalSat
            ? "El certificado corresponde al RFC del Emisor. Este comprobante fue emitido desde el Sistema de Registro Fiscal del SAT, por tanto el RFC usado para esta verificación fue el del SAT (SAT970701NN3) y no el del emisor"
            : "El certificado corresponde al RFC del Emisor"),
        ("4.3", "CFDI Se encontró el complemento Timbre Fiscal Digital "),
        ("4.4", "CFDI Se encontró el certificado  del PAC   ({0})"),
        ("4.7", "CFDI El sello del Timbre Fiscal Digital es válido "),
        ("4.8", "CFDI El certificado con el que se generó el Timbre Fiscal Digital no debe ser un certificado de prueba "),
        ("4.9", "CFDI El certificado con el que se generó el Timbre Fiscal Digital fue emitido para un PAC "),
        ("4.1", "CFDI El sello CFD del timbre corresponde con el sello del comprobante "),
        recibido ? ("5.1", "En cargar Recibidos: El RFC del comprobante Recibido corresponde con el RFC del ADD ")
                 : ("6.1", "En cargar Emitidos: El RFC del comprobante Emitido corresponde con el RFC de la empresa "),
    ];

    /// <summary>¿Se emitió por el portal del SAT? Se reconoce porque el Subject del
    /// certificado contiene el RFC SAT970701NN3. Sin certificado o con un certificado
    /// ilegible → false.</summary>
    public static bool EsDelPortalSat(string? certificadoBase64)
    {
        // A null, empty or blank value never reaches the decoder and counts as not issued from the
        // portal.
        if (string.IsNullOrWhiteSpace(certificadoBase64)) return false;
        try
        {
            using var certificado = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                Convert.FromBase64String(certificadoBase64));
            // The match is a case-insensitive substring match over the whole Subject, so the RFC
            // may sit in any attribute of the name.
            return certificado.Subject.Contains("SAT970701NN3", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Evalúa todos los puntos a partir de los hallazgos de la revisión del sello
    /// y del estatus del comprobante en el SAT.</summary>
    public static List<PuntoValidacion> Evaluar(
        CfdiLeido cfdi, IReadOnlyList<HallazgoRevision> sello, bool recibido, string? estatusSat)
    {
        // Several findings may share a rule, and only the first message per rule is kept, so every
        // lookup by rule returns one message.
        var porRegla = sello
            .GroupBy(h => h.Regla)
            .ToDictionary(g => g.Key, g => g.First().Mensaje);
        bool Tiene(params string[] reglas) => reglas.Any(porRegla.ContainsKey);
        // The winner is the first listed rule that is present, in the order the rules are passed,
        // not the order of the findings.
        string? Mensaje(params string[] reglas) => reglas.Where(porRegla.ContainsKey).Select(r => porRegla[r]).FirstOrDefault();

        var xml = cfdi.Documento.Root!;
        var nombreTimbre = LectorCfdi.Tfd + "TimbreFiscalDigital";
        // This is empty when there is no stamp, and point 4.4 then shows empty parentheses.
        var noCertSat = xml.Descendants(nombreTimbre).FirstOrDefault()?.Attribute("NoCertificadoSAT")?.Value ?? "";

        bool delPortalSat = EsDelPortalSat(xml.Attribute("Certificado")?.Value);

        // The comparison is exact and case-sensitive, so a null status or any other wording counts
        // as not current.
        var vigente = estatusSat == "Vigente";

        // Sin el certificado del proveedor de timbrado, los puntos del timbre quedan pendientes.
        var timbrePendiente = Tiene("SelloSatPendiente");

        string[] certificadoInvalido = ["CertificadoInvalido", "SelloInvalido", "SelloNoCoincide", "SelloNoRevisado"];
        string[] noEsDelSat = ["CertificadoNoEsDelSat", "CadenaNoRevisada"];

        // Desde el 1 de abril de 2023 solo vale la versión 4.0.
        bool errorVersion = cfdi.Version == "3.3" && cfdi.Fecha >= new DateTime(2023, 4, 1);

        // The structure is taken as intact only when no seal, certificate or stamp finding exists.
        // A not-reviewed seal also blocks it, because SelloNoRevisado is in certificadoInvalido.
        bool estructuraIntacta = !Tiene(certificadoInvalido) && !Tiene("TimbreDeOtroCfdi", "SelloSatNoCoincide", "CertificadoSatNoValido");

        // The output keeps the order of Textos, and each code is resolved by exactly one case
        // below.
        return Textos(recibido, delPortalSat).Select(t =>
        {
            // Only 4.4 has a {0} placeholder, so for the other texts the argument is ignored.
            // TrimEnd drops the trailing spaces of the fixed texts.
            string descripcion = string.Format(t.Texto, noCertSat).TrimEnd();
            return t.Codigo switch
            {
                "1.1" or "1.2" => new PuntoValidacion(t.Codigo, descripcion, "OK"),

                "1.3" => new PuntoValidacion(t.Codigo, descripcion,
                    estructuraIntacta ? (timbrePendiente && !vigente ? "Pendiente" : "OK") : "Error",
                    estructuraIntacta ? null : "El sello o el timbre no cuadran: no se puede asegurar que la estructura sea la que se timbró."),

                "1.4" => new PuntoValidacion(t.Codigo, descripcion, errorVersion ? "Error" : "OK",
                    errorVersion ? "Desde el 1 de abril de 2023 solo vale la versión 4.0." : null),

                "2.1" => PuntoPorReglas(t.Codigo, descripcion, "NoCertificadoNoCoincide"),
                "2.2" => PuntoPorReglas(t.Codigo, descripcion, "CertificadoInvalido"),
                "2.3" or "2.9" => PuntoPorReglas(t.Codigo, descripcion, noEsDelSat),
                "2.4" => PuntoPorReglas(t.Codigo, descripcion, [.. noEsDelSat, "CertificadoNoVigente"]),
                // Si el sello es válido, se agrega la nota de acentos cuando la hay.
                "2.8" => (PuntoPorReglas(t.Codigo, descripcion, certificadoInvalido) is { Resultado: "OK", Detalle: null } c
                          && ValidadorSello.NotaDeAcento(cfdi) is { } nota)
                    ? c with { Detalle = nota } : PuntoPorReglas(t.Codigo, descripcion, certificadoInvalido),
                "3.1" => PuntoPorReglas(t.Codigo, descripcion, "CertificadoDeOtroRfc"),

                "4.3" => new PuntoValidacion(t.Codigo, descripcion, "OK"),
                "4.4" => new PuntoValidacion(t.Codigo, descripcion, ResultadoTimbre("CertificadoSatNoValido"), DetalleTimbre("CertificadoSatNoValido")),
                "4.7" => new PuntoValidacion(t.Codigo, descripcion, ResultadoTimbre("SelloSatNoCoincide"), DetalleTimbre("SelloSatNoCoincide")),
                "4.9" or "4.8" => new PuntoValidacion(t.Codigo, descripcion, ResultadoTimbre("CertificadoSatNoValido"), DetalleTimbre("CertificadoSatNoValido")),
                "4.1" => PuntoPorReglas(t.Codigo, descripcion, "TimbreDeOtroCfdi"),

                _ => new PuntoValidacion(t.Codigo, descripcion, "OK"),
            };
        }).ToList();

        // Resultado de un punto del timbre: Error si hay hallazgo; Pendiente si falta el
        // certificado del proveedor y el SAT no confirma que esté vigente; si no, OK.
        string? ResultadoTimbre(params string[] errores) => Tiene(errores) ? "Error" : (timbrePendiente && !vigente ? "Pendiente" : "OK");
        // The indexer cannot miss here, because timbrePendiente is true only when
        // SelloSatPendiente is a key of porRegla.
        string? DetalleTimbre(params string[] errores) => Mensaje(errores) ?? (timbrePendiente
            ? (vigente ? "Falta el certificado del proveedor de timbrado; el SAT confirma que el CFDI está vigente." : porRegla["SelloSatPendiente"])
            : null);

        // Error si hay un hallazgo de las reglas; Pendiente si solo hay hallazgos de "no revisado"; si no, OK.
        PuntoValidacion PuntoPorReglas(string codigo, string descripcion, params string[] reglas)
        {
            // Errors take precedence, and a not-reviewed rule gives Pendiente only when no other
            // listed rule matched. With SelloInvalido and SelloNoRevisado both present, point 2.8
            // is Error.
            var noRevisado = new[] { "CadenaNoRevisada", "SelloNoRevisado" };
            if (reglas.Where(r => !noRevisado.Contains(r) && porRegla.ContainsKey(r))
                      .Select(r => porRegla[r]).FirstOrDefault() is { } error)
                return new PuntoValidacion(codigo, descripcion, "Error", error);
            if (reglas.Where(r => noRevisado.Contains(r) && porRegla.ContainsKey(r))
                      .Select(r => porRegla[r]).FirstOrDefault() is { } pendiente)
                return new PuntoValidacion(codigo, descripcion, "Pendiente", pendiente);
            return new PuntoValidacion(codigo, descripcion, "OK");
        }
    }
}
