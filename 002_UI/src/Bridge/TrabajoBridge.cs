using System.Runtime.InteropServices;

namespace UI.Bridge;

/// <summary>
/// Un carril de trabajo pesado en segundo plano: un proceso a la vez, con su marcador
/// vivo, que la pantalla consulta para conocer el avance.
/// </summary>
public sealed class CarrilTrabajo
{
    private string _nombre;   // solo para la bitácora
    /// <summary>
    /// Every read and write of _foto and _cancelar goes through this lock.
    /// </summary>
    private readonly object _candado = new();
    private CancellationTokenSource? _cancelar;
    private FotoTrabajo? _foto;

    public CarrilTrabajo(string nombre)
    {
        _nombre = nombre;
    }

    public FotoTrabajo? Foto { get { lock (_candado) return _foto; } }
    /// <summary>
    /// Null means the lane is idle. A finished job does not count as busy even before Olvidar is
    /// called.
    /// </summary>
    public bool Ocupado => Foto is { Terminado: false };

    public void Iniciar(string tipo,
        Func<Action<int, int, string>, CancellationToken, Task<object>> trabajo)
    {
        lock (_candado)
        {
            // The check and the claim happen under one lock, so two concurrent starts cannot both
            // pass.
            if (_foto is { Terminado: false })
                throw new InvalidOperationException(
                    $"Ya hay un proceso en curso ({Describir(_foto.Tipo)}). Espera a que termine o cancélalo.");
            // Each job gets its own token source, so Cancelar reaches only the current job.
            _cancelar = new CancellationTokenSource();
            _foto = new FotoTrabajo(tipo, 0, 0, "Preparando…", false, null, null, DateTime.Now);
        }

        var token = _cancelar.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var resultado = await trabajo((hechos, total, texto) =>
                {
                    // The whole record is replaced under the lock, so readers never see Hechos
                    // from one update mixed with Total from another.
                    lock (_candado) _foto = _foto! with { Hechos = hechos, Total = total, Texto = texto };
                }, token);
                // Hechos and Total keep the last values reported.
                lock (_candado) _foto = _foto! with { Terminado = true, Resultado = resultado, Texto = "Listo" };
            }
            catch (Exception ex)
            {
                Core.Logging.Bitacora.Log.Error(ex, "Falló el proceso {Tipo} (carril {Carril})", tipo, _nombre);
                // An AggregateException is shown by its inner message, while the log keeps the
                // full exception. A cancelled job also ends here, marked finished with the
                // cancellation message as its error.
                var mensaje = ex is AggregateException ag && ex.InnerException is not null
                    ? ag.InnerException.Message : ex.Message;
                lock (_candado) _foto = _foto! with { Terminado = true, Error = mensaje };
            }
        });
    }

    public void Cancelar()
    {
        // This only requests a stop. The snapshot stays unfinished until the job itself notices
        // the token.
        lock (_candado) _cancelar?.Cancel();
    }

    /// <summary>Retira el marcador de uno que ya terminó (o falló). No toca un
    /// proceso en curso: ése solo se cancela.</summary>
    public void Olvidar()
    {
        lock (_candado)
            if (_foto is { Terminado: true })
                _foto = null;
    }

    /// <summary>
    /// Unknown types are shown as they are.
    /// </summary>
    private static string Describir(string tipo) => tipo switch
    {
        "Carga" => "una carga de XML",
        "Pdf" => "la generación de PDF",
        "DescargaSat" => "una descarga del SAT",
        "EstatusSat" => "una consulta de estatus al SAT",
        "LecturaAdd" => "la lectura de CONTPAQi",
        "EnvioAdd" => "el envío a CONTPAQi",
        _ => tipo,
    };
}

/// <summary>Los carriles de trabajo: local, SAT y CONTPAQi.</summary>
public static class TrabajoEnCurso
{
    /// <summary>
    /// Each lane runs one job at a time, but the lanes are separate, so work in one lane does not
    /// block another.
    /// </summary>
    public static readonly CarrilTrabajo Local = new("Local");
    public static readonly CarrilTrabajo Sat = new("Sat");
    public static readonly CarrilTrabajo Contpaqi = new("Contpaqi");
}
