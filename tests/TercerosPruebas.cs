/*
 * Tests the third-party listing of suppliers by loading two sealed invoices into a company and
 * marking one issuer in the shared 69-B list in the general database. The test polls the listing
 * until the mark shows up, then checks the 69-B cross-check, the list date, and saving and
 * validating credit days.
 */
using Core.Storage.General;
using Xunit;

namespace Pruebas;

/// <summary>T1 y T2: clientes y proveedores cruzados con la lista 69-B guardada, y sus días de crédito.</summary>
public class TercerosPruebas
{
    private const string Rfc = "TER010101AAA", Simulador = "SIM690101AAA";

    [Fact]
    public void Un_proveedor_en_la_lista_69B_sale_marcado_y_sus_dias_de_credito_se_guardan()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var carpeta = Cfdis.Carpeta();
        // A PPD invoice from the listed issuer, which later shows one pending item.
        Cfdis.Sellar(Cfdis.Factura(Simulador, Rfc, 800m, new DateTime(2024, 7, 1), metodo: "PPD", forma: "99")).En(carpeta, "a.xml");
        // A second supplier that is not on the list, used to check that it stays unmarked.
        Cfdis.Sellar(Cfdis.Factura("BUE010101AAA", Rfc, 300m, new DateTime(2024, 7, 2))).En(carpeta, "b.xml");
        e.Cargar(carpeta);

        // Otro equipo guardó la lista del SAT en la base general: el programa la ve en menos de un minuto.
        using (var g = GeneralDbContext.Crear())
        {
            // Adds the entry only if it is missing, so reruns against the same database do not
            // insert a duplicate key.
            if (g.Lista69B.Find(Simulador) is null)
                g.Lista69B.Add(new Contribuyente69B { Rfc = Simulador, Nombre = "SIMULADORA", Situacion = "Definitivo" });
            // Updates the download-date parameter, or creates it when absent, with a sortable
            // timestamp.
            var fecha = g.Parametros.Find("Lista69B.Descargada") ?? g.Parametros.Add(new Parametro { Clave = "Lista69B.Descargada" }).Entity;
            fecha.Valor = DateTime.Now.ToString("s");
            g.SaveChanges();
        }
        var proveedores = e.Datos("terceros", "Listar", false).EnumerateArray().ToList();
        // Polls once per second, up to 70 times, until some supplier shows en69B.
        for (var t = 0; t < 70 && !proveedores.Any(p => p.GetProperty("en69B").GetBoolean()); t++)
        {
            Thread.Sleep(1000);
            proveedores = e.Datos("terceros", "Listar", false).EnumerateArray().ToList();
        }

        var simulador = proveedores.Single(p => p.GetProperty("rfc").GetString() == Simulador);
        Assert.Equal(("Definitivo", 1), (simulador.GetProperty("situacion69B").GetString(), simulador.GetProperty("pendientes").GetInt32()));
        Assert.False(proveedores.Single(p => p.GetProperty("rfc").GetString() == "BUE010101AAA").GetProperty("en69B").GetBoolean());
        var cruce = e.Datos("terceros", "Lista69B", false);
        Assert.Equal(Simulador, cruce.GetProperty("terceros").EnumerateArray().Single().GetProperty("rfc").GetString());
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, e.Datos("terceros", "FechaLista69B").ValueKind);

        var clave = simulador.GetProperty("clave").GetString();
        e.Datos("terceros", "DiasCredito", false, clave, "30");
        // A non-numeric value for credit days is refused with an error that mentions a number, and
        // the earlier 30 is kept.
        Assert.Contains("número", e.Llamar("terceros", "DiasCredito", false, clave, "treinta").GetProperty("error").GetString());
        Assert.Equal(30, e.Datos("terceros", "Listar", false).EnumerateArray()
            .Single(p => p.GetProperty("rfc").GetString() == Simulador).GetProperty("diasCredito").GetInt32());
    }
}
