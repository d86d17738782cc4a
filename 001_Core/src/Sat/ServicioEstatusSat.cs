using System.Net.Http;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Core.Conciliacion;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

/// <summary>
/// Consulta en vivo al servicio público de verificación de comprobantes (verificacfdi).
/// La consulta se hace por una <i>expresión impresa</i>: RFC emisor, RFC receptor, total del comprobante, UUID y
/// los últimos ocho caracteres del sello. Los comprobantes indicados se pueden consultar en lote con
/// <see cref="ConsultarEstosAsync"/>.
/// </summary>
public static partial class ServicioEstatusSat
{
    public const string Url = "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";

    private const string SoapAction = "http://tempuri.org/IConsultaCFDIService/Consulta";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private const int ConsultasALaVez = 3;

    /// <summary>El primer día de lo que aún se puede cancelar: el año en curso o el anterior si estamos en abril o antes.</summary>
    public static DateTime InicioCancelable(DateTime ahora) =>
        new(ahora.Month <= 4 ? ahora.Year - 1 : ahora.Year, 1, 1);

    /// <summary>Desde cuándo vale la pena revisar que no hayan cancelado un comprobante.</summary>
    public static DateTime InicioRevision(DateTime ahora) => new(ahora.Year - 1, 1, 1);

    /// <summary>Cuántos comprobantes están por consultar.</summary>
    public static int Pendientes(string baseDatos, DateTime? hoy = null) => Candidatos(baseDatos, hoy ?? DateTime.Now).Count;

    /// <summary>
    /// Consulta los comprobantes candidatos y guarda los resultados.
    ///
    /// Tres consultas por vez es un límite prudente para no saturar sin aviso al servicio.
    /// </summary>
    public static async Task<AvanceEstatus> ConsultarAsync(string baseDatos, IProgress<AvanceEstatus>? avance = null,
        CancellationToken cancelar = default, DateTime? hoy = null)
    {
        var candidatos = Candidatos(baseDatos, hoy ?? DateTime.Now);
        var hechos = 0;
        var cancelados = 0;
        var errores = 0;
        var erroresSeguidos = 0;

        // The linked source lets the loop stop itself without cancelling the caller's token.
        using var detener = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        Exception? sinServicio = null;

        var recorrido = Parallel.ForEachAsync(candidatos, new ParallelOptions
        {
            MaxDegreeOfParallelism = ConsultasALaVez,
            CancellationToken = detener.Token
        }, async (c, token) =>
        {
            try
            {
                var r = await ConsultarUnoAsync(c.RfcEmisor, c.RfcReceptor, c.Total, c.Uuid, c.SelloUltimos8, token);
                Guardar(baseDatos, c.Uuid, r);
                if (r.Estado == "Cancelado") Interlocked.Increment(ref cancelados);
                Interlocked.Exchange(ref erroresSeguidos, 0);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                Interlocked.Increment(ref errores);
                Bitacora.Log.Warning(ex, "Consulta de estatus SAT fallida para {Uuid}", c.Uuid);
                // Failures are counted across all concurrent workers, and any success resets the
                // count. Six failures in a row with no success between them stop the whole run.
                if (Interlocked.Increment(ref erroresSeguidos) >= SinServicioAlLlegarA)
                {
                    // The exception that crossed the limit becomes the inner exception of the
                    // error thrown after the loop.
                    sinServicio ??= ex;
                    detener.Cancel();
                }
            }
            // hechos counts every finished attempt, successful or failed, so the error message
            // reports both.
            var hecho = Interlocked.Increment(ref hechos);
            avance?.Report(new AvanceEstatus(hecho, candidatos.Count, cancelados, errores));
        });

        // The empty continuation absorbs the cancellation raised when the loop is stopped, by the
        // caller or by detener. The recalculation below still runs, and a caller's cancellation
        // returns the partial counts instead of throwing.
        await recorrido.ContinueWith(_ => { }, TaskScheduler.Default);

        // Con resultados nuevos del SAT se recalcula la conciliación.
        if (hechos > 0) ServicioConciliacion.Recalcular(baseDatos);

        if (sinServicio is not null)
            throw new InvalidOperationException($"El servicio de consulta del SAT dejó de responder después de {hechos} consultas. Revisa la conexión a internet e intenta más tarde (lo ya consultado se guardó).", sinServicio);

        return new AvanceEstatus(hechos, candidatos.Count, cancelados, errores);
    }

    private const int SinServicioAlLlegarA = 6;

    private sealed record Candidato(Guid Uuid, string RfcEmisor, string RfcReceptor, decimal Total, string SelloUltimos8);

    /// <summary>
    /// A total of 1234.5 becomes "1234.50" and 10.1234567 becomes "10.123457". The format keeps two
    /// to six decimals in invariant culture, and the UUID is uppercased.
    /// </summary>
    public static string Expresion(string rfcEmisor, string rfcReceptor, decimal total, Guid uuid, string selloUltimos8) =>
        $"?re={rfcEmisor.Replace("&", "&amp;")}&rr={rfcReceptor.Replace("&", "&amp;")}" +
        $"&tt={total.ToString("0.00####", System.Globalization.CultureInfo.InvariantCulture)}" +
        $"&id={uuid.ToString().ToUpperInvariant()}&fe={selloUltimos8}";

    public static async Task<ResultadoEstatus> ConsultarUnoAsync(string rfcEmisor, string rfcReceptor,
        decimal total, Guid uuid, string selloUltimos8, CancellationToken cancelar = default)
    {
        var expresion = Expresion(rfcEmisor, rfcReceptor, total, uuid, selloUltimos8);
        // The expression is XML-escaped once more for the body. The server then reads the query
        // separators as "&" and an ampersand inside an RFC as "&amp;".
        var soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">" +
                   "<soapenv:Header/><soapenv:Body><tem:Consulta><tem:expresionImpresa>" + SecurityElement.Escape(expresion) +
                   "</tem:expresionImpresa></tem:Consulta></soapenv:Body></soapenv:Envelope>";

        using var pedido = new HttpRequestMessage(HttpMethod.Post, DireccionesSat.De(DireccionesSat.VariableEstatus, Url))
        {
            Content = new StringContent(soap, System.Text.Encoding.UTF8, "text/xml")
        };
        pedido.Headers.Add("SOAPAction", SoapAction);

        using var respuesta = await Http.SendAsync(pedido, cancelar);
        // A non-success HTTP status throws HttpRequestException, which ConsultarEstosAsync counts
        // as a connection failure.
        respuesta.EnsureSuccessStatusCode();
        var xml = XDocument.Parse(await respuesta.Content.ReadAsStringAsync(cancelar));

        // Matches by local name at any depth, ignoring namespaces. An empty or missing element
        // gives null.
        string? Leer(string nombre) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value is { Length: > 0 } v ? v : null;

        // Estado is never null. Without it, a code containing "602" maps to "No Encontrado" and
        // anything else to "Desconocido".
        var codigo = Leer("CodigoEstatus");
        return new ResultadoEstatus(
            Leer("Estado") ?? (codigo?.Contains("602") == true ? "No Encontrado" : "Desconocido"),
            codigo, Leer("EsCancelable"), Leer("EstatusCancelacion"), Leer("ValidacionEFOS"));
    }

    /// <summary>
    /// Consulta uno por uno los comprobantes indicados y guarda los resultados. Se detiene tras tres fallas
    /// de conexión seguidas. Devuelve cuántos se consultaron.
    /// </summary>
    public static async Task<int> ConsultarEstosAsync(string baseDatos, IReadOnlyCollection<Guid> uuids,
        CancellationToken cancelar = default)
    {
        if (uuids.Count == 0) return 0;

        List<Candidato> candidatos;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // UUIDs with no stored comprobante are skipped, and duplicates in the input are
            // queried once.
            candidatos = db.Comprobantes.AsNoTracking()
                .Where(c => uuids.Contains(c.Uuid))
                .Select(c => new Candidato(c.Uuid, c.RfcEmisor!, c.RfcReceptor!, c.Total, c.SelloUltimos8!))
                .ToList();
        }

        var hechos = 0;
        var fallasSeguidas = 0;
        foreach (var c in candidatos)
        {
            // Checked before each query, so a cancellation caught below as TaskCanceledException
            // still ends the loop at the next item.
            cancelar.ThrowIfCancellationRequested();
            try
            {
                var r = await ConsultarUnoAsync(c.RfcEmisor, c.RfcReceptor, c.Total, c.Uuid, c.SelloUltimos8, cancelar);
                Guardar(baseDatos, c.Uuid, r);
                hechos++;
                fallasSeguidas = 0;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException)
            {
                Bitacora.Log.Warning(ex, "Consulta de estatus SAT fallida para {Uuid}", c.Uuid);
                // Only these three exception types count. Any other propagates out and skips the
                // recalculation.
                if (++fallasSeguidas >= 3) break;
            }
        }

        if (hechos > 0) ServicioConciliacion.Recalcular(baseDatos);
        return hechos;
    }

    private static void Guardar(string baseDatos, Guid uuid, ResultadoEstatus r)
    {
        // Each call opens its own context, so parallel workers never share one. The record is
        // inserted or updated by UUID.
        using var db = EmpresaDbContext.Crear(baseDatos);
        var guardado = db.EstatusSat.Find(uuid);
        if (guardado is null)
        {
            guardado = new EstatusSat { Uuid = uuid };
            db.EstatusSat.Add(guardado);
        }
        guardado.Estado = Recortar(r.Estado, 30);
        guardado.CodigoEstatus = r.CodigoEstatus is null ? null : Recortar(r.CodigoEstatus, 200);
        guardado.EsCancelable = r.EsCancelable is null ? null : Recortar(r.EsCancelable, 60);
        guardado.EstatusCancelacion = r.EstatusCancelacion is null ? null : Recortar(r.EstatusCancelacion, 60);
        guardado.ValidacionEfos = r.ValidacionEfos is null ? null : Recortar(r.ValidacionEfos, 10);
        guardado.FechaConsulta = DateTime.Now;
        db.SaveChanges();
    }

    private static string Recortar(string s, int largo) => s.Length <= largo ? s : s[..largo];
}
