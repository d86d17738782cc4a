/*
 * Drives the CONTPAQi link through the page, calling "contpaqi" with e.Datos and e.Llamar, against
 * substitute databases that EmpresaCt creates for one RFC. The tests cover listing bases and ADDs,
 * linking, read and send settings, status, the turn lock, the scheduler, the policy mirror and the
 * sending rules. Most tests follow one order: register the company, link it to the ADD, run a
 * first read with IniciarLectura and wait for it with Terminar, authorise sending, and only then
 * send. Enlazar, Enlazada and Mandar bundle those steps. EnAdd counts a UUID straight in the ADD's
 * metadata database.
 */
using System.Text.Json;
using Core.Contpaqi;
using Core.Storage;
using UI.Bridge;
using Xunit;

namespace Pruebas;

/// <summary>Q1 a Q7: enlazar una empresa con CONTPAQi y su ADD, leer, mandar y revisar, por la página.</summary>
public class ContpaqiPruebas
{
    /// <summary>
    /// Shared RFC for the tests that need no databases of their own. Tests that load invoices or
    /// inspect the ADD each declare a distinct RFC.
    /// </summary>
    private const string Rfc = "CPQ010101AAA";

    private static List<JsonElement> Lista(JsonElement e) => e.EnumerateArray().ToList();

    [Fact]
    public void Bases_muestra_el_add_con_su_contabilidad_y_configurar_lo_enlaza()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);

        // Bases lists every database with its RFC and systems. The ADD is picked by its link name,
        // and its first Contabilidad base must be the one EmpresaCt created.
        var add = Lista(e.Datos("contpaqi", "Bases")).Single(b => b.GetProperty("base").GetString() == ct.Enlace);
        Assert.Equal((Rfc, "Contabilidad", ct.Ct), (add.GetProperty("rfc").GetString(), add.GetProperty("sistemas").GetString(),
            add.GetProperty("basesContabilidad")[0].GetString()));

        // Configuring with the Contabilidad base alone yields that base as the single link.
        e.Datos("contpaqi", "Configurar", id, ct.Ct);
        Assert.Equal(ct.Ct, e.Datos("contpaqi", "Enlaces", id)[0].GetString());
        // Passing both the ADD and its Contabilidad base must collapse to one link, as the comment
        // below explains.
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace, ct.Ct }));
        // La base de Contabilidad lleva al mismo ADD por su GuidDSL: cuenta como el mismo enlace.
        Assert.Equal(new[] { ct.Enlace }, Lista(e.Datos("contpaqi", "Enlaces", id)).Select(x => x.GetString()));
        // The active company's baseContabilidad field holds the link name ct.Enlace, not the
        // Contabilidad database name.
        Assert.Equal(ct.Enlace, e.Datos("empresas", "Activa").GetProperty("baseContabilidad").GetString());
    }

    [Fact]
    public void Un_add_de_otro_rfc_no_se_enlaza()
    {
        // An ADD built for a different RFC than the company being linked.
        var ajeno = new EmpresaCt("OTR010101AAA");
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);

        // Llamar returns the ok/error envelope instead of throwing, so the rejection can be
        // inspected. The error must name the foreign RFC.
        var r = e.Llamar("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ajeno.Ct }));

        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Contains("OTR010101AAA", r.GetProperty("error").GetString());
    }

    [Fact]
    public void Lectura_y_envio_guardan_lo_que_se_configura()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        var id = Enlazar(e, Rfc, ct);

        // Read settings are saved with false and a start date. Lectura still reports decidido as
        // true. Only the first ten characters of desde are compared, so any time part is ignored.
        e.Datos("contpaqi", "ConfigurarLectura", id, ct.Enlace, false, "2024-02-01");
        e.Datos("contpaqi", "ConfigurarEnvio", id, ct.Enlace, true, "todo");

        var lectura = e.Datos("contpaqi", "Lectura", id, ct.Enlace);
        Assert.Equal((true, "2024-02-01"), (lectura.GetProperty("decidido").GetBoolean(), lectura.GetProperty("desde").GetString()![..10]));
        var envio = e.Datos("contpaqi", "Envio", id, ct.Enlace);
        Assert.True(envio.GetProperty("activo").GetBoolean() && envio.GetProperty("todo").GetBoolean() && envio.GetProperty("sePuedeEscribir").GetBoolean());
        Assert.Equal("Contabilidad", envio.GetProperty("sistemas").GetString());
        // Renombrar a un enlace con el mismo sufijo no pierde lo guardado.
        SincronizacionAdd.RenombrarClavesDeEnlace(BaseDatos(e), ct.Enlace, ct.Enlace + " ");
        // The keys were renamed to the link name plus a space, yet reading by the original name
        // still finds the saved decision.
        Assert.True(e.Datos("contpaqi", "Lectura", id, ct.Enlace).GetProperty("decidido").GetBoolean());
    }

    [Fact]
    public void Estado_pide_la_primera_lectura_y_dice_la_regla_del_add()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        Enlazar(e, Rfc, ct);

        // Right after linking, with no read done yet, the company is linked but flagged as having
        // a problem.
        var estado = e.Datos("contpaqi", "Estado");

        Assert.True(estado.GetProperty("enlazada").GetBoolean() && estado.GetProperty("hayProblema").GetBoolean());
        var envio = estado.GetProperty("envios")[0];
        Assert.True(envio.GetProperty("existe").GetBoolean() && envio.GetProperty("lecturaPendiente").GetBoolean());
        Assert.StartsWith("Contabilidad: se le manda todo", envio.GetProperty("regla").GetString());
        // SincronizarAhora answers lectura instead of starting a run, because the first read is
        // still pending.
        Assert.Equal("lectura", e.Datos("contpaqi", "SincronizarAhora").GetString());
    }

    [Fact]
    public void Adds_lista_el_add_en_uso_y_una_base_que_falta_se_ignora()
    {
        var ct = new EmpresaCt(Rfc);
        // A random name, so the database registered below never exists on the server.
        var falta = "ctFalta_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // Registers that missing database in GeneralesSQL's company list. This makes Adds report
        // it under fallas with noExiste.
        EmpresaCt.Sql("GeneralesSQL", "INSERT INTO dbo.\"ListaEmpresas\" VALUES ('Empresa que ya no está', @p0)", falta);
        using var e = new Escenario().Entrar();
        Enlazar(e, Rfc, ct);

        var inventario = e.Datos("contpaqi", "Adds");
        var add = Lista(inventario.GetProperty("adds")).Single(a => a.GetProperty("guid").GetGuid() == ct.Add);
        Assert.Equal("Contabilidad: " + ct.Ct, add.GetProperty("usanHoy")[0].GetString());
        Assert.StartsWith(Rfc, add.GetProperty("enlazadoA")[0].GetString());
        Assert.Contains(Lista(inventario.GetProperty("fallas")), f => f.GetProperty("base").GetString() == falta && f.GetProperty("noExiste").GetBoolean());

        // Ignoring the base returns the refreshed inventory. The failure is gone, and the pair is
        // kept in ignoradas as system|name.
        inventario = e.Datos("contpaqi", "IgnorarBase", "Contabilidad", falta, true);

        Assert.Empty(Lista(inventario.GetProperty("fallas")));
        Assert.Contains("Contabilidad|" + falta, Lista(inventario.GetProperty("ignoradas")).Select(x => x.GetString()));
        // The linked ADD stays En uso after an unrelated base is ignored.
        Assert.Equal("En uso", Lista(e.Datos("contpaqi", "Adds").GetProperty("adds")).Single(a => a.GetProperty("guid").GetGuid() == ct.Add).GetProperty("estado").GetString());
    }

    /// <summary>Da de alta la empresa <paramref name="rfc"/> y la enlaza al ADD de <paramref name="ct"/>; da su id.</summary>
    private static int Enlazar(Escenario e, string rfc, EmpresaCt ct)
    {
        // Registers the company, then links only the ADD name. Returns the company id that the
        // configuration calls take.
        var id = e.Empresa(rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));
        return id;
    }

    /// <summary>
    /// Name of the active company's own database, used to query its Contpaqi schema directly.
    /// </summary>
    private static string BaseDatos(Escenario e) => e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;

    [Fact]
    public void La_lectura_espera_su_turno_y_cancelada_no_trae_nada()
    {
        var ct = new EmpresaCt(Rfc);
        // One document in the ADD, so a read would have something to fetch if it ran.
        ct.Documento(Guid.NewGuid(), DateTime.Today, System.Text.Encoding.UTF8.GetBytes("<cfdi/>"));
        using var e = new Escenario().Entrar();
        Enlazar(e, Rfc, ct);

        // Otra computadora tiene el turno de CONTPAQi de esta empresa: la lectura lo espera.
        using (TurnoSql.Tomar(ConfiguracionSql.CadenaEmpresa(BaseDatos(e)), "XMLAuditorPro.Contpaqi", TimeSpan.Zero))
        {
            // Another connection holds the "XMLAuditorPro.Contpaqi" turn taken with zero wait, so
            // this read has to wait for it.
            e.Datos("contpaqi", "IniciarLectura");
            // Polls the progress text for up to ten seconds until it reports waiting.
            Assert.True(SpinWait.SpinUntil(() => e.Datos("contpaqi", "Avance").GetProperty("texto").GetString()!.StartsWith("Esperando"), 10000));
            // The short pause shows the read keeps waiting rather than being caught in passing.
            Thread.Sleep(300);
            Assert.False(e.Datos("contpaqi", "Avance").GetProperty("terminado").GetBoolean());
            // While the read waits, a send is refused with ocupado.
            Assert.Equal("ocupado", e.Datos("contpaqi", "IniciarEnvio").GetString());
            // Cancelling happens inside the using block, before the turn is released.
            e.Datos("contpaqi", "Cancelar");
        }

        // Terminar throws for the cancelled run. Afterwards no progress remains and the first read
        // is still pending, so nothing was brought in.
        Assert.Throws<InvalidOperationException>(() => e.Terminar("contpaqi"));
        Assert.Equal(JsonValueKind.Null, e.Datos("contpaqi", "Avance").ValueKind);
        Assert.True(e.Datos("contpaqi", "Estado").GetProperty("envios")[0].GetProperty("lecturaPendiente").GetBoolean());
    }

    [Fact]
    public void El_programador_sincroniza_y_copia_lo_cancelado_en_comercial()
    {
        // An ADD that also has a Comercial base, where this UUID was stamped and then cancelled.
        var ct = new EmpresaCt(Rfc, conComercial: true);
        var uuid = Guid.NewGuid();
        ct.TimbradaEnComercial(uuid, cancelada: true);
        using var e = new Escenario().Entrar();
        Enlazar(e, Rfc, ct);
        e.Datos("contpaqi", "IniciarLectura");
        // The UUID exists only in Comercial, so the ADD holds nothing to read.
        Assert.Equal(0, e.Terminar("contpaqi").GetProperty("enAdd").GetInt32());

        // Lo que hace el reloj del programador en cada tic.
        typeof(ProgramadorSat).GetMethod("Revisar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
        // The private static Revisar, invoked by reflection just above, starts a CONTPAQi run, and
        // this waits for it to finish.
        e.Terminar("contpaqi");

        // The Comercial status is copied to EstatusSistemas as the document name and the cancelled
        // flag joined by a bar.
        Assert.Equal("Factura A-15|True", EmpresaCt.Valor(BaseDatos(e),
            "SELECT \"Documento\" || '|' || CASE WHEN \"Cancelado\" THEN 'True' ELSE 'False' END FROM \"Contpaqi\".\"EstatusSistemas\" WHERE \"Uuid\" = @p0 AND \"Sistema\" = 'Comercial'", uuid));
        var vuelta = e.Datos("contpaqi", "Estado").GetProperty("ultimaVuelta");
        // Sending was never authorised, so the scheduler's last round stops at that point and
        // reports the reason.
        Assert.Equal("Falta que un administrador autorice mandar a CONTPAQi.", vuelta.GetProperty("detenida").GetString());
    }

    [Fact]
    public void Con_contpaqi_en_otro_servidor_la_poliza_se_copia_al_espejo_y_de_ahi_se_ve()
    {
        // A distinct RFC, so its substitute databases do not clash with other tests.
        const string rfc = "CPS010101AAA";
        var ct = new EmpresaCt(rfc);
        var deUnMovimiento = Guid.NewGuid();
        // Prepares the cancelled invoice with a policy, plus a second CFDI that one of that
        // policy's movements refers to.
        var deLaPoliza = CanceladaConPoliza(rfc, ct, deUnMovimiento);
        using var e = new Escenario().Entrar();
        // El mismo PostgreSQL con otro nombre: la instancia SQLEXPRESS que anuncia el SQL Server Browser.
        e.Datos("app", "ProbarYGuardarConexion", Base.Servidor, "sa", "sa", true, @"localhost\SQLEXPRESS", "sa", "sa");
        // The try/finally discards the CONTPAQi connection saved above, so later tests use the
        // default server again.
        try
        {
            var id = Enlazar(e, rfc, ct);
            // Reads with an empty start date, so the back-dated invoice is included.
            e.Datos("contpaqi", "ConfigurarLectura", id, ct.Enlace, true, "");
            e.Datos("contpaqi", "IniciarLectura");
            e.Terminar("contpaqi");

            // With the first read done, SincronizarAhora starts a run, and that run copies the
            // policies to the mirror.
            Assert.Equal("iniciada", e.Datos("contpaqi", "SincronizarAhora").GetString());
            e.Terminar("contpaqi");

            // Both the policy's invoice and the CFDI referenced by one of its movements get the
            // same policy text in the company's Polizas table.
            foreach (var uuid in new[] { deLaPoliza, deUnMovimiento })
                Assert.Equal(TextoPoliza, EmpresaCt.Valor(BaseDatos(e), "SELECT \"Texto\" FROM \"Contpaqi\".\"Polizas\" WHERE \"Uuid\" = @p0", uuid));
            // La consulta de documentos y las canceladas de meses anteriores leen la póliza del espejo.
            PolizaALaVista(e, rfc, deLaPoliza);
        }
        finally
        {
            ConfiguracionConexionSql.OlvidarContpaqi();
        }
    }

    /// <summary>Las columnas pedidas de la consulta de documentos (facturas emitidas), renglón por UUID.</summary>
    private static Dictionary<Guid, List<string?>> Documentos(Escenario e, params string[] columnas) =>
        Lista(e.Datos("documentos", "Consultar", JsonSerializer.Serialize(new { vista = "Facturas", emitido = true, columnas, pagina = 0, tamanoPagina = 50 }))
                .GetProperty("filas"))
            .ToDictionary(f => f[0].GetGuid(), f => f.EnumerateArray().Skip(1).Select(c => c.ValueKind == JsonValueKind.Null ? null : c.ToString()).ToList());

    /// <summary>Hace tres meses: la fecha de la factura cancelada (en el año que el SAT aún deja cancelar) y de su póliza.</summary>
    private static readonly DateTime Emitida = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-3);

    /// <summary>La póliza de la factura cancelada, como la nombra CONTPAQi.</summary>
    private static readonly string TextoPoliza = $"Diario 25 · {Emitida:MM}/{Emitida:yyyy}";

    /// <summary>
    /// Una factura de hace tres meses que el SAT tiene cancelada desde el mes pasado, en el ADD de <paramref name="ct"/> y
    /// en una póliza de su Contabilidad (con otro CFDI en un movimiento); da su UUID.
    /// </summary>
    private static Guid CanceladaConPoliza(string rfc, EmpresaCt ct, Guid deUnMovimiento)
    {
        // Issued on the first day of the month three months back and cancelled two months later.
        // The cancellation therefore falls on the first day of last month.
        var factura = Sat.Timbrar(rfc, "CLI010101AB1", Emitida);
        Sat.Cancelar(factura.Uuid, Emitida.AddMonths(2));
        // The XML goes into the ADD, and a policy on the issue date ties the invoice and the other
        // UUID to it.
        ct.Documento(factura.Uuid, Emitida, factura.Xml);
        ct.Poliza(Emitida, factura.Uuid, deUnMovimiento);
        return factura.Uuid;
    }

    /// <summary>Con el estatus del SAT al día, la póliza sale en la consulta de documentos y en las canceladas de meses anteriores.</summary>
    private static void PolizaALaVista(Escenario e, string rfc, Guid uuid)
    {
        // The e.firma must be saved before the download can query the SAT.
        Sat.GuardarEFirma(e, rfc);
        // La descarga de lo emitido trae del SAT la fecha de cancelación.
        e.Datos("descargas", "GuardarQueDescargar", false, true, false);
        // Starts one day before the invoice, so the download window includes it.
        e.Datos("descargas", "GuardarDesde", Emitida.AddDays(-1).ToString("yyyy-MM-dd"));
        e.Datos("descargas", "Iniciar");
        e.Terminar("descargas");
        // The document query shows the policy text and Contabilizado as Sí for that UUID.
        Assert.Equal(new[] { TextoPoliza, "Sí" }, Documentos(e, "PolizaContpaqi", "Contabilizado")[uuid]);
        // Exactly one cancellation from previous months is listed, carrying the same policy text.
        var cancelada = Assert.Single(e.Datos("descargas", "CanceladasMesesAnteriores").GetProperty("canceladas").EnumerateArray());
        Assert.Equal((uuid, TextoPoliza), (cancelada.GetProperty("uuid").GetGuid(), cancelada.GetProperty("poliza").GetString()));
    }

    [Fact]
    public void Leer_trae_los_xml_del_add_su_poliza_se_ve_y_su_cancelacion_se_marca_en_el_add()
    {
        const string rfc = "CPL010101AAA";
        var ct = new EmpresaCt(rfc);
        var uuid = CanceladaConPoliza(rfc, ct, Guid.NewGuid());
        // Una factura de otro RFC en el mismo ADD: la carga la rechaza.
        var ajena = Sat.Timbrar("AJE010101AAA", "CLI010101AB1", Emitida);
        // Adds the foreign invoice to the same ADD as the company's own.
        ct.Documento(ajena.Uuid, Emitida, ajena.Xml);
        using var e = new Escenario().Entrar();
        var id = Enlazar(e, rfc, ct);
        e.Datos("contpaqi", "ConfigurarLectura", id, ct.Enlace, true, "");

        e.Datos("contpaqi", "IniciarLectura");
        var r = e.Terminar("contpaqi");

        // Two documents are in the ADD. The company's invoice is new, and the foreign one is
        // counted as not getting in.
        Assert.Equal((2, 1, 1), (r.GetProperty("enAdd").GetInt32(), r.GetProperty("nuevos").GetInt32(), r.GetProperty("noEntraron").GetInt32()));
        // A rejected document does not count as a problem in the status.
        Assert.False(e.Datos("contpaqi", "Estado").GetProperty("hayProblema").GetBoolean());
        // Al sincronizar el mismo día, lo rechazado ya cuenta como leído.
        Assert.Equal("iniciada", e.Datos("contpaqi", "SincronizarAhora").GetString());
        // Terminar yields an array here, and the first item's conversacion holds the read counts.
        // Both documents now count as already present and none as rejected.
        r = e.Terminar("contpaqi")[0].GetProperty("conversacion");
        Assert.Equal((2, 0), (r.GetProperty("yaEstaban").GetInt32(), r.GetProperty("noEntraron").GetInt32()));
        // CONTPAQi en el mismo servidor: la póliza se lee de su base de Contabilidad (nombres de tres partes).
        PolizaALaVista(e, rfc, uuid);

        // With sending authorised, the send marks the SAT cancellation in the ADD.
        e.Datos("contpaqi", "ConfigurarEnvio", id, ct.Enlace, true, "todo");
        e.Datos("contpaqi", "IniciarEnvio");

        Assert.Equal(1, e.Terminar("contpaqi")[0].GetProperty("cancelaciones").GetInt32());
        // The ADD document gets status Cancelado, and its comprobante gets the SAT cancellation
        // date, two months after issue.
        Assert.Equal($"Cancelado|{Emitida.AddMonths(2):yyyy-MM-dd}", EmpresaCt.Valor(ct.Metadata, "SELECT d.\"MetadataEstatusApp\" || '|' || to_char(c.\"FechaCancelacion\", 'YYYY-MM-DD') " +
            "FROM dbo.\"Documento\" d JOIN dbo.\"Comprobante\" c USING (\"GuidDocument\") WHERE c.\"UUID\" = @p0", uuid));
    }

    /// <summary>
    /// Una factura emitida que el SAT tiene vigente, cargada a la empresa (con su e.firma, para preguntarle al SAT), y la
    /// empresa enlazada a <paramref name="ct"/>, ya leído y con el envío autorizado. Da el UUID de la factura.
    /// </summary>
    private static Guid Enlazada(Escenario e, string rfc, EmpresaCt ct)
    {
        // Issued by the company itself, so the loaded invoice counts as emitido.
        var factura = Sat.Timbrar(rfc, "CLI010101AB1", new DateTime(2024, 3, 1));
        var id = e.Empresa(rfc);
        Sat.GuardarEFirma(e, rfc);
        // Loaded before linking, so both the first read and the later send see it.
        e.Cargar(factura.En(Cfdis.Carpeta(), "factura.xml"));
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));
        // The first read must finish before sending, since the status otherwise asks for it.
        e.Datos("contpaqi", "IniciarLectura");
        e.Terminar("contpaqi");
        e.Datos("contpaqi", "ConfigurarEnvio", id, ct.Enlace, true, "todo");
        return factura.Uuid;
    }

    /// <summary>Manda a CONTPAQi por la página; da el resumen del envío.</summary>
    private static JsonElement Mandar(Escenario e, string metodo = "IniciarEnvio", params object[] argumentos)
    {
        // Starts the given send method and waits for it. The summary is the first element Terminar
        // returns.
        e.Datos("contpaqi", metodo, argumentos);
        return e.Terminar("contpaqi")[0];
    }

    /// <summary>
    /// Counts comprobantes with that UUID in the ADD metadata. The count comes back as a long,
    /// hence the 1L and 0L in the asserts.
    /// </summary>
    private static object? EnAdd(EmpresaCt ct, Guid uuid) =>
        EmpresaCt.Valor(ct.Metadata, "SELECT count(*) FROM dbo.\"Comprobante\" WHERE \"UUID\" = @p0", uuid);

    [Fact]
    public void Una_factura_se_manda_al_add_una_vez_y_no_otra()
    {
        const string rfc = "CPE010101AAA";
        var destino = new EmpresaCt(rfc);
        using var e = new Escenario().Entrar();
        var uuid = Enlazada(e, rfc, destino);

        var primero = Mandar(e);

        Assert.Equal(1, primero.GetProperty("enviados").GetInt32());
        // The summary names a backup whose text includes the ADD metadata database.
        Assert.Contains(destino.Metadata, primero.GetProperty("respaldo").GetString());
        Assert.Equal(1L, EnAdd(destino, uuid));
        // El ADD guarda el XML en gzip y Base-64: al leerlo de vuelta es el mismo.
        var contenido = Convert.FromBase64String((string)EmpresaCt.Valor(destino.Contenido, "SELECT \"Content\" FROM dbo.\"DocumentContent\"")!);
        using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(contenido), System.IO.Compression.CompressionMode.Decompress))
        using (var xml = new MemoryStream())
        {
            // Decompresses the stored content and parses it, so the UUID can be compared with the
            // one sent.
            gz.CopyTo(xml);
            Assert.Equal(uuid, Core.Cfdi.LectorCfdi.Leer(xml.ToArray()).Uuid);
        }

        // A second send finds nothing pending, and the ADD still holds a single comprobante.
        var segundo = Mandar(e);

        Assert.Equal((0, 0), (segundo.GetProperty("pendientes").GetInt32(), segundo.GetProperty("enviados").GetInt32()));
        Assert.Equal(1L, EnAdd(destino, uuid));
    }

    [Fact]
    public void Lo_que_el_add_rechaza_se_reintenta()
    {
        const string rfc = "CPR010101AAA";
        var destino = new EmpresaCt(rfc);
        using var e = new Escenario().Entrar();
        var uuid = Enlazada(e, rfc, destino);
        // Renaming the content table makes the ADD reject the insert. The table is renamed back
        // before the retry.
        EmpresaCt.Sql(destino.Contenido, "ALTER TABLE dbo.\"DocumentContent\" RENAME TO \"Apartado\"");

        Assert.Equal(1, Mandar(e).GetProperty("noEntraron").GetInt32());
        // The rejected document is listed in the papelera as Rechazado and emitido, and nothing
        // reached the ADD.
        var papelera = e.Datos("contpaqi", "Estado").GetProperty("papelera")[0];
        Assert.Equal((uuid, "Rechazado", true), (papelera.GetProperty("uuid").GetGuid(), papelera.GetProperty("resultado").GetString(),
            papelera.GetProperty("emitido").GetBoolean()));
        Assert.Equal(0L, EnAdd(destino, uuid));

        EmpresaCt.Sql(destino.Contenido, "ALTER TABLE dbo.\"Apartado\" RENAME TO \"DocumentContent\"");
        // ReintentarRechazados resends the rejected documents. This time one is sent and appears
        // in the ADD.
        e.Datos("contpaqi", "ReintentarRechazados");

        Assert.Equal(1, e.Terminar("contpaqi")[0].GetProperty("enviados").GetInt32());
        Assert.Equal(1L, EnAdd(destino, uuid));
    }

    [Fact]
    public void Un_documento_del_add_sin_su_xml_se_repara()
    {
        const string rfc = "CPX010101AAA";
        var destino = new EmpresaCt(rfc);
        using var e = new Escenario().Entrar();
        var uuid = Enlazada(e, rfc, destino);
        // CONTPAQi ya tiene el comprobante pero perdió su XML.
        var documento = Guid.NewGuid();
        // A document row with NULL in its third column, and a comprobante with the UUID but no
        // DocumentContent row.
        EmpresaCt.Sql(destino.Metadata, "INSERT INTO dbo.\"Documento\" VALUES (@p0, 'CFDI', NULL)", documento);
        EmpresaCt.Sql(destino.Metadata, "INSERT INTO dbo.\"Comprobante\" (\"GuidDocument\", \"UUID\") VALUES (@p0, @p1)", documento, uuid);

        var envio = Mandar(e);

        // Nothing new is sent. The existing document counts as corrected, and its content row is
        // written.
        Assert.Equal((0, 1), (envio.GetProperty("enviados").GetInt32(), envio.GetProperty("relacionadosCorregidos").GetInt32()));
        Assert.Equal(1L, EmpresaCt.Valor(destino.Contenido, "SELECT count(*) FROM dbo.\"DocumentContent\" WHERE \"GuidDocument\" = @p0", documento));
    }

    [Fact]
    public void Lo_que_timbro_comercial_se_retiene_hasta_mandarlo_de_todos_modos()
    {
        const string rfc = "CPM010101AAA";
        var destino = new EmpresaCt(rfc, conComercial: true);
        using var e = new Escenario().Entrar();
        var uuid = Enlazada(e, rfc, destino);
        // Marked as stamped in Comercial after the read, so the next send holds it back.
        destino.TimbradaEnComercial(uuid, cancelada: false);

        Assert.Equal(1, Mandar(e).GetProperty("retenidos").GetInt32());
        var retenido = e.Datos("contpaqi", "Estado").GetProperty("papelera")[0];
        Assert.StartsWith("Comercial lo timbró (Factura A-15", retenido.GetProperty("detalle").GetString());

        // MandarDeTodosModos takes the ADD guid as text and a JSON array of UUIDs. The held
        // document is then sent, with none left held.
        var envio = Mandar(e, "MandarDeTodosModos", destino.Add.ToString(), JsonSerializer.Serialize(new[] { uuid }));

        Assert.Equal((1, 0), (envio.GetProperty("enviados").GetInt32(), envio.GetProperty("retenidos").GetInt32()));
        Assert.Equal(1L, EnAdd(destino, uuid));
    }

    [Fact]
    public void La_nomina_en_un_add_solo_de_comercial_va_a_la_papelera_y_la_baja_masiva_se_resuelve()
    {
        const string rfc = "CPN010101AAA";
        // An ADD with a Comercial base but no Contabilidad base.
        var ct = new EmpresaCt(rfc, conComercial: true, conContabilidad: false);
        var carpeta = Cfdis.Carpeta();
        // Exactly UmbralPapeleraMasiva payroll receipts, each with its own employee RFC built from
        // i + 10 padded to two digits.
        var recibos = Enumerable.Range(0, SincronizacionAdd.UmbralPapeleraMasiva)
            .Select(i => Cfdis.Sellar(Cfdis.Nomina(rfc, $"EMPL0101{i + 10:00}AB1", 5000m, 500m, new DateTime(2024, 3, 15)))).ToList();
        for (var i = 0; i < recibos.Count; i++) recibos[i].En(carpeta, $"n{i}.xml");
        EmpresaCt.Nominas(rfc, recibos.Select(r => r.Uuid));
        using var e = new Escenario().Entrar();
        var id = e.Empresa(rfc);
        e.Cargar(carpeta);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));
        e.Datos("contpaqi", "IniciarLectura");
        e.Terminar("contpaqi");
        e.Datos("contpaqi", "ConfigurarEnvio", id, ct.Enlace, true, "todo");
        e.Datos("contpaqi", "IniciarEnvio");
        e.Terminar("contpaqi");

        var estado = e.Datos("contpaqi", "Estado");
        // Reaching the threshold sets papeleraMasiva to the number of receipts, and each receipt
        // is in the papelera.
        Assert.Equal(recibos.Count, estado.GetProperty("envios")[0].GetProperty("papeleraMasiva").GetInt32());
        Assert.Equal(recibos.Count, estado.GetProperty("papelera").GetArrayLength());

        // Resolving with false returns 0. The mass flag clears, every receipt stays in the
        // papelera, and none reaches the ADD.
        Assert.Equal(0, e.Datos("contpaqi", "ResolverPapeleraMasiva", ct.Enlace, false).GetInt32());

        estado = e.Datos("contpaqi", "Estado");
        Assert.Equal(JsonValueKind.Null, estado.GetProperty("envios")[0].GetProperty("papeleraMasiva").ValueKind);
        Assert.Equal(recibos.Count, estado.GetProperty("papelera").GetArrayLength());
        Assert.Equal(0L, EnAdd(ct, recibos[0].Uuid));
    }
}
