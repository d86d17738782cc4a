/*
 * Tests the SAT bulk download page, "descargas", against the SAT substitute. The tests cover
 * saving and checking the e.firma, choosing what to download and from when, periods and missing
 * invoices, split periods, resumed runs, token reuse, clock skew, cancellations, yearly reviews,
 * the automatic run and timbrado certificates. Entrar opens a company and saves its e.firma,
 * because most calls need it. Each test uses its own RFC. Runs started with e.Datos are awaited
 * with e.Terminar. Sat.Ajustes changes the substitute's behaviour only inside its using scope.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Core.Sat.Descarga;
using Core.Storage.Empresa;
using Xunit;

namespace Pruebas;

/// <summary>La descarga masiva del SAT (descargas.*) contra el SAT sustituto.</summary>
public class DescargasPruebas
{
    /// <summary>
    /// Read once when the class is first used, so every test in it shares the same day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// Meant for the envelopes e.Llamar returns when a call fails.
    /// </summary>
    private static string? Error(JsonElement r) => r.GetProperty("error").GetString();

    /// <summary>
    /// Dates are passed to the page as yyyy-MM-dd text.
    /// </summary>
    private static string Dia(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>Entra con la empresa del RFC abierta y su e.firma guardada.</summary>
    private static Escenario Entrar(string rfc)
    {
        // The caller owns the returned scenario and must dispose it.
        var e = new Escenario().Entrar();
        e.Empresa(rfc);
        Sat.GuardarEFirma(e, rfc);
        return e;
    }

    private static List<JsonElement> Solicitudes(Escenario e) =>
        e.Datos("descargas", "Estado").GetProperty("solicitudes").EnumerateArray().ToList();

    /// <summary>
    /// A null value reads as an empty string, so later Contains and Equal checks compare text
    /// instead of failing on null.
    /// </summary>
    private static string Texto(JsonElement e, string propiedad) => e.GetProperty(propiedad).GetString() ?? "";

    [Fact]
    public void EFirma_se_guarda_solo_la_de_la_empresa_con_su_contrasena_y_se_quita()
    {
        const string rfc = "DES010101AB1";
        using var e = new Escenario().Entrar();
        e.Empresa(rfc);
        var (cer, key) = Sat.EFirma(rfc);
        // A wrong password, a sello digital certificate and another RFC's e.firma are each
        // rejected with a message naming the reason.
        Assert.Contains("contraseña", Error(e.Llamar("descargas", "GuardarEFirma", cer, key, "otra", false)));
        var sello = Sat.EFirma(rfc, sello: true);
        Assert.Contains("sello digital", Error(e.Llamar("descargas", "GuardarEFirma", sello.Cer, sello.Key, Sat.Contrasena, false)));
        var ajena = Sat.EFirma("AJE010101AB1");
        Assert.Contains("es del RFC AJE010101AB1", Error(e.Llamar("descargas", "GuardarEFirma", ajena.Cer, ajena.Key, Sat.Contrasena, false)));

        // Saved with the last flag true, the e.firma is reported with the scope Equipo.
        var info = e.Datos("descargas", "GuardarEFirma", cer, key, Sat.Contrasena, true);
        Assert.Equal("Equipo", Texto(info, "alcance"));
        Assert.Equal(rfc, Texto(e.Datos("descargas", "EFirma"), "rfc"));
        // The dialog is cancelled, so choosing a file returns null.
        e.Ventana.Respuesta = DialogResult.Cancel;
        Assert.Equal(JsonValueKind.Null, e.Datos("descargas", "ElegirArchivo", "cer").ValueKind);

        e.Datos("descargas", "QuitarEFirma");
        Assert.Equal(JsonValueKind.Null, e.Datos("descargas", "EFirma").ValueKind);
    }

    [Fact]
    public void Que_descargar_y_desde_cuando_se_guardan_y_el_estado_lo_muestra()
    {
        const string rfc = "DES020202AB1";
        using var e = Entrar(rfc);
        Assert.False(e.Datos("descargas", "QueDescargar").GetProperty("retenciones").GetBoolean());
        // The flags are recibidos, emitidos and retenciones, in that order. With only the first
        // on, emitidos reads false and AlDia lists only the Recibidos side.
        e.Datos("descargas", "GuardarQueDescargar", true, false, false);
        Assert.False(e.Datos("descargas", "QueDescargar").GetProperty("emitidos").GetBoolean());
        // A start date after today is refused.
        Assert.Contains("futura", Error(e.Llamar("descargas", "GuardarDesde", Dia(Hoy.AddDays(1)))));
        e.Datos("descargas", "GuardarDesde", Dia(Hoy.AddDays(-40)));

        var estado = e.Datos("descargas", "Estado");
        Assert.Equal(Hoy.AddDays(-40), estado.GetProperty("desde").GetDateTime());
        // The earliest allowed date is January 1 five years back. For example, any day in year Y
        // gives January 1 of Y − 5.
        Assert.Equal(new DateTime(Hoy.Year - 5, 1, 1), estado.GetProperty("minimo").GetDateTime());
        var salud = e.Datos("descargas", "Salud");
        // No download has run yet, so hayDescargas is false.
        Assert.False(salud.GetProperty("salud").GetProperty("hayDescargas").GetBoolean());
        Assert.Equal(rfc, Texto(salud.GetProperty("efirma"), "rfc"));
        var alDia = e.Datos("descargas", "AlDia");
        Assert.True(alDia.GetProperty("efirma").GetBoolean());
        Assert.Equal("Recibidos", Assert.Single(alDia.GetProperty("dia").GetProperty("lados").EnumerateArray()).GetProperty("lado").GetString());
    }

    [Fact]
    public void Descargar_un_periodo_y_una_factura_faltante_carga_sus_xml()
    {
        const string rfc = "DES030303AB1";
        using var e = Entrar(rfc);
        var fecha = Hoy.AddDays(-10).AddHours(9);
        Sat.Timbrar(rfc, "CLI010101AB1", fecha);
        // Una nota de crédito del proveedor que acredita una factura de antes del periodo.
        var vieja = Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-70));
        // Written into the provider's folder in the substitute. It credits an invoice stamped
        // about seventy days back, outside the saved forty days.
        Cfdis.Sellar(Cfdis.Factura("PRO010101AB1", rfc, 100m, fecha, "E").Relacionar("01", vieja.Uuid))
            .En(Path.Combine(Sat.Carpeta, "PRO010101AB1"), "nota.xml");
        e.Datos("descargas", "GuardarDesde", Dia(Hoy.AddDays(-40)));

        // The twenty-day range touches one calendar month or two. For example, on the 10th the
        // start falls in the previous month, giving 2.
        var meses = Hoy.Month == Hoy.AddDays(-20).Month ? 1 : 2;
        // Four requests per month touched, so 4 or 8.
        Assert.Equal(4 * meses, e.Datos("descargas", "DescargarPeriodo", Dia(Hoy.AddDays(-20)), Dia(Hoy), true, true).GetInt32());
        // Two new XML: the issued invoice and the credit note. The older invoice it credits lies
        // outside the period.
        Assert.Equal(2, e.Terminar("descargas").GetProperty("xmlNuevos").GetInt32());
        Assert.All(Solicitudes(e), s => Assert.Contains(Texto(s, "estado"), new[] { "Terminada", "SinDatos", "Repetida" }));

        // Asking for the older invoice by UUID creates one request and brings one XML. The first
        // request listed then has the purpose Folio.
        Assert.Equal(1, e.Datos("descargas", "DescargarFacturas", JsonSerializer.Serialize(new[] { vieja.Uuid })).GetInt32());
        Assert.Equal(1, e.Terminar("descargas").GetProperty("xmlNuevos").GetInt32());
        Assert.Equal("Folio", Texto(Solicitudes(e)[0], "proposito"));
        // A successful run has now been recorded in the health.
        Assert.Equal(JsonValueKind.String, e.Datos("descargas", "Salud").GetProperty("salud").GetProperty("ultimaExitosa").ValueKind);
    }

    [Fact]
    public void Un_periodo_con_demasiados_cfdi_se_parte_y_sus_mitades_se_vuelven_a_pedir()
    {
        const string rfc = "DES040404AB1";
        using var e = Entrar(rfc);
        e.Datos("descargas", "GuardarQueDescargar", true, false, false);
        e.Datos("descargas", "GuardarDesde", Dia(Hoy.AddDays(-40)));
        Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-30));
        Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-2));

        // With tope_metadata set to 1, the period holding both received CFDIs gets the 5003 answer
        // and is split in two.
        using (Sat.Ajustes("tope_metadata=1"))
        {
            e.Datos("descargas", "Iniciar");
            Assert.Equal(2, e.Terminar("descargas").GetProperty("xmlNuevos").GetInt32());
        }

        // Las dos mitades de la partida se pidieron y se terminaron en la misma corrida.
        var solicitudes = Solicitudes(e).Where(s => Texto(s, "proposito") == "Descarga" && Texto(s, "contenido") == "Metadata").ToList();
        var partida = Assert.Single(solicitudes, s => Texto(s, "estado") == "Partida");
        Assert.Equal(5003, partida.GetProperty("codigo").GetInt32());
        DateTime Fecha(JsonElement s, string p) => s.GetProperty(p).GetDateTime();
        var mitades = solicitudes.Where(s => Texto(s, "estado") == "Terminada").OrderBy(s => Fecha(s, "desde")).ToList();
        Assert.Equal(2, mitades.Count);
        // The halves cover the split range exactly: the first starts where it started and the
        // second ends where it ended. The second begins one second after the first ends; for
        // example, 12:00:00 is followed by 12:00:01.
        Assert.Equal((Fecha(partida, "desde"), Fecha(partida, "hasta")), (Fecha(mitades[0], "desde"), Fecha(mitades[1], "hasta")));
        Assert.Equal(Fecha(mitades[0], "hasta").AddSeconds(1), Fecha(mitades[1], "desde"));
    }

    [Fact]
    public void Un_paquete_ya_bajado_no_se_vuelve_a_pedir_al_seguir_una_corrida_cortada()
    {
        const string rfc = "DES050505AB1";
        using var e = Entrar(rfc);
        e.Datos("descargas", "GuardarQueDescargar", true, false, false);
        Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-3));
        // The setting stays in force for the rest of the test, including the resumed run.
        using var ajustes = Sat.Ajustes("descargas_por_paquete=1");
        e.Datos("descargas", "Iniciar");
        e.Terminar("descargas");

        // Como si la corrida se hubiera cortado con el paquete ya en la carpeta, sin aplicarlo.
        int id;
        string paquete;
        using (var db = EmpresaDbContext.Crear(Texto(e.Datos("empresas", "Activa"), "baseDatos")))
        {
            // The single CFDI download request keeps its package id. It is set back to Descargando
            // with no packages ready, as if the run had stopped before applying the package.
            var s = db.SolicitudesSat.Single(x => x.Contenido == "CFDI" && x.Proposito == "Descarga");
            (id, paquete, s.Estado, s.PaquetesListos) = (s.Id, s.Paquetes!, "Descargando", null);
            db.SaveChanges();
        }
        // RevisarCancelaciones picks the request up again. It ends Terminada, and the substitute
        // logged the package download only once.
        e.Datos("descargas", "RevisarCancelaciones");
        e.Terminar("descargas");

        Assert.Equal("Terminada", Texto(Solicitudes(e).Single(s => s.GetProperty("id").GetInt32() == id), "estado"));
        Assert.Single(Sat.Llamadas("Descargar " + rfc + " " + paquete));
    }

    [Fact]
    public async Task El_token_se_reusa_mientras_vale_y_se_renueva_al_vencer_uno_por_servicio()
    {
        var (cer, key) = Sat.EFirma("TOK010101AB1");
        // One client instance is reused for every call below, so its token cache carries over
        // between them.
        using var efirma = EFirma.Abrir(File.ReadAllBytes(cer), File.ReadAllBytes(key), Sat.Contrasena);
        var cliente = new ClienteDescargaSat();
        int Autenticas() => Sat.Llamadas("Autentica TOK010101AB1").Count;
        Task<RespuestaVerificacion> Verificar(bool retenciones = false) =>
            cliente.VerificarAsync(efirma, Guid.NewGuid().ToString(), default, retenciones);

        Assert.Equal(5004, (await Verificar()).CodEstatus);
        Assert.Equal(5004, (await Verificar()).CodEstatus);
        // Two verifications but one authentication, so the token was reused.
        Assert.Equal(1, Autenticas());

        // Vencido el token guardado se pide otro; las retenciones llevan el suyo.
        var tokens = (Dictionary<(string, bool), (string Token, DateTime Hasta)>)typeof(ClienteDescargaSat)
            .GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cliente)!;
        // The cache is keyed by RFC and the retenciones flag. Expiring this entry a second ago
        // forces a new authentication, and the retenciones call needs its own, so the count goes
        // 1, 2, 3.
        tokens[("TOK010101AB1", false)] = (tokens[("TOK010101AB1", false)].Token, DateTime.UtcNow.AddSeconds(-1));
        await Verificar();
        Assert.Equal(2, Autenticas());
        await Verificar(retenciones: true);
        Assert.Equal(3, Autenticas());

        // La e.firma de otra empresa pide su propio token.
        (cer, key) = Sat.EFirma("TOK020202AB1");
        using var otra = EFirma.Abrir(File.ReadAllBytes(cer), File.ReadAllBytes(key), Sat.Contrasena);
        // Another RFC's e.firma authenticates separately, once.
        await cliente.VerificarAsync(otra, Guid.NewGuid().ToString(), default);
        Assert.Single(Sat.Llamadas("Autentica TOK020202AB1"));
    }

    [Fact]
    public void Un_reloj_desfasado_mas_de_cuatro_minutos_se_reporta_y_queda_en_la_salud()
    {
        const string rfc = "DES060606AB1";
        using var e = Entrar(rfc);
        // With reloj_minutos at 10, the run fails with a message naming the ten-minute offset, and
        // that error stays in the health afterwards.
        using (Sat.Ajustes("reloj_minutos=10"))
        {
            e.Datos("descargas", "Iniciar");
            Assert.Contains("desfasado 10 minutos", Assert.Throws<InvalidOperationException>(() => e.Terminar("descargas")).Message);
        }
        Assert.Contains("desfasado", Texto(e.Datos("descargas", "Salud").GetProperty("salud"), "ultimoError"));
    }

    [Fact]
    public void Las_cancelaciones_que_trae_la_metadata_se_listan_por_mes_y_por_plazo()
    {
        const string rfc = "DES070707AB1";
        using var e = Entrar(rfc);
        var anio = Hoy.Year;
        // Starts two years back, so both invoices are within range.
        e.Datos("descargas", "GuardarDesde", Dia(new DateTime(anio - 2, 1, 1)));
        // Day 5 of last month, cancelled an hour ago.
        var mesPasado = Sat.Timbrar(rfc, "CLI010101AB1", new DateTime(Hoy.AddMonths(-1).Year, Hoy.AddMonths(-1).Month, 5, 10, 0, 0));
        // March of two years back, cancelled in June of last year. This is the one reported as out
        // of time.
        var fueraDePlazo = Sat.Timbrar(rfc, "CLI010101AB1", new DateTime(anio - 2, 3, 10, 10, 0, 0));
        Sat.Cancelar(mesPasado.Uuid, Hoy.AddHours(-1));
        Sat.Cancelar(fueraDePlazo.Uuid, new DateTime(anio - 1, 6, 1));

        // Una corrida que se cancela mientras el SAT prepara sus solicitudes; la revisión las termina.
        using (Sat.Ajustes("preparacion_segundos=3600"))
        {
            e.Datos("descargas", "Iniciar");
            Assert.True(SpinWait.SpinUntil(() => Texto(e.Datos("descargas", "Avance"), "texto").Contains("está preparando"), 60000));
            e.Datos("descargas", "Cancelar");
            Assert.Throws<InvalidOperationException>(() => e.Terminar("descargas"));
        }
        // Every request is still Pendiente after the cancelled run.
        Assert.All(Solicitudes(e), s => Assert.Equal("Pendiente", Texto(s, "estado")));
        // RevisarCancelaciones completes the pending requests and finds both cancellations.
        e.Datos("descargas", "RevisarCancelaciones");
        Assert.Equal(2, e.Terminar("descargas").GetProperty("canceladosNuevos").GetInt32());

        var canceladas = e.Datos("descargas", "Canceladas", Dia(new DateTime(anio - 2, 1, 1)), Dia(Hoy)).EnumerateArray()
            .Select(c => c.GetProperty("uuid").GetGuid()).ToList();
        // Listed with last month's invoice first.
        Assert.Equal(new[] { mesPasado.Uuid, fueraDePlazo.Uuid }, canceladas);
        Assert.Equal(fueraDePlazo.Uuid, Assert.Single(e.Datos("descargas", "CanceladosFueraDePlazo").EnumerateArray()).GetProperty("uuid").GetGuid());
        var anteriores = e.Datos("descargas", "CanceladasMesesAnteriores").GetProperty("canceladas");
        // Both start as new; YaRevisadasMesesAnteriores then marks every one as seen.
        Assert.Equal(2, anteriores.GetArrayLength());
        Assert.All(anteriores.EnumerateArray(), c => Assert.True(c.GetProperty("nueva").GetBoolean()));
        e.Datos("descargas", "YaRevisadasMesesAnteriores");
        Assert.All(e.Datos("descargas", "CanceladasMesesAnteriores").GetProperty("canceladas").EnumerateArray(),
            c => Assert.False(c.GetProperty("nueva").GetBoolean()));
    }

    [Fact]
    public void Un_ejercicio_se_revisa_mes_por_mes_y_una_vez_por_semana()
    {
        const string rfc = "DES080808AB1";
        using var e = Entrar(rfc);
        e.Datos("descargas", "GuardarQueDescargar", true, false, false);
        var anterior = Hoy.Year - 1;
        // Reviewing last year, month by month, queues twelve requests.
        Assert.Equal(12, e.Datos("descargas", "RevisarEjercicio", anterior).GetInt32());
        e.Terminar("descargas");

        var ejercicio = e.Datos("descargas", "EjerciciosRevisables").GetProperty("ejercicios").EnumerateArray()
            .Single(x => x.GetProperty("anio").GetInt32() == anterior);
        // A past year is not in progress and reports from when it can be reviewed again.
        Assert.False(ejercicio.GetProperty("enCurso").GetBoolean());
        Assert.Equal(JsonValueKind.String, ejercicio.GetProperty("disponibleDesde").ValueKind);
        // The substitute has nothing for that year, so all twelve end SinDatos.
        Assert.Equal(12, Solicitudes(e).Count(s => Texto(s, "proposito") == "Ejercicio" && Texto(s, "estado") == "SinDatos"));
        // Repeating the review right away is refused under the seven-day rule.
        Assert.Contains("una vez cada 7 días", Error(e.Llamar("descargas", "RevisarEjercicio", anterior)));
    }

    [Fact]
    public void La_automatica_corre_cuando_hace_falta_y_no_otra_vez_enseguida()
    {
        const string rfc = "DES090909AB1";
        using var e = Entrar(rfc);
        // All three kinds are on, and a received retention is placed in the provider's folder.
        e.Datos("descargas", "GuardarQueDescargar", true, true, true);
        var retencion = Cfdis.Retencion("2.0", "PRO010101AB1", rfc, Hoy.Year, 1000m, 100m, Hoy.AddDays(-2));
        retencion.En(Path.Combine(Sat.Carpeta, "PRO010101AB1"), retencion.Uuid + ".xml");

        // The first call starts a run that brings the retention. The second call, right after,
        // returns false.
        Assert.True(e.Datos("descargas", "Automatico").GetBoolean());
        Assert.Equal(1, e.Terminar("descargas").GetProperty("xmlNuevos").GetInt32());
        Assert.Equal("Terminada", Texto(Solicitudes(e).Single(s => Texto(s, "proposito") == "Retenciones" && Texto(s, "tipo") == "Recibidos"), "estado"));
        Assert.False(e.Datos("descargas", "Automatico").GetBoolean());
    }

    [Fact]
    public void Una_cancelacion_en_proceso_de_un_proveedor_queda_por_responder()
    {
        const string rfc = "DES101010AB1";
        using var e = Entrar(rfc);
        var recibida = Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-5));
        e.Cargar(recibida.En(Cfdis.Carpeta(), "recibida.xml"));
        // A received invoice whose cancellation is in process.
        Sat.Cancelar(recibida.Uuid, Hoy.AddHours(-2), "En proceso");
        // Otra que el SAT ya canceló cuenta como cancelada.
        var cancelada = Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-4));
        e.Cargar(cancelada.En(Cfdis.Carpeta(), "cancelada.xml"));
        Sat.Cancelar(cancelada.Uuid, Hoy.AddHours(-1));

        Assert.True(e.Datos("descargas", "RevisarEnProcesoAutomatico").GetBoolean());
        // Only the invoice the SAT already cancelled counts as cancelled.
        Assert.Equal(1, e.Terminar("descargas").GetProperty("canceladas").GetInt32());

        // The in-process one is left as a pending request carrying the provider's RFC. A second
        // check right after does not run.
        var pendiente = Assert.Single(e.Datos("descargas", "SolicitudesCancelacion").EnumerateArray());
        Assert.Equal(recibida.Uuid, pendiente.GetProperty("uuid").GetGuid());
        Assert.Equal("PRO010101AB1", Texto(pendiente, "rfcProveedor"));
        Assert.False(e.Datos("descargas", "RevisarEnProcesoAutomatico").GetBoolean());
    }

    [Fact]
    public void Un_certificado_de_timbrado_que_falta_se_baja_del_sat_y_se_revisa_el_sello()
    {
        // A certificate number the company does not know yet.
        const string rfc = "DES111111AB1", no = "30001000000500000077";
        using var e = new Escenario().Entrar();
        e.Empresa(rfc);
        // The SAT substitute stamps the signed invoice with that certificate number, and the
        // result is then loaded.
        var cfdi = Sat.TimbradoDelSat(Cfdis.Sellar(Cfdis.Factura("PRO010101AB1", rfc, 1000m, Hoy.AddDays(-3))), no);
        e.Cargar(cfdi.En(Cfdis.Carpeta(), "factura.xml"));
        var antes = e.Datos("descargas", "EstadoCertificados");
        Assert.Equal(no, Texto(Assert.Single(antes.GetProperty("faltan").EnumerateArray()), "noCertificado"));
        Assert.Equal(1, antes.GetProperty("faltantes").GetInt32());

        // ActualizarCsd downloads the certificate: one downloaded, none left missing, one
        // reviewed.
        var r = e.Datos("descargas", "ActualizarCsd");
        Assert.Equal((1, 0, 1), (r.GetProperty("bajados").GetInt32(), r.GetProperty("faltan").GetArrayLength(), r.GetProperty("revisados").GetInt32()));
        var despues = e.Datos("descargas", "EstadoCertificados");
        Assert.Equal(0, despues.GetProperty("faltantes").GetInt32());
        Assert.True(despues.GetProperty("conocidos").GetInt32() > antes.GetProperty("conocidos").GetInt32());
        // The invoice's validation has nothing pending once its certificate is known.
        Assert.Equal(0, e.Datos("conciliacion", "Validacion", cfdi.Uuid.ToString()).GetProperty("pendientes").GetInt32());
        Assert.Equal(JsonValueKind.Null, e.Datos("descargas", "CertificadosAtorados").ValueKind);
        // A short number is refused as not being a certificate number.
        Assert.Contains("no es un número de certificado", Error(e.Llamar("descargas", "AbrirCertificadoEnSat", "123")));
    }
}
