/*
 * Tests the SAT status check for loaded CFDI, the 69-B list download and the scheduler tick, using
 * the SAT data folder that Sat writes. Entrar waits for the 69-B download that the process starts
 * on first launch, so that download does not overlap the test. Lista69BVieja backdates the stored
 * download date to force the next check to fetch the list again. It returns a time just before
 * now, and the new date is compared against it.
 */
using System.Reflection;
using Core.Sat;
using Core.Storage.General;
using UI.Bridge;
using Xunit;

namespace Pruebas;

/// <summary>El estatus de los CFDI cargados (L2), el listado 69-B (T1) y la vuelta del programador (O6).</summary>
public class EstatusSatPruebas
{
    /// <summary>
    /// Read once, so every date in a test is relative to the same day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// Entra con la empresa abierta y su e.firma, una vez terminada la revisión del listado 69-B que el
    /// primer arranque del proceso lanza sin esperarla.
    /// </summary>
    private static Escenario Entrar(string rfc)
    {
        var e = new Escenario().Entrar();
        e.Empresa(rfc);
        Sat.GuardarEFirma(e, rfc);
        // SpinUntil polls for up to 30000 ms; if the download date never falls within the last
        // seven days, the test fails here.
        Assert.True(SpinWait.SpinUntil(() => ServicioLista69B.FechaDescarga() > DateTime.Now.AddDays(-7), 30000));
        return e;
    }

    /// <summary>Hace vieja la copia del listado 69-B: la siguiente revisión la baja otra vez.</summary>
    private static DateTime Lista69BVieja()
    {
        using var db = GeneralDbContext.Crear();
        db.Parametros.Find("Lista69B.Descargada")!.Valor = "2000-01-01T00:00:00";
        db.SaveChanges();
        // One second earlier, so a download stamped now still passes the >= check.
        return DateTime.Now.AddSeconds(-1);
    }

    [Fact]
    public void El_estatus_de_los_cfdi_cargados_encuentra_al_cancelado()
    {
        const string rfc = "EST010101AB1";
        using var e = Entrar(rfc);
        var vigente = Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-5));
        var cancelada = Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-4));
        Sat.Cancelar(cancelada.Uuid, Hoy.AddHours(-1));
        var carpeta = Cfdis.Carpeta();
        e.Cargar(vigente.En(carpeta, "vigente.xml"), cancelada.En(carpeta, "cancelada.xml"));
        // Both loaded CFDI start out waiting for a SAT query.
        Assert.Equal(2, e.Datos("cargas", "PorConsultarSat").GetInt32());

        e.Datos("cargas", "IniciarEstatusSat");
        var r = e.Terminar("descargas");

        // The tuple is consulted, cancelled and errors: both are queried, only the one in
        // cancelados.txt is cancelled, and the pending count then drops to zero.
        Assert.Equal((2, 1, 0), (r.GetProperty("consultados").GetInt32(), r.GetProperty("cancelados").GetInt32(), r.GetProperty("errores").GetInt32()));
        Assert.Equal(0, e.Datos("cargas", "PorConsultarSat").GetInt32());
        // The range from ten days ago to today covers both invoices, dated -5 and -4 days.
        var canceladas = e.Datos("descargas", "Canceladas", Hoy.AddDays(-10).ToString("yyyy-MM-dd"), Hoy.ToString("yyyy-MM-dd"));
        Assert.Equal(cancelada.Uuid, Assert.Single(canceladas.EnumerateArray()).GetProperty("uuid").GetGuid());
    }

    [Fact]
    public void La_lista_69B_vieja_se_baja_antes_de_consultar_y_marca_al_proveedor()
    {
        const string rfc = "EST020202AB1";
        using var e = Entrar(rfc);
        // Definitivo is EFO000001AB1, row 1 of the written list, whose situation is
        // situaciones[(1-1)%4], that is "Definitivo".
        var factura = Sat.Timbrar(Sat.Definitivo, rfc, Hoy.AddDays(-3));
        e.Cargar(factura.En(Cfdis.Carpeta(), "factura.xml"));
        var antes = Lista69BVieja();

        e.Datos("cargas", "IniciarEstatusSat");
        e.Terminar("descargas");

        Assert.True(e.Datos("terceros", "FechaLista69B").GetDateTime() >= antes);
        var lista = e.Datos("terceros", "Lista69B", false);
        // The module initializer writes 1200 rows, and cycling (i-1)%4 gives each of the four
        // situations 300 rows.
        Assert.Equal(1200, lista.GetProperty("estado").GetProperty("total").GetInt32());
        Assert.Equal(300, lista.GetProperty("estado").GetProperty("porSituacion").GetProperty("Definitivo").GetInt32());
        var proveedor = Assert.Single(lista.GetProperty("terceros").EnumerateArray());
        Assert.Equal((Sat.Definitivo, "Definitivo"), (proveedor.GetProperty("rfc").GetString(), proveedor.GetProperty("situacion").GetString()));
    }

    [Fact]
    public async Task Una_lista_69B_de_menos_de_mil_renglones_se_rechaza_y_queda_la_anterior()
    {
        using var e = Entrar("EST030303AB1");
        var fecha = ServicioLista69B.FechaDescarga();
        try
        {
            // With 999 rows the refresh must throw and name the row count; finally writes 1200
            // rows again so later tests get a full list even if an assertion fails.
            Sat.Lista69B(999);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ServicioLista69B.ActualizarAsync());
            Assert.Contains("999 renglones", ex.Message);
        }
        finally
        {
            Sat.Lista69B(1200);
        }
        // The rejected download leaves the previous list, its date and its lookups unchanged.
        Assert.Equal(1200, ServicioLista69B.Resumen().Total);
        Assert.Equal(fecha, ServicioLista69B.FechaDescarga());
        Assert.Equal((true, "Definitivo"), ServicioLista69B.Consultar(Sat.Definitivo));
    }

    [Fact]
    public void La_vuelta_del_programador_descarga_del_sat_y_renueva_la_lista_69B()
    {
        const string rfc = "EST040404AB1";
        using var e = Entrar(rfc);
        Sat.Timbrar("PRO010101AB1", rfc, Hoy.AddDays(-1));
        var antes = Lista69BVieja();

        // Lo que hace el reloj del programador en cada tic.
        typeof(ProgramadorSat).GetMethod("Revisar", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

        // The one invoice stamped earlier in this test is downloaded as the single new XML.
        Assert.Equal(1, e.Terminar("descargas").GetProperty("xmlNuevos").GetInt32());
        Assert.True(ServicioLista69B.FechaDescarga() >= antes);
    }
}
