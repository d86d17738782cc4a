using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Core.Consultas;
using Core.Empresas;
using Core.Seguridad;

namespace UI.Bridge;

/// <summary>Lo que llama la pantalla «Conciliación» para mostrar lo ya cargado. Trabaja sobre la empresa que esté abierta.</summary>
[ComVisible(true)]
public class ConciliacionBridge
{
    private readonly Form _ventana;
    public ConciliacionBridge(Form ventana) => _ventana = ventana;

    /// <summary>El tablero de facturas emitidas o recibidas, armado en segundo plano.</summary>
    public async Task<string> Tablero(bool emitido) => await Puente.EjecutarAsync(async () =>
    {
        // The required permission depends on whether emitted or received invoices are asked for.
        Permisos.RequerirFacturas(emitido);
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() => ServicioConsultas.Tablero(empresa.BaseDatos, emitido, Core.Sat.ServicioLista69B.Consultor()));
    }, nameof(Tablero));

    /// <summary>Guarda si la empresa trabaja solo con el ejercicio actual.</summary>
    public async Task<string> SoloEjercicioActual(bool solo) => await Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        await Task.Run(() => ServicioConsultas.GuardarSoloEjercicioActual(empresa.BaseDatos, solo));
        return null;
    }, nameof(SoloEjercicioActual));

    /// <summary>Facturas ya cargadas a la empresa que esté abierta, con sus filtros.</summary>
    public async Task<string> Facturas(string filtroJson) => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        FiltroFacturas filtro = Puente.Leer<FiltroFacturas>(filtroJson);
        // The filter has to be read first, because the permission depends on filtro.Emitido.
        Permisos.RequerirFacturas(filtro.Emitido);
        return await Task.Run(() => ServicioConsultas.Facturas(empresa.BaseDatos, filtro));
    }, nameof(Facturas));

    /// <summary>El detalle de una factura.</summary>
    public async Task<string> Detalle(string uuid) => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        // Access to this CFDI is checked before reading it. A malformed uuid makes Guid.Parse
        // throw before any query.
        Permisos.RequerirCfdi(empresa.BaseDatos, Guid.Parse(uuid));
        return await Task.Run(() => ServicioConsultas.Detalle(empresa.BaseDatos, Guid.Parse(uuid)));
    }, nameof(Detalle));

    /// <summary>Los hallazgos de la empresa, solo los de los CFDI que el usuario puede ver.</summary>
    public async Task<string> Hallazgos() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        // The results are narrowed to the CFDI the user can see, matched by each item's Uuid.
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, ServicioConsultas.Hallazgos(empresa.BaseDatos), h => h.Uuid));
    }, nameof(Hallazgos));

    /// <summary>Notas de crédito que no son de ningún UUID que tengamos cargado.</summary>
    public async Task<string> NotasHuerfanas() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, ServicioConsultas.NotasHuerfanas(empresa.BaseDatos), n => n.Uuid));
    }, nameof(NotasHuerfanas));

    /// <summary>Notas de crédito que no cuadran.</summary>
    public async Task<string> NotasNoCuadran() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, RevisionNotasCredito.NoCuadran(empresa.BaseDatos), n => n.Uuid));
    }, nameof(NotasNoCuadran));

    /// <summary>Diferencias entre lo que traen los sistemas y lo que declaran los CFDI.</summary>
    public async Task<string> DiferenciasSistemas() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, RevisionSistemas.Diferencias(empresa.BaseDatos), n => n.Uuid));
    }, nameof(DiferenciasSistemas));

    /// <summary>Compras que quedaron ligadas a una factura que después se canceló.</summary>
    public async Task<string> ComprasConFacturaCancelada() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, RevisionSistemas.ComprasConFacturaCancelada(empresa.BaseDatos), n => n.Uuid));
    }, nameof(ComprasConFacturaCancelada));

    /// <summary>Complementos de pago cuya factura no está cargada.</summary>
    public async Task<string> PagosHuerfanos() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        // These are matched by the complement's UUID, since the invoice they point to is not
        // loaded.
        return await Task.Run(() =>
            Permisos.Filtrar(empresa.BaseDatos, ServicioConsultas.PagosHuerfanos(empresa.BaseDatos), p => p.UuidComplemento));
    }, nameof(PagosHuerfanos));

    /// <summary>Anota (o borra) la fecha del cobro de un CFDI.</summary>
    public async Task<string> CapturarFechaPago(string uuid, string fecha) => await Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirAdministrador();
        UsuarioSesion usuario = ContextoUI.RequerirUsuario();
        // A closed period is refused, because this writes.
        EmpresaDto empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        // An empty or blank date clears the payment date. Invariant culture keeps parsing
        // independent of Windows regional settings; an unreadable date throws.
        DateTime? valor = string.IsNullOrWhiteSpace(fecha) ? null : DateTime.Parse(fecha, System.Globalization.CultureInfo.InvariantCulture);
        await Task.Run(() => Core.Conciliacion.ServicioCapturas.FechaPago(empresa.BaseDatos, Guid.Parse(uuid), valor, usuario.Clave));
        return null;
    }, nameof(CapturarFechaPago));

    /// <summary>Pide dónde guardar el XML original de un CFDI y lo escribe.</summary>
    public async Task<string> GuardarXml(string uuid) => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        Guid id = Guid.Parse(uuid);
        Permisos.RequerirCfdi(empresa.BaseDatos, id);
        // The XML is read before the dialog opens, so a read error shows up before the user is
        // asked for a path.
        byte[] contenido = await Task.Run(() => ServicioConsultas.XmlOriginal(empresa.BaseDatos, id));

        string ruta = (string)_ventana.Invoke(() =>
        {
            // The suggested file name is the CFDI's UUID.
            using var dialogo = new SaveFileDialog { Title = "Guardar XML", Filter = "XML (*.xml)|*.xml", FileName = $"{id}.xml" };
            return dialogo.ShowDialog(_ventana) == DialogResult.OK ? dialogo.FileName : null;
        });
        // If the dialog is cancelled, nothing is written and the page gets null.
        if (ruta == null) return null;
        await File.WriteAllBytesAsync(ruta, contenido);
        // Only the file name goes back to the page, not the full path.
        return Path.GetFileName(ruta);
    }, nameof(GuardarXml));

    /// <summary>La validación de la factura.</summary>
    public async Task<string> Validacion(string uuid) => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        Guid id = Guid.Parse(uuid);
        Permisos.RequerirCfdi(empresa.BaseDatos, id);
        return await Task.Run(() => Core.Revision.ServicioValidacion.Obtener(empresa.BaseDatos, id));
    }, nameof(Validacion));

    /// <summary>Abre el XML original en el Bloc de notas.</summary>
    public async Task<string> VerXml(string uuid) => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        Guid id = Guid.Parse(uuid);
        Permisos.RequerirCfdi(empresa.BaseDatos, id);
        byte[] contenido = await Task.Run(() => ServicioConsultas.XmlOriginal(empresa.BaseDatos, id));
        // Notepad needs a file on disk, so the stored bytes are written to a temporary file first.
        string ruta = await ArchivosTemporales.XmlParaVer(id, contenido);
        // The quotes keep a path with spaces as a single argument.
        Process.Start(new ProcessStartInfo("notepad.exe", "\"" + ruta + "\"") { UseShellExecute = true })?.Dispose();
        return null;
    }, nameof(VerXml));
}
