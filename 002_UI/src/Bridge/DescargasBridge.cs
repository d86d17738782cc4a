using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Core.Seguridad;
using Core.Sat;
using Core.Sat.Descarga;
using Core.Revision;

namespace UI.Bridge;

/// <summary>La descarga de los XML del SAT con la e.firma de la empresa y la revisión
/// de cancelaciones y de certificados, para la página.</summary>
[System.Runtime.InteropServices.ComVisible(true)]
public class DescargasBridge
{
    private readonly Form _ventana;

    /// <summary>
    /// The window is kept to marshal file dialogs onto its thread and to own them.
    /// </summary>
    public DescargasBridge(Form ventana) => _ventana = ventana;

    // ============================ E.firma ============================

    /// <summary>Lo que hay guardado de la e.firma de este equipo para la empresa
    /// abierta (o null si no hay).</summary>
    public string EFirma() => Puente.Ejecutar(() =>
        AlmacenEFirma.InfoGuardada(ContextoUI.RequerirEmpresa().Rfc));

    /// <summary>Elegir un archivo de la e.firma (.cer o .key) con el diálogo del
    /// sistema; por eso el puente no manda rutas de disco.</summary>
    public string ElegirArchivo(string extension) => Puente.Ejecutar(() =>
        _ventana.Invoke(() =>
        {
            // Any value other than "cer" gets the .key dialog.
            bool certificado = extension == "cer";
            using var dialogo = new OpenFileDialog
            {
                Title = certificado ? "Elige el certificado de la e.firma (.cer)" : "Elige la llave privada de la e.firma (.key)",
                Filter = certificado ? "Certificado (*.cer)|*.cer" : "Llave privada (*.key)|*.key"
            };
            // Runs on the window's thread through Invoke, with the window as owner. Cancelling
            // returns null.
            return dialogo.ShowDialog(_ventana) == DialogResult.OK ? dialogo.FileName : null;
        }));

    /// <summary>Guardar .cer + .key + contraseña para todo el equipo o solo para el
    /// usuario de Windows.</summary>
    public string GuardarEFirma(string rutaCer, string rutaKey, string contrasena, bool paraEquipo) =>
        Puente.Ejecutar(() =>
        {
            // The permission check comes before the files are read or anything is stored.
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.RequerirEmpresa();
            // Both files are checked before either is read, so a missing .key reports the same
            // message as a missing .cer.
            if (!System.IO.File.Exists(rutaCer) || !System.IO.File.Exists(rutaKey))
                throw new System.InvalidOperationException("Elige el archivo .cer y el .key de la e.firma.");

            var info = AlmacenEFirma.Guardar(empresa.Rfc,
                System.IO.File.ReadAllBytes(rutaCer), System.IO.File.ReadAllBytes(rutaKey), contrasena,
                paraEquipo ? AlcanceEFirma.Equipo : AlcanceEFirma.Usuario);
            // The log entry records the expiry date, plus the machine name when the e.firma is
            // saved for the whole computer.
            BitacoraNegocio.Registrar(usuario.Clave, "Capturó la e.firma",
                $"{empresa.Rfc}, vence {info.VigenteHasta:dd/MM/yyyy}, {(paraEquipo ? "para todo el equipo " + System.Environment.MachineName : "solo para su usuario de Windows")}");
            return info;
        });

    /// <summary>Quita la e.firma guardada en este equipo.</summary>
    public string QuitarEFirma() => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        var usuario = ContextoUI.RequerirUsuario();
        var empresa = ContextoUI.RequerirEmpresa();
        AlmacenEFirma.Quitar(empresa.Rfc);
        BitacoraNegocio.Registrar(usuario.Clave, "Quitó la e.firma de este equipo", empresa.Rfc);
        return null!;
    });

    /// <summary>La salud de la descarga junto con lo guardado de la e.firma.</summary>
    public System.Threading.Tasks.Task<string> Salud() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            // Runs on the thread pool so the e.firma and database reads do not hold up the calling
            // thread.
            return await System.Threading.Tasks.Task.Run(() => new
            {
                efirma = AlmacenEFirma.InfoGuardada(empresa.Rfc),
                salud = ServicioDescargaSat.Salud(empresa.BaseDatos)
            });
        });

    /// <summary>Si la empresa está al día con el SAT (según la hora del servidor) y si
    /// hay e.firma vigente.</summary>
    public System.Threading.Tasks.Task<string> AlDia() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() => new
            {
                dia = ServicioAlDia.Calcular(empresa.BaseDatos, ServicioDescargaSat.HoraServidor(empresa.BaseDatos)),
                efirma = TieneEFirmaVigente(empresa.Rfc)
            });
        });

    /// <summary>El estado de la descarga para la página: desde cuándo van los XML, el
    /// mínimo que pide el SAT y las últimas solicitudes.</summary>
    public System.Threading.Tasks.Task<string> Estado() =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirTotal();
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() => new
            {
                desde = ServicioDescargaSat.Desde(empresa.BaseDatos),
                minimo = ServicioDescargaSat.Minimo(DateTime.Now),
                solicitudes = ServicioDescargaSat.Solicitudes(empresa.BaseDatos, 200)
            });
        });

    /// <summary>Los cancelados con fecha de emisión del <paramref name="desde"/> al
    /// <paramref name="hasta"/>, filtrados por los permisos del usuario.</summary>
    public System.Threading.Tasks.Task<string> Canceladas(string desde, string hasta) =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            // The exact yyyy-MM-dd format with the invariant culture makes the parse independent
            // of the Windows regional settings. Any other shape throws a FormatException.
            var inicio = System.DateTime.ParseExact(desde, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var fin = System.DateTime.ParseExact(hasta, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return await System.Threading.Tasks.Task.Run(() => Permisos.Filtrar(empresa.BaseDatos,
                ServicioDescargaSat.Canceladas(empresa.BaseDatos, inicio, fin),
                c => c.Uuid));
        });

    /// <summary>Lo que se descarga de la empresa: recibidos, emitidos y retenciones.</summary>
    public string QueDescargar() =>
        Puente.Ejecutar(() => ServicioDescargaSat.Que(ContextoUI.RequerirEmpresa().BaseDatos));

    public string GuardarQueDescargar(bool recibidos, bool emitidos, bool retenciones) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            // Writing the setting needs a company open for writing, not just an open one.
            ServicioDescargaSat.GuardarQue(ContextoUI.RequerirEmpresaAbiertaParaEscribir().BaseDatos,
                new QueDescargar(recibidos, emitidos, retenciones));
            return null!;
        });

    /// <summary>Desde cuándo se van a bajar los XML.</summary>
    public string GuardarDesde(string fecha) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            ServicioDescargaSat.GuardarDesde(
                ContextoUI.RequerirEmpresaAbiertaParaEscribir().BaseDatos,
                System.DateTime.ParseExact(fecha, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            return null!;
        });

    /// <summary>Pedirle al SAT los XML de un rango de fechas (recibidos, emitidos o
    /// ambos) y arrancar el proceso. Si ya hay un proceso con el SAT en curso, no se
    /// pide nada. Devuelve cuántos se encolaron.</summary>
    public string DescargarPeriodo(string desde, string hasta, bool recibidos, bool emitidos) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
            if (AlmacenEFirma.InfoGuardada(empresa.Rfc) is null)
                throw new System.InvalidOperationException("Primero captura la e.firma de la empresa.");
            // Rejected before queueing, so a busy SAT process leaves the queue unchanged.
            if (TrabajoEnCurso.Sat.Ocupado)
                throw new System.InvalidOperationException("Ya hay un proceso del SAT en curso. Espera a que termine.");

            // Both dates are parsed before anything is queued, so a bad date leaves the queue
            // unchanged.
            var inicio = System.DateTime.ParseExact(desde, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var fin = System.DateTime.ParseExact(hasta, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // Queued before Arrancar so the process that starts next finds these periods. If
            // Arrancar throws, the queued periods remain.
            var pendientes = ServicioDescargaSat.EncolarPeriodo(
                empresa.BaseDatos, inicio, fin, recibidos, emitidos, usuario.Clave);

            Arrancar(automatica: false);
            return pendientes;
        });

    /// <summary>Pedirle al SAT los XML de unos UUIDs concretos. Van a la misma cola que
    /// los periodos; si no hay un proceso con el SAT en curso, se arranca. Devuelve
    /// cuántos se encolaron.</summary>
    public string DescargarFacturas(string uuidsJson) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
            if (!TieneEFirmaVigente(empresa.Rfc))
                throw new System.InvalidOperationException(
                    "Para pedirla al SAT hace falta la e.firma vigente de la empresa (Descargar del SAT).");

            // JSON "null" becomes an empty list. Text that is not a list of GUIDs makes the
            // deserializer throw.
            var folios = System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(uuidsJson) ?? new();
            var apuntados = ServicioDescargaSat.EncolarFolios(empresa.BaseDatos, folios, usuario.Clave);
            // Se arranca la descarga ya, en segundo plano: el botón responde en el acto
            // y los XML aparecen solos en la pantalla.
            if (apuntados > 0 && !TrabajoEnCurso.Sat.Ocupado)
                Arrancar(automatica: false);
            return apuntados;
        });

    /// <summary>Volver a pedir un mes ya descargado (recibido o emitido) y arrancar el
    /// proceso. Si ya hay un proceso con el SAT en curso, no se pide nada.</summary>
    public string VolverAPedir(int anio, int mes, bool emitido) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
            if (AlmacenEFirma.InfoGuardada(empresa.Rfc) is null)
                throw new System.InvalidOperationException("Primero captura la e.firma de la empresa.");
            // Rejected before VolverAPedir, so nothing is requeued while another process is
            // running.
            if (TrabajoEnCurso.Sat.Ocupado)
                throw new System.InvalidOperationException("Ya hay un proceso del SAT en curso. Espera a que termine.");

            var apuntados = ServicioDescargaSat.VolverAPedir(empresa.BaseDatos, anio, mes, emitido, usuario.Clave);

            Arrancar(automatica: false);
            return apuntados;
        });

    /// <summary>Los ejercicios de la empresa que se pueden revisar contra el SAT y si
    /// hay e.firma vigente.</summary>
    public System.Threading.Tasks.Task<string> EjerciciosRevisables() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() => new
            {
                ejercicios = ServicioDescargaSat.EjerciciosRevisables(empresa.BaseDatos),
                efirma = TieneEFirmaVigente(empresa.Rfc)
            });
        });

    /// <summary>Revisar un ejercicio contra el SAT: se encola y, si no hay otro proceso
    /// con el SAT en curso, se arranca.</summary>
    public string RevisarEjercicio(int anio) =>
        Puente.Ejecutar(() =>
        {
            Permisos.RequerirAdministrador();
            var usuario = ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
            if (!TieneEFirmaVigente(empresa.Rfc))
                throw new System.InvalidOperationException(
                    "Para conectarse al SAT necesitas capturar la e.firma de la empresa en Descargar del SAT.");
            var apuntados = ServicioDescargaSat.EncolarRevisionEjercicio(empresa.BaseDatos, anio, usuario.Clave);
            // Queued even when the SAT is busy; the run is started only if it is free.
            if (!TrabajoEnCurso.Sat.Ocupado)
                Arrancar(automatica: false);
            return apuntados;
        });

    /// <summary>Los cancelados fuera de plazo, filtrados por los permisos del
    /// usuario.</summary>
    public System.Threading.Tasks.Task<string> CanceladosFueraDePlazo() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() => Permisos.Filtrar(empresa.BaseDatos,
                ServicioCanceladosFueraDePlazo.Listar(empresa.BaseDatos),
                c => c.Uuid));
        });

    /// <summary>Las canceladas de meses anteriores, filtradas por los permisos del
    /// usuario.</summary>
    public System.Threading.Tasks.Task<string> CanceladasMesesAnteriores() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            var usuario = ContextoUI.RequerirUsuario().Clave;
            // Read before Task.Run, like the company and the user, so the background work uses the
            // context that was current when the call arrived.
            var (ct, sistemas) = DocumentosBridge.Contexto();
            return await System.Threading.Tasks.Task.Run(() =>
            {
                var lista = ServicioCanceladasMesesAnteriores.Listar(empresa.BaseDatos, usuario, ct, sistemas);
                // The with expression copies the result and replaces only Canceladas with the
                // filtered list; every other field keeps its value.
                return lista with { Canceladas = Permisos.Filtrar(empresa.BaseDatos, lista.Canceladas, c => c.Uuid) };
            });
        });

    /// <summary>Se guarda que el usuario ya vio las de meses anteriores.</summary>
    public string YaRevisadasMesesAnteriores() => Puente.Ejecutar(() =>
    {
        ServicioCanceladasMesesAnteriores.MarcarVista(
            ContextoUI.RequerirEmpresa().BaseDatos, ContextoUI.RequerirUsuario().Clave);
        return true;
    });

    /// <summary>El avance de lo que está corriendo ahora mismo con el SAT, para que la
    /// página pregunte sola.</summary>
    public string Avance() => Puente.Ejecutar(() => TrabajoEnCurso.Sat.Foto);

    public string Cancelar() => Puente.Ejecutar(() =>
    {
        // Stopping a running SAT process needs administrator rights.
        Permisos.RequerirAdministrador();
        TrabajoEnCurso.Sat.Cancelar();
        return null!;
    });

    public string Olvidar() => Puente.Ejecutar(() =>
    {
        TrabajoEnCurso.Sat.Olvidar();
        return null!;
    });

    /// <summary>Hay e.firma de la empresa y no ha vencido.</summary>
    internal static bool TieneEFirmaVigente(string rfc)
    {
        var info = AlmacenEFirma.InfoGuardada(rfc);
        // An e.firma with 0 days left still counts as valid. It stops counting at -1.
        return info is not null && info.DiasParaVencer >= 0;
    }

    /// <summary>Revisar las cancelaciones en proceso en segundo plano, si hay con qué.
    /// Responde si se arrancó.</summary>
    public System.Threading.Tasks.Task<string> RevisarEnProcesoAutomatico() =>
        Puente.EjecutarAsync(async () => await System.Threading.Tasks.Task.Run(IntentarEnProceso));

    /// <summary>Arranca la revisión de cancelaciones en proceso si hay usuario y empresa
    /// abierta sin cerrar, el SAT no está ocupado, hay e.firma vigente y hace falta.
    /// Devuelve true cuando deja arrancada la revisión.</summary>
    internal static bool IntentarEnProceso()
    {
        var empresa = ContextoUI.Empresa;
        // Same guards as IntentarDescargaAutomatica: a missing user or company, a closed company,
        // or a busy SAT process returns false without touching the e.firma.
        if (ContextoUI.Usuario is null || empresa is null || empresa.Cerrada || TrabajoEnCurso.Sat.Ocupado)
            return false;
        try
        {
            if (!TieneEFirmaVigente(empresa.Rfc)
                || !ServicioCancelacionesEnProceso.HaceFalta(empresa.BaseDatos))
                return false;

            // Progress text shows "N en proceso" once some cancellations are still in process, and
            // "Revisando…" while there are none.
            TrabajoEnCurso.Sat.Iniciar("EnProceso", async (avance, cancelar) =>
                await ServicioCancelacionesEnProceso.RevisarAsync(
                    empresa.BaseDatos,
                    new Progreso<AvanceEnProceso>(a => avance(a.Revisados, a.Total,
                        a.EnProceso > 0 ? $"{a.EnProceso} en proceso" : "Revisando…")),
                    cancelar));
            return true;
        }
        catch (Exception ex)
        {
            Core.Logging.Bitacora.Log.Warning(ex, "No se pudo arrancar la revisión de cancelaciones en proceso");
            return false;
        }
    }

    /// <summary>Las solicitudes de cancelación pendientes, filtradas por los permisos
    /// del usuario.</summary>
    public System.Threading.Tasks.Task<string> SolicitudesCancelacion() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() => Permisos.Filtrar(empresa.BaseDatos,
                ServicioCancelacionesEnProceso.Pendientes(empresa.BaseDatos),
                c => c.Uuid));
        });

    /// <summary>Empezar el proceso con el SAT desde la página.</summary>
    public string Iniciar() => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        Arrancar(automatica: false);
        return null!;
    });

    /// <summary>El intento desatendido de la descarga. Responde si se arrancó.</summary>
    public System.Threading.Tasks.Task<string> Automatico() =>
        Puente.EjecutarAsync(async () => await System.Threading.Tasks.Task.Run(IntentarDescargaAutomatica));

    /// <summary>Cuántos certificados del SAT se conocen y cuántos faltan, los que faltan
    /// de la empresa abierta (si la hay) y si ya hay raíces.</summary>
    public System.Threading.Tasks.Task<string> EstadoCertificados() =>
        Puente.EjecutarAsync(async () =>
        {
            ContextoUI.RequerirUsuario();
            var empresa = ContextoUI.Empresa;
            return await System.Threading.Tasks.Task.Run(() =>
            {
                var conocidos = CertificadosSat.Conocidos();
                var faltan = empresa is null
                    ? new List<Core.Revision.CertificadoFaltante>()
                    : Core.Revision.ServicioValidacion.CertificadosQueFaltan(empresa.BaseDatos);
                var faltantes = faltan.Count;
                bool lista = CertificadosSat.HayRaices;
                return new { conocidos, faltantes, faltan, lista };
            });
        });

    /// <summary>Bajar los certificados del SAT que le faltan a la empresa abierta y, si
    /// no está cerrada, revisar de nuevo los sellos pendientes.</summary>
    public System.Threading.Tasks.Task<string> ActualizarCsd() =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirAdministrador();
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                var faltantes = Core.Revision.ServicioValidacion.CertificadosQueFaltan(empresa.BaseDatos)
                    .Select(f => f.NoCertificado).ToList();
                var r = await CertificadosSat.BajarFaltantesAsync(faltantes, true);
                // A closed company still gets its missing certificates downloaded, but its seals
                // are not reviewed again and revisados stays 0.
                var revisados = empresa.Cerrada ? 0 : RevisarPendientes(empresa.BaseDatos);
                return new { conocidos = CertificadosSat.Conocidos(), bajados = r.Bajados, faltan = r.Faltan, revisados };
            });
        });

    /// <summary>Subir a mano un certificado del SAT elegido con el diálogo del sistema
    /// y, si se aceptó, revisar de nuevo los sellos pendientes de la empresa abierta.</summary>
    public System.Threading.Tasks.Task<string> SubirCertificado() =>
        Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirAdministrador();
            var empresa = ContextoUI.Empresa;
            // The dialog has to run on the window's UI thread, so it goes through Invoke even
            // inside this async method.
            var ruta = (string?)_ventana.Invoke(() =>
            {
                using var dialogo = new OpenFileDialog
                {
                    Title = "Elige el certificado de timbrado del SAT (.cer)",
                    Filter = "Certificado (*.cer;*.crt;*.pem)|*.cer;*.crt;*.pem|Todos los archivos (*.*)|*.*"
                };
                return dialogo.ShowDialog(_ventana) == DialogResult.OK ? dialogo.FileName : null;
            });
            // A cancelled dialog returns null without reading any file or writing to the business
            // log.
            if (ruta is null) return null;

            return await System.Threading.Tasks.Task.Run(() =>
            {
                var r = CertificadosSat.Subir(System.IO.File.ReadAllBytes(ruta));
                // The property pattern is false when no company is open, so a certificate can be
                // uploaded without one and nothing is reviewed.
                var revisados = r.Ok && empresa is { Cerrada: false } ? RevisarPendientes(empresa.BaseDatos) : 0;
                if (r.Ok)
                    Core.Seguridad.BitacoraNegocio.Registrar(
                        ContextoUI.RequerirUsuario().Clave, "Certificado del SAT subido", r.NoCertificado ?? "");
                return new { ok = r.Ok, noCertificado = r.NoCertificado, mensaje = r.Mensaje, revisados };
            });
        });

    /// <summary>Abrir en el navegador la consulta del SAT de un certificado por su
    /// número de 20 dígitos.</summary>
    public string AbrirCertificadoEnSat(string noCertificado) => Puente.Ejecutar(() =>
    {
        ContextoUI.RequerirUsuario();
        // The null test comes first, so Length is never read on null. Only exactly 20 digits pass.
        if (noCertificado is null || noCertificado.Length != 20 || !noCertificado.All(char.IsDigit))
            throw new InvalidOperationException("Ese no es un número de certificado del SAT.");
        // UseShellExecute true makes Windows open the URL with the default browser; with it false,
        // a URL cannot be started as a process.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            CertificadosSat.UrlRdc(noCertificado)) { UseShellExecute = true });
        return null!;
    });

    /// <summary>Los certificados atorados de la empresa.</summary>
    public System.Threading.Tasks.Task<string> CertificadosAtorados() =>
        Puente.EjecutarAsync(async () =>
        {
            var empresa = ContextoUI.RequerirEmpresa();
            return await System.Threading.Tasks.Task.Run(() =>
                Core.Revision.ServicioValidacion.Atorados(empresa.BaseDatos, 3));
        });

    /// <summary>El estado del optimizador de fondo.</summary>
    public string Optimizacion() => Puente.Ejecutar(() => OptimizadorFondo.Estado);

    /// <summary>Revisar de nuevo los sellos pendientes de la empresa que ya se pueden
    /// revisar.</summary>
    private static int RevisarPendientes(string baseDatos) =>
        Core.Revision.ServicioRevisionSellos.RevisarDeNuevo(
            baseDatos, Core.Revision.ServicioRevisionSellos.PendientesQueYaSePuedenRevisar(baseDatos));

    /// <summary>El intento desatendido: arranca la descarga si hay usuario y empresa
    /// abierta sin cerrar, el SAT no está ocupado, la e.firma está vigente, hace falta
    /// descargar y hay algo que descargar.</summary>
    internal static bool IntentarDescargaAutomatica()
    {
        var empresa = ContextoUI.Empresa;
        // Reads ContextoUI.Empresa and Usuario instead of the Requerir variants, so an unattended
        // attempt with no user or no company returns false rather than throwing.
        if (ContextoUI.Usuario is null || empresa is null || empresa.Cerrada || TrabajoEnCurso.Sat.Ocupado) return false;
        try
        {
            var info = AlmacenEFirma.InfoGuardada(empresa.Rfc);
            // DiasParaVencer of 0 still counts as valid, the same rule TieneEFirmaVigente uses.
            // Only negative values stop the run.
            if (info is null || info.DiasParaVencer < 0
                || !ServicioDescargaSat.HaceFalta(empresa.BaseDatos, ServicioDescargaSat.HoraServidor(empresa.BaseDatos)))
                return false;

            var que = ServicioDescargaSat.Que(empresa.BaseDatos);
            // A null setting still goes ahead. The download is skipped only when a saved setting
            // turns off recibidos, emitidos and retenciones.
            if (que is not null && !que.Recibidos && !que.Emitidos && !que.Retenciones) return false;

            Arrancar(automatica: true);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while deciding is logged and reported as "not started", so the page's
            // automatic polling never receives an exception.
            Core.Logging.Bitacora.Log.Warning(ex, "No se pudo arrancar la descarga automática del SAT");
            return false;
        }
    }

    /// <summary>Revisar las cancelaciones desde la página.</summary>
    public string RevisarCancelaciones() => Puente.Ejecutar(() =>
    {
        Permisos.RequerirAdministrador();
        Arrancar(automatica: false, soloRevision: true);
        return null!;
    });

    // ---- el proceso con el SAT (descargar y/o revisar cancelaciones) ---------

    private static readonly TimeSpan EsperaAutomatica = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A manual start passes three minutes as espera to EjecutarAsync, and an unattended one passes
    /// 60 seconds.
    /// </summary>
    private static readonly TimeSpan EsperaManual = TimeSpan.FromMinutes(3);

    /// <summary>Disparar el proceso con el SAT en segundo plano; la página se entera
    /// del avance por <c>TrabajoEnCurso.Sat</c>.</summary>
    private static void Arrancar(bool automatica, bool soloRevision = false)
    {
        var usuario = ContextoUI.RequerirUsuario();
        var empresa = ContextoUI.RequerirEmpresaAbiertaParaEscribir();
        // Only checks that an e.firma is stored, so the request fails right away.
        // AlmacenEFirma.Abrir can still return null later, inside the background task, and that
        // failure is reported through the task.
        if (AlmacenEFirma.InfoGuardada(empresa.Rfc) is null)
            throw new InvalidOperationException("Primero captura la e.firma de la empresa.");

        TrabajoEnCurso.Sat.Iniciar("DescargaSat", async (avance, cancelar) =>
        {
            // Assigned only inside the try. Every catch path rethrows, so r is always set by the
            // time the code below runs.
            ResumenDescarga r;
            try
            {
                // The using disposes the opened e.firma when the run ends, whether it succeeds or
                // throws.
                using var efirma = AlmacenEFirma.Abrir(empresa.Rfc)
                    ?? throw new InvalidOperationException("No se pudo abrir la e.firma guardada. Vuelve a capturarla.");
                r = await ServicioDescargaSat.EjecutarAsync(
                    empresa.BaseDatos, empresa.Rfc, usuario.Clave, efirma, new ClienteDescargaSat(),
                    automatica: automatica, esperar: automatica ? EsperaAutomatica : EsperaManual,
                    avance: new Progreso<AvanceDescarga>(a => avance(a.Hechos, a.Total, a.Texto)),
                    cancelar: cancelar, ahora: ServicioDescargaSat.HoraServidor(empresa.BaseDatos), soloRevision: soloRevision,
                    retenciones: true);
                // Acabó bien: si antes había un error guardado, ya se fue.
                ServicioDescargaSat.RegistrarResultado(empresa.BaseDatos, null);
            }
            catch (Exception ex) when (ex is not DescargaOcupadaException and not OperationCanceledException)
            {
                // El error se guarda para verlo en Descargar del SAT. No se guarda la
                // cancelación ni el caso de que ya hubiera una descarga ocupada.
                try { ServicioDescargaSat.RegistrarResultado(empresa.BaseDatos, ex.Message); }
                catch (Exception e) { Core.Logging.Bitacora.Log.Warning(e, "No se pudo guardar el resultado de la descarga"); }
                // The bare throw keeps the original stack trace and lets TrabajoEnCurso.Sat see
                // that the run failed.
                throw;
            }

            // The business log gets an entry only when the run brought something new. A run that
            // finds nothing leaves no trace there.
            if (r.XmlNuevos > 0 || r.CanceladosNuevos > 0)
                Core.Seguridad.BitacoraNegocio.Registrar(usuario.Clave, "Descargó del SAT",
                    $"{empresa.Rfc}: {r.XmlNuevos} XML nuevos, {r.CanceladosNuevos} cancelados");
            return r;
        });
    }
}
