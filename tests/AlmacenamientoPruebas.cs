/*
 * Checks the storage layer against the server that Base.Conectar stores as the program's
 * connection. One test migrates the general database and a company database, saves a Lote and then
 * a Comprobante tied to it, and reads the amounts back through a new context. The other test shows
 * that a named TurnoSql lock makes a second taker wait until its own timeout, and that the lock is
 * free as soon as the first holder is disposed.
 */
using System.Data;
using System.Security.Cryptography;
using Core.Storage;
using Core.Storage.Empresa;
using Core.Storage.General;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Pruebas;

/// <summary>Las bases del programa sobre el sustituto de SQL Server.</summary>
public class AlmacenamientoPruebas
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the connection pointed
    /// at the test server.
    /// </summary>
    public AlmacenamientoPruebas() => Base.Conectar();

    [Fact]
    public void Migrate_crea_las_bases_y_un_comprobante_se_guarda_con_sus_importes()
    {
        const string baseEmpresa = "XMLAuditorPro_AAA010101AAA_2020";
        // Dropping the company database first means Migrate builds it from empty, whatever an
        // earlier run left behind.
        Base.Borrar(baseEmpresa);
        using (var general = GeneralDbContext.Crear()) general.Database.Migrate();
        using (var db = EmpresaDbContext.Crear(baseEmpresa)) db.Database.Migrate();

        var uuid = Guid.NewGuid();
        using (var db = EmpresaDbContext.Crear(baseEmpresa))
        {
            // The batch is saved on its own first so that lote.Id holds the key the database
            // assigned before the comprobante refers to it through LoteId.
            var lote = new Lote { Fecha = DateTime.Now, Usuario = "prueba", Origen = OrigenLote.Manual };
            db.Lotes.Add(lote);
            db.SaveChanges();
            db.Comprobantes.Add(new Comprobante
            {
                Uuid = uuid, Version = "4.0", Tipo = "I", Emitido = true, RfcEmisor = "AAA010101AAA",
                NombreEmisor = "Emisor", RfcReceptor = "BBB010101BBB", NombreReceptor = "Receptor",
                Fecha = new DateTime(2020, 5, 1), FechaTimbrado = new DateTime(2020, 5, 1, 10, 0, 0),
                SubTotal = 1000m, IvaTrasladado = 160m, Total = 1160.123456m, SelloUltimos8 = "12345678", LoteId = lote.Id,
            });
            db.SaveChanges();
        }

        using (var db = EmpresaDbContext.Crear(baseEmpresa))
        {
            // A second context with AsNoTracking returns values read from the database, not the
            // entity instance that was just saved.
            var c = db.Comprobantes.AsNoTracking().Single(x => x.Uuid == uuid);
            // Total has six decimal places (1160.123456). Equality fails if the column keeps only
            // two, because that would round the value to 1160.12.
            Assert.Equal(1160.123456m, c.Total);
            Assert.Equal(160m, c.IvaTrasladado);
            Assert.True(c.Emitido);
        }
    }

    [Fact]
    public void TurnoSql_tomado_hace_esperar_al_segundo_hasta_vencer()
    {
        var cadena = ConfiguracionSql.CadenaServidor();
        // The first holder keeps the lock for the whole block. Its own 5-second wait never comes
        // into play because nobody holds the lock yet.
        using (TurnoSql.Tomar(cadena, "Pruebas.Turno", TimeSpan.FromSeconds(5)))
        {
            var inicio = DateTime.UtcNow;
            // The same name with a 1-second wait must fail with TimeoutException while the outer
            // lock is held.
            Assert.Throws<TimeoutException>(() => TurnoSql.Tomar(cadena, "Pruebas.Turno", TimeSpan.FromSeconds(1)));
            // Elapsed time of at least 0.9 s shows the second call waited out its timeout instead
            // of failing at once. The 0.1 s margin allows for clock slack.
            Assert.True(DateTime.UtcNow - inicio >= TimeSpan.FromSeconds(0.9));
        }
        // Suelto, el siguiente lo toma al momento.
        using (TurnoSql.Tomar(cadena, "Pruebas.Turno", TimeSpan.Zero)) { }
    }
}
