// Sustituto de Microsoft.Web.WebView2.Core.CoreWebView2 (WebView2 de Microsoft): el navegador que
// vive dentro del control. Lleva la cuenta de verdad: los objetos que el host le da a la página
// (AddHostObjectToScript), los hosts virtuales (SetVirtualHostNameToFolderMapping), la dirección y
// el archivo de la página cargada; navega contra los archivos de la carpeta mapeada con los mismos
// eventos, y escribe un PDF de verdad de la página que tiene. No hay motor de JavaScript ni se
// dibuja nada: ExecuteScriptAsync contesta "null", salvo lo poco que se sabe sin motor (ver ahí).
using System.Collections.ObjectModel;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    // Una variable global de la página: window.nombre.
    private const string Global = @"window\.([A-Za-z_$][\w$]*)";

    // Lo único que se entiende sin motor. Asignar o comparar una global con true/false, y cambiar el
    // hash de la dirección.
    private static readonly Regex Asignacion = new(@"^\s*" + Global + @"\s*=\s*(true|false)\s*;?\s*$");
    private static readonly Regex Comparacion = new(@"^\s*" + Global + @"\s*===\s*(true|false)\s*;?\s*$");
    private static readonly Regex CambioHash = new(@"^\s*(?:window\.)?location\.hash\s*=\s*(['""])([^'""\\]*)\1\s*;?\s*$");

    // Lo que la página misma pone en verdadero cuando se dibuja (su marca de "lista").
    private static readonly Regex MarcaDeLaPagina = new(Global + @"\s*=\s*true\b");

    private static readonly Regex Titulo = new(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly Dictionary<string, object> _objetosHost = new(StringComparer.Ordinal);

    private readonly Dictionary<string, (string Carpeta, CoreWebView2HostResourceAccessKind Acceso)> _mapeos =
        new(StringComparer.OrdinalIgnoreCase);

    // Las globales (window.X) que se conocen sin motor, en JSON: las que el host asignó con
    // ExecuteScriptAsync y las marcas que la página pone al dibujarse. Una navegación las borra.
    private readonly Dictionary<string, string> _globales = new(StringComparer.Ordinal);

    // El archivo de la página cargada y su texto; null en about:blank o si la navegación falló.
    private string? _archivo;
    private string? _pagina;

    internal CoreWebView2(CoreWebView2Environment entorno)
    {
        Environment = entorno;
        ObjetosHost = new ReadOnlyDictionary<string, object>(_objetosHost);
        MapeosHostVirtual =
            new ReadOnlyDictionary<string, (string Carpeta, CoreWebView2HostResourceAccessKind Acceso)>(_mapeos);
    }

    /// <summary>El entorno con que se creó.</summary>
    public CoreWebView2Environment Environment { get; }

    /// <summary>Los ajustes del navegador.</summary>
    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>La dirección de la página que tiene; al principio, about:blank.</summary>
    public string Source { get; private set; } = "about:blank";

    /// <summary>
    /// Los objetos que la página alcanza como <c>chrome.webview.hostObjects.&lt;nombre&gt;</c>, por
    /// nombre. Propio del sustituto: sin motor de JavaScript, quien quiera llamarlos como la página
    /// los toma de aquí.
    /// </summary>
    public IReadOnlyDictionary<string, object> ObjetosHost { get; }

    /// <summary>
    /// Los hosts virtuales, por nombre de host (sin distinguir mayúsculas): la carpeta (ruta
    /// completa) que sirve cada uno y su acceso. Propio del sustituto.
    /// </summary>
    public IReadOnlyDictionary<string, (string Carpeta, CoreWebView2HostResourceAccessKind Acceso)> MapeosHostVirtual { get; }

    /// <summary>Antes de cada navegación; quien lo atiende puede cancelarla.</summary>
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    /// <summary>Al terminar cada navegación, también la cancelada (sin éxito).</summary>
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    // Lo pide la página al abrir otra ventana. Sin motor, ninguna página corre, así que nunca se
    // levanta; quien se suscribe queda suscrito como en el de verdad.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

    /// <summary>
    /// Le da a la página un objeto del host con ese nombre (reemplaza al que ya lo tenía). Como en el
    /// de verdad, la página lo alcanza por COM: la clase tiene que ser pública y visible para COM.
    /// </summary>
    public void AddHostObjectToScript(string name, object rawObject)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Falta el nombre del objeto.", nameof(name));
        }

        if (rawObject is null)
        {
            throw new ArgumentNullException(nameof(rawObject));
        }

        if (!VisibleParaCom(rawObject.GetType()))
        {
            throw new ArgumentException(
                $"El objeto '{name}' ({rawObject.GetType().FullName}) no es público y visible para COM.",
                nameof(rawObject));
        }

        _objetosHost[name] = rawObject;
    }

    /// <summary>
    /// Sirve los archivos de <paramref name="folderPath"/> en https://<paramref name="hostName"/>/.
    /// Una ruta relativa es relativa a la carpeta del programa.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(
        string hostName,
        string folderPath,
        CoreWebView2HostResourceAccessKind accessKind)
    {
        if (string.IsNullOrEmpty(hostName))
        {
            throw new ArgumentException("Falta el nombre del host.", nameof(hostName));
        }

        if (string.IsNullOrEmpty(folderPath))
        {
            throw new ArgumentException("Falta la carpeta.", nameof(folderPath));
        }

        string carpeta = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderPath));
        _mapeos[hostName] = (carpeta, accessKind);
    }

    /// <summary>
    /// Navega a <paramref name="uri"/>. Levanta NavigationStarting (que puede cancelarla) y luego
    /// NavigationCompleted, los dos antes de volver. Se carga si un host virtual lleva su ruta a un
    /// archivo que existe; si no, no hay página. Una navegación cancelada deja la página como estaba.
    /// </summary>
    public void Navigate(string uri)
    {
        if (uri is null || !Uri.TryCreate(uri, UriKind.Absolute, out Uri? destino))
        {
            throw new ArgumentException($"La dirección no es válida: '{uri}'.", nameof(uri));
        }

        var inicio = new CoreWebView2NavigationStartingEventArgs(destino.AbsoluteUri);
        NavigationStarting?.Invoke(this, inicio);
        if (inicio.Cancel)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
            return;
        }

        // Un documento nuevo trae su propio window: lo que se sabía del anterior se olvida.
        _globales.Clear();
        Source = destino.AbsoluteUri;
        _archivo = Resolver(destino);
        _pagina = _archivo is null ? null : Leer(_archivo);
        if (_pagina is null)
        {
            _archivo = null;
        }
        else
        {
            Dibujar();
        }

        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(_pagina is not null));
    }

    /// <summary>
    /// Sin motor de JavaScript, contesta "null" (lo que el de verdad da por undefined), salvo lo que
    /// se sabe de la página sin correrla:
    /// <list type="bullet">
    /// <item><c>window.X = true|false;</c> guarda la global y contesta su valor;</item>
    /// <item><c>window.X === true|false</c> la compara con lo que se sabe de ella ("true"/"false");
    /// una global que nadie puso es undefined: "false";</item>
    /// <item><c>location.hash = '...';</c> cambia el hash de la dirección sin navegar y contesta el
    /// texto asignado en JSON.</item>
    /// </list>
    /// Lo que se sabe de la página: cada <c>window.X = true</c> que su archivo tiene es una marca
    /// que la página pone cuando termina de dibujarse. Como aquí dibujarse no toma tiempo, al
    /// cargar la página o cambiar su hash esas marcas quedan puestas.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (javaScript is null)
        {
            throw new ArgumentNullException(nameof(javaScript));
        }

        Match m = Asignacion.Match(javaScript);
        if (m.Success)
        {
            _globales[m.Groups[1].Value] = m.Groups[2].Value;
            return Task.FromResult(m.Groups[2].Value);
        }

        m = Comparacion.Match(javaScript);
        if (m.Success)
        {
            bool igual = _globales.TryGetValue(m.Groups[1].Value, out string? valor) && valor == m.Groups[2].Value;
            return Task.FromResult(igual ? "true" : "false");
        }

        m = CambioHash.Match(javaScript);
        if (m.Success)
        {
            string asignado = m.Groups[2].Value;
            string hash = "#" + (asignado.StartsWith("#", StringComparison.Ordinal) ? asignado.Substring(1) : asignado);
            int corte = Source.IndexOf('#');
            string nueva = (corte < 0 ? Source : Source.Substring(0, corte)) + hash;
            // Como en el navegador, solo un hash distinto hace que la página se vuelva a dibujar.
            if (nueva != Source)
            {
                Source = nueva;
                if (_pagina is not null)
                {
                    Dibujar();
                }
            }

            return Task.FromResult(Json(asignado));
        }

        return Task.FromResult("null");
    }

    /// <summary>
    /// Escribe en <paramref name="resultFilePath"/> (ruta completa) un PDF de la página que tiene,
    /// con el papel y los márgenes de <paramref name="printSettings"/>. Sin motor no dibuja la
    /// página: el PDF (PDF 1.4, Helvetica) dice su título, su dirección y su archivo. Devuelve falso
    /// si no se pudo escribir el archivo (abierto, carpeta que no existe).
    /// </summary>
    public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
    {
        if (string.IsNullOrEmpty(resultFilePath) || !Path.IsPathRooted(resultFilePath))
        {
            throw new ArgumentException("La ruta del PDF tiene que ser completa.", nameof(resultFilePath));
        }

        string? titulo = null;
        if (_pagina is not null)
        {
            Match t = Titulo.Match(_pagina);
            if (t.Success)
            {
                titulo = WebUtility.HtmlDecode(Regex.Replace(t.Groups[1].Value, @"\s+", " ")).Trim();
            }
        }

        if (string.IsNullOrEmpty(titulo))
        {
            titulo = Source;
        }

        var lineas = new List<string> { "Dirección: " + Source };
        if (_archivo is not null)
        {
            lineas.Add("Archivo: " + _archivo);
        }

        lineas.Add("Impreso por el sustituto de WebView2, que no tiene motor para dibujar la página.");

        try
        {
            File.WriteAllBytes(resultFilePath, PdfSencillo.Armar(printSettings, titulo!, lineas));
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    // El archivo al que lleva la dirección por un host virtual, o null si no hay.
    private string? Resolver(Uri destino)
    {
        if (destino.Scheme != Uri.UriSchemeHttps && destino.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }

        if (!_mapeos.TryGetValue(destino.Host, out var mapeo))
        {
            return null;
        }

        string relativa = Uri.UnescapeDataString(destino.AbsolutePath).TrimStart('/');
        if (relativa.Length == 0)
        {
            return null;
        }

        try
        {
            string raiz = mapeo.Carpeta.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string ruta = Path.GetFullPath(Path.Combine(raiz, relativa.Replace('/', Path.DirectorySeparatorChar)));
            // Nada fuera de la carpeta mapeada.
            if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return File.Exists(ruta) ? ruta : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private static string? Leer(string archivo)
    {
        try
        {
            return File.ReadAllText(archivo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // La página terminó de dibujarse: sus marcas quedan puestas.
    private void Dibujar()
    {
        foreach (Match m in MarcaDeLaPagina.Matches(_pagina!))
        {
            _globales[m.Groups[1].Value] = "true";
        }
    }

    private static bool VisibleParaCom(Type tipo)
    {
        if (!(tipo.IsPublic || tipo.IsNestedPublic))
        {
            return false;
        }

        var enTipo = tipo.GetCustomAttribute<ComVisibleAttribute>(inherit: false);
        if (enTipo is not null)
        {
            return enTipo.Value;
        }

        // Sin atributo en la clase, manda el del ensamblado; sin ninguno, es visible.
        return tipo.Assembly.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? true;
    }

    private static string Json(string texto)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in texto)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        return sb.Append('"').ToString();
    }
}
