/*
 * One xUnit test opens a company through the page objects and loads three sealed invoices. It then
 * rewrites their stored content with ServicioCargas.Comprimir and deletes Optimizacion.Estado so
 * the database looks unconverted. Next it calls OptimizadorEspacio.ConvertirLote with batch size 1
 * until it reports finished, and checks the stored form, byte-equal retrieval and the page's
 * status.
 */
using Core.Cargas;
using Core.Consultas;
using Core.Storage.Empresa;
using Xunit;

namespace Pruebas;

/// <summary>O7: los XML guardados enteros (como los dejaba la versión anterior) se compactan y la base se comprime.</summary>
public class EspacioPruebas
{
    private const string Rfc = "ESP010101AAA";

    [Fact]
    public void Los_xml_guardados_a_la_antigua_se_compactan_y_se_entregan_iguales()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var baseDatos = e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;
        var carpeta = Cfdis.Carpeta();
        // Days 1 to 3 give amounts of 100, 200 and 300 and three distinct dates in August 2024, so
        // there are three different invoices.
        var cfdis = new[] { 1, 2, 3 }.Select(d => Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 100m * d, new DateTime(2024, 8, d)))).ToList();
        foreach (var c in cfdis) c.En(carpeta, c.Uuid + ".xml");
        e.Cargar(carpeta);
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            foreach (var x in db.Xmls) x.Contenido = ServicioCargas.Comprimir(cfdis.Single(c => c.Uuid == x.Uuid).Xml);
            // Find returns null if the parameter is absent, and the null-forgiving Remove would
            // then fail.
            db.Parametros.Remove(db.Parametros.Find("Optimizacion.Estado")!);
            db.SaveChanges();
        }

        // De noche, un lote de uno por vuelta hasta terminar (si el de fondo lo tiene, se espera).
        var av = OptimizadorEspacio.ConvertirLote(baseDatos, 1, ahora: new DateTime(2024, 9, 1, 22, 0, 0));
        // The 50-round cap makes a conversion that never finishes fail the assertion instead of
        // hanging the test.
        for (var vueltas = 0; !av.Terminada && vueltas < 50; vueltas++)
            av = OptimizadorEspacio.ConvertirLote(baseDatos, 1, ahora: new DateTime(2024, 9, 1, 22, 0, 0));

        Assert.True(av.Terminada && av.Ahorro > 0 && OptimizadorEspacio.Terminada(baseDatos));
        using (var db = EmpresaDbContext.Crear(baseDatos))
            Assert.All(db.Xmls.ToList(), x => Assert.True(AlmacenXml.EsOptimizado(x.Contenido)));
        // Each result is compared against the bytes sealed before loading, not against anything
        // read back from the database.
        Assert.All(cfdis, c => Assert.Equal(c.Xml, ServicioConsultas.XmlOriginal(baseDatos, c.Uuid)));
        Assert.False(e.Datos("descargas", "Optimizacion").GetProperty("activa").GetBoolean());
    }
}
