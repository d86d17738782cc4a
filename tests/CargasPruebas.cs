/*
 * Tests loading files through the "cargas" bridge object the page uses: a mixed folder with a ZIP,
 * a load that has to wait for the per-company lock and is then cancelled, and a refusal when the
 * active period is closed. Each test enters an Escenario, creates a company, writes sealed CFDIs
 * with Cfdis into a fresh folder, and reads the results through the Datos and Llamar calls of
 * Escenario.
 */
using System.IO.Compression;
using System.Text.Json;
using Core.Storage;
using Xunit;

namespace Pruebas;

/// <summary>L1 y L3: cargar carpetas, archivos y ZIP por la página, y lo que queda anotado.</summary>
public class CargasPruebas
{
    /// <summary>
    /// The RFC the test company is created with; the issued and received invoices use it as issuer
    /// or receiver.
    /// </summary>
    private const string Rfc = "CAR010101AAA";

    [Fact]
    public void Una_carpeta_con_zip_cuenta_nuevos_duplicados_rechazados_e_ignorados()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var carpeta = Cfdis.Carpeta();
        // The same sealed invoice is written under two names, so one copy counts as new and the
        // other as a duplicate.
        var emitida = Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 1000m, new DateTime(2024, 3, 1)));
        emitida.En(carpeta, "a.xml");
        emitida.En(carpeta, "b-copia.xml");
        // An XML file that is not a CFDI ends up rejected, and its reason is checked below. The
        // .txt file ends up ignored.
        File.WriteAllText(Path.Combine(carpeta, "c-otro.xml"), "<Factura/>");
        File.WriteAllText(Path.Combine(carpeta, "d-leeme.txt"), "hola");
        // The received invoice exists only inside e.zip, so it is counted as new only if the
        // entries of the ZIP are read.
        var recibida = Cfdis.Sellar(Cfdis.Factura("PRO010101AAA", Rfc, 500m, new DateTime(2024, 3, 2)));
        using (var zip = ZipFile.Open(Path.Combine(carpeta, "e.zip"), ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("recibida.xml").Open())
            s.Write(recibida.Xml, 0, recibida.Xml.Length);

        // Los diálogos de carpeta y de archivos, cancelados, no eligen nada.
        e.Ventana.Respuesta = System.Windows.Forms.DialogResult.Cancel;
        // With Cancel as the dialog answer, the folder picker returns JSON null and the file
        // picker returns an empty array.
        Assert.Equal(JsonValueKind.Null, e.Datos("cargas", "ElegirCarpeta").ValueKind);
        Assert.Equal(0, e.Datos("cargas", "ElegirArchivos").GetArrayLength());

        var r = e.Cargar(carpeta);

        // Worked counts: 5 files; new 2 (a.xml and the zipped received invoice), duplicates 1
        // (b-copia.xml), rejected 1 (c-otro.xml), ignored 1 (d-leeme.txt).
        Assert.Equal((5, 2, 1, 1, 1), (r.GetProperty("archivos").GetInt32(), r.GetProperty("nuevos").GetInt32(),
            r.GetProperty("duplicados").GetInt32(), r.GetProperty("rechazados").GetInt32(), r.GetProperty("ignorados").GetInt32()));
        var lote = r.GetProperty("loteId").GetInt32();
        Assert.Contains(e.Datos("cargas", "Lotes").EnumerateArray(), l => l.GetProperty("id").GetInt32() == lote);
        // Archivos called with the batch id and true returns entries carrying a motivo, including
        // the version message for c-otro.xml.
        var problemas = e.Datos("cargas", "Archivos", lote, true).EnumerateArray().ToList();
        Assert.Contains(problemas, a => a.GetProperty("motivo").GetString() == "No es un CFDI versión 3.3 ni 4.0.");
    }

    [Fact]
    public void La_carga_espera_a_la_que_corre_y_cancelada_no_guarda_nada()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        // The company's database name is needed to take the load lock on that database's own
        // connection string.
        var baseDatos = e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;
        var carpeta = Cfdis.Carpeta();
        Cfdis.Sellar(Cfdis.Factura(Rfc, "CLI010101AAA", 10m, new DateTime(2024, 3, 5))).En(carpeta, "a.xml");

        // Otra carga de la misma empresa tiene su turno: ésta espera (sp_getapplock con espera).
        using (TurnoSql.Tomar(ConfiguracionSql.CadenaEmpresa(baseDatos), "XMLAuditorPro.Carga", TimeSpan.Zero))
        {
            // Started while the lock is taken, the load cannot proceed. The half-second pause
            // gives it time to reach the wait.
            e.Datos("cargas", "Iniciar", JsonSerializer.Serialize(new[] { carpeta }));
            Thread.Sleep(500);
            Assert.False(e.Datos("cargas", "Avance").GetProperty("terminado").GetBoolean());
            // A second Iniciar while one load is still running is refused with ok false.
            Assert.False(e.Llamar("cargas", "Iniciar", JsonSerializer.Serialize(new[] { carpeta })).GetProperty("ok").GetBoolean());
            e.Datos("cargas", "Cancelar");
        }
        // Leaving the using block releases the lock. The cancelled load then finishes, and
        // Terminar collects its summary.
        var r = e.Terminar("cargas");

        Assert.True(r.GetProperty("cancelada").GetBoolean());
        Assert.Equal(0, r.GetProperty("nuevos").GetInt32());
        // Terminar calls Olvidar after reading the result, so Avance then has nothing to report
        // and returns null.
        Assert.Equal(JsonValueKind.Null, e.Datos("cargas", "Avance").ValueKind);
    }

    [Fact]
    public void Un_periodo_cerrado_no_deja_cargar()
    {
        using var e = new Escenario().Entrar();
        var id = e.Empresa("CER010101AAA");
        // After opening a new period and reopening the company by its id, the active period is
        // closed, as the error below shows.
        e.Datos("empresas", "AbrirPeriodoNuevo", id);
        e.Datos("empresas", "Abrir", id);

        // The folder is empty. The refusal comes before any file is read.
        var r = e.Llamar("cargas", "Iniciar", JsonSerializer.Serialize(new[] { Cfdis.Carpeta() }));

        Assert.Contains("está cerrado", r.GetProperty("error").GetString());
    }
}
