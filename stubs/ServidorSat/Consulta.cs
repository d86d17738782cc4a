// Parte del sustituto de los servicios web del SAT: la consulta del estatus de un CFDI (ConsultaCFDIService).
using System.Globalization;
using System.Text.RegularExpressions;

namespace ServidorSat;

/// <summary>
/// ConsultaCFDIService: el estatus de un CFDI por su expresión impresa (re, rr, tt, id, fe). Lo encuentra si el UUID
/// está en la carpeta y el emisor, el receptor, el total y el final del sello cuadran; vigente (con su cancelación en
/// proceso, si la hay) o cancelado según cancelados.txt y el reloj del SAT; ValidacionEFOS 100 si el emisor está como definitivo en el listado 69-B.
/// </summary>
internal static class Consulta
{
    public static Respuesta Atender(Datos datos, Llamada l)
    {
        var expresion = Firma.Descendiente(l.Operando, "expresionImpresa")?.InnerText ?? "";
        // Un «&» dentro de un RFC llega como «&amp;»; los demás separan los campos.
        var campos = Regex.Matches(expresion.Replace("&amp;", "\u0001"), @"(?:^\?|&)([a-z]+)=([^&]*)").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Replace("\u0001", "&").Trim());
        string Campo(string nombre) => campos.TryGetValue(nombre, out var v) ? v : "";

        if (!Guid.TryParse(Campo("id"), out var uuid) || Campo("re").Length == 0 || Campo("rr").Length == 0
            || !decimal.TryParse(Campo("tt"), NumberStyles.Number, CultureInfo.InvariantCulture, out var total))
            return Respuesta.Xml(Sobres.Consulta("N - 601: La expresión impresa proporcionada no es válida.", "No Encontrado", "", "", ""),
                "Consulta expresión no válida");

        var fe = Campo("fe");
        var c = datos.Comprobantes().FirstOrDefault(x => !x.Retencion && x.Uuid == uuid);
        if (c is null || !c.RfcEmisor.Equals(Campo("re"), StringComparison.OrdinalIgnoreCase)
            || !c.RfcReceptor.Equals(Campo("rr"), StringComparison.OrdinalIgnoreCase) || c.Total != total
            || (fe.Length > 0 && !c.Sello.EndsWith(fe, StringComparison.Ordinal)))
            return Respuesta.Xml(Sobres.Consulta("N - 602: Comprobante no encontrado.", "No Encontrado", "", "", ""), $"Consulta {uuid} no encontrado");

        var solicitada = datos.SolicitadaAl(datos.Cancelaciones(), uuid, l.AhoraUtc);
        var cancelado = solicitada is { EnProceso: false } ? solicitada : null;
        var esCancelable = c.Tipo is "N" or "E" or "T" or "P" || c.Total <= 1000m || c.RfcReceptor is "XAXX010101000" or "XEXX010101000"
            ? "Cancelable sin aceptación" : "Cancelable con aceptación";
        var efos = datos.Lista69B().TryGetValue(c.RfcEmisor, out var situacion) && situacion.StartsWith("Definitivo", StringComparison.OrdinalIgnoreCase)
            ? "100" : "200";
        var estado = cancelado is null ? "Vigente" : "Cancelado";
        return Respuesta.Xml(Sobres.Consulta("S - Comprobante obtenido satisfactoriamente.", estado, esCancelable, solicitada?.Estatus ?? "", efos),
            $"Consulta {uuid} {estado}");
    }
}
