using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Core.Cargas;
using Core.Consultas;
using Core.Empresas;
using Core.Seguridad;

namespace UI.Bridge;

/// <summary>
/// Lo que llama la pantalla «Cargas»: carpetas, archivos, seguir la carga, la lista, y pedirle
/// al SAT por la vigencia de los CFDI.
///
/// La carga y el SAT corren en un hilo aparte: la ventana NO se congela mientras toma los CFDI,
/// y el avance se le pregunta (Avance).
/// </summary>
[ComVisible(true)]
public class CargasBridge
{
    private readonly Form _ventana;
    public CargasBridge(Form ventana) => _ventana = ventana;

    /// <summary>Diálogo de carpeta nativo de Windows. Devuelve null si se canceló.</summary>
    public string ElegirCarpeta() => Puente.Ejecutar(() => _ventana.Invoke(() =>
    {
        // Dialogs need the thread that owns the window, and bridge calls can arrive on another
        // one, so the dialog runs inside Invoke.
        using var dialogo = new FolderBrowserDialog
        {
            Description = "Carpeta con los XML (se incluyen subcarpetas y archivos ZIP)",
        };
        // A cancelled dialog returns null, so the page must handle "no folder" as well as a path.
        return dialogo.ShowDialog(_ventana) == DialogResult.OK ? dialogo.SelectedPath : null;
    }), nameof(ElegirCarpeta));

    /// <summary>Diálogo nativo de Windows, varios archivos a la vez. Devuelve [] si se canceló.</summary>
    public string ElegirArchivos() => Puente.Ejecutar(() => _ventana.Invoke(() =>
    {
        using var dialogo = new OpenFileDialog
        {
            Title = "Elige los XML o ZIP",
            Filter = "XML y ZIP (*.xml;*.zip)|*.xml;*.zip|Todos los archivos (*.*)|*.*",
            Multiselect = true,
        };
        return dialogo.ShowDialog(_ventana) == DialogResult.OK ? dialogo.FileNames : Array.Empty<string>();
    }), nameof(ElegirArchivos));

    /// <summary>Arranca la carga en segundo plano.</summary>
    public string Iniciar(string rutasJson) => Puente.Ejecutar(() =>
    {
        // All checks run here, on the calling thread, before the job starts, so a refusal reaches
        // the page as an error instead of a failed background job.
        Permisos.RequerirAdministrador();
        UsuarioSesion usuario = ContextoUI.RequerirUsuario();
        // A closed period is refused before anything is loaded. The job's closure captures this
        // local, so it keeps loading into the company chosen at start even if ContextoUI.Empresa
        // changes meanwhile.
        EmpresaDto empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        List<string> rutas = Puente.Leer<List<string>>(rutasJson);
        // An empty list is refused, and any single missing path rejects the whole request.
        if (rutas.Count == 0) throw new InvalidOperationException("Elige una carpeta o archivos.");
        foreach (string ruta in rutas)
            if (!System.IO.Directory.Exists(ruta) && !System.IO.File.Exists(ruta))
                throw new InvalidOperationException("No existe: " + ruta);

        // Cargar is synchronous, so Task.Run keeps it off the calling thread. Its progress
        // callback runs on that worker thread, because Progreso does not switch threads.
        TrabajoEnCurso.Local.Iniciar("Carga", async (avance, cancelar) => await Task.Run(() =>
        {
            return Core.Cargas.ServicioCargas.Cargar(empresa.BaseDatos, empresa.Rfc, usuario.Clave, rutas,
                new Progreso<Core.Cargas.AvanceCarga>(a => avance(a.Procesados, a.Total, a.Archivo)),
                cancelar);
        }));
        // Returns right away; the page follows the job through Avance.
        return null;
    }, nameof(Iniciar));

    /// <summary>
    /// La parte que va al SAT por el estatus y la vigencia, en segundo plano. Pide la e.firma
    /// de la empresa.
    /// </summary>
    public string IniciarEstatusSat() => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        ContextoUI.RequerirUsuario();
        // Unlike Iniciar, this does not require an open period, so status can also be checked for
        // a closed one.
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        // The e.firma is checked before starting so the user gets the message at once and no job
        // starts.
        if (!DescargasBridge.TieneEFirmaVigente(empresa.Rfc))
            throw new InvalidOperationException(
                "Para conectarse al SAT necesitas capturar la e.firma de la empresa en Descargar del SAT.");

        // This job runs in TrabajoEnCurso.Sat, separate from Local; Avance, Cancelar and Olvidar
        // in this class only touch Local.
        TrabajoEnCurso.Sat.Iniciar("EstatusSat", async (avance, cancelar) =>
        {
            // A total of 0 marks the stage where there is nothing to count yet.
            avance(0, 0, "Revisando qué hay que consultar…");
            // La lista de los 69-B se actualiza, si hace falta, ANTES de consultar los CFDI en el SAT.
            await Core.Sat.ServicioLista69B.ActualizarSiHaceFaltaAsync(cancelar);
            return await Core.Sat.ServicioEstatusSat.ConsultarAsync(empresa.BaseDatos,
                new Progreso<Core.Sat.AvanceEstatus>(a => avance(a.Consultados, a.Total,
                    $"{a.Cancelados} cancelado(s), {a.Errores} error(es)")),
                cancelar);
        });
        return null;
    }, nameof(IniciarEstatusSat));

    /// <summary>Cuántos CFDI faltan por consultar en el SAT. Se cuenta en segundo plano.</summary>
    public async Task<string> PorConsultarSat() => await Puente.EjecutarAsync(async () =>
    {
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() => Core.Sat.ServicioEstatusSat.Pendientes(empresa.BaseDatos, null));
    }, nameof(PorConsultarSat));

    /// <summary>El avance de la carga en curso, que la pantalla pregunta cada tanto.</summary>
    public string Avance() => Puente.Ejecutar(() => TrabajoEnCurso.Local.Foto, nameof(Avance));

    /// <summary>Pide que se detenga la carga en curso.</summary>
    public string Cancelar() => Puente.Ejecutar(() => { TrabajoEnCurso.Local.Cancelar(); return null; }, nameof(Cancelar));

    /// <summary>Se salió a otra pantalla habiendo dejado la carga corriendo: que ya no se muestre como en curso.</summary>
    public string Olvidar() => Puente.Ejecutar(() => { TrabajoEnCurso.Local.Olvidar(); return null; }, nameof(Olvidar));

    /// <summary>Lo que se ha cargado de la empresa, lote por lote.</summary>
    public async Task<string> Lotes() => await Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirTotal();
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() => ServicioConsultas.Lotes(empresa.BaseDatos));
    }, nameof(Lotes));

    /// <summary>El detalle de un lote: cada XML que intentó meter y si se pudo.</summary>
    public async Task<string> Archivos(int loteId, bool soloProblemas) => await Puente.EjecutarAsync(async () =>
    {
        Permisos.RequerirTotal();
        EmpresaDto empresa = ContextoUI.RequerirEmpresa();
        return await Task.Run(() => ServicioConsultas.Archivos(empresa.BaseDatos, loteId, soloProblemas));
    }, nameof(Archivos));
}
