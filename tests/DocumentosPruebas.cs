/*
 * Exercises the documents feature through the bridge calls of an Escenario: column catalogs,
 * queries with filters, paging and sorting, saved views, Excel and ZIP exports, PDF batches and
 * the printable representation. Most tests share one company and one set of CFDI that Preparar
 * loads once per run, under a static lock. The static fields keep the loaded invoices so
 * assertions can compare UUIDs, totals and XML bytes against them. Pedido builds the JSON request
 * every query-based call takes, and Uuids, Claves and Error read the replies. Tests that create
 * users log out and back in, so the calls inside each test must keep their order.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Core.Documentos;
using Core.Representacion;
using Core.Storage.General;
using NPOI.XSSF.UserModel;
using UI.Forms;
using Xunit;

namespace Pruebas;

/// <summary>D1-D5: columnas, consulta, vistas, exportaciones, PDF y representación de los documentos, por su puente.</summary>
public class DocumentosPruebas
{
    /// <summary>
    /// ClienteB receives only the PPD invoice, which lets the suggestion and ordering checks tell
    /// it apart from the fifty to ClienteA.
    /// </summary>
    private const string Rfc = "DOC010101AAA", ClienteA = "CLA010101AAA", ClienteB = "CLB010101AAA";
    /// <summary>
    /// Serializes the one-time load in Preparar so only one test writes and loads the shared CFDI.
    /// </summary>
    private static readonly object Candado = new();
    /// <summary>
    /// _conLetra is the PPD invoice with subtotal 1000.43, so its total is 1160.50 at 16%; it also
    /// marks that the load is done.
    /// </summary>
    private static Cfdi? _conLetra, _recibida;
    /// <summary>
    /// The ten invoices dated January 10 to 19, with subtotals 109 to 118.
    /// </summary>
    private static List<Cfdi> _deEnero = [];

    /// <summary>
    /// La empresa abierta con sus CFDI, cargados una vez: 50 facturas al cliente A del 1 de enero en adelante
    /// (subtotal 100, 101...), una al cliente B en PPD por 1,160.50 y una recibida de un proveedor.
    /// </summary>
    private static Escenario Preparar()
    {
        // On any failure while entering, opening the company or loading, the catch disposes the
        // scenario before rethrowing, so it is not left open.
        var e = new Escenario();
        try
        {
            e.Entrar().Empresa(Rfc);
            lock (Candado)
            {
                // Later callers only enter the company; the CFDI are already in it.
                if (_conLetra is not null) return e;
                var carpeta = Cfdis.Carpeta();
                // Index i gets subtotal 100 + i and date January 1 + i, so index 9 is January 10
                // with subtotal 109.
                var deA = Enumerable.Range(0, 50).Select(i => Cfdis.Sellar(Cfdis.Factura(Rfc, ClienteA, 100m + i, new DateTime(2024, 1, 1).AddDays(i)))).ToList();
                for (var i = 0; i < deA.Count; i++) deA[i].En(carpeta, $"a{i}.xml");
                var conLetra = Cfdis.Sellar(Cfdis.Factura(Rfc, ClienteB, 1000.43m, new DateTime(2024, 3, 15), metodo: "PPD", forma: "99"));
                conLetra.En(carpeta, "b.xml");
                _recibida = Cfdis.Sellar(Cfdis.Factura("PRO010101AAA", Rfc, 500m, new DateTime(2024, 3, 2), nombreEmisor: "PROVEEDOR 100% FIEL"));
                _recibida.En(carpeta, "r.xml");
                // 50 to ClienteA, one to ClienteB and one received: all 52 must be new, or the
                // shared data is not what the tests expect.
                Assert.Equal(52, e.Cargar(carpeta).GetProperty("nuevos").GetInt32());
                // Skip(9).Take(10) keeps indexes 9 to 18, the invoices of January 10 to 19.
                _deEnero = deA.Skip(9).Take(10).ToList();
                // Set only after the load succeeded, so a failed load is retried by the next test
                // instead of being taken as done.
                _conLetra = conLetra;
                return e;
            }
        }
        catch
        {
            e.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The anonymous object's property names become the JSON names, so they must match what the
    /// bridge reads; filtros becomes filtrosColumna, keyed by column key, and estatusSat is always
    /// null.
    /// </summary>
    private static string Pedido(string vista = "Facturas", bool emitido = true, string? desde = null, string? hasta = null, string? texto = null,
        object? filtros = null, string[]? columnas = null, string? orden = null, bool descendente = false, int pagina = 0, int tamano = 50) =>
        JsonSerializer.Serialize(new
        {
            vista, emitido, desde, hasta, texto, estatusSat = (string?)null, filtrosColumna = filtros,
            columnas, orden, descendente, pagina, tamanoPagina = tamano,
        });

    /// <summary>
    /// Takes the first cell of each row, which the assertions compare against CFDI UUIDs.
    /// </summary>
    private static List<string?> Uuids(JsonElement r) =>
        r.GetProperty("filas").EnumerateArray().Select(f => f[0].GetString()).ToList();

    private static string U(Cfdi c) => c.Uuid.ToString();

    private static List<string?> Claves(JsonElement columnas) => columnas.EnumerateArray().Select(c => c.GetProperty("clave").GetString()).ToList();

    /// <summary>
    /// Fails the test if the call succeeded; callers then check the returned message with Contains.
    /// </summary>
    private static string Error(JsonElement r)
    {
        Assert.False(r.GetProperty("ok").GetBoolean());
        return r.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// The file stream is closed when this returns; callers dispose the workbook.
    /// </summary>
    private static XSSFWorkbook Libro(string ruta)
    {
        using var archivo = File.OpenRead(ruta);
        return new XSSFWorkbook(archivo);
    }

    [Fact]
    public void Consultar_filtra_por_rfc_y_fechas_pagina_ordena_y_sugiere()
    {
        using var e = Preparar();
        // Sin base de Contabilidad, sus columnas no se ofrecen; las demás de cada vista se pueden pedir todas.
        Assert.DoesNotContain("Contabilizado", Claves(e.Datos("documentos", "Columnas", "Facturas")));
        // For each view, asking for every offered column gives back the same keys in the same
        // order.
        foreach (var vista in VistasDocumentos.Todas)
        {
            var todas = Claves(e.Datos("documentos", "Columnas", vista));
            Assert.Equal(todas, Claves(e.Datos("documentos", "Consultar", Pedido(vista, columnas: todas.ToArray()!)).GetProperty("columnas")));
        }

        // Del 10 al 19 de enero (el último día entero), al cliente A escrito en parte y en minúsculas.
        var r = e.Datos("documentos", "Consultar", Pedido(desde: "2024-01-10", hasta: "2024-01-19",
            filtros: new { RfcTercero = "cla0101" }, columnas: ["Fecha", "Total"]));
        // January 10 to 19 inclusive is ten invoices, which only holds if the last day counts
        // whole.
        Assert.Equal(10, r.GetProperty("total").GetInt32());
        Assert.Equal(_deEnero.Select(U).OrderBy(u => u), Uuids(r).OrderBy(u => u));
        // Each total is subtotal × 1.16: (109 + … + 118) = 1135, and 1135 × 1.16 = 1316.60.
        Assert.Equal(Enumerable.Range(109, 10).Sum(s => s * 1.16m), r.GetProperty("sumas").GetProperty("Total").GetDecimal());
        // La fecha se busca como se lee, dd/mm/aaaa.
        Assert.Equal([U(_conLetra!)], Uuids(e.Datos("documentos", "Consultar", Pedido(filtros: new { Fecha = "/03/2024" }))));
        // Lo que se escribe se busca tal cual: el % no es comodín.
        Assert.Equal([U(_recibida!)], Uuids(e.Datos("documentos", "Consultar", Pedido(emitido: false, texto: "proveedor 100%"))));
        // If % were a wildcard, "1%" would match "100% FIEL"; an empty result shows it is taken
        // literally.
        Assert.Empty(Uuids(e.Datos("documentos", "Consultar", Pedido(emitido: false, texto: "proveedor 1%"))));

        // 51 emitidas: la página de 20 se lleva a 50, la segunda trae la de menor total.
        var primera = e.Datos("documentos", "Consultar", Pedido(columnas: ["Total"], orden: "Total", descendente: true, tamano: 20));
        var segunda = e.Datos("documentos", "Consultar", Pedido(columnas: ["Total"], orden: "Total", descendente: true, pagina: 1, tamano: 20));
        // A page size of 20 is raised to 50, so the first page holds 50 rows and the second only
        // one.
        Assert.Equal((51, 50, 1), (primera.GetProperty("total").GetInt32(), Uuids(primera).Count, Uuids(segunda).Count));
        // The PPD invoice, at 1160.50, has the highest total.
        Assert.Equal(U(_conLetra!), Uuids(primera)[0]);
        // The last row descending is subtotal 100, total 116.00; cell 1 is the only requested
        // column after the UUID.
        Assert.Equal(116.00m, segunda.GetProperty("filas")[0][1].GetDecimal());

        // El catálogo de un filtro sale con los otros filtros, no con el suyo.
        Assert.Equal(["PPD", "PUE"], e.Datos("documentos", "Sugerencias", Pedido(filtros: new { MetodoPago = "PUE" }), "MetodoPago").EnumerateArray().Select(v => v.GetString()));
        // Filtering by ClienteB leaves only its PPD invoice, so PPD is the only method suggested.
        Assert.Equal(["PPD"], e.Datos("documentos", "Sugerencias", Pedido(filtros: new { RfcTercero = ClienteB }), "MetodoPago").EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public void Con_la_base_de_contabilidad_ausente_del_servidor_sus_columnas_no_salen()
    {
        using var e = new Escenario().Entrar();
        const string rfc = "DCT010101AAA", ct = "ctDCT010101AAA_ausente";
        var id = e.Empresa(rfc);
        // Links the company to an accounting database name the server lacks, then reopens the
        // company so the change is read.
        using (var db = GeneralDbContext.Crear())
        {
            db.EnlacesContpaqi.Add(new EnlaceContpaqi { Rfc = rfc, Enlace = ct });
            db.Empresas.Find(id)!.BaseContabilidad = ct;
            db.SaveChanges();
        }
        e.Datos("empresas", "Abrir", id);

        // La empresa la nombra, así que se ofrece; al consultar, el servidor no la tiene y se quita.
        Assert.Contains("Contabilizado", Claves(e.Datos("documentos", "Columnas", "Facturas")));
        // The column is offered from the company's settings, but the query drops it once the
        // database cannot be found.
        Assert.Equal(["Folio"], Claves(e.Datos("documentos", "Consultar", Pedido(columnas: ["Folio", "Contabilizado"])).GetProperty("columnas")));
    }

    [Fact]
    public void Un_usuario_de_ventas_solo_ve_lo_emitido()
    {
        using var e = Preparar();
        // A Ventas role user restricted to the test company's RFC.
        e.Datos("sesion", "AltaUsuario", "VENTASDOC", "Ventas", Roles.Ventas, "temporal1",
            $$"""{"verIngresos":true,"verPagos":true,"verEgresos":true,"venceEl":null,"rfcs":["{{Rfc}}"]}""");
        e.Datos("sesion", "Salir");
        e.Datos("sesion", "Entrar", "VENTASDOC", "temporal1");
        e.Empresa(Rfc);

        // All 51 emitted invoices remain visible to this role.
        Assert.Equal(51, e.Datos("documentos", "Consultar", Pedido()).GetProperty("total").GetInt32());
        Assert.Contains("no tiene acceso", Error(e.Llamar("documentos", "Consultar", Pedido(emitido: false))));
        Assert.Contains("no tiene acceso", Error(e.Llamar("documentos", "Representacion", U(_recibida!))));
        // De los elegidos, la recibida se queda fuera del ZIP.
        var ruta = Path.Combine(Cfdis.Carpeta(), "ventas.zip");
        // Of the two selected UUIDs, only the emitted one is written, so the ZIP counts one XML.
        var zip = e.DatosGuardando(ruta, "documentos", "ExportarZip", Pedido(), JsonSerializer.Serialize(new[] { U(_recibida!), U(_conLetra!) }), "Ventas");
        Assert.Equal(1, zip.GetProperty("xml").GetInt32());
    }

    [Fact]
    public void Una_vista_compartida_la_ve_otro_usuario_y_la_propia_no()
    {
        using var e = new Escenario().Entrar();
        // The unknown column NoExiste is dropped from the saved view.
        var mia = e.Datos("documentos", "GuardarVista", "Facturas", "Mía DOC", """["Fecha","Total","NoExiste"]""", false);
        Assert.Equal(["Fecha", "Total"], mia.GetProperty("columnas").EnumerateArray().Select(c => c.GetString()));
        var compartida = e.Datos("documentos", "GuardarVista", "Facturas", " De todos DOC ", """["Folio"]""", true).GetProperty("id").GetInt32();
        e.Datos("sesion", "AltaUsuario", "VISTASDOC", "Vistas", Roles.Contador, "temporal1",
            """{"verIngresos":true,"verPagos":true,"verEgresos":true,"venceEl":null,"rfcs":["DOC010101AAA"]}""");
        e.Datos("sesion", "Salir");
        e.Datos("sesion", "Entrar", "VISTASDOC", "temporal1");

        // Only views ending in DOC are kept, leaving out views other tests may have saved.
        var vistas = e.Datos("documentos", "Vistas", "Facturas").EnumerateArray().Where(v => v.GetProperty("nombre").GetString()!.EndsWith("DOC")).ToList();
        // The other user sees only the shared view, not marked as theirs, with the administrator
        // as owner.
        Assert.Equal(("De todos DOC", false, Escenario.Administrador), (vistas.Single().GetProperty("nombre").GetString(),
            vistas.Single().GetProperty("mia").GetBoolean(), vistas.Single().GetProperty("usuario").GetString()));
        Assert.Contains("Solo quien la creó", Error(e.Llamar("documentos", "BorrarVista", compartida)));

        e.Datos("sesion", "Salir");
        // The administrator signs in with an empty password to delete both views.
        e.Datos("sesion", "Entrar", Escenario.Administrador, "");
        e.Datos("documentos", "BorrarVista", compartida);
        e.Datos("documentos", "BorrarVista", mia.GetProperty("id").GetInt32());
        Assert.DoesNotContain(e.Datos("documentos", "Vistas", "Facturas").EnumerateArray(), v => v.GetProperty("nombre").GetString()!.EndsWith("DOC"));
    }

    [Fact]
    public void Excel_y_zip_de_lo_filtrado_y_la_carpeta_del_ultimo()
    {
        using var e = Preparar();
        // Before any export in this scenario there is no last file, so the call yields JSON null.
        Assert.Equal(JsonValueKind.Null, e.Datos("documentos", "MostrarUltimo").ValueKind);
        var carpeta = Cfdis.Carpeta();
        var pedido = Pedido(desde: "2024-01-10", hasta: "2024-01-19", columnas: ["Fecha", "RfcTercero", "Total"], orden: "Fecha");

        var excel = e.DatosGuardando(Path.Combine(carpeta, "enero.xlsx"), "documentos", "ExportarExcel", pedido, "Enero");
        Assert.Equal(("enero.xlsx", 10), (excel.GetProperty("archivo").GetString(), excel.GetProperty("filas").GetInt32()));
        using (var libro = Libro(Path.Combine(carpeta, "enero.xlsx")))
        {
            var hoja = libro.GetSheet("Facturas");
            Assert.Equal("EMPRESA DE PRUEBA — Enero", hoja.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(["Fecha", "RFC cliente / proveedor", "Total"], hoja.GetRow(2).Cells.Select(c => c.StringCellValue));
            // Rows are ordered by Fecha, so row 3 is January 10 with subtotal 109, total 126.44;
            // row 0 holds the title and row 2 the headers.
            Assert.Equal((new DateTime(2024, 1, 10), ClienteA, 126.44), (hoja.GetRow(3).GetCell(0).DateCellValue,
                hoja.GetRow(3).GetCell(1).StringCellValue, hoja.GetRow(3).GetCell(2).NumericCellValue));
            // Data fills C4:C13, so the sum row sits right after, at row index 13, with 1316.60.
            Assert.Equal(("SUM(C4:C13)", 1316.60), (hoja.GetRow(13).GetCell(2).CellFormula, Math.Round(hoja.GetRow(13).GetCell(2).NumericCellValue, 2)));
        }

        // An empty selection ("[]") exports the filtered query instead: ten XML, none missing.
        var zip = e.DatosGuardando(Path.Combine(carpeta, "enero.zip"), "documentos", "ExportarZip", pedido, "[]", "Enero");
        Assert.Equal((10, 0), (zip.GetProperty("xml").GetInt32(), zip.GetProperty("faltantes").GetInt32()));
        using (var archivo = ZipFile.OpenRead(Path.Combine(carpeta, "enero.zip")))
        {
            var primera = _deEnero[0];
            // Entries go under Emitidos/Facturas with the series and folio, the counterpart RFC
            // and the uppercase UUID in the name.
            var entrada = archivo.GetEntry($"Emitidos/Facturas/A-0_{ClienteA}_{primera.Uuid.ToString().ToUpperInvariant()}.xml")!;
            using var s = new MemoryStream();
            entrada.Open().CopyTo(s);
            // The stored XML must match the sealed bytes exactly.
            Assert.Equal(primera.Xml, s.ToArray());
        }
    }

    [Fact]
    public void Los_pdf_de_los_elegidos_salen_en_un_zip_con_su_xml()
    {
        using var e = Preparar();
        // Nothing is dated up to 2000-01-01 and nothing is selected, so the batch is refused.
        Assert.Contains("No hay CFDI", Error(e.Llamar("documentos", "IniciarPdf", Pedido(hasta: "2000-01-01"), "[]", "Nada", false)));
        var ruta = Path.Combine(Cfdis.Carpeta(), "pdf.zip");

        var elegidos = JsonSerializer.Serialize(new[] { U(_conLetra!), U(_deEnero[0]) });
        // The call returns how many CFDI it queued; Terminar waits for the "cargas" job to report.
        Assert.Equal(2, e.DatosGuardando(ruta, "documentos", "IniciarPdf", Pedido(), elegidos, "Facturas", true).GetInt32());
        var r = e.Terminar("cargas");

        Assert.Equal((2, 2, 0, false), (r.GetProperty("pdf").GetInt32(), r.GetProperty("xml").GetInt32(),
            r.GetProperty("errores").GetInt32(), r.GetProperty("cancelado").GetBoolean()));
        using var zip = ZipFile.OpenRead(ruta);
        var nombre = $"Emitidos/Facturas/A-0_{ClienteB}_{_conLetra!.Uuid.ToString().ToUpperInvariant()}";
        using var pdf = new StreamReader(zip.GetEntry(nombre + ".pdf")!.Open());
        Assert.StartsWith("%PDF", pdf.ReadLine());
        // Two PDF plus their two XML make four entries.
        Assert.Equal(4, zip.Entries.Count);
        Assert.NotNull(zip.GetEntry(nombre + ".xml"));
    }

    [Fact]
    public void La_representacion_lleva_sus_catalogos_el_importe_con_letra_y_el_qr()
    {
        using var e = Preparar();
        var r = e.Datos("documentos", "Representacion", U(_conLetra!));

        Assert.Equal(("I - Ingreso", "99 - Por definir", "PPD - Pago en parcialidades o diferido", "G03 - Gastos en general"),
            (r.GetProperty("tipoComprobante").GetString(), r.GetProperty("formaPago").GetString(), r.GetProperty("metodoPago").GetString(),
             r.GetProperty("receptor").GetProperty("usoCfdi").GetString()));
        // The total of 1160.50 gives the 50/100 cents.
        Assert.Equal("MIL CIENTO SESENTA PESOS 50/100 M.N.", r.GetProperty("totalConLetra").GetString());
        // The verification URL writes the total with six decimals.
        Assert.Contains("&tt=1160.500000&", r.GetProperty("urlVerificacion").GetString());
        // Strips the data URI prefix; bytes 1 to 3 of a PNG signature read "PNG".
        var png = Convert.FromBase64String(r.GetProperty("qrDataUri").GetString()!["data:image/png;base64,".Length..]);
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
    }

    /// <summary>
    /// 21.005 is written with 01 cents; USD amounts end in USD instead of M.N.
    /// </summary>
    [Theory]
    [InlineData(21.005, "MXN", "VEINTIÚN PESOS 01/100 M.N.")]
    [InlineData(1000000, "MXN", "UN MILLÓN DE PESOS 00/100 M.N.")]
    [InlineData(2101001.99, "USD", "DOS MILLONES CIENTO UN MIL UN DÓLARES 99/100 USD")]
    public void El_importe_con_letra_lleva_sus_centavos(decimal importe, string moneda, string letra) =>
        Assert.Equal(letra, NumeroALetra.Convertir(importe, moneda));

    [Fact]
    public void La_pagina_exporta_su_excel_guarda_el_pdf_y_pone_el_fondo_blanco()
    {
        using var e = new Escenario().Entrar();
        var carpeta = Cfdis.Carpeta();
        // One sheet with a date column and a summed currency column over two rows.
        var json = JsonSerializer.Serialize(new
        {
            nombreArchivo = "Reporte",
            hojas = new[]
            {
                new
                {
                    nombre = "Ene/Feb", titulo = "Reporte",
                    columnas = new[] { new { encabezado = "Fecha", tipo = "Fecha", sumar = false }, new { encabezado = "Importe", tipo = "Moneda", sumar = true } },
                    filas = new object[][] { ["2024-01-15", 10.5], ["2024-02-01", 2] },
                },
            },
        });

        Assert.Equal("reporte.xlsx", e.DatosGuardando(Path.Combine(carpeta, "reporte.xlsx"), "app", "ExportarExcel", json).GetString());
        using (var libro = Libro(Path.Combine(carpeta, "reporte.xlsx")))
        {
            // The "/" in the sheet name is replaced by a space.
            var hoja = libro.GetSheet("Ene Feb");
            Assert.Equal((new DateTime(2024, 1, 15), 10.5), (hoja.GetRow(3).GetCell(0).DateCellValue, hoja.GetRow(3).GetCell(1).NumericCellValue));
            // Data sits in rows 4 and 5, so the total row follows with SUM(B4:B5) = 10.5 + 2 =
            // 12.5.
            Assert.Equal(("Total", "SUM(B4:B5)", 12.5), (hoja.GetRow(5).GetCell(0).StringCellValue, hoja.GetRow(5).GetCell(1).CellFormula,
                hoja.GetRow(5).GetCell(1).NumericCellValue));
        }

        Assert.Equal("factura.pdf", e.DatosGuardando(Path.Combine(carpeta, "factura.pdf"), "app", "GuardarPdf", "Factura").GetString());
        // A PDF file starts with "%PDF".
        Assert.Equal("%PDF", File.ReadAllText(Path.Combine(carpeta, "factura.pdf")).Substring(0, 4));

        var app = e.Ventana.Objetos()!["app"];
        // Reads the form's private _webView field by reflection to check its background.
        var vista = (Microsoft.Web.WebView2.WinForms.WebView2)typeof(FormPrincipal).GetField("_webView", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(e.Ventana.Forma);
        // FondoImpresion is invoked by reflection with true to switch the print background.
        app.GetType().GetMethod("FondoImpresion")!.Invoke(app, [true]);
        // The color is read through EnVentana, on the window's thread.
        Assert.Equal(System.Drawing.Color.White.ToArgb(), e.Ventana.EnVentana(() => vista.DefaultBackgroundColor.ToArgb()));
    }
}
