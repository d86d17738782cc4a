// Parte del sustituto de los servicios web del SAT: la carpeta de datos, que es todo lo que el sustituto sabe.
using System.Globalization;
using System.Xml.Linq;

namespace ServidorSat;

/// <summary>Un CFDI o una retención de la carpeta de datos, con lo que el SAT sabe de él.</summary>
internal sealed record Comprobante(string Ruta, Guid Uuid, bool Retencion, string RfcEmisor, string NombreEmisor,
    string RfcReceptor, string NombreReceptor, string RfcPac, DateTime Fecha, DateTime? FechaTimbrado, decimal Total,
    string Tipo, string Sello);

/// <summary>Una cancelación de cancelados.txt: desde cuándo y cómo quedó.</summary>
internal sealed record Cancelacion(DateTime Fecha, string Estatus)
{
    /// <summary>Solicitada y sin respuesta del receptor: el CFDI sigue vigente.</summary>
    public bool EnProceso => Estatus.IndexOf("proceso", StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// La carpeta de datos. Lo que el SAT «tiene» es lo que hay en ella:
/// <list type="bullet">
/// <item>cualquier <c>*.xml</c> (en ella o en sus carpetas): los CFDI timbrados (raíz <c>Comprobante</c>) y las
/// retenciones (raíz <c>Retenciones</c>) que se pueden solicitar, descargar y consultar;</item>
/// <item><c>cancelados.txt</c>: un renglón por CFDI cancelado, <c>UUID|fecha de cancelación[|estatus]</c> (el estatus
/// por omisión es «Cancelado sin aceptación»); antes de esa fecha, según el reloj del SAT, sigue vigente; con un estatus
/// «En proceso» la cancelación está solicitada desde esa fecha y el CFDI sigue vigente;</item>
/// <item><c>Listado_Completo_69-B.csv</c> (o cualquier <c>.csv</c> que se pida por su nombre): el listado del 69-B tal
/// cual se sirve;</item>
/// <item><c>certificados/*.cer</c>: el repositorio de certificados, que los entrega por su número;</item>
/// <item><c>ajustes.txt</c> (opcional), renglones <c>clave=valor</c>: <c>tope_cfdi</c> y <c>tope_metadata</c> (cuántos
/// comprobantes caben en una solicitud: más es «tope máximo», 5003), <c>cfdi_por_paquete</c>,
/// <c>preparacion_segundos</c> (lo que tarda el SAT en preparar una solicitud), <c>solicitudes_iguales</c> (cuántas veces
/// se puede pedir lo mismo: más es 5002), <c>descargas_por_paquete</c> (más es 5008) y <c>reloj_minutos</c> (cuánto
/// va adelantado, o atrasado si es negativo, el reloj del SAT).</item>
/// </list>
/// El servidor escribe ahí mismo <c>solicitudes/</c> (una por archivo, con lo que abarca y lo bajado),
/// <c>paquetes/</c> (los ZIP preparados) y <c>bitacora.txt</c> (un renglón por llamada).
/// </summary>
internal sealed class Datos(string carpeta)
{
    public string Carpeta { get; } = carpeta;

    public string Solicitudes => Path.Combine(Carpeta, "solicitudes");
    public string Paquetes => Path.Combine(Carpeta, "paquetes");

    /// <summary>Un ajuste de ajustes.txt, o su valor por omisión.</summary>
    public int Ajuste(string clave, int omision)
    {
        var archivo = Path.Combine(Carpeta, "ajustes.txt");
        if (!File.Exists(archivo)) return omision;
        foreach (var renglon in File.ReadAllLines(archivo))
        {
            var partes = renglon.Split('=');
            if (partes.Length == 2 && partes[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(partes[1].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v))
                return v;
        }
        return omision;
    }

    /// <summary>La hora del reloj del SAT, en UTC.</summary>
    public DateTime AhoraUtc() => DateTime.UtcNow.AddMinutes(Ajuste("reloj_minutos", 0));

    /// <summary>Los comprobantes timbrados de la carpeta (los que no se pueden leer no existen para el SAT).</summary>
    public List<Comprobante> Comprobantes()
    {
        var lista = new List<Comprobante>();
        foreach (var ruta in Directory.EnumerateFiles(Carpeta, "*.xml", SearchOption.AllDirectories))
        {
            try
            {
                if (Leer(Path.GetFullPath(ruta)) is { } c) lista.Add(c);
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or IOException or FormatException or OverflowException)
            {
                Console.WriteLine($"Se ignora {ruta}: {ex.Message}");
            }
        }
        return lista;
    }

    private static Comprobante? Leer(string ruta)
    {
        var raiz = XDocument.Load(ruta).Root;
        if (raiz is null) return null;
        XElement? Hijo(XElement? e, string nombre) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);
        string Atr(XElement? e, params string[] nombres) =>
            nombres.Select(n => e?.Attributes().FirstOrDefault(a => a.Name.LocalName == n)?.Value).FirstOrDefault(v => v is not null)?.Trim() ?? "";
        var timbre = Hijo(raiz, "Complemento")?.Elements().FirstOrDefault(x => x.Name.LocalName == "TimbreFiscalDigital");
        if (!Guid.TryParse(Atr(timbre, "UUID"), out var uuid)) return null;
        DateTime? fechaTimbrado = DateTime.TryParse(Atr(timbre, "FechaTimbrado"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ft) ? ft : null;
        var pac = Atr(timbre, "RfcProvCertif");

        if (raiz.Name.LocalName == "Retenciones")
        {
            var emisor = Hijo(raiz, "Emisor");
            var nacional = Hijo(Hijo(raiz, "Receptor"), "Nacional");
            return new Comprobante(ruta, uuid, true, Atr(emisor, "RfcE", "RFCEmisor").ToUpperInvariant(), Atr(emisor, "NomDenRazSocE"),
                Atr(nacional, "RfcR", "RFCRecep").ToUpperInvariant(), Atr(nacional, "NomDenRazSocR"), pac,
                DateTime.Parse(Atr(raiz, "FechaExp"), CultureInfo.InvariantCulture),
                fechaTimbrado, Decimal(Atr(Hijo(raiz, "Totales"), "MontoTotOperacion")), "", Atr(raiz, "Sello"));
        }
        if (raiz.Name.LocalName != "Comprobante") return null;
        var e = Hijo(raiz, "Emisor");
        var r = Hijo(raiz, "Receptor");
        return new Comprobante(ruta, uuid, false, Atr(e, "Rfc").ToUpperInvariant(), Atr(e, "Nombre"),
            Atr(r, "Rfc").ToUpperInvariant(), Atr(r, "Nombre"), pac,
            DateTime.Parse(Atr(raiz, "Fecha"), CultureInfo.InvariantCulture), fechaTimbrado,
            Decimal(Atr(raiz, "Total")), Atr(raiz, "TipoDeComprobante").ToUpperInvariant(), Atr(raiz, "Sello"));
    }

    private static decimal Decimal(string texto) =>
        texto.Length == 0 ? 0m : decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>Las cancelaciones de cancelados.txt, por UUID.</summary>
    public Dictionary<Guid, Cancelacion> Cancelaciones()
    {
        var r = new Dictionary<Guid, Cancelacion>();
        var archivo = Path.Combine(Carpeta, "cancelados.txt");
        if (!File.Exists(archivo)) return r;
        foreach (var renglon in File.ReadAllLines(archivo))
        {
            var p = renglon.Split('|').Select(x => x.Trim()).ToArray();
            if (p.Length >= 2 && Guid.TryParse(p[0], out var uuid)
                && DateTime.TryParse(p[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
                r[uuid] = new Cancelacion(fecha, p.Length > 2 && p[2].Length > 0 ? p[2] : "Cancelado sin aceptación");
        }
        return r;
    }

    /// <summary>
    /// La cancelación de un comprobante si ya ocurrió según el reloj del SAT. Las fechas de cancelados.txt son
    /// horas de México, como las de los CFDI; el reloj del SAT se ve en la hora local de este equipo.
    /// </summary>
    public Cancelacion? CanceladoAl(Dictionary<Guid, Cancelacion> cancelaciones, Guid uuid, DateTime ahoraUtc) =>
        SolicitadaAl(cancelaciones, uuid, ahoraUtc) is { EnProceso: false } c ? c : null;

    /// <summary>La cancelación (hecha o en proceso) de un comprobante si ya se solicitó según el reloj del SAT.</summary>
    public Cancelacion? SolicitadaAl(Dictionary<Guid, Cancelacion> cancelaciones, Guid uuid, DateTime ahoraUtc) =>
        cancelaciones.TryGetValue(uuid, out var c) && c.Fecha <= ahoraUtc.ToLocalTime() ? c : null;

    /// <summary>Las situaciones del listado 69-B de la carpeta, por RFC (columna 2 el RFC, columna 4 la situación).</summary>
    public Dictionary<string, string> Lista69B()
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var archivo = Path.Combine(Carpeta, "Listado_Completo_69-B.csv");
        if (!File.Exists(archivo)) return r;
        foreach (var renglon in File.ReadAllLines(archivo, System.Text.Encoding.UTF8))
        {
            var celdas = Celdas(renglon);
            if (celdas.Count > 3 && celdas[1].Trim().Length is 12 or 13) r[celdas[1].Trim()] = celdas[3].Trim();
        }
        return r;
    }

    /// <summary>Las celdas de un renglón CSV (una coma entre comillas no parte la celda).</summary>
    private static List<string> Celdas(string renglon)
    {
        var celdas = new List<string>();
        var celda = new System.Text.StringBuilder();
        var comillas = false;
        for (var i = 0; i < renglon.Length; i++)
        {
            var c = renglon[i];
            if (c == '"' && comillas && i + 1 < renglon.Length && renglon[i + 1] == '"') { celda.Append('"'); i++; }
            else if (c == '"') comillas = !comillas;
            else if (c == ',' && !comillas) { celdas.Add(celda.ToString()); celda.Clear(); }
            else celda.Append(c);
        }
        celdas.Add(celda.ToString());
        return celdas;
    }

    /// <summary>Anota una llamada en bitacora.txt y en la salida.</summary>
    public void Anotar(string texto)
    {
        var renglon = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}";
        Console.WriteLine(renglon);
        File.AppendAllText(Path.Combine(Carpeta, "bitacora.txt"), renglon + Environment.NewLine);
    }
}
