using System.Reflection;
using System.Runtime.InteropServices;
using Core.Conexion;
using Core.Empresas;
using Core.Logging;
using Core.Reportes;
using Core.Sat;
using Core.Seguridad;
using Core.Storage;
using Core.Storage.General;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;
using LicenseCore;
using System.IO.Compression;
using UI.Forms;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace UI.Bridge;

/// <summary>
/// El puente entre la interfaz web (dentro del WebView2) y el backend de C#.
/// Cada método público es una acción de la aplicación. Todos devuelven un JSON y los
/// errores llegan a la interfaz con una explicación legible (ver <c>Puente</c>).
///
/// Convenciones:
///  - Lo lento siempre va en <c>Task.Run</c>: el puente corre en el hilo de la
///    interfaz y no se puede dejar colgada.
///  - Los diálogos de archivo se abren en el hilo de la ventana.
/// </summary>
[ComVisible(true)]
public class AppBridge
{
    private readonly Form _ventana;

    /// <summary>
    /// Static, so the 69-B check runs once per process even if another bridge is created.
    /// </summary>
    private static bool _lista69BRevisada;

    public AppBridge(Form ventana) => _ventana = ventana;

    // ----- arranque ------------------------------------------------------

    /// <summary>
    /// La primera llamada de la interfaz. Resuelve lo que debe ver al abrir: si falta la conexión,
    /// si ya hay usuarios, si hace falta una versión más nueva del programa, si hay una sesión vigente
    /// y qué usuario recuerda. La primera vez también actualiza la Lista 69-B del SAT si hace falta.
    /// Tolera a SQL Server apagado: regresa el detalle en lugar de reventar.
    /// </summary>
    public Task<string> EstadoArranque() => Puente.EjecutarAsync(async () =>
    {
        var info = InfoPrograma();
        if (!ConfiguracionSql.HayConexion())
        {
            return new EstadoArranqueDto(info, false, null, false, null, null, false, null, null, null);
        }

        try
        {
            var hayUsuarios = await Task.Run(() =>
            {
                ServicioEmpresas.PrepararBaseGeneral();

                // De paso se acuerda de la Lista 69-B del SAT, pero solo la primera vez.
                if (!_lista69BRevisada)
                {
                    // The flag is set before the update is started, so a failed update is not
                    // retried until the program restarts.
                    _lista69BRevisada = true;
                    // The task is not awaited, so startup does not wait for the download. Failures
                    // after it starts never reach the catch below.
                    _ = ServicioLista69B.ActualizarSiHaceFaltaAsync();
                }

                ServicioUsuarios.AsegurarAdministradorInicial();
                RegistrarVersion();
                return ServicioUsuarios.HayUsuarios();
            });
            var requerida = VersionMinima.Requerida;
            // When a newer version is required, the session, company and remembered-user fields
            // stay null. Only the users flag is reported.
            if (requerida != null)
            {
                return new EstadoArranqueDto(info, true, null, hayUsuarios, null, null, false, null, requerida, VersionMinima.Mensaje(requerida));
            }

            // With no remembered user, the login screen defaults to "ADMINISTRADOR".
            return new EstadoArranqueDto(info, true, null, hayUsuarios, SesionBridge.ADto(ContextoUI.Usuario),
                ContextoUI.Empresa, ContextoUI.Bloqueada, SesionBridge.UltimoUsuario() ?? "ADMINISTRADOR",
                null, null);
        }
        catch (Exception ex)
        {
            // Any exception from the block above lands here and is reported as a broken saved
            // connection, including failures in PrepararBaseGeneral or the user checks.
            Bitacora.Log.Warning(ex, "La conexión SQL guardada ya no funciona");
            return new EstadoArranqueDto(info, false,
                "La conexión guardada a SQL Server ya no funciona (¿cambió la contraseña de sa o el servidor?). " +
                "Alguien con permisos de Administrador de Windows debe volver a capturarla.",
                false, null, null, false, null, null, null);
        }
    });

    /// <summary>
    /// Las instancias de SQL Server que se encuentran. Puede tardar un rato.
    /// </summary>
    public Task<string> BuscarInstanciasSql() => Puente.EjecutarAsync(async () =>
        await Task.Run(DetectorInstanciasSql.Buscar));

    /// <summary>
    /// Prueba la conexión a SQL Server y, si funciona, la guarda. Si CONTPAQi está en otra instancia,
    /// primero revisa que ahí exista CONTPAQi y guarda también esa conexión; si no, olvida la que
    /// hubiera guardada para CONTPAQi.
    /// </summary>
    public Task<string> ProbarYGuardarConexion(string servidor, string usuario, string password, bool separadas,
        string servidorContpaqi, string usuarioContpaqi, string passwordContpaqi) =>
        Puente.EjecutarAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(servidor) || string.IsNullOrWhiteSpace(usuario))
            {
                throw new ArgumentException("Escribe el servidor y el usuario de SQL Server.");
            }

            if (separadas)
            {
                if (string.IsNullOrWhiteSpace(servidorContpaqi) || string.IsNullOrWhiteSpace(usuarioContpaqi))
                {
                    throw new ArgumentException("Escribe el servidor y el usuario de SQL Server donde está CONTPAQi.");
                }

                // Only the trimmed text is compared, case-insensitively. Different spellings of
                // the same instance are not detected here.
                if (string.Equals(servidorContpaqi.Trim(), servidor.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        "CONTPAQi está en la misma instancia que XML Auditor Pro: desmarca " +
                        "\"Manejaré instancias separadas\".");
                }

                // CONTPAQi is checked before the main connection. If it fails, neither connection
                // is saved.
                await Task.Run(() => ProbarContpaqi(
                    servidorContpaqi.Trim(), usuarioContpaqi.Trim(), passwordContpaqi));
            }

            var cadena = ConfiguracionSql.Armar(servidor.Trim(), usuario.Trim(), password,
                ConfiguracionSql.NombreBaseGeneral);
            try
            {
                await Task.Run(() =>
                {
                    using var contexto = GeneralDbContext.Crear(cadena);
                    // Migrate creates the general database if it is missing and applies pending
                    // migrations, so a successful test leaves the schema current.
                    contexto.Database.Migrate();
                });
            }
            catch (Exception ex)
            {
                Bitacora.Log.Warning(ex, "Prueba de conexión SQL fallida contra {Servidor}", servidor);
                throw new InvalidOperationException(
                    "No se pudo conectar a SQL Server: " + ex.GetBaseException().Message);
            }

            // Saved only after the test succeeded. The password is stored without trimming because
            // spaces in it are significant.
            ConfiguracionConexionSql.Guardar(servidor.Trim(), usuario.Trim(), password);
            if (separadas)
            {
                ConfiguracionConexionSql.GuardarContpaqi(servidorContpaqi.Trim(), usuarioContpaqi.Trim(), passwordContpaqi);
            }
            else
            {
                // Por si antes estaba separada y ahora se junta todo en la misma instancia.
                ConfiguracionConexionSql.OlvidarContpaqi();
            }

            // A null result means success with nothing to return.
            return null;
        });

    /// <summary>
    /// Revisa que en la instancia indicada esté CONTPAQi: su ADD o el catálogo de Contabilidad,
    /// Comercial o Nóminas.
    /// </summary>
    private static void ProbarContpaqi(string servidor, string usuario, string password)
    {
        try
        {
            // The empty database name connects to the login's default database. DB_ID returns NULL
            // for a missing database, and COALESCE is non-null if any of the four exists.
            using var conexion = new SqlConnection(ConfiguracionSql.Armar(
                servidor, usuario, password, ""));
            conexion.Open();
            using var comando = new SqlCommand(
                "SELECT CASE WHEN COALESCE(DB_ID('DB_Directory'), DB_ID('GeneralesSQL'), DB_ID('CompacWAdmin'), DB_ID('nomGenerales')) IS NULL THEN 0 ELSE 1 END",
                conexion);
            var encontrada = comando.ExecuteScalar();
            // The CASE yields a boxed int, so only an int 1 passes.
            if (encontrada is not 1)
            {
                throw new InvalidOperationException(
                    "En " + servidor + " no encontré CONTPAQi (ni su ADD ni el catálogo de " +
                    "Contabilidad, Comercial o Nóminas). Revisa la instancia.");
            }
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            Bitacora.Log.Warning(ex, "Prueba de conexión a la instancia de CONTPAQi fallida contra {Servidor}", servidor);
            throw new InvalidOperationException(
                "No se pudo conectar al SQL Server de CONTPAQi: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Si ya hay una conexión guardada (servidor/usuario), para rellenar la pantalla; sin contraseña.</summary>
    public string ConexionGuardada() => Puente.Ejecutar(() =>
    {
        var guardada = ConfiguracionConexionSql.Cargar();
        var contpaqi = ConfiguracionConexionSql.CargarContpaqi();
        // The passwords are never returned. Separadas is true whenever a CONTPAQi connection is
        // saved.
        return new ConexionGuardadaDto(guardada?.Item1, guardada?.Item2, contpaqi != null,
            contpaqi?.Item1, contpaqi?.Item2);
    });

    // ----- licencia y sistema ---------------------------------------------

    /// <summary>La serie de la licencia, si es perpetua, los días que le quedan y su diagnóstico.</summary>
    public string InfoLicencia() => Puente.Ejecutar(() =>
    {
        var perpetua = LicenseManager.EsPerpetua();
        var serie = LicenseManager.SerieActual();
        return new InfoLicenciaDto(
            serie,
            perpetua,
            perpetua ? null : LicenseManager.DiasRestantes(),
            LicenseManager.DiagnosticoLicencia());
    });

    public string AbrirCarpetaBitacora() => Puente.Ejecutar(() =>
    {
        Directory.CreateDirectory(Bitacora.CarpetaLogs);
        // The path is quoted so a folder with spaces reaches Explorer as one argument. It is
        // created first so the path always exists.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Bitacora.CarpetaLogs}\"") { UseShellExecute = true });
        return null;
    });

    // ----- exportación ---------------------------------------------------

    /// <summary>La última exportación, para el botón "Abrir".</summary>
    private string? _ultimaExportacion;

    /// <summary>Pide dónde guardar el libro de Excel; la interfaz ya armó las hojas.</summary>
    public string ExportarExcel(string json) => Puente.Ejecutar(() =>
    {
        var pedido = Puente.Leer<ExportacionDto>(json);
        // Invoke blocks this call until the dialog closes, because the dialog must run on the
        // window's thread.
        var ruta = (string?)_ventana.Invoke(() =>
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Guardar en Excel",
                Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                FileName = pedido.NombreArchivo
            };
            return dlg.ShowDialog(_ventana) == DialogResult.OK ? dlg.FileName : null;
        });
        // On cancel nothing is written and the last export stays as it was.
        if (ruta == null) return null;

        // Select is lazy, so the cell conversion (including GetDecimal) runs inside Exportar. Only
        // an IOException there becomes the "file open" message; any other error passes through
        // unchanged.
        var hojas = pedido.Hojas.Select(h =>
        {
            var columnas = h.Columnas.Select(c => new ColumnaExcel(
                c.Encabezado,
                Enum.TryParse<TipoColumnaExcel>(c.Tipo, true, out var t) ? t : TipoColumnaExcel.Texto,
                c.Sumar)).ToList();
            // Cells beyond the declared columns are treated as text.
            var filas = h.Filas.Select(f => f.Select((v, i) =>
                ValorCelda(v, i < columnas.Count ? columnas[i].Tipo : TipoColumnaExcel.Texto)).ToArray()).ToList();
            return new HojaExcel(h.Nombre, h.Titulo, columnas, filas);
        });
        try
        {
            ExportadorTablaExcel.Exportar(ruta, hojas);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("No se pudo guardar: el archivo está abierto en Excel. Ciérralo e intenta de nuevo.");
        }
        // Recorded only after a successful write, so "Abrir" never points to a failed file.
        _ultimaExportacion = ruta;
        return Path.GetFileName(ruta);
    });

    /// <summary>Guarda la ventana como PDF tamaño carta con el motor del propio navegador.</summary>
    public Task<string> GuardarPdf(string nombreArchivo) => Puente.EjecutarAsync(async () =>
    {
        var ruta = (string?)_ventana.Invoke(() =>
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Guardar en PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = nombreArchivo
            };
            return dlg.ShowDialog(_ventana) == DialogResult.OK ? dlg.FileName : null;
        });
        if (ruta == null) return null;

        if (_ventana is not FormPrincipal principal || principal.Navegador is not CoreWebView2 navegador)
            throw new InvalidOperationException("La ventana todavía no está lista.");

        var ajustes = navegador.Environment.CreatePrintSettings();
        // The sizes are in inches: letter is 8.5 × 11 and the margins are 0.45 on every side.
        ajustes.PageWidth = 8.5;    // carta
        ajustes.PageHeight = 11.0;
        ajustes.MarginLeft = ajustes.MarginRight = ajustes.MarginTop = ajustes.MarginBottom = 0.45;
        ajustes.ShouldPrintBackgrounds = true;
        ajustes.ShouldPrintHeaderAndFooter = false;

        // PrintToPdfAsync reports failure by returning false, not by throwing.
        if (!await navegador.PrintToPdfAsync(ruta, ajustes))
            throw new InvalidOperationException("No se pudo crear el PDF. Si el archivo está abierto, ciérralo e intenta de nuevo.");

        _ultimaExportacion = ruta;
        return Path.GetFileName(ruta);
    });

    /// <summary>Pone blanco el fondo de la ventana para imprimir, o lo regresa a como estaba.</summary>
    public void FondoImpresion(bool blanco) => _ventana.BeginInvoke(() =>
    {
        if (_ventana is FormPrincipal principal) principal.FondoBlanco(blanco);
    });

    public string AbrirUltimaExportacion() => Puente.Ejecutar(() =>
    {
        // If the file was moved or deleted since the export, nothing happens.
        if (_ultimaExportacion != null && File.Exists(_ultimaExportacion))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_ultimaExportacion) { UseShellExecute = true });
        }
        return null;
    });

    /// <summary>
    /// GetDecimal throws for numbers outside the decimal range, such as 1e30. A date string that
    /// fails to parse under the current culture stays text. Null, arrays and objects become empty
    /// cells.
    /// </summary>
    private static object? ValorCelda(JsonElement v, TipoColumnaExcel tipo) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when tipo == TipoColumnaExcel.Fecha && DateTime.TryParse(v.GetString(), out var fecha) => fecha,
        JsonValueKind.String => v.GetString(),
        _ => null
    };

    // ----- licencia --------------------------------------------------------

    /// <summary>Inicia el cambio de equipo de la licencia desde el hilo de la ventana.</summary>
    public void CambiarDeEquipo() => _ventana.BeginInvoke(async () =>
        await AccionesLicencia.CambiarDeEquipoAsync(_ventana));

    // ----- el programa ---------------------------------------------------

    /// <summary>
    /// La versión del programa que se ejecuta (1.0.0 si no se puede leer).
    /// </summary>
    public static Version VersionPrograma =>
        (Assembly.GetEntryAssembly()?.GetName().Version) ?? new Version(1, 0, 0);

    /// <summary>
    /// Registra la versión de este programa en el control de versión mínima.
    /// </summary>
    public static void RegistrarVersion() => VersionMinima.Registrar(VersionPrograma);

    private static InfoProgramaDto InfoPrograma() => new(
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0",
        false);
}

/// <summary>La versión del programa y si es una compilación de depuración.</summary>
public sealed record InfoProgramaDto(string Version, bool Depuracion);

/// <summary>Para rellenar la pantalla donde se captura la conexión a SQL Server.</summary>
/// <param name="Separadas">Si CONTPAQi está en otra instancia que el programa.</param>
public sealed record ConexionGuardadaDto(string? Servidor, string? Usuario, bool Separadas,
    string? ServidorContpaqi, string? UsuarioContpaqi);
