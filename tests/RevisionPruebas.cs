/*
 * Checks the findings from the conciliation page after loading CFDI. It covers seal checking on
 * load and the later re-check of a SAT seal left pending. It also covers the rebuild of detail
 * rows when a company is opened while they are missing or Detalle.Version differs. Hallazgos turns
 * the reply into (uuid, regla) pairs.
 */
using Core.Storage.Empresa;
using Core.Storage.General;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Pruebas;

/// <summary>La revisión de cada CFDI al cargarlo y lo que se vuelve a revisar después: sellos y detalle.</summary>
public class RevisionPruebas
{
    private const string Rfc = "REV010101AAA";

    [Fact]
    public void Un_sello_bueno_pasa_y_un_importe_cambiado_no()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var carpeta = Cfdis.Carpeta();
        var buena = Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 1000m, new DateTime(2024, 4, 1)));
        // A 3.3 invoice with a good seal must pass just like a 4.0 one.
        var vieja = Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 1000m, new DateTime(2024, 4, 1), version: "3.3"));
        // Total is changed after sealing, so the seal no longer matches the content and
        // SelloNoCoincide is expected.
        var cambiada = Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 1000m, new DateTime(2024, 4, 2))).Cambiado("Total=\"1160.00\"", "Total=\"1116.00\"");
        buena.En(carpeta, "buena.xml");
        vieja.En(carpeta, "vieja.xml");
        cambiada.En(carpeta, "cambiada.xml");

        e.Cargar(carpeta);

        var hallazgos = Hallazgos(e);
        Assert.DoesNotContain(hallazgos, h => h.Uuid == buena.Uuid || h.Uuid == vieja.Uuid);
        Assert.Contains((cambiada.Uuid, "SelloNoCoincide"), hallazgos);
    }

    [Fact]
    public void El_sello_del_SAT_pendiente_se_revisa_cuando_llega_su_certificado_y_abrir_rehace_el_detalle()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var baseDatos = e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;
        var carpeta = Cfdis.Carpeta();
        // Stamped with a certificate the program does not have, so the SAT seal cannot be checked
        // on load.
        var cfdi = Cfdis.Sellar(Cfdis.Factura("PRO010101AAA", Rfc, 700m, new DateTime(2024, 4, 3)), timbradoConocido: false);
        cfdi.En(carpeta, "a.xml");
        e.Cargar(carpeta);
        Assert.Contains((cfdi.Uuid, "SelloSatPendiente"), Hallazgos(e));

        // Otro equipo ya bajó el certificado de timbrado a la base general.
        using (var g = GeneralDbContext.Crear())
        {
            g.CertificadosTimbrado.Add(new CertificadoTimbrado { NoCertificado = Cfdis.NoCertificadoSatNuevo, Contenido = Cfdis.CertificadoSatNuevo, FechaAlta = DateTime.Now });
            g.SaveChanges();
        }
        // ActualizarCsd re-checks the one pending seal against the new certificate and clears its
        // finding.
        Assert.Equal(1, e.Datos("descargas", "ActualizarCsd").GetProperty("revisados").GetInt32());
        Assert.DoesNotContain(Hallazgos(e), h => h.Uuid == cfdi.Uuid);

        // Un XML que se guardó sin su detalle (una carga cortada o de una versión anterior) se rehace al abrir.
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // Deletes the detail rows and the version marker, leaving only the stored XML.
            db.Conceptos.RemoveRange(db.Conceptos.Where(c => c.Uuid == cfdi.Uuid));
            db.Encabezados.RemoveRange(db.Encabezados.Where(c => c.Uuid == cfdi.Uuid));
            db.Parametros.RemoveRange(db.Parametros.Where(p => p.Clave == "Detalle.Version"));
            db.SaveChanges();
        }
        // Opening the company again is what triggers the rebuild.
        e.Empresa(Rfc);
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            Assert.Equal(Cfdis.NoCertificadoSatNuevo, db.Encabezados.AsNoTracking().Single(x => x.Uuid == cfdi.Uuid).NoCertificadoSat);
            Assert.Equal(700m, db.Conceptos.AsNoTracking().Single(x => x.Uuid == cfdi.Uuid).Importe);
            // Lo sacado con una versión anterior de la regla también se rehace.
            db.Conceptos.Single(x => x.Uuid == cfdi.Uuid).Importe = 1m;
            // A version of "0" differs from the current one, so the next open recomputes the
            // tampered amount back to 700.
            db.Parametros.Single(p => p.Clave == "Detalle.Version").Valor = "0";
            db.SaveChanges();
        }
        e.Empresa(Rfc);
        using (var db = EmpresaDbContext.Crear(baseDatos))
            Assert.Equal(700m, db.Conceptos.AsNoTracking().Single(x => x.Uuid == cfdi.Uuid).Importe);
    }

    /// <summary>
    /// The rule is nullable because it is read straight from the JSON.
    /// </summary>
    private static List<(Guid Uuid, string? Regla)> Hallazgos(Escenario e) => e.Datos("conciliacion", "Hallazgos").EnumerateArray()
        .Select(h => (Guid.Parse(h.GetProperty("uuid").GetString()!), h.GetProperty("regla").GetString())).ToList();
}
