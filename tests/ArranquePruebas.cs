/*
 * Tests startup: temp file cleanup, the license lock with and without a serial, online activation,
 * and the main window built through the Ventana helper. The Ventana tests check the bridge objects
 * the page gets, the dialogs shown, and the periodic license check that closes the program. The
 * license tests rely on the license server refusing every serial, so the app stays blocked
 * throughout.
 */
using System.Reflection;
using System.Text.Json;
using Core.Storage;
using LicenseCore;
using LicenseCore.Online;
using UI;
using Xunit;

namespace Pruebas;

/// <summary>El arranque: una copia, temporales, candado de licencia, activación y ventana principal.</summary>
public class ArranquePruebas : IDisposable
{
    /// <summary>
    /// Removes any stored license registration so each test starts with no serial. Dispose removes
    /// it again so a serial registered here does not reach other tests.
    /// </summary>
    public ArranquePruebas()
    {
        Base.Conectar();
        AlmacenLicencia.QuitarRegistro();
    }

    public void Dispose() => AlmacenLicencia.QuitarRegistro();

    /// <summary>
    /// Bridge methods return JSON text. Only the root element is needed to read "ok" and "datos".
    /// </summary>
    private static JsonElement Respuesta(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void La_limpieza_borra_los_temporales_viejos_y_deja_los_de_hoy()
    {
        var carpeta = ArchivosTemporales.Carpeta("prueba");
        var viejo = Path.Combine(carpeta, "viejo.xml");
        var nuevo = Path.Combine(carpeta, "nuevo.xml");
        File.WriteAllText(viejo, "<a/>");
        File.WriteAllText(nuevo, "<a/>");
        // Backdating one file by three days separates it from the file written today. The test
        // only shows that a three-day-old file is removed and a file written today is kept.
        File.SetLastWriteTime(viejo, DateTime.Now.AddDays(-3));

        ArchivosTemporales.Limpiar();

        Assert.False(File.Exists(viejo));
        Assert.True(File.Exists(nuevo));
    }

    [Fact]
    public void Sin_respuesta_buena_del_servidor_el_candado_sigue_cerrado_aun_con_serie()
    {
        // With no serial registered, the app starts blocked.
        Assert.True(LicenseManager.ValidaAppBlocked());
        LicenseManager.RegistrarSerie("ABCD-EFGH-JKLM-NPQR");
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", LicenseManager.SerieActual());

        // El servidor sustituto niega la serie: la revisión en línea no deja pasar.
        var (licencia, motivo, _) = Program.RevisarLicenciaEnLinea();
        // A refused online check returns false with a non-empty reason, keeps the lock closed and
        // leaves no expiry date, even though the serial is stored.
        Assert.False(licencia);
        Assert.False(string.IsNullOrEmpty(motivo));
        Assert.True(LicenseManager.ValidaAppBlocked());
        Assert.Null(LicenseManager.FechaExpiracionActual());
    }

    [Fact]
    public void La_activacion_rechaza_una_serie_mal_formada_y_el_servidor_niega_la_buena()
    {
        // "12345" is rejected as malformed, while the lowercase four-by-four form passes, so the
        // format check accepts lowercase.
        Assert.Equal(ResultadoValidacion.LicenciaInvalida, LicenseManager.ValidarSerieNueva("12345"));
        Assert.Equal(ResultadoValidacion.Ok, LicenseManager.ValidarSerieNueva("abcd-efgh-jklm-npqr"));

        var respuesta = ValidadorEnLinea.ActivarAsync("ABCD-EFGH-JKLM-NPQR",
            new DatosEmpresa("AAA010101AAA", "Empresa", null, null, null, "01000", null, null, null, null), "equipo")
            .GetAwaiter().GetResult();
        // The server answers (the response is not null) but reports the serial as not in force,
        // and activation leaves the app blocked.
        Assert.NotNull(respuesta);
        Assert.False(respuesta!.Vigente);
        Assert.True(LicenseManager.ValidaAppBlocked());
    }

    [Fact]
    public void La_ventana_registra_los_once_objetos_y_su_pagina()
    {
        using var v = new Ventana();
        var objetos = v.Objetos();
        Assert.NotNull(objetos);
        // The order of the eleven keys is asserted exactly, so adding or reordering a bridge
        // object breaks this test.
        Assert.Equal(["app", "sesion", "empresas", "cargas", "conciliacion", "terceros", "nomina", "retenciones", "contpaqi", "documentos", "descargas"],
            objetos!.Keys.ToArray());
        // The page is served from the folder mapped to the virtual host xmlauditorpro.local, and
        // that folder must contain index.html.
        var (carpeta, _) = v.Forma.Navegador!.MapeosHostVirtual["xmlauditorpro.local"];
        Assert.True(File.Exists(Path.Combine(carpeta, "index.html")));
        Assert.Empty(v.Dialogos);
    }

    [Fact]
    public void Sin_la_pagina_la_ventana_avisa_que_falta_y_no_registra_objetos()
    {
        // The page is moved aside to simulate a missing file. The finally block puts it back so
        // later tests still find it.
        var pagina = Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html");
        File.Move(pagina, pagina + ".aparte");
        try
        {
            using var v = new Ventana();
            var (titulo, texto) = v.EsperarDialogo();
            Assert.Equal("XML Auditor Pro", titulo);
            Assert.Contains("wwwroot", texto);
            // A dialog titled with the program name and mentioning wwwroot is shown, and no bridge
            // objects are registered.
            Assert.Null(v.Objetos(500));
        }
        finally
        {
            File.Move(pagina + ".aparte", pagina);
        }
    }

    [Fact]
    public void La_revision_de_cada_ocho_horas_cierra_el_programa_si_la_licencia_ya_no_vale()
    {
        LicenseManager.RegistrarSerie("ABCD-EFGH-JKLM-NPQR");
        using var v = new Ventana();
        v.Objetos();
        // RevalidarLicenciaAsync is private, so it is fetched by reflection. It is run on the
        // window's thread through EnVentana, and the cast to Task lets that call handle the async
        // result.
        var revalidar = typeof(UI.Forms.FormPrincipal).GetMethod("RevalidarLicenciaAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        v.EnVentana(() => (Task)revalidar.Invoke(v.Forma, null)!);

        // With the server refusing the serial, the check shows a "Licencia" dialog and then closes
        // the window.
        Assert.Equal("Licencia", v.EsperarDialogo().Titulo);
        Assert.True(v.EsperarCierre());
    }

    [Fact]
    public void InfoLicencia_dice_que_no_hay_serie_y_su_diagnostico()
    {
        using var v = new Ventana();
        var app = (UI.Bridge.AppBridge)v.Objetos()!["app"];
        var r = Respuesta(app.InfoLicencia());
        Assert.True(r.GetProperty("ok").GetBoolean());
        var datos = r.GetProperty("datos");
        // The constructor removed the registration, so "serie" is JSON null, while a non-empty
        // diagnostic text is still returned.
        Assert.Equal(JsonValueKind.Null, datos.GetProperty("serie").ValueKind);
        Assert.False(string.IsNullOrEmpty(datos.GetProperty("diagnostico").GetString()));
    }

    [Fact]
    public void CambiarDeEquipo_pregunta_y_el_servidor_niega_liberar_la_serie()
    {
        LicenseManager.RegistrarSerie("ABCD-EFGH-JKLM-NPQR");
        using var v = new Ventana();
        var app = (UI.Bridge.AppBridge)v.Objetos()!["app"];
        app.CambiarDeEquipo();

        // Changing computer shows two dialogs, both titled "Cambiar de equipo". The second
        // mentions the license server after it refuses to release the serial, and the serial stays
        // registered on this computer.
        Assert.Equal("Cambiar de equipo", v.EsperarDialogo(1).Titulo);
        var (titulo, texto) = v.EsperarDialogo(2);
        Assert.Equal("Cambiar de equipo", titulo);
        Assert.Contains("servidor de licencias", texto);
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", LicenseManager.SerieActual());
    }
}
