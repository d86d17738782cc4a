/*
 * Loads two payroll receipts and two retention CFDI, one issued and one received, from a single
 * folder. It then checks the payroll summary for the year and the retention queries by direction
 * and year.
 */
using Xunit;

namespace Pruebas;

/// <summary>N1 y N2: la nómina timbrada y las retenciones, con sus importes como los guarda la carga.</summary>
public class NominaPruebas
{
    private const string Rfc = "NOM010101AAA", Empleado = "EMPE800101AB1";

    [Fact]
    public void La_nomina_del_anio_y_las_retenciones_suman_lo_que_traen_los_xml()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var carpeta = Cfdis.Carpeta();
        // Two receipts in June with 10000 and 1500 each give the expected 2 receipts, 3000 (2 ×
        // 1500) and 17000 (2 × 10000 − 3000).
        Cfdis.Sellar(Cfdis.Nomina(Rfc, Empleado, 10000m, 1500m, new DateTime(2024, 6, 15))).En(carpeta, "n1.xml");
        Cfdis.Sellar(Cfdis.Nomina(Rfc, Empleado, 10000m, 1500m, new DateTime(2024, 6, 30))).En(carpeta, "n2.xml");
        // The company is the issuer here, so this retention appears among the issued ones for
        // 2024.
        Cfdis.Retencion("1.0", Rfc, "SOC010101AAA", 2024, 5000m, 500m, new DateTime(2025, 1, 10)).En(carpeta, "r1.xml");
        // The company is the receiver here, in the 2.0 format; its reply and saved copy are
        // checked at the end.
        var recibida = Cfdis.Retencion("2.0", "BAN010101AAA", Rfc, 2024, 8000m, 160m, new DateTime(2025, 1, 20));
        recibida.En(carpeta, "r2.xml");
        var r = e.Cargar(carpeta);
        // All four files are counted as new.
        Assert.Equal(4, r.GetProperty("nuevos").GetInt32());

        var nomina = e.Datos("nomina", "Revisar", "2024");
        // Single holds only because both receipts fall in June.
        var junio = nomina.GetProperty("meses").EnumerateArray().Single();
        Assert.Equal((6, 2, 3000m, 17000m), (junio.GetProperty("mes").GetInt32(), junio.GetProperty("recibos").GetInt32(),
            junio.GetProperty("isrRetenido").GetDecimal(), junio.GetProperty("neto").GetDecimal()));
        Assert.Equal(Empleado, nomina.GetProperty("empleados").EnumerateArray().Single().GetProperty("rfc").GetString());

        var emitidas = e.Datos("retenciones", "Consultar", true, "2024").EnumerateArray().Single();
        Assert.Equal(("SOC010101AAA", 500m), (emitidas.GetProperty("rfcContraparte").GetString(), emitidas.GetProperty("isr").GetDecimal()));
        var fila = e.Datos("retenciones", "Consultar", false, "").EnumerateArray().Single();
        Assert.Equal(("2.0", 160m), (fila.GetProperty("version").GetString(), fila.GetProperty("totalRetenido").GetDecimal()));
        // Neither retention is for 2023, so that year is empty.
        Assert.Empty(e.Datos("retenciones", "Consultar", true, "2023").EnumerateArray());
        // El XML se entrega tal como llegó; aquí no hay Bloc de notas que abra la copia.
        Assert.False(e.Llamar("retenciones", "VerXml", recibida.Uuid.ToString()).GetProperty("ok").GetBoolean());
        // Even though opening the file fails, the copy in the Ver temporary folder must match the
        // loaded bytes exactly.
        Assert.Equal(recibida.Xml, File.ReadAllBytes(Path.Combine(UI.ArchivosTemporales.Carpeta("Ver"), recibida.Uuid + ".xml")));
    }
}
