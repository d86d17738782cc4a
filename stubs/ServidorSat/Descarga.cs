// Parte del sustituto de los servicios web del SAT: la descarga masiva (autenticación, solicitud, verificación, paquetes).
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace ServidorSat;

/// <summary>
/// La descarga masiva: autenticación con la e.firma, solicitudes, su verificación y la descarga de sus paquetes.
/// Los servicios de Retenciones (otro servidor) son los mismos sobre las retenciones de la carpeta, con sus propios
/// tokens.
/// </summary>
internal static class Descarga
{
    /// <summary>Lo que dura un token del SAT.</summary>
    private static readonly TimeSpan VidaToken = TimeSpan.FromMinutes(5);

    /// <summary>La holgura con la que se acepta un mensaje firmado por un reloj adelantado.</summary>
    private static readonly TimeSpan Holgura = TimeSpan.FromMinutes(5);

    /// <summary>Lo que el SAT guarda una solicitud terminada y sus paquetes.</summary>
    private static readonly TimeSpan VidaPaquete = TimeSpan.FromHours(72);

    private static readonly Dictionary<string, (string Rfc, bool Retenciones, DateTime HastaUtc)> Tokens = new();

    /// <summary>
    /// Autentica: el Timestamp firmado debe estar vigente en el reloj del SAT y la firma debe corresponder al
    /// certificado del BinarySecurityToken, una e.firma vigente. Da un token que vence en cinco minutos.
    /// </summary>
    public static Respuesta Autenticar(Datos datos, Llamada l)
    {
        (string Rfc, string Token)? autenticado = null;
        string? Rechazo()
        {
            var seguridad = Firma.Descendiente(l.Sobre, "Security");
            var sello = Firma.Hijo(seguridad, "Timestamp");
            var firma = Firma.Hijo(seguridad, "Signature");
            if (sello is null || firma is null) return "El sobre no trae Timestamp y Signature.";
            if (!DateTime.TryParse(Firma.Hijo(sello, "Created")?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var creado)
                || !DateTime.TryParse(Firma.Hijo(sello, "Expires")?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expira)
                || expira <= creado)
                return "El Timestamp no trae fechas válidas.";
            if (l.AhoraUtc > expira || l.AhoraUtc < creado - Holgura)
                return $"El mensaje vale de {creado:s}Z a {expira:s}Z y en el SAT son las {l.AhoraUtc:s}Z.";

            var referencia = Firma.Descendiente(Firma.Hijo(firma, "SignedInfo"), "Reference")?.GetAttribute("URI") ?? "";
            var referido = PorId(l.Sobre, referencia);
            var llave = Firma.Descendiente(Firma.Hijo(firma, "KeyInfo"), "Reference")?.GetAttribute("URI") ?? "";
            var token = PorId(l.Sobre, llave);
            if (referido is null || token is null || token.LocalName != "BinarySecurityToken")
                return "La firma no señala lo firmado o el certificado.";
            var certificado = Firma.Certificado(token.InnerText);
            if (certificado is null) return "El BinarySecurityToken no es un certificado.";
            if (Firma.Revisar(firma, referido, certificado) is { } motivo) return motivo;
            if (l.AhoraUtc < certificado.NotBefore.ToUniversalTime() || l.AhoraUtc > certificado.NotAfter.ToUniversalTime())
                return "El certificado no está vigente.";
            if (Firma.RfcDeEFirma(certificado) is not { } rfc) return "El certificado no es una e.firma.";

            var nuevo = Convert.ToBase64String(Aleatorio(48));
            Tokens[nuevo] = (rfc, l.Retenciones, l.AhoraUtc + VidaToken);
            autenticado = (rfc, nuevo);
            return null;
        }

        if (Rechazo() is { } razon)
            return Respuesta.Xml(Sobres.Falla("a:InvalidSecurity", "An error occurred when verifying security for the message. " + razon),
                "Autentica rechazada: " + razon, 500);
        return Respuesta.Xml(Sobres.Token(autenticado!.Value.Token, l.AhoraUtc, l.AhoraUtc + VidaToken), $"Autentica {autenticado.Value.Rfc}");
    }

    /// <summary>El elemento con ese u:Id (o Id), por una referencia «#id».</summary>
    private static XmlElement? PorId(XmlDocument sobre, string referencia) =>
        referencia.StartsWith("#", StringComparison.Ordinal)
            ? sobre.SelectNodes("//*")!.OfType<XmlElement>().FirstOrDefault(e => e.Attributes.Cast<XmlAttribute>()
                .Any(a => a.LocalName == "Id" && a.Value == referencia[1..]))
            : null;

    /// <summary>
    /// Lo que toda operación después de autenticarse revisa, con los números del SAT: el token (300), la firma del
    /// nodo de la operación (302), que el certificado sea una e.firma vigente (304, 305) y del RfcSolicitante (303).
    /// Da el código de rechazo y su mensaje, o el nodo firmado y el RFC.
    /// </summary>
    private static (int Codigo, string Mensaje, XmlElement? Nodo, string Rfc) Revisar(Llamada l)
    {
        var operacion = l.Operando;
        var nodo = operacion?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        var rfc = nodo?.GetAttribute("RfcSolicitante").Trim().ToUpperInvariant() ?? "";
        if (l.Token is null || !Tokens.TryGetValue(l.Token, out var token) || token.Retenciones != l.Retenciones
            || l.AhoraUtc >= token.HastaUtc || token.Rfc != rfc)
            return (300, "Usuario No Válido", null, rfc);
        var firma = Firma.Hijo(nodo, "Signature");
        if (operacion is null || nodo is null || firma is null) return (301, "XML Mal Formado", null, rfc);
        var datosX509 = Firma.Descendiente(Firma.Hijo(firma, "KeyInfo"), "X509Data");
        var certificado = Firma.Certificado(Firma.Hijo(datosX509, "X509Certificate")?.InnerText);
        if (certificado is null) return (305, "Certificado Inválido", null, rfc);
        // Lo firmado es la operación sin su firma (Reference URI="").
        if (Firma.Revisar(firma, operacion, certificado) is not null
            || Firma.Descendiente(datosX509, "X509SerialNumber")?.InnerText.Trim() != Firma.SerieDecimal(certificado))
            return (302, "Sello Mal Formado o Inválido", null, rfc);
        if (l.AhoraUtc < certificado.NotBefore.ToUniversalTime() || l.AhoraUtc > certificado.NotAfter.ToUniversalTime())
            return (304, "Certificado Revocado o Caduco", null, rfc);
        var delCertificado = Firma.RfcDeEFirma(certificado);
        if (delCertificado is null) return (305, "Certificado Inválido", null, rfc);
        if (delCertificado != rfc) return (303, "Sello no corresponde con RfcSolicitante", null, rfc);
        return (0, "", nodo, rfc);
    }

    /// <summary>
    /// Registra una solicitud sobre los comprobantes de la carpeta que cuadran con ella en este momento: por
    /// emisor o receptor y fecha de emisión (Emitidos, Recibidos) o por UUID (Folio), y por su estado.
    /// </summary>
    public static Respuesta Solicitar(Datos datos, Llamada l)
    {
        var (codigo, mensaje, nodo, rfc) = Revisar(l);
        Respuesta Contestar(int c, string m, string? id = null) =>
            Respuesta.Xml(Sobres.Solicitud(l.Operacion, rfc, c, m, id), $"{l.Operacion} {rfc} {c} {m}");
        if (nodo is null) return Contestar(codigo, mensaje);
        if (l.Operando!.LocalName != l.Operacion) return Contestar(301, "XML Mal Formado");

        string A(string nombre) => nodo.GetAttribute(nombre).Trim();
        var folio = Guid.Empty;
        DateTime desde = default, hasta = default;
        var tipo = l.Operacion == "SolicitaDescargaFolio" ? "CFDI" : A("TipoSolicitud");
        var estado = A("EstadoComprobante") is { Length: > 0 } e ? e : "Todos";
        if (l.Operacion == "SolicitaDescargaFolio")
        {
            if (!Guid.TryParse(A("Folio"), out folio)) return Contestar(301, "XML Mal Formado: el folio no es un UUID");
        }
        else if (!DateTime.TryParse(A("FechaInicial"), CultureInfo.InvariantCulture, DateTimeStyles.None, out desde)
            || !DateTime.TryParse(A("FechaFinal"), CultureInfo.InvariantCulture, DateTimeStyles.None, out hasta)
            || hasta < desde || tipo is not ("CFDI" or "Metadata") || estado is not ("Todos" or "Vigente"))
            return Contestar(301, "XML Mal Formado: periodo, tipo de solicitud o estado no válidos");
        var emitidos = l.Operacion == "SolicitaDescargaEmitidos";

        // La misma solicitud: se atiende la que ya está en proceso y se deja pedir a lo más solicitudes_iguales veces.
        var clave = string.Join("|", l.Retenciones ? "Retenciones" : "CFDI", l.Operacion, rfc, tipo, estado,
            l.Operacion == "SolicitaDescargaFolio" ? folio.ToString() : $"{desde:s}|{hasta:s}");
        var iguales = Solicitud.Todas(datos).Where(s => s.Clave == clave).ToList();
        var preparacion = TimeSpan.FromSeconds(datos.Ajuste("preparacion_segundos", 0));
        if (iguales.Any(s => l.AhoraUtc < s.CreadaUtc + preparacion)) return Contestar(5005, "Solicitud duplicada");
        if (iguales.Count >= datos.Ajuste("solicitudes_iguales", 2)) return Contestar(5002, "Se han agotado las solicitudes de por vida");

        var cancelaciones = datos.Cancelaciones();
        var abarca = datos.Comprobantes()
            .Where(c => c.Retencion == l.Retenciones)
            .Where(c => l.Operacion == "SolicitaDescargaFolio"
                ? c.Uuid == folio && (c.RfcEmisor == rfc || c.RfcReceptor == rfc)
                : (emitidos ? c.RfcEmisor : c.RfcReceptor) == rfc && c.Fecha >= desde && c.Fecha <= hasta)
            .Where(c => estado == "Todos" || (datos.CanceladoAl(cancelaciones, c.Uuid, l.AhoraUtc) is null) == (estado == "Vigente"))
            .GroupBy(c => c.Uuid).Select(g => g.First())
            .ToList();
        var s = new Solicitud
        {
            Id = Guid.NewGuid().ToString(), Clave = clave, Rfc = rfc, Tipo = tipo, Retenciones = l.Retenciones,
            CreadaUtc = l.AhoraUtc, Archivos = abarca.Select(c => c.Ruta).ToList(),
        };
        s.Guardar(datos);
        return Contestar(5000, "Solicitud Aceptada", s.Id);
    }

    /// <summary>
    /// Dice en qué va una solicitud: en proceso mientras dura preparacion_segundos; rechazada si no abarca nada
    /// (5004) o abarca más que el tope (5003); vencida a las 72 horas; si no, terminada con sus paquetes, que se
    /// arman la primera vez que se ve terminada.
    /// </summary>
    public static Respuesta Verificar(Datos datos, Llamada l)
    {
        var (codigo, mensaje, nodo, rfc) = Revisar(l);
        var id = nodo?.GetAttribute("IdSolicitud").Trim() ?? "";
        Respuesta Contestar(int c, string m, int estado = 0, int codigoEstado = 0, int numero = 0, IEnumerable<string>? paquetes = null) =>
            Respuesta.Xml(Sobres.Verificacion(c, m, estado, codigoEstado, numero, paquetes ?? []),
                $"VerificaSolicitudDescarga {rfc} {id} {c} estado {estado} {codigoEstado} {m}");
        if (nodo is null) return Contestar(codigo, mensaje);

        var s = Solicitud.Leer(datos, id);
        if (s is null || s.Rfc != rfc || s.Retenciones != l.Retenciones) return Contestar(5004, "No se encontró la solicitud");
        var lista = s.CreadaUtc + TimeSpan.FromSeconds(datos.Ajuste("preparacion_segundos", 0));
        if (l.AhoraUtc < lista) return Contestar(5000, "Solicitud Aceptada", 2, 5000);
        if (l.AhoraUtc > lista + VidaPaquete) return Contestar(5000, "Solicitud Aceptada", 6, 5000, s.Archivos.Count);
        if (s.Archivos.Count == 0) return Contestar(5000, "Solicitud Aceptada", 5, 5004, 0);
        var tope = s.Tipo == "Metadata" ? datos.Ajuste("tope_metadata", 1000000) : datos.Ajuste("tope_cfdi", 200000);
        if (s.Archivos.Count > tope) return Contestar(5000, "Solicitud Aceptada", 5, 5003, s.Archivos.Count);

        if (s.Paquetes.Count == 0)
        {
            Armar(datos, s, l.AhoraUtc);
            s.Guardar(datos);
        }
        return Contestar(5000, "Solicitud Aceptada", 3, 5000, s.Archivos.Count, s.Paquetes);
    }

    /// <summary>
    /// Arma los paquetes: ZIP de los XML (cada uno como UUID.xml) o del texto de metadata separado por «~», con el
    /// estatus de cancelación de ese momento; cfdi_por_paquete comprobantes en cada uno.
    /// </summary>
    private static void Armar(Datos datos, Solicitud s, DateTime ahoraUtc)
    {
        Directory.CreateDirectory(datos.Paquetes);
        var porRuta = datos.Comprobantes().GroupBy(c => c.Ruta, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var comprobantes = s.Archivos.Where(porRuta.ContainsKey).Select(r => porRuta[r]).ToList();
        var cancelaciones = datos.Cancelaciones();
        var porPaquete = Math.Max(1, datos.Ajuste("cfdi_por_paquete", 200000));
        for (var n = 0; n * porPaquete < comprobantes.Count; n++)
        {
            var id = $"{s.Id.ToUpperInvariant()}_{n + 1:00}";
            using (var zip = ZipFile.Open(Path.Combine(datos.Paquetes, id + ".zip"), ZipArchiveMode.Create))
            {
                var parte = comprobantes.Skip(n * porPaquete).Take(porPaquete).ToList();
                if (s.Tipo == "Metadata")
                {
                    var texto = new StringBuilder("Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion\r\n");
                    foreach (var c in parte)
                    {
                        var cancelado = datos.CanceladoAl(cancelaciones, c.Uuid, ahoraUtc);
                        texto.Append(string.Join("~", c.Uuid.ToString().ToUpperInvariant(), c.RfcEmisor, c.NombreEmisor, c.RfcReceptor,
                            c.NombreReceptor, c.RfcPac, Fecha(c.Fecha), c.FechaTimbrado is { } t ? Fecha(t) : "",
                            c.Total.ToString(CultureInfo.InvariantCulture), c.Tipo, cancelado is null ? "1" : "0",
                            cancelado is null ? "" : Fecha(cancelado.Fecha))).Append("\r\n");
                    }
                    using var escritor = new StreamWriter(zip.CreateEntry(id + ".txt").Open(), new UTF8Encoding(false));
                    escritor.Write(texto.ToString());
                }
                else
                {
                    foreach (var c in parte)
                    {
                        using var entrada = zip.CreateEntry(c.Uuid.ToString().ToUpperInvariant() + ".xml").Open();
                        var bytes = File.ReadAllBytes(c.Ruta);
                        entrada.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            s.Paquetes.Add(id);
        }
    }

    private static string Fecha(DateTime f) => f.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Entrega un paquete en base64: no existe o venció (5007), ya se bajó descargas_por_paquete veces (5008).
    /// </summary>
    public static Respuesta Descargar(Datos datos, Llamada l)
    {
        var (codigo, mensaje, nodo, rfc) = Revisar(l);
        var id = nodo?.GetAttribute("IdPaquete").Trim() ?? "";
        Respuesta Contestar(int c, string m, byte[]? paquete = null) =>
            Respuesta.Xml(Sobres.Descarga(c, m, paquete), $"Descargar {rfc} {id} {c} {m}");
        if (nodo is null) return Contestar(codigo, mensaje);

        var separa = id.LastIndexOf('_');
        var s = separa > 0 ? Solicitud.Leer(datos, id[..separa]) : null;
        if (s is null || s.Rfc != rfc || s.Retenciones != l.Retenciones || !s.Paquetes.Contains(id, StringComparer.OrdinalIgnoreCase))
            return Contestar(5007, "No existe el paquete solicitado");
        var archivo = Path.Combine(datos.Paquetes, id.ToUpperInvariant() + ".zip");
        if (l.AhoraUtc > s.CreadaUtc + TimeSpan.FromSeconds(datos.Ajuste("preparacion_segundos", 0)) + VidaPaquete || !File.Exists(archivo))
            return Contestar(5007, "No existe el paquete solicitado");
        var bajado = s.Descargas.TryGetValue(id.ToUpperInvariant(), out var n) ? n : 0;
        if (bajado >= datos.Ajuste("descargas_por_paquete", 2)) return Contestar(5008, "Máximo de descargas permitidas");
        s.Descargas[id.ToUpperInvariant()] = bajado + 1;
        s.Guardar(datos);
        return Contestar(5000, "Solicitud Aceptada", File.ReadAllBytes(archivo));
    }

    private static byte[] Aleatorio(int largo)
    {
        var bytes = new byte[largo];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }
}

/// <summary>Una solicitud registrada: solicitudes/&lt;id&gt;.txt, renglones clave=valor.</summary>
internal sealed class Solicitud
{
    public string Id = "", Clave = "", Rfc = "", Tipo = "";
    public bool Retenciones;
    public DateTime CreadaUtc;
    /// <summary>Los archivos de los comprobantes que abarca, tomados al solicitarla.</summary>
    public List<string> Archivos = [];
    public List<string> Paquetes = [];
    /// <summary>Veces que se ha bajado cada paquete.</summary>
    public Dictionary<string, int> Descargas = new(StringComparer.OrdinalIgnoreCase);

    public void Guardar(Datos datos)
    {
        Directory.CreateDirectory(datos.Solicitudes);
        var renglones = new List<string>
        {
            "Id=" + Id, "Clave=" + Clave, "Rfc=" + Rfc, "Tipo=" + Tipo, "Retenciones=" + Retenciones,
            "Creada=" + CreadaUtc.ToString("o", CultureInfo.InvariantCulture),
        };
        renglones.AddRange(Archivos.Select(a => "Archivo=" + a));
        renglones.AddRange(Paquetes.Select(p => "Paquete=" + p));
        renglones.AddRange(Descargas.Select(d => $"Descargas={d.Key}|{d.Value}"));
        File.WriteAllLines(Path.Combine(datos.Solicitudes, Id.ToLowerInvariant() + ".txt"), renglones);
    }

    public static Solicitud? Leer(Datos datos, string id)
    {
        var archivo = Path.Combine(datos.Solicitudes, id.ToLowerInvariant() + ".txt");
        if (!Guid.TryParse(id, out _) || !File.Exists(archivo)) return null;
        var s = new Solicitud();
        foreach (var renglon in File.ReadAllLines(archivo))
        {
            var i = renglon.IndexOf('=');
            if (i < 0) continue;
            var v = renglon[(i + 1)..];
            switch (renglon[..i])
            {
                case "Id": s.Id = v; break;
                case "Clave": s.Clave = v; break;
                case "Rfc": s.Rfc = v; break;
                case "Tipo": s.Tipo = v; break;
                case "Retenciones": s.Retenciones = bool.Parse(v); break;
                case "Creada": s.CreadaUtc = DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); break;
                case "Archivo": s.Archivos.Add(v); break;
                case "Paquete": s.Paquetes.Add(v); break;
                case "Descargas": s.Descargas[v[..v.LastIndexOf('|')]] = int.Parse(v[(v.LastIndexOf('|') + 1)..], CultureInfo.InvariantCulture); break;
            }
        }
        return s;
    }

    public static IEnumerable<Solicitud> Todas(Datos datos) =>
        Directory.Exists(datos.Solicitudes)
            ? Directory.GetFiles(datos.Solicitudes, "*.txt").Select(f => Leer(datos, Path.GetFileNameWithoutExtension(f))).OfType<Solicitud>()
            : [];
}
