/*
 * Exercises the reconciliation page end to end. Each test signs CFDIs with Cfdis, writes them into
 * a folder and loads that folder through an Escenario. It then reads the page's JSON answers from
 * e.Datos. The first test covers invoice balances and states, the dashboard's year filter, the
 * review lists, a captured payment date, and viewing and saving the XML. The second checks that a
 * load of more than five hundred PPD invoices is reconciled in full.
 */
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace Pruebas;

/// <summary>R1 a R5: el tablero, las facturas con su saldo, las revisiones y lo que se captura.</summary>
public class ConciliacionPruebas
{
    /// <summary>
    /// Issuer and receiver shared by every CFDI in the first test, so the payments and credit notes
    /// relate to the same parties as the invoices.
    /// </summary>
    private const string Rfc = "CON010101AAA", Cliente = "CLI020202BBB";

    [Fact]
    public void El_complemento_salda_su_factura_y_las_revisiones_hallan_lo_que_no_cuadra()
    {
        using var e = new Escenario().Entrar();
        e.Empresa(Rfc);
        var carpeta = Cfdis.Carpeta();
        var fecha = new DateTime(2024, 5, 2, 10, 0, 0);
        var pagada = Cfdis.Sellar(Cfdis.Factura(Rfc, Cliente, 1000m, fecha, metodo: "PPD", forma: "99"));
        var pendiente = Cfdis.Sellar(Cfdis.Factura(Rfc, Cliente, 2000m, fecha, metodo: "PPD", forma: "99"));
        // The asserted balances are 1.16 times the amounts given to Cfdis.Factura. A paid 1000
        // reaches a saldo of 0, and an unpaid 2000 keeps 2320. So this payment of 1160 settles the
        // first invoice exactly.
        var pago = Cfdis.Sellar(Cfdis.Pago(Rfc, Cliente, fecha.AddDays(3), (pagada.Uuid, 1, 1160m, 1160m)));
        // Points at a random UUID that no loaded invoice has, which is what must place it under
        // PagosHuerfanos.
        var pagoHuerfano = Cfdis.Sellar(Cfdis.Pago(Rfc, Cliente, fecha.AddDays(3), (Guid.NewGuid(), 1, 500m, 500m)));
        // A 3000 credit note related to the 2000 invoice credits more than was invoiced, so it
        // must appear in NotasNoCuadran with an over-credit problem.
        var notaDeMas = Cfdis.Sellar(Cfdis.Factura(Rfc, Cliente, 3000m, fecha.AddDays(1), tipo: "E").Relacionar("01", pendiente.Uuid));
        var notaHuerfana = Cfdis.Sellar(Cfdis.Factura(Rfc, Cliente, 100m, fecha.AddDays(1), tipo: "E").Relacionar("01", Guid.NewGuid()));
        // Each file is named after its UUID, so no CFDI overwrites another in the folder.
        foreach (var c in new[] { pagada, pendiente, pago, pagoHuerfano, notaDeMas, notaHuerfana }) c.En(carpeta, c.Uuid + ".xml");
        e.Cargar(carpeta);

        var facturas = Facturas(e);
        Assert.Equal(("Pagada", 0m), (facturas[pagada.Uuid].GetProperty("estado").GetString(), facturas[pagada.Uuid].GetProperty("saldo").GetDecimal()));
        Assert.Equal(("SinComplemento", 2320m), (facturas[pendiente.Uuid].GetProperty("estado").GetString(), facturas[pendiente.Uuid].GetProperty("saldo").GetDecimal()));
        // El tablero muestra solo el ejercicio en curso, salvo que se pida toda la historia.
        Assert.Equal(0, e.Datos("conciliacion", "Tablero", true).GetProperty("facturasPpd").GetInt32());
        // The filter change persists for the next Tablero call. The invoices are dated in a past
        // year, which is why the PPD count goes from 0 to 2.
        e.Datos("conciliacion", "SoloEjercicioActual", false);
        Assert.Equal(2, e.Datos("conciliacion", "Tablero", true).GetProperty("facturasPpd").GetInt32());
        // Detalle of the paid invoice lists exactly the one payment loaded for it, and Validacion
        // answers with a JSON object.
        Assert.Equal(1, e.Datos("conciliacion", "Detalle", pagada.Uuid.ToString()).GetProperty("pagos").GetArrayLength());
        Assert.Equal(JsonValueKind.Object, e.Datos("conciliacion", "Validacion", pagada.Uuid.ToString()).ValueKind);

        Assert.Contains(e.Datos("conciliacion", "NotasNoCuadran").EnumerateArray(), n => Uuid(n) == notaDeMas.Uuid
            && n.GetProperty("problemas").EnumerateArray().Any(m => m.GetString()!.Contains("se acreditó de más")));
        Assert.Contains(e.Datos("conciliacion", "NotasHuerfanas").EnumerateArray(), n => Uuid(n) == notaHuerfana.Uuid);
        Assert.Contains(e.Datos("conciliacion", "PagosHuerfanos").EnumerateArray(), p => Guid.Parse(p.GetProperty("uuidComplemento").GetString()!) == pagoHuerfano.Uuid);
        Assert.Empty(e.Datos("conciliacion", "DiferenciasSistemas").EnumerateArray());
        Assert.Empty(e.Datos("conciliacion", "ComprasConFacturaCancelada").EnumerateArray());

        e.Datos("conciliacion", "CapturarFechaPago", pendiente.Uuid.ToString(), "2024-06-10");
        // The invoices are read again after the capture, so the payment date's origin is now
        // reported as Confirmada.
        Assert.Equal("Confirmada", Facturas(e)[pendiente.Uuid].GetProperty("origenFecha").GetString());

        // R5: el XML se entrega tal como llegó; aquí no hay Bloc de notas que abra la copia.
        Assert.False(e.Llamar("conciliacion", "VerXml", pagada.Uuid.ToString()).GetProperty("ok").GetBoolean());
        // The copy written under the temporary Ver folder must be byte-for-byte the XML that was
        // loaded.
        Assert.Equal(pagada.Xml, File.ReadAllBytes(Path.Combine(UI.ArchivosTemporales.Carpeta("Ver"), pagada.Uuid + ".xml")));
        // The fake window answers the save dialog with Cancel, so GuardarXml returns JSON null.
        // The dialog's title is checked afterwards.
        e.Ventana.Respuesta = DialogResult.Cancel;
        Assert.Equal(JsonValueKind.Null, e.Datos("conciliacion", "GuardarXml", pagada.Uuid.ToString()).ValueKind);
        Assert.Equal("Guardar XML", e.Ventana.EsperarDialogo().Titulo);
    }

    [Fact]
    public void Mas_de_quinientas_facturas_se_concilian_en_bloque()
    {
        using var e = new Escenario().Entrar();
        e.Empresa("BLO010101AAA");
        var carpeta = Cfdis.Carpeta();
        // 501 invoices, each with its own amount (10 + i) and its own hour, so every file is a
        // distinct CFDI and all 501 count as new.
        for (var i = 0; i < 501; i++)
            Cfdis.Sellar(Cfdis.Factura("BLO010101AAA", Cliente, 10m + i, new DateTime(2024, 6, 1).AddHours(i), metodo: "PPD", forma: "99")).En(carpeta, i + ".xml");

        Assert.Equal(501, e.Cargar(carpeta).GetProperty("nuevos").GetInt32());

        var facturas = Facturas(e);
        Assert.Equal(501, facturas.Count);
        Assert.All(facturas.Values, f => Assert.Equal("SinComplemento", f.GetProperty("estado").GetString()));    }

    private static Guid Uuid(JsonElement x) => Guid.Parse(x.GetProperty("uuid").GetString()!);

    /// <summary>
    /// Keys the emitted invoices by UUID. ToDictionary throws if the page ever returns the same
    /// UUID twice.
    /// </summary>
    private static Dictionary<Guid, JsonElement> Facturas(Escenario e) =>
        e.Datos("conciliacion", "Facturas", "{\"emitido\":true}").EnumerateArray().ToDictionary(Uuid);
}
