/*
 * Produces a ZIP with one PDF per invoice, and optionally its XML, by loading the representation
 * page into a hidden WebView2 window and printing it to PDF. GenerarAsync resolves each UUID to a
 * path inside the archive and loads the page once, then switches invoices by changing the URL
 * hash. For each invoice it polls until the page sets a ready flag, prints to a temporary file and
 * copies that file into the archive. A failure on one invoice is logged and recorded as a text
 * note in the ZIP without stopping the rest. Cancellation stops the loop and keeps what was
 * already written. The returned ResumenPdf carries the counts and elapsed time.
 */
using System.IO;
using System.IO.Compression;
using Core.Cargas;
using Core.Documentos;
using Core.Logging;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using UI.Bridge;
using UI.Forms;

namespace UI.Pdf;

/// <summary>Resultado de una corrida, para avisarle a la persona al terminar.</summary>
public sealed record ResumenPdf(
    string Archivo,
    int Pdf,
    int Xml,
    int Errores,
    bool Cancelado,
    TimeSpan Duracion);

/// <summary>
/// Genera un PDF por factura y los mete en un ZIP.
///
/// Se imprime a archivo la misma página de representación que se ve en pantalla, con
/// papel carta y márgenes fijos, desde una ventana oculta propia.
/// </summary>
public sealed class GeneradorPdfMasivo
{
    /// <summary>
    /// Applied to the first page load and again to every wait for the ready flag.
    /// </summary>
    static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Supplies the WebView2 environment and is passed to both script bridges.
    /// </summary>
    readonly FormPrincipal _principal;

    public GeneradorPdfMasivo(FormPrincipal principal)
    {
        _principal = principal;
    }

    /// <summary>
    /// avance receives the index being processed, the total and the file name. A final call with
    /// total, total and "Listo" follows, even after a cancellation.
    /// </summary>
    public async Task<ResumenPdf> GenerarAsync(
        string baseDatos,
        IReadOnlyCollection<Guid> uuids,
        string rutaZip,
        bool incluirXml,
        Action<int, int, string> avance,
        CancellationToken cancelar)
    {
        DateTime inicio = DateTime.Now;

        // Fails before anything is written if the main window has not created its environment yet.
        CoreWebView2Environment entorno = _principal.Entorno
            ?? throw new InvalidOperationException("La ventana todavía no está lista.");

        // Each pair holds the UUID and the path, without extension, that names its entries in the
        // archive.
        List<(Guid Uuid, string Ruta)> rutas = await Task.Run(
            () => ServicioDocumentos.Rutas(baseDatos, uuids), cancelar);

        // A random eight-character subfolder keeps simultaneous runs from overwriting each other's
        // numbered PDFs.
        string temporal = Path.Combine(ArchivosTemporales.Carpeta("Pdf"), Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temporal);

        // Fuera de pantalla: tiene que ser visible para que Edge le pinte la página, pero
        // no debe tapar nada ni salir en la barra de tareas.
        using var oculta = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new System.Drawing.Point(-32000, -32000),
            Size = new System.Drawing.Size(1100, 1400),
            Opacity = 0,
        };

        // The control lives inside the form and goes away with it when the form is closed in the
        // finally block.
        var vista = new WebView2 { Dock = DockStyle.Fill };
        oculta.Controls.Add(vista);
        oculta.Show();

        int pdf = 0, xml = 0, errores = 0;

        try
        {
            await vista.EnsureCoreWebView2Async(entorno);
            CoreWebView2 core = vista.CoreWebView2;

            // The page's scripts read their data through these host objects. The virtual host name
            // serves the wwwroot folder, so the page address used below resolves.
            core.AddHostObjectToScript("app", new AppBridge(_principal));
            core.AddHostObjectToScript("documentos", new DocumentosBridge(_principal));
            core.SetVirtualHostNameToFolderMapping(
                "xmlauditorpro.local",
                Path.Combine(AppContext.BaseDirectory, "wwwroot"),
                CoreWebView2HostResourceAccessKind.Allow);

            // Sizes and margins are in inches: 8.5 by 11, with 0.45 on every side. Backgrounds are
            // printed so shaded parts of the page appear in the PDF.
            CoreWebView2PrintSettings ajustes = entorno.CreatePrintSettings();
            ajustes.PageWidth = 8.5;
            ajustes.PageHeight = 11;
            ajustes.MarginTop = ajustes.MarginBottom = ajustes.MarginLeft = ajustes.MarginRight = 0.45;
            ajustes.ShouldPrintBackgrounds = true;
            ajustes.ShouldPrintHeaderAndFooter = false;

            // FileMode.Create replaces an existing file. The archive is disposed at the end of the
            // inner block, before this stream, and that disposal writes the ZIP's directory.
            using var archivo = new FileStream(rutaZip, FileMode.Create);
            using (var zip = new ZipArchive(archivo, ZipArchiveMode.Create))
            {
                bool primero = true;

                for (int i = 0; i < rutas.Count; i++)
                {
                    // Checked only between invoices, so a cancel during one item takes effect when
                    // an awaited call throws or when the next item begins.
                    if (cancelar.IsCancellationRequested)
                    {
                        break;
                    }

                    (Guid uuid, string ruta) = rutas[i];
                    avance(i, rutas.Count, Path.GetFileName(ruta));

                    try
                    {
                        string destino = $"https://xmlauditorpro.local/index.html#/representacion/{uuid}?impresion=1";
                        // Clearing the flag first keeps EsperarHojaAsync from accepting the
                        // previous invoice's finished page.
                        await core.ExecuteScriptAsync("window.__representacionLista = false;");

                        // Only the first invoice loads the full page. Later ones change the hash,
                        // so the already loaded page switches route without a reload.
                        if (primero)
                        {
                            var cargada = new TaskCompletionSource<bool>();
                            void Llego(object? _, CoreWebView2NavigationCompletedEventArgs e) => cargada.TrySetResult(e.IsSuccess);
                            core.NavigationCompleted += Llego;
                            try
                            {
                                core.Navigate(destino);
                                // WaitAsync throws TimeoutException after twenty seconds, and the
                                // general catch counts it as an error. A false result means the
                                // navigation itself failed.
                                if (!await cargada.Task.WaitAsync(EsperaMaxima, cancelar))
                                    throw new InvalidOperationException("No se pudo cargar la página de la representación impresa.");
                            }
                            finally
                            {
                                // Removed even on failure so the handler does not stay attached
                                // for the rest of the run.
                                core.NavigationCompleted -= Llego;
                            }
                            primero = false;
                        }
                        else
                        {
                            await core.ExecuteScriptAsync($"location.hash = '#/representacion/{uuid}?impresion=1';");
                        }

                        await EsperarHojaAsync(core, cancelar);

                        // Temporary names use the loop index; for example, the fourth invoice
                        // prints to 3.pdf. The file is deleted once it has been copied into the
                        // archive.
                        string temporalPdf = Path.Combine(temporal, $"{i}.pdf");
                        if (!await core.PrintToPdfAsync(temporalPdf, ajustes))
                        {
                            throw new InvalidOperationException("El motor de impresión no pudo generar el PDF.");
                        }

                        zip.CreateEntryFromFile(temporalPdf, ruta + ".pdf", CompressionLevel.Optimal);
                        File.Delete(temporalPdf);
                        pdf++;

                        // The XML is read only after the PDF is already in the archive. A failure
                        // here therefore leaves the PDF counted and also adds an error note for
                        // the same invoice.
                        if (incluirXml)
                        {
                            byte[] contenido = await Task.Run(() => XmlDe(baseDatos, uuid));
                            ZipArchiveEntry entrada = zip.CreateEntry(ruta + ".xml", CompressionLevel.Optimal);
                            using Stream s = entrada.Open();
                            await s.WriteAsync(contenido);
                            xml++;
                        }
                    }
                    catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
                    {
                        // Quedan los que sí alcanzaron a hacerse.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Every other failure, including both twenty-second timeouts, is counted
                        // here, and the loop moves on to the next invoice.
                        errores++;
                        Bitacora.Log.Warning(ex, "No se pudo generar el PDF de {Uuid}", uuid);

                        // Deja constancia de cuál falló y por qué, adentro del ZIP.
                        ZipArchiveEntry nota = zip.CreateEntry($"No se pudieron generar/{uuid}.txt");
                        // Notes go in their own folder named by UUID and hold the archive path and
                        // the exception message.
                        using var s = new StreamWriter(nota.Open());
                        await s.WriteAsync($"{ruta}\r\n{ex.Message}");
                    }
                }
            }
        }
        finally
        {
            // Closing the shown form also disposes it and the WebView2 inside. Deleting the
            // temporary folder is best effort.
            oculta.Close();
            try
            {
                Directory.Delete(temporal, recursive: true);
            }
            catch
            {
            }
        }

        // Reports completion with the full total even when the loop stopped early.
        avance(rutas.Count, rutas.Count, "Listo");

        // Cancelado reads the token at the end, so a cancel requested after the last invoice still
        // marks the run as cancelled.
        return new ResumenPdf(
            Path.GetFileName(rutaZip), pdf, xml, errores, cancelar.IsCancellationRequested, DateTime.Now - inicio);
    }

    /// <summary>
    /// Espera a que la página marque que la hoja ya está lista. Sin esto se imprimiría a
    /// medio dibujar.
    /// </summary>
    static async Task EsperarHojaAsync(CoreWebView2 core, CancellationToken cancelar)
    {
        // Polls every 40 milliseconds for up to twenty seconds, roughly 500 checks, honouring
        // cancellation before each check and during each wait.
        var limite = DateTime.Now + EsperaMaxima;
        while (DateTime.Now < limite)
        {
            cancelar.ThrowIfCancellationRequested();

            // ExecuteScriptAsync returns the result as JSON, so a true comparison arrives as the
            // text true. Anything else keeps the loop waiting.
            string respuesta = await core.ExecuteScriptAsync("window.__representacionLista === true");
            if (respuesta == "true")
            {
                return;
            }

            await Task.Delay(40, cancelar);
        }

        throw new TimeoutException("La hoja tardó demasiado en dibujarse.");
    }

    /// <summary>
    /// Reads one row without tracking and passes its stored content to AlmacenXml.Abrir. First
    /// throws when the UUID has no row, and the caller records that as an error for the invoice.
    /// </summary>
    static byte[] XmlDe(string baseDatos, Guid uuid)
    {
        using EmpresaDbContext db = EmpresaDbContext.Crear(baseDatos);
        XmlComprobante fila = db.Xmls.AsNoTracking().First(x => x.Uuid == uuid);
        return AlmacenXml.Abrir(baseDatos, fila.Contenido);
    }
}
