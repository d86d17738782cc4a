/*
 * Tests the company bridge through the page objects in Escenario and writes rows straight into
 * company databases only where a test needs data the bridge does not create. Each test logs in and
 * opens a company under its own RFC. It then checks the JSON replies for registering, renaming,
 * opening a new period, and listing, backing up and restoring, plus the error text when a call is
 * repeated or mismatched. Factura and Comprobantes work on the database name taken from the Activa
 * reply.
 */
using Core.Storage.Empresa;
using Xunit;

namespace Pruebas;

/// <summary>Empresas por su puente: alta, apertura, periodo nuevo, respaldo y restauración.</summary>
public class EmpresasPruebas
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Base.Conectar runs before each one.
    /// </summary>
    public EmpresasPruebas() => Base.Conectar();

    /// <summary>Una factura PPD sin complemento (queda pendiente) del emisor dado.</summary>
    private static Guid Factura(string baseDatos, string nombreEmisor)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var lote = new Lote { Fecha = DateTime.Now, Usuario = "prueba", Origen = OrigenLote.Manual };
        db.Lotes.Add(lote);
        // The batch is saved first so EF Core fills in its Id, which the comprobante then uses as
        // LoteId.
        db.SaveChanges();
        var uuid = Guid.NewGuid();
        // PPD with no payment complement is the case that counts as pending, so AbrirPeriodoNuevo
        // has one invoice to carry over.
        db.Comprobantes.Add(new Comprobante
        {
            Uuid = uuid, Version = "4.0", Tipo = "I", Emitido = true, RfcEmisor = "X", NombreEmisor = nombreEmisor,
            RfcReceptor = "BBB010101BBB", NombreReceptor = "Cliente", Fecha = DateTime.Today, FechaTimbrado = DateTime.Today,
            SubTotal = 100m, Total = 116m, MetodoPago = "PPD", FormaPago = "99", SelloUltimos8 = "12345678", LoteId = lote.Id,
        });
        db.SaveChanges();
        return uuid;
    }

    /// <summary>
    /// Counts every comprobante in the database; the restore test compares this count before and
    /// after.
    /// </summary>
    private static int Comprobantes(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        return db.Comprobantes.Count();
    }

    [Fact]
    public void Alta_crea_su_base_y_Abrir_la_deja_activa_con_su_razon_social_y_su_nombre_en_XML()
    {
        using var e = new Escenario().Entrar();
        // A distinct RFC per test makes Empresa register a fresh company instead of reusing one
        // that another test left behind.
        var id = e.Empresa("EAL010101AA1", "ALTA DE PRUEBA");
        var activa = e.Datos("empresas", "Activa");
        Assert.Equal(id, activa.GetProperty("id").GetInt32());
        var baseDatos = activa.GetProperty("baseDatos").GetString()!;
        // The issuer name deliberately differs from the razón social, so the NombreEnXml check
        // later shows the name comes from the stored invoice and survives the rename.
        Factura(baseDatos, "Alta de Prueba SA");

        e.Datos("empresas", "CambiarRazonSocial", id, "ALTA RENOMBRADA");
        Assert.Equal("ALTA RENOMBRADA", e.Datos("empresas", "Activa").GetProperty("razonSocial").GetString());
        Assert.Equal("Alta de Prueba SA", e.Datos("empresas", "NombreEnXml", id).GetString());
        // Llamar is used instead of Datos because this reply must have ok false, and Datos would
        // throw on it.
        Assert.Contains("ya está dada de alta", e.Llamar("empresas", "Alta", "EAL010101AA1", "OTRA").GetProperty("error").GetString());
    }

    [Fact]
    public void El_periodo_nuevo_cierra_el_anterior_y_se_lleva_la_factura_pendiente()
    {
        using var e = new Escenario().Entrar();
        var id = e.Empresa("EPN010101AA1");
        var anterior = e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;
        var pendiente = Factura(anterior, "Emisor");
        using (var db = EmpresaDbContext.Crear(anterior))
        {
            // Seeds an XML for the pending invoice so the new period can be checked to receive the
            // same bytes.
            db.Xmls.Add(new XmlComprobante { Uuid = pendiente, Contenido = [1, 2, 3], Huella = new byte[32] });
            db.SaveChanges();
        }

        var hecho = e.Datos("empresas", "AbrirPeriodoNuevo", id);
        Assert.Equal(1, hecho.GetProperty("facturasCopiadas").GetInt32());
        var nueva = hecho.GetProperty("nueva");
        Assert.Equal(nueva.GetProperty("id").GetInt32(), e.Datos("empresas", "Activa").GetProperty("id").GetInt32());
        using (var db = EmpresaDbContext.Crear(nueva.GetProperty("baseDatos").GetString()!))
        {
            // CopiadoDe holds the name of the database the invoice came from.
            Assert.Equal(anterior, db.Comprobantes.Single(c => c.Uuid == pendiente).CopiadoDe);
            Assert.Equal([1, 2, 3], db.Xmls.Single(x => x.Uuid == pendiente).Contenido);
        }
        Assert.True(e.Datos("empresas", "Listar").EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id).GetProperty("cerrada").GetBoolean());
        // Once the old period is closed, opening a new one from the same id is refused.
        Assert.Contains("ya está cerrado", e.Llamar("empresas", "AbrirPeriodoNuevo", id).GetProperty("error").GetString());
    }

    [Fact]
    public void Un_respaldo_se_lista_y_al_restaurarlo_vuelven_las_filas_de_la_empresa()
    {
        using var e = new Escenario().Entrar();
        var id = e.Empresa("ERS010101AA1");
        var baseDatos = e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;
        Factura(baseDatos, "Antes del respaldo");
        var antes = Comprobantes(baseDatos);

        // Backing up by RFC returns one entry per database, the general XMLAuditorPro first and
        // the company's second, which is why index 1 is used for the file.
        var hechos = e.Datos("empresas", "Respaldar", "ERS010101AA1").EnumerateArray().ToList();
        Assert.Equal(["XMLAuditorPro", baseDatos], hechos.Select(h => h.GetProperty("baseDatos").GetString()));
        var archivo = hechos[1].GetProperty("archivo").GetString()!;
        // Backslashes are turned into '/' so File.Exists works where '/' is the separator.
        Assert.True(File.Exists(archivo.Replace('\\', '/')));

        var disponible = e.Datos("empresas", "RespaldosDisponibles", id).EnumerateArray().First();
        Assert.True(disponible.GetProperty("delPrograma").GetBoolean());
        Assert.True(disponible.GetProperty("existe").GetBoolean());

        // This invoice is added after the backup, so a correct restore brings the count back to
        // antes.
        Factura(baseDatos, "Después del respaldo");
        var hecha = e.Datos("empresas", "Restaurar", id, disponible.GetProperty("archivo").GetString());
        Assert.Equal(baseDatos, hecha.GetProperty("baseDatos").GetString());
        Assert.Equal(antes, Comprobantes(baseDatos));
        // Restaurar also saves the current state first and reports that file in respaldoPrevio.
        Assert.True(File.Exists(hecha.GetProperty("respaldoPrevio").GetString()!.Replace('\\', '/')));
        // The general database's backup file is rejected when restoring onto this company.
        Assert.Contains("Ese respaldo es de la base XMLAuditorPro,", e.Llamar("empresas", "Restaurar", id, hechos[0].GetProperty("archivo").GetString()).GetProperty("error").GetString());
    }
}
