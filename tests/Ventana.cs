using System.Reflection;
using System.Windows.Forms;
using UI.Forms;

namespace Pruebas;

/// <summary>
/// La ventana principal abierta como la abre el programa, en el hilo de interfaz de las pruebas.
/// Contesta los cuadros de mensaje que salgan (con <see cref="Respuesta"/>) y anota su título y su
/// texto, como los vería la persona.
/// </summary>
public sealed class Ventana : IDisposable
{
    // Mono ata el contexto de sincronización de WinForms al primer hilo de interfaz: todas las
    // ventanas de las pruebas viven en ese mismo hilo, que vuelve a su ciclo si el programa sale.
    private static readonly Control Anfitrion = HiloInterfaz();
    private readonly ManualResetEventSlim _mostrada = new();
    private readonly ManualResetEventSlim _cerrada = new();
    private readonly System.Windows.Forms.Timer _contestador;

    public Ventana()
    {
        _contestador = (System.Windows.Forms.Timer)Anfitrion.Invoke(new Func<System.Windows.Forms.Timer>(() =>
        {
            Forma = new FormPrincipal();
            Forma.Shown += (_, _) => _mostrada.Set();
            Forma.FormClosed += (_, _) => _cerrada.Set();
            var contestador = new System.Windows.Forms.Timer { Interval = 100 };
            contestador.Tick += (_, _) => Contestar();
            contestador.Start();
            Forma.Show();
            return contestador;
        }));
        if (!_mostrada.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("La ventana no se mostró.");
    }

    private static Control HiloInterfaz()
    {
        Control? anfitrion = null;
        var listo = new ManualResetEventSlim();
        var hilo = new Thread(() =>
        {
            anfitrion = new Control();
            anfitrion.CreateControl();
            listo.Set();
            while (true) Application.Run();
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.IsBackground = true;
        hilo.Start();
        listo.Wait();
        return anfitrion!;
    }

    public FormPrincipal Forma { get; private set; } = null!;
    public DialogResult Respuesta { get; set; } = DialogResult.Yes;
    public List<(string Titulo, string Texto)> Dialogos { get; } = [];

    /// <summary>Los objetos que la ventana dio a la página, en cuanto los registra.</summary>
    public IReadOnlyDictionary<string, object>? Objetos(int milisegundos = 5000)
    {
        for (var t = 0; t < milisegundos; t += 50)
        {
            if (Forma.Navegador?.ObjetosHost is { Count: > 0 } o) return o;
            Thread.Sleep(50);
        }
        return null;
    }

    public (string Titulo, string Texto) EsperarDialogo(int cuantos = 1)
    {
        for (var t = 0; t < 20000; t += 50)
        {
            lock (Dialogos) if (Dialogos.Count >= cuantos) return Dialogos[cuantos - 1];
            Thread.Sleep(50);
        }
        throw new TimeoutException("No salió el cuadro de mensaje.");
    }

    /// <summary>Si la ventana se cerró (Application.Exit la desecha sin avisar FormClosed).</summary>
    public bool EsperarCierre(int milisegundos = 20000)
    {
        for (var t = 0; t < milisegundos; t += 50)
        {
            if (_cerrada.IsSet || Forma.IsDisposed) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public T EnVentana<T>(Func<T> hacer) => (T)Anfitrion.Invoke(hacer);

    private void Contestar()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is not FormPrincipal && f.Modal).ToList())
        {
            // El texto del cuadro de Mono está en un campo propio; el título es el de la forma.
            var texto = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
            lock (Dialogos) Dialogos.Add((f.Text, texto ?? ""));
            f.DialogResult = Respuesta;
        }
    }

    public void Dispose()
    {
        Anfitrion.Invoke(new Action(() =>
        {
            _contestador.Dispose();
            if (!Forma.IsDisposed) Forma.Close();
        }));
        EsperarCierre(10000);
    }
}
