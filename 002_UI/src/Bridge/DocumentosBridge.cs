using Core.Contpaqi;
using Core.Documentos;

namespace UI.Bridge;

/// <summary>Lo que la vista necesita para pintar una columna.</summary>
public sealed record ColumnaCatalogoDto(
    string Clave, string Nombre, string Grupo, string Tipo, bool PorOmision, int OrdenOmision,
    bool Sugerencias = false);

/// <summary>Lo que devuelve una exportación.</summary>
public sealed record ExportacionHecha(string Archivo, int Filas);

/// <summary>
/// Puente de Documentos: lo que pide la vista de consulta y de reportes, donde se arma el
/// listado de CFDI y se eligen las columnas.
/// </summary>
/// <remarks>
/// Cada pedido se acota con <see cref="Permisos" /> a lo que la sesión puede ver.
/// </remarks>
[System.Runtime.InteropServices.ComVisible(true)]
public class DocumentosBridge
{
    private readonly System.Windows.Forms.Form _ventana;
    private string? _ultimoArchivo;
    private static (DateTime Cuando, string Rfc, string? Contabilidad, List<string> Sistemas)? _contexto;

    public DocumentosBridge(System.Windows.Forms.Form ventana)
    {
        _ventana = ventana;
    }

    /// <summary>Columnas del catálogo para una vista; la base activa las acota a lo suyo.</summary>
    /// <remarks>
    /// Cada columna dice si va por omisión y en qué lugar del orden por omisión de esa base.
    /// </remarks>
    public string Columnas(string vista) => Puente.Ejecutar(() =>
    {
        var (baseContabilidad, sistemas) = Contexto();
        return ColumnasConOrden(vista, baseContabilidad, sistemas);
    }, nameof(Columnas));

    /// <summary>
    /// Olvida el contexto guardado, para que se recalcule en la siguiente consulta.
    /// </summary>
    public static void OlvidarContexto()
    {
        // Because the cache is static, this clears it for every instance.
        _contexto = null;
    }

    /// <summary>
    /// Contabilidad y sistemas de la empresa activa, deducidos de sus enlaces. Se guardan
    /// cinco minutos mientras no cambie el RFC de la empresa.
    /// </summary>
    internal static (string? Contabilidad, List<string> Sistemas) Contexto()
    {
        var empresa = ContextoUI.Empresa;
        // With no company or a blank BaseContabilidad, this returns no contabilidad and no
        // systems, and the cache is left as it was.
        if (empresa is null || string.IsNullOrWhiteSpace(empresa.BaseContabilidad))
            return (null, []);

        // The cache is reused only for the same RFC and for under five minutes. It is static, so
        // every bridge instance shares it.
        if (_contexto is { } previo
            && previo.Rfc == empresa.Rfc
            && DateTime.Now - previo.Cuando < TimeSpan.FromMinutes(5))
            return (previo.Contabilidad, previo.Sistemas);

        var enlaces = Core.Empresas.ServicioEmpresas.Enlaces(empresa.Rfc);
        var sistemas = new List<string>();
        foreach (var ruta in enlaces)
        {
            var uso = SincronizacionAdd.UsoDelEnlace(ruta).Uso;
            // The Contains checks keep each system at most once, however many links use it.
            if (uso.Comercial && !sistemas.Contains("Comercial")) sistemas.Add("Comercial");
            if (uso.Nominas && !sistemas.Contains("Nominas")) sistemas.Add("Nominas");
        }

        var contabilidad = SincronizacionAdd.BaseContabilidadDe(SincronizacionAdd.EnlaceConContabilidad(enlaces));
        _contexto = (DateTime.Now, empresa.Rfc, contabilidad, sistemas);
        return (contabilidad, sistemas);
    }

    /// <summary>
    /// Consulta los documentos con el pedido acotado a lo que la sesión puede ver.
    /// </summary>
    public Task<string> Consultar(string pedidoJson) => Puente.EjecutarAsync(async () =>
    {
        var empresa = ContextoUI.RequerirEmpresa();
        var pedido = Acotar(Puente.Leer<PedidoDocumentos>(pedidoJson));
        return await Task.Run(() => ServicioDocumentos.Consultar(empresa.BaseDatos, pedido));
    }, nameof(Consultar));

    /// <summary>Lo que se ha guardado para autocompletar un filtro de texto.</summary>
    public Task<string> Sugerencias(string pedidoJson, string clave) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            var pedido = Acotar(Puente.Leer<PedidoDocumentos>(pedidoJson));
            return await Task.Run(() => ServicioDocumentos.Sugerencias(empresa.BaseDatos, pedido, clave));
        }, nameof(Sugerencias));

    /// <summary>Vistas del usuario en esa pantalla.</summary>
    public Task<string> Vistas(string vista) => Puente.EjecutarAsync(async () =>
    {
        var usuario = ContextoUI.RequerirUsuario();
        return await Task.Run(() => ServicioVistas.Listar(usuario, vista));
    }, nameof(Vistas));

    /// <summary>Guarda la vista del usuario, propia o compartida.</summary>
    public Task<string> GuardarVista(string vista, string nombre, string columnasJson, bool compartida) =>
        Puente.EjecutarAsync(async () =>
        {
            var usuario = ContextoUI.RequerirUsuario();
            var columnas = Puente.Leer<List<string>>(columnasJson);
            return await Task.Run(() => ServicioVistas.Guardar(usuario, vista, nombre, columnas, compartida));
        }, nameof(GuardarVista));

    /// <summary>Borra la vista.</summary>
    public Task<string> BorrarVista(int id) => Puente.EjecutarAsync(async () =>
    {
        var usuario = ContextoUI.RequerirUsuario();
        await Task.Run(() => ServicioVistas.Borrar(usuario, id));
        return null;
    }, nameof(BorrarVista));

    /// <summary>Pregunta dónde guardar y arma el Excel.</summary>
    public Task<string> ExportarExcel(string pedidoJson, string nombreSugerido) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            var pedido = Acotar(Puente.Leer<PedidoDocumentos>(pedidoJson));

            var ruta = Preguntar("Guardar en Excel", "Libro de Excel (*.xlsx)|*.xlsx", nombreSugerido + ".xlsx");
            if (ruta is null) return null;

            int filas;
            try
            {
                filas = await Task.Run(() =>
                    ServicioDocumentos.ExportarExcel(empresa.BaseDatos, pedido, ruta, empresa.RazonSocial + " — " + nombreSugerido));
            }
            catch (IOException)
            {
                throw new InvalidOperationException("No se pudo guardar: el archivo está abierto en Excel. Ciérralo e intenta de nuevo.");
            }

            // The path is remembered only after a successful write. A cancelled dialog returns
            // null and keeps the previous path.
            _ultimoArchivo = ruta;
            return new ExportacionHecha(Path.GetFileName(ruta), filas);
        }, nameof(ExportarExcel));

    /// <summary>Un ZIP con los XML de los CFDI elegidos o, si no hay, de los filtrados.</summary>
    public Task<string> ExportarZip(string pedidoJson, string uuidsJson, string nombreSugerido) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            var pedido = Acotar(Puente.Leer<PedidoDocumentos>(pedidoJson));
            // Chosen UUIDs pass through Permisos before use. Guid.Parse throws on any malformed
            // string.
            var elegidos = Permisos.Filtrar(empresa.BaseDatos,
                Puente.Leer<List<string>>(uuidsJson).Select(Guid.Parse), u => u);

            var ruta = Preguntar("Guardar los XML en un ZIP", "Archivo ZIP (*.zip)|*.zip", nombreSugerido + ".zip");
            if (ruta is null) return null;

            var resumen = await Task.Run(() =>
            {
                // An empty selection means exporting every CFDI that matches the scoped filters.
                // This query only runs if the user picked a path.
                var uuids = elegidos.Count > 0 ? elegidos : ServicioDocumentos.Uuids(empresa.BaseDatos, pedido);
                return ServicioDocumentos.ExportarZip(empresa.BaseDatos, uuids, ruta);
            });

            _ultimoArchivo = ruta;
            return resumen;
        }, nameof(ExportarZip));

    /// <summary>
    /// Arranca en segundo plano los PDF de los CFDI elegidos o, si no hay, de los filtrados,
    /// guardados en un ZIP. Devuelve cuántos CFDI entran.
    /// </summary>
    /// <remarks>
    /// La pregunta de dónde guardar el ZIP se hace aquí, antes de arrancar.
    /// </remarks>
    public Task<string> IniciarPdf(string pedidoJson, string uuidsJson, string nombreSugerido, bool incluirXml) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            var pedido = Acotar(Puente.Leer<PedidoDocumentos>(pedidoJson));
            var elegidos = Permisos.Filtrar(empresa.BaseDatos,
                Puente.Leer<List<string>>(uuidsJson).Select(Guid.Parse), u => u);

            // Unlike ExportarZip, the fallback query and the empty check run before the save
            // dialog, so nobody is asked for a path when there is nothing to export.
            var uuids = elegidos.Count > 0
                ? elegidos
                : await Task.Run(() => ServicioDocumentos.Uuids(empresa.BaseDatos, pedido));
            if (uuids.Count == 0) throw new InvalidOperationException("No hay CFDI con estos filtros.");

            var ruta = Preguntar("Guardar los PDF en un ZIP", "Archivo ZIP (*.zip)|*.zip", nombreSugerido + " PDF.zip");
            if (ruta is null) return null;

            // This throws InvalidCastException unless the window is a FormPrincipal.
            var principal = (Forms.FormPrincipal)_ventana;

            // This is set before the ZIP exists, so until generation writes it, MostrarUltimo's
            // File.Exists check makes it do nothing.
            _ultimoArchivo = ruta;
            // The generator is built and started on the window's thread, and its task is awaited
            // inside the background job. IniciarPdf returns the count without waiting for the PDFs
            // to be written.
            TrabajoEnCurso.Local.Iniciar("Pdf", async (avance, cancelar) =>
                await (Task<Pdf.ResumenPdf>)_ventana.Invoke(() =>
                    new Pdf.GeneradorPdfMasivo(principal).GenerarAsync(empresa.BaseDatos, uuids, ruta, incluirXml, avance, cancelar)));

            return uuids.Count;
        }, nameof(IniciarPdf));

    /// <summary>La representación de un CFDI que la sesión puede ver.</summary>
    public Task<string> Representacion(string uuid) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            // Access is checked before the representation is built.
            Permisos.RequerirCfdi(empresa.BaseDatos, Guid.Parse(uuid));
            return await Task.Run(() => Core.Representacion.ServicioRepresentacion.Armar(empresa.BaseDatos, Guid.Parse(uuid)));
        }, nameof(Representacion));

    /// <summary>Abre la carpeta con el último archivo generado, si aún existe.</summary>
    public string MostrarUltimo() => Puente.Ejecutar(() =>
    {
        if (_ultimoArchivo is not null && File.Exists(_ultimoArchivo))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{_ultimoArchivo}\"") { UseShellExecute = true });
        return null;
    }, nameof(MostrarUltimo));

    /// <summary>Cuadro guardar de Windows Forms, en el hilo de la ventana.</summary>
    private string? Preguntar(string titulo, string filtro, string nombre) =>
        (string?)_ventana.Invoke(() =>
        {
            using var dialogo = new System.Windows.Forms.SaveFileDialog
            {
                Title = titulo,
                Filter = filtro,
                FileName = Limpiar(nombre)
            };
            return dialogo.ShowDialog(_ventana) == System.Windows.Forms.DialogResult.OK
                ? dialogo.FileName : null;
        });

    /// <summary>Cambia por '_' lo que el sistema de archivos no acepta en un nombre de archivo.</summary>
    private static string Limpiar(string nombre) => new(nombre
        .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Acota el pedido a lo que la sesión ve: exige el lado, pone la contabilidad y los
    /// sistemas de la empresa activa y, si el alcance no es total, los tipos permitidos.
    /// </summary>
    private static PedidoDocumentos Acotar(PedidoDocumentos pedido)
    {
        Permisos.RequerirLado(pedido.Emitido);
        var alcance = Permisos.Alcance;
        var (baseContabilidad, sistemas) = Contexto();
        // The scope is always overwritten, never merged: contabilidad, systems and allowed types
        // come from the session, so a request cannot widen what it sees. A total scope clears
        // TiposPermitidos to null.
        pedido = pedido with { BaseContabilidad = baseContabilidad, Sistemas = sistemas };
        return !alcance.EsTotal
            ? pedido with { TiposPermitidos = alcance.Tipos.ToList() }
            : pedido with { TiposPermitidos = null };
    }

    /// <summary>
    /// Columnas del catálogo de la vista, marcando cuáles van por omisión y en qué lugar,
    /// y cuáles ofrecen sugerencias.
    /// </summary>
    private static List<ColumnaCatalogoDto> ColumnasConOrden(string vista, string? baseContabilidad,
        List<string>? sistemas = null)
    {
        // El primero de la lista es el de más arriba en pantalla.
        var orden = Core.Documentos.CatalogoColumnas
            .PorOmision(vista, baseContabilidad, sistemas)
            .Select((c, i) => (c.Clave, i)).ToDictionary(x => x.Clave, x => x.i);
        // A column not among the defaults gets PorOmision false and OrdenOmision -1. Suggestions
        // are offered only for ConSugerencias keys whose column does not need contabilidad.
        return Core.Documentos.CatalogoColumnas.De(vista, baseContabilidad, sistemas)
            .Select(c => new ColumnaCatalogoDto(c.Clave, c.Nombre, c.Grupo, c.Tipo,
                orden.ContainsKey(c.Clave), orden.GetValueOrDefault(c.Clave, -1),
                Sugerencias: CatalogoColumnas.ConSugerencias.Contains(c.Clave) && !c.RequiereContabilidad))
            .ToList();
    }
}
