using System.Text.Json;
using Core.Storage;
using UI.Bridge;
using Xunit;

namespace Pruebas;

/// <summary>Q1 a Q7: enlazar una empresa con CONTPAQi y su ADD, leer, mandar y revisar, por la página.</summary>
public class ContpaqiPruebas
{
    private const string Rfc = "CPQ010101AAA";

    private static List<JsonElement> Lista(JsonElement e) => e.EnumerateArray().ToList();

    [Fact]
    public void Bases_muestra_el_add_con_su_contabilidad_y_configurar_lo_enlaza()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);

        var add = Lista(e.Datos("contpaqi", "Bases")).Single(b => b.GetProperty("base").GetString() == ct.Enlace);
        Assert.Equal((Rfc, "Contabilidad", ct.Ct), (add.GetProperty("rfc").GetString(), add.GetProperty("sistemas").GetString(),
            add.GetProperty("basesContabilidad")[0].GetString()));

        e.Datos("contpaqi", "Configurar", id, ct.Ct);
        Assert.Equal(ct.Ct, e.Datos("contpaqi", "Enlaces", id)[0].GetString());
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace, ct.Ct }));
        // La base de Contabilidad lleva al mismo ADD por su GuidDSL: cuenta como el mismo enlace.
        Assert.Equal(new[] { ct.Enlace }, Lista(e.Datos("contpaqi", "Enlaces", id)).Select(x => x.GetString()));
        Assert.Equal(ct.Enlace, e.Datos("empresas", "Activa").GetProperty("baseContabilidad").GetString());
    }

    [Fact]
    public void Un_add_de_otro_rfc_no_se_enlaza()
    {
        var ajeno = new EmpresaCt("OTR010101AAA");
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);

        var r = e.Llamar("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ajeno.Ct }));

        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Contains("OTR010101AAA", r.GetProperty("error").GetString());
    }

    [Fact]
    public void Lectura_y_envio_guardan_lo_que_se_configura()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));

        e.Datos("contpaqi", "ConfigurarLectura", id, ct.Enlace, false, "2024-02-01");
        e.Datos("contpaqi", "ConfigurarEnvio", id, ct.Enlace, true, "todo");

        var lectura = e.Datos("contpaqi", "Lectura", id, ct.Enlace);
        Assert.Equal((true, "2024-02-01"), (lectura.GetProperty("decidido").GetBoolean(), lectura.GetProperty("desde").GetString()![..10]));
        var envio = e.Datos("contpaqi", "Envio", id, ct.Enlace);
        Assert.True(envio.GetProperty("activo").GetBoolean() && envio.GetProperty("todo").GetBoolean() && envio.GetProperty("sePuedeEscribir").GetBoolean());
        Assert.Equal("Contabilidad", envio.GetProperty("sistemas").GetString());
    }

    [Fact]
    public void Estado_pide_la_primera_lectura_y_dice_la_regla_del_add()
    {
        var ct = new EmpresaCt(Rfc);
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));

        var estado = e.Datos("contpaqi", "Estado");

        Assert.True(estado.GetProperty("enlazada").GetBoolean() && estado.GetProperty("hayProblema").GetBoolean());
        var envio = estado.GetProperty("envios")[0];
        Assert.True(envio.GetProperty("existe").GetBoolean() && envio.GetProperty("lecturaPendiente").GetBoolean());
        Assert.StartsWith("Contabilidad: se le manda todo", envio.GetProperty("regla").GetString());
        Assert.Equal("lectura", e.Datos("contpaqi", "SincronizarAhora").GetString());
    }

    [Fact]
    public void Adds_lista_el_add_en_uso_y_una_base_que_falta_se_ignora()
    {
        var ct = new EmpresaCt(Rfc);
        var falta = "ctFalta_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        EmpresaCt.Sql("GeneralesSQL", "INSERT INTO dbo.\"ListaEmpresas\" VALUES ('Empresa que ya no está', @p0)", falta);
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));

        var inventario = e.Datos("contpaqi", "Adds");
        var add = Lista(inventario.GetProperty("adds")).Single(a => a.GetProperty("guid").GetGuid() == ct.Add);
        Assert.Equal("Contabilidad: " + ct.Ct, add.GetProperty("usanHoy")[0].GetString());
        Assert.StartsWith(Rfc, add.GetProperty("enlazadoA")[0].GetString());
        Assert.Contains(Lista(inventario.GetProperty("fallas")), f => f.GetProperty("base").GetString() == falta && f.GetProperty("noExiste").GetBoolean());

        inventario = e.Datos("contpaqi", "IgnorarBase", "Contabilidad", falta, true);

        Assert.Empty(Lista(inventario.GetProperty("fallas")));
        Assert.Contains("Contabilidad|" + falta, Lista(inventario.GetProperty("ignoradas")).Select(x => x.GetString()));
        Assert.Equal("En uso", Lista(e.Datos("contpaqi", "Adds").GetProperty("adds")).Single(a => a.GetProperty("guid").GetGuid() == ct.Add).GetProperty("estado").GetString());
    }

    /// <summary>Espera a que termine la tarea de CONTPAQi; falla con su error.</summary>
    private static JsonElement Esperar(Escenario e)
    {
        for (var t = 0; t < 600; t++, Thread.Sleep(100))
            if (e.Datos("contpaqi", "Avance") is { ValueKind: JsonValueKind.Object } foto && foto.GetProperty("terminado").GetBoolean())
            {
                e.Datos("contpaqi", "Olvidar");
                return foto.GetProperty("error").ValueKind == JsonValueKind.String
                    ? throw new InvalidOperationException(foto.GetProperty("error").GetString())
                    : foto.GetProperty("resultado");
            }
        throw new TimeoutException();
    }

    private static string BaseDatos(Escenario e) => e.Datos("empresas", "Activa").GetProperty("baseDatos").GetString()!;

    [Fact]
    public void La_lectura_espera_su_turno_y_cancelada_no_trae_nada()
    {
        var ct = new EmpresaCt(Rfc);
        ct.Documento(Guid.NewGuid(), DateTime.Today, System.Text.Encoding.UTF8.GetBytes("<cfdi/>"));
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));

        // Otra computadora tiene el turno de CONTPAQi de esta empresa: la lectura lo espera.
        using (TurnoSql.Tomar(ConfiguracionSql.CadenaEmpresa(BaseDatos(e)), "XMLAuditorPro.Contpaqi", TimeSpan.Zero))
        {
            e.Datos("contpaqi", "IniciarLectura");
            Thread.Sleep(500);
            var foto = e.Datos("contpaqi", "Avance");
            Assert.False(foto.GetProperty("terminado").GetBoolean());
            Assert.StartsWith("Esperando", foto.GetProperty("texto").GetString());
            Assert.Equal("ocupado", e.Datos("contpaqi", "IniciarEnvio").GetString());
            e.Datos("contpaqi", "Cancelar");
        }

        Assert.Throws<InvalidOperationException>(() => Esperar(e));
        Assert.Equal(JsonValueKind.Null, e.Datos("contpaqi", "Avance").ValueKind);
        Assert.True(e.Datos("contpaqi", "Estado").GetProperty("envios")[0].GetProperty("lecturaPendiente").GetBoolean());
    }

    [Fact]
    public void El_programador_sincroniza_y_copia_lo_cancelado_en_comercial()
    {
        var ct = new EmpresaCt(Rfc, conComercial: true);
        var uuid = Guid.NewGuid();
        EmpresaCt.Sql(ct.Comercial!, "INSERT INTO dbo.\"admDocumentosModelo\" VALUES (4, 'Factura')");
        EmpresaCt.Sql(ct.Comercial!, "INSERT INTO dbo.\"admDocumentos\" VALUES (7, 'A', 15, '2024-03-01', 1)");
        EmpresaCt.Sql(ct.Comercial!, "INSERT INTO dbo.\"admFoliosDigitales\" VALUES (4, 7, @p0)", uuid.ToString().ToUpperInvariant());
        using var e = new Escenario().Entrar();
        var id = e.Empresa(Rfc);
        e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));
        e.Datos("contpaqi", "IniciarLectura");
        Assert.Equal(0, Esperar(e).GetProperty("enAdd").GetInt32());

        Assert.True(ContpaqiBridge.IntentarSincronizar());
        Esperar(e);

        Assert.Equal("Factura A-15|True", EmpresaCt.Valor(BaseDatos(e),
            "SELECT \"Documento\" || '|' || CASE WHEN \"Cancelado\" THEN 'True' ELSE 'False' END FROM \"Contpaqi\".\"EstatusSistemas\" WHERE \"Uuid\" = @p0 AND \"Sistema\" = 'Comercial'", uuid));
        var vuelta = e.Datos("contpaqi", "Estado").GetProperty("ultimaVuelta");
        Assert.Equal("Falta que un administrador autorice mandar a CONTPAQi.", vuelta.GetProperty("detenida").GetString());
    }

    [Fact]
    public void Con_contpaqi_en_otro_servidor_la_poliza_se_copia_al_espejo()
    {
        var ct = new EmpresaCt(Rfc);
        Guid deLaPoliza = Guid.NewGuid(), deUnMovimiento = Guid.NewGuid();
        ct.Poliza(deLaPoliza, deUnMovimiento);
        using var e = new Escenario().Entrar();
        // El mismo PostgreSQL con otro nombre: la instancia SQLEXPRESS que anuncia el SQL Server Browser.
        e.Datos("app", "ProbarYGuardarConexion", Base.Servidor, "sa", "sa", true, @"localhost\SQLEXPRESS", "sa", "sa");
        try
        {
            var id = e.Empresa(Rfc);
            e.Datos("contpaqi", "ConfigurarEnlaces", id, JsonSerializer.Serialize(new[] { ct.Enlace }));
            e.Datos("contpaqi", "IniciarLectura");
            Esperar(e);

            Assert.Equal("iniciada", e.Datos("contpaqi", "SincronizarAhora").GetString());
            Esperar(e);

            foreach (var uuid in new[] { deLaPoliza, deUnMovimiento })
                Assert.Equal("Diario 25 · 03/2024", EmpresaCt.Valor(BaseDatos(e), "SELECT \"Texto\" FROM \"Contpaqi\".\"Polizas\" WHERE \"Uuid\" = @p0", uuid));
        }
        finally
        {
            ConfiguracionConexionSql.OlvidarContpaqi();
        }
    }
}
