using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LicenseCore;
using LicenseCore.Online;

namespace UI.Forms
{
    /// <summary>
    /// Asistente de primera activación de XML Auditor Pro: el usuario ingresa su SERIE, el
    /// nombre de su equipo y los datos de su despacho, y el programa la activa AUTOMÁTICAMENTE
    /// contra el servidor de licencias (sin copiar archivos).
    ///
    /// La SERIE tiene 4 bloques de 4 caracteres (XXXX-XXXX-XXXX-XXXX) y el cliente la teclea tal cual.
    /// </summary>
    public sealed class FormActivacion : Form
    {
        private const string NombreProducto = "XML Auditor Pro";
        private const string LogoProducto = "xml_auditor_pro_logo.png";
        private const string EjemploEquipo = "Laptop Contabilidad";
        // El aviso de privacidad vive en la web oficial; sin URL configurada no se muestra ningún enlace.
        private const string UrlAvisoPrivacidad = "";
        // El texto del acuerdo de licencia vive en Assets/Acuerdo_de_Licencia.txt:
        // editarlo cambia lo que acepta el usuario SIN recompilar.
        private const string ArchivoAcuerdo = "Acuerdo_de_Licencia.txt";

        // Ancho útil del contenido del asistente; no llega a los bordes laterales.
        private const int AnchoContenido = 680;

        private enum Paso { Bienvenida, Acuerdo, Serie, Empresa, Activar }

        // Estado de cada paso en la barra del proceso: completado, ACTIVO o pendiente.
        private enum EstadoPaso { Hecho, Activo, Pendiente }

        // Un paso de la barra: círculo numerado (✓ al completar) y rótulo.
        // Contenido fijo, solo lectura: no participa del tabulado ni acepta foco.
        private sealed class ChipPaso : Control
        {
            private readonly int _numero;
            private readonly string _texto;
            private readonly EstadoPaso _estado;

            public ChipPaso(int numero, string texto, EstadoPaso estado)
            {
                _numero = numero;
                _texto = texto;
                _estado = estado;
                DoubleBuffered = true;
                Font = new Font("Segoe UI", 9.5F,
                    estado == EstadoPaso.Activo ? FontStyle.Bold : FontStyle.Regular);
                // Width is 34 for the 26-pixel circle and the gap before the text at x = 32, plus
                // the text width and 8 spare pixels. Height 30 holds the circle drawn at y = 2.
                Size medida = TextRenderer.MeasureText(texto, Font);
                Size = new Size(34 + medida.Width + 8, 30);
                Margin = new Padding(0, 0, 2, 0);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The whole control is repainted in the parent's colour, or white when it has no
                // parent.
                g.Clear(Parent?.BackColor ?? Color.White);
                Rectangle circulo = new Rectangle(0, 2, 26, 26);
                Color principal = _estado == EstadoPaso.Pendiente
                    ? Color.FromArgb(160, 166, 175) : MarcaActivacion.AzulAcento;
                if (_estado == EstadoPaso.Pendiente)
                {
                    using Pen borde = new Pen(principal, 1.6F);
                    g.DrawEllipse(borde, circulo);
                }
                else
                {
                    using SolidBrush relleno = new SolidBrush(principal);
                    g.FillEllipse(relleno, circulo);
                }
                using Font etiqueta = new Font("Segoe UI", 10F, FontStyle.Bold);
                // Done steps show a check mark instead of their number. The label is white on
                // filled circles and grey on the outlined pending one.
                TextRenderer.DrawText(g, _estado == EstadoPaso.Hecho ? "✓" : _numero.ToString(),
                    etiqueta, circulo,
                    _estado == EstadoPaso.Pendiente ? principal : Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, _texto, Font, new Point(32, 4),
                    _estado == EstadoPaso.Activo ? MarcaActivacion.AzulAcento
                    : _estado == EstadoPaso.Hecho ? MarcaActivacion.TextoPrincipal
                    : Color.FromArgb(140, 146, 155));
            }
        }

        private readonly string? _textoAcuerdo;
        private int _indice;
        private Panel _cuerpo = null!;          // contenido del paso actual (scroll propio)
        private Label _lblTituloPaso = null!;
        private FlowLayoutPanel _barraPasos = null!;
        private BotonMarca _btnAnterior = null!;
        private BotonMarca _btnSiguiente = null!;
        private CheckBox _chkAcepto = null!;
        private Label _lblEstado = null!;
        private TextBox _txtSerie = null!;
        private TextBox _txtNombreEquipo = null!;
        private TextBox _txtRfc = null!;
        private BotonMarca _btnBuscar = null!;      // consulta si el RFC ya está registrado
        private Label _lblEstadoBusqueda = null!;
        // El formulario de la empresa: oculto mientras no se haya buscado el RFC
        // y se muestra solo si el RFC no está registrado.
        private Control _panelDatos = null!;
        private TextBox _txtRazonSocial = null!;
        private TextBox _txtCorreo = null!;
        private TextBox _txtTelefono = null!;
        private TextBox _txtCodigoPostal = null!;
        private Label _lblEstadoCodigoPostal = null!;
        private ComboBox _cmbColonia = null!;
        private TextBox _txtCiudad = null!;
        private TextBox _txtEstado = null!;
        private ComboBox _cmbGiro = null!;
        private bool _busquedaHecha;
        private bool _rfcEncontrado;
        private bool _codigoPostalResuelto;   // el código postal consultado fue válido y devolvió sus colonias: sin esto no se puede avanzar
        // Datos de la empresa TAL COMO LOS DEVOLVIÓ EL SERVIDOR: la razón social se reenvía intacta al
        // activar.
        private ClienteEncontrado? _clienteEncontrado;
        // Datos ya validados de la empresa, capturados al avanzar del paso de la empresa.
        private DatosEmpresa? _datosEmpresa;
        private ProgressBar _progreso = null!;
        private Label _lblProgreso = null!;
        private Panel _tarjetaResultado = null!;   // tarjeta de confirmación/error con faja de color
        private Label _lblResultado = null!;
        private Label _lblResumen = null!;
        private bool _activando;
        private bool _activada;
        // Modo de vista previa: se muestran los pasos del asistente sin ejecutar la activación real.
        private bool _soloVista;

        private readonly List<Paso> _pasos = new List<Paso>();
        private readonly Dictionary<Paso, Control> _vistas = new Dictionary<Paso, Control>();

        // Giros de negocio aceptados por el servidor.
        private static readonly string[] Giros =
        {
            "Despacho Contable",
            "Servicios",
            "Comercializadora",
            "Transportista",
            "Construcción",
            "Otros Servicios",
        };

        // 3 o 4 letras + 6 digitos + 3 caracteres.
        private static readonly Regex FormatoRfc = new Regex(@"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$",
                                                              RegexOptions.Compiled);
        // Validación básica del correo.
        private static readonly Regex FormatoCorreo = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                                                               RegexOptions.Compiled);

        public FormActivacion()
        {
            Text = "Asistente de activación - " + NombreProducto;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            ForeColor = MarcaActivacion.TextoPrincipal;
            Font = new Font("Segoe UI", 9.75F);
            ClientSize = new Size(780, 640);

            // The step list follows what was loaded. With no agreement text, Acuerdo is not in
            // _pasos, so every later step moves up one place and the bar numbers them 1 to 4.
            _textoAcuerdo = CargarAcuerdo();
            _pasos.Add(Paso.Bienvenida);
            if (_textoAcuerdo != null)
            {
                _pasos.Add(Paso.Acuerdo);          // si el archivo del acuerdo no está, se omite el paso
            }
            _pasos.Add(Paso.Serie);
            _pasos.Add(Paso.Empresa);
            _pasos.Add(Paso.Activar);

            // Docking runs from the last control added to the first. The header, added last, takes
            // the top edge and the step bar goes under it. The footer takes the bottom, and the
            // content, added first, fills what is left. Reordering these Add calls changes the
            // layout.
            Controls.Add(ConstruirContenido());
            Controls.Add(ConstruirPie());

            // Barra de pasos del proceso, debajo de la cabecera.
            _barraPasos = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                BackColor = Color.White,
                Padding = new Padding(26, 8, 8, 0),
                WrapContents = false,
            };
            _barraPasos.Paint += (_, e) =>
            {
                using Pen separador = new Pen(MarcaActivacion.BordeSuave);
                e.Graphics.DrawLine(separador, 0, _barraPasos.Height - 1,
                    _barraPasos.Width, _barraPasos.Height - 1);
            };
            Controls.Add(_barraPasos);
            Controls.Add(ConstruirCabecera());

            AcceptButton = null;   // Enter no debe avanzar desde los campos del formulario

            // The first step is shown on Load, once every view has been built.
            Load += (_, _) => MostrarPaso(0);
        }

        private static string? CargarAcuerdo()
        {
            try
            {
                string ruta = Path.Combine(AppContext.BaseDirectory, "Assets", ArchivoAcuerdo);
                // A missing file and an unreadable file both return null. That removes the
                // agreement step instead of stopping the wizard.
                return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
            }
            catch
            {
                return null;
            }
        }

        // Cabecera de marca: título del proceso y logo del producto a la derecha, logo de la organización a la izquierda.
        // Solo presentación: PictureBox sin lógica.
        private static Control ConstruirCabecera()
        {
            Panel cabecera = new Panel
            {
                Dock = DockStyle.Top,
                Height = 72,
                BackColor = Color.White,
                Padding = new Padding(26, 8, 26, 4),     // mismo margen izquierdo (26) que el cuerpo
            };
            // Título del proceso: ASISTENTE DE ACTIVACIÓN, en color principal de la marca.
            Label lblTitulo = new Label
            {
                Text = "ASISTENTE DE ACTIVACIÓN",
                Dock = DockStyle.Right,
                AutoSize = false,
                Width = 290,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI Semibold", 11.5F),
                ForeColor = MarcaActivacion.AzulAcento,
            };
            // Both are docked right. The product logo, added later, takes the right edge and the
            // title sits to its left.
            cabecera.Controls.Add(lblTitulo);

            Image? logo = MarcaActivacion.CargarLogo(LogoProducto);
            if (logo != null)
            {
                PictureBox pb = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Right,
                    Width = 90,
                };
                cabecera.Controls.Add(pb);
            }

            // Logo de la organización a la izquierda.
            Image? logoOrganizacion = MarcaActivacion.CargarLogo("allatix_logo.png");
            if (logoOrganizacion != null)
            {
                cabecera.Controls.Add(new PictureBox
                {
                    Image = logoOrganizacion,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Left,
                    Width = 150,
                });
            }
            return cabecera;
        }

        private Control ConstruirPie()
        {
            Panel pie = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = MarcaActivacion.Superficie,
                Padding = new Padding(16, 7, 16, 7),
            };
            pie.Paint += (_, e) =>
            {
                using Pen borde = new Pen(MarcaActivacion.BordeSuave);
                e.Graphics.DrawLine(borde, 0, 0, pie.Width, 0);
            };

            BotonMarca btnCancelar = new BotonMarca
            {
                Text = "Cancelar",
                Dock = DockStyle.Right,
                // Ancho fijo: sin el AutoSize, el padding ni el tamaño mínimo de la marca.
                AutoSize = false,
                Width = 110,
                MinimumSize = Size.Empty,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
            };
            btnCancelar.Click += (_, _) => Close();
            pie.Controls.Add(btnCancelar);

            Version? version = Assembly.GetEntryAssembly()?.GetName().Version;
            // Major, minor and build are shown. The label stays empty when the entry assembly has
            // no version.
            string versionTexto = version == null ? "" : $"   ·   Versión {version.Major}.{version.Minor}.{version.Build}";
            // Pie: enlace al sitio web, aviso de privacidad (si lo hay) y versión.
            FlowLayoutPanel contactoPie = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                WrapContents = false,
                BackColor = MarcaActivacion.Superficie,
                Margin = Padding.Empty,
            };
            LinkLabel lnkSitioWeb = new LinkLabel
            {
                Text = "allatix.mx",
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F),
                LinkColor = MarcaActivacion.AzulAcento,
                Margin = new Padding(0, 6, 0, 0),
            };
            lnkSitioWeb.LinkClicked += (_, _) => MarcaActivacion.AbrirSitioWeb();
            contactoPie.Controls.Add(lnkSitioWeb);

            // Aviso legal: se muestra SOLO si hay URL configurada (nunca enlace roto).
            if (UrlAvisoPrivacidad.Length > 0)
            {
                LinkLabel lnkAviso = new LinkLabel
                {
                    Text = "   ·   Aviso de privacidad",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5F),
                    LinkColor = MarcaActivacion.AzulAcento,
                    Margin = new Padding(0, 6, 0, 0),
                };
                lnkAviso.LinkClicked += (_, _) => AbrirAvisoDePrivacidad();
                contactoPie.Controls.Add(lnkAviso);
            }

            Label lblVersion = new Label
            {
                Text = versionTexto,
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = MarcaActivacion.TextoSuave,
                Margin = new Padding(0, 6, 0, 0),
            };
            contactoPie.Controls.Add(lblVersion);

            pie.Controls.Add(contactoPie);
            return pie;
        }

        // Abre el aviso de privacidad en el navegador por defecto. Nunca lanza excepción: es
        // cortesía, no parte de la activación.
        private static void AbrirAvisoDePrivacidad()
        {
            try
            {
                Process.Start(new ProcessStartInfo(UrlAvisoPrivacidad) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private Control ConstruirContenido()
        {
            // Panel contenedor: encabezado de paso, barra de navegación y cuerpo del paso.
            Panel contenedor = new Panel { Dock = DockStyle.Fill, BackColor = MarcaActivacion.Fondo };

            // Área de contenido: los pasos se acomodan aquí.
            _cuerpo = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,                       // si un paso es más alto que la ventana, scroll ahí
                Padding = new Padding(26, 18, 26, 12),
                BackColor = MarcaActivacion.Fondo,
            };

            Panel encabezado = new Panel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = Color.FromArgb(233, 236, 240),
                Padding = new Padding(20, 0, 0, 0),
            };
            _lblTituloPaso = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Font = new Font("Segoe UI Semibold", 15F),
                ForeColor = MarcaActivacion.TextoPrincipal,
            };
            encabezado.Controls.Add(_lblTituloPaso);

            // Barra de navegación del asistente: "Anterior" y "Siguiente" bajo el encabezado del paso.
            Panel herramientas = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.White,
                Padding = new Padding(20, 9, 0, 9),
            };
            herramientas.Paint += (_, e) =>
            {
                using Pen borde = new Pen(MarcaActivacion.BordeSuave);
                e.Graphics.DrawLine(borde, 0, herramientas.Height - 1,
                    herramientas.Width, herramientas.Height - 1);
            };

            // "Siguiente" — botón primario de la marca.
            _btnSiguiente = new BotonMarca
            {
                Text = "Siguiente  ▶",
                EsPrimario = true,
                Dock = DockStyle.Left,
                AutoSize = false,                // ancho fijo
                Width = 150,
                MinimumSize = Size.Empty,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
            };
            _btnAnterior = new BotonMarca
            {
                Text = "◀  Anterior",
                Dock = DockStyle.Left,
                AutoSize = false,
                MinimumSize = Size.Empty,
                Padding = Padding.Empty,
                Width = 130,
                Margin = Padding.Empty,
            };

            _btnAnterior.Click += (_, _) => Retroceder();
            _btnSiguiente.Click += async (_, _) => await AvanzarAsync();
            // Left docking also runs in reverse. Anterior, added last, ends up leftmost, then the
            // 10-pixel spacer, then Siguiente.
            herramientas.Controls.Add(_btnSiguiente);
            // Separador entre ambos botones.
            herramientas.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 10, BackColor = Color.White });
            herramientas.Controls.Add(_btnAnterior);

            // Acople: el cuerpo llena el resto; el encabezado queda arriba y la barra de navegación debajo de él.
            contenedor.Controls.Add(_cuerpo);
            contenedor.Controls.Add(herramientas);
            contenedor.Controls.Add(encabezado);

            _vistas[Paso.Bienvenida] = ConstruirBienvenida();
            if (_textoAcuerdo != null)
            {
                // The check box only exists when this view is built. ActualizarBotones reads it
                // only on the Acuerdo step, which exists under the same condition.
                _vistas[Paso.Acuerdo] = ConstruirAcuerdo();
            }
            _vistas[Paso.Serie] = ConstruirSerie();
            _vistas[Paso.Empresa] = ConstruirEmpresa();
            _vistas[Paso.Activar] = ConstruirActivar();

            return contenedor;
        }

        /// <summary>
        /// The view grows and shrinks with its content, so the body panel scrolls only when a step
        /// is taller than the visible area.
        /// </summary>
        private static FlowLayoutPanel NuevaVista() => new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,                       // la vista crece a lo que muestra
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = MarcaActivacion.Fondo,
            Margin = Padding.Empty,
        };

        private static Label Texto(string texto, float tamano = 10F, bool negrita = false,
                                    Color? color = null, int bajo = 8)
        {
            return new Label
            {
                Text = texto,
                AutoSize = true,
                MaximumSize = new Size(AnchoContenido, 0),  // ajusta el texto al ancho del contenido
                Font = new Font("Segoe UI", tamano, negrita ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color ?? MarcaActivacion.TextoPrincipal,
                Margin = new Padding(0, 0, 0, bajo),
            };
        }

        private static Label Etiqueta(string texto, int bajo = 3) => Texto(texto, 10F, negrita: true, bajo: bajo);

        private Control ConstruirBienvenida()
        {
            FlowLayoutPanel v = NuevaVista();
            v.Controls.Add(Texto("Vamos a activar XML Auditor Pro en este equipo.", 13F, negrita: true, color: MarcaActivacion.AzulOscuro, bajo: 12));
            v.Controls.Add(Texto("Te tomará unos minutos. Ten a la mano:", 10.5F, bajo: 8));
            v.Controls.Add(Texto("•  La serie de tu licencia (formato XXXX-XXXX-XXXX-XXXX).", 10.5F, bajo: 4));
            v.Controls.Add(Texto("•  Conexión a internet (solo para activar).", 10.5F, bajo: 4));
            v.Controls.Add(Texto("•  El RFC de tu empresa y sus datos de contacto.", 10.5F, bajo: 14));
            v.Controls.Add(Texto("Presiona Siguiente para continuar.", 10F, color: MarcaActivacion.TextoSuave, bajo: 8));
            return v;
        }

        private Control ConstruirAcuerdo()
        {
            FlowLayoutPanel v = NuevaVista();

            RichTextBox cajaAcuerdo = new RichTextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Width = AnchoContenido,
                Height = 250,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(0, 0, 0, 10),
                Text = _textoAcuerdo,
            };
            v.Controls.Add(cajaAcuerdo);

            _chkAcepto = new CheckBox
            {
                Text = "He leído y acepto el Acuerdo de licencia de uso",
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6),
            };
            _chkAcepto.CheckedChanged += (_, _) => ActualizarBotones();
            v.Controls.Add(_chkAcepto);

            // Aviso legal, accesible en el paso del acuerdo.
            if (UrlAvisoPrivacidad.Length > 0)
            {
                LinkLabel lnkAviso = new LinkLabel
                {
                    Text = "Leer el Aviso de privacidad",
                    AutoSize = true,
                    LinkColor = MarcaActivacion.AzulAcento,
                    Font = new Font("Segoe UI", 9.5F),
                };
                lnkAviso.LinkClicked += (_, _) => AbrirAvisoDePrivacidad();
                v.Controls.Add(lnkAviso);
            }

            return v;
        }

        // Serie XXXX-XXXX-XXXX-XXXX: mayúsculas y guiones automáticos. El guion se escribe
        // solo: se conservan hasta 16 caracteres útiles y el dato tiene la forma de siempre.
        private bool _formateandoSerie;

        private void FormatearSerie()
        {
            if (_formateandoSerie)
            {
                return;
            }
            string textoOriginal = _txtSerie.Text;
            int posicion = _txtSerie.SelectionStart;
            // This is counted on the raw text before reformatting. The caret keeps its place among
            // the letters and digits however many dashes or other symbols were typed or pasted.
            int utilesAntes = textoOriginal.Take(posicion).Count(char.IsLetterOrDigit);
            // Only letters and digits are kept, at most 16. Anything else, dashes included, is
            // dropped and rebuilt.
            string utiles = new string(textoOriginal.Where(char.IsLetterOrDigit).Take(16).ToArray());
            // Groups of four are joined by dashes. (length + 3) / 4 rounds up, so 5 characters
            // give two groups: "ABCD-E".
            string formateado = string.Join("-", Enumerable.Range(0, (utiles.Length + 3) / 4)
                .Select(i => utiles.Substring(i * 4, Math.Min(4, utiles.Length - i * 4))));
            // Text that is already formatted is left untouched, so the caret and selection stay
            // where the user put them.
            if (formateado == textoOriginal)
            {
                return;
            }
            // The caret count cannot exceed the characters kept after the cut to 16.
            utilesAntes = Math.Min(utilesAntes, utiles.Length);
            // Caret position in the formatted text: one dash comes before every full group of four
            // ahead of the caret. With 6 characters before it, 6 + (6 - 1) / 4 = 7, which lands
            // right after the sixth character in "ABCD-EF".
            int nueva = utilesAntes + (utilesAntes > 0 ? (utilesAntes - 1) / 4 : 0);
            // A caret at the end of a full group moves past the dash that follows, but only when
            // more characters come after it. With "ABCDE" and the caret after "D", it goes from 4
            // to 5.
            if (utilesAntes > 0 && utilesAntes % 4 == 0 && utilesAntes < utiles.Length)
            {
                nueva++;
            }
            // Setting Text raises TextChanged again, and this flag makes that nested call return
            // at once.
            _formateandoSerie = true;
            try
            {
                _txtSerie.Text = formateado;
                _txtSerie.SelectionStart = Math.Min(nueva, formateado.Length);
            }
            finally
            {
                _formateandoSerie = false;
            }
        }

        private Control ConstruirSerie()
        {
            Control v = NuevaVista();

            // Diagnóstico de la licencia de ESTE equipo: tarjeta de la marca con faja azul.
            Panel tarjeta = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = MarcaActivacion.AzulClaro,
                Padding = new Padding(18, 12, 14, 12),
                Margin = new Padding(0, 0, 0, 16),
                MinimumSize = new Size(AnchoContenido, 0),
            };
            tarjeta.Paint += (_, e) =>
            {
                using SolidBrush faja = new SolidBrush(MarcaActivacion.AzulAcento);
                // A 5-pixel accent strip is painted on the left edge, at the card's current height
                // on every repaint.
                e.Graphics.FillRectangle(faja, 0, 0, 5, tarjeta.Height);
            };
            _lblEstado = new Label { AutoSize = true, MaximumSize = new Size(640, 0), BackColor = Color.Transparent };
            tarjeta.Controls.Add(_lblEstado);
            v.Controls.Add(tarjeta);

            v.Controls.Add(Etiqueta("Serie de la licencia", 3));
            _txtSerie = new TextBox { Width = AnchoContenido, Font = new Font("Consolas", 13F, FontStyle.Bold),
                                      ForeColor = MarcaActivacion.AzulOscuro,
                                      CharacterCasing = CharacterCasing.Upper, MaxLength = 19,  // 16 caracteres + 3 guiones
                                      Margin = new Padding(0, 0, 0, 16) };
            _txtSerie.TextChanged += (_, _) => FormatearSerie();
            v.Controls.Add(_txtSerie);

            // El nombre es OBLIGATORIO (validado al avanzar): identifica ESTE equipo.
            v.Controls.Add(Etiqueta("Nombre de este equipo", 3));
            v.Controls.Add(Texto("¿Cómo identificas este equipo? Por ejemplo \"Laptop Contabilidad\". Nos servirá para identificar problemas a futuro.",
                9F, color: MarcaActivacion.TextoSuave, bajo: 4));
            _txtNombreEquipo = new TextBox { Width = AnchoContenido, Font = new Font("Segoe UI", 10.5F),
                                              Margin = new Padding(0, 0, 0, 8) };
            v.Controls.Add(_txtNombreEquipo);
            return v;
        }

        private Control ConstruirEmpresa()
        {
            Control v = NuevaVista();

            v.Controls.Add(Texto("Captura el RFC de tu empresa. Si ya lo tenemos registrado, no te pediremos nada más.", 10F,
                                 color: MarcaActivacion.TextoSuave, bajo: 10));

            // El RFC y su botón en la misma fila.
            FlowLayoutPanel filaRfc = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4),
                BackColor = MarcaActivacion.Fondo,
            };
            filaRfc.Controls.Add(new Label
            {
                Text = "RFC",
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Margin = new Padding(0, 8, 10, 0),
            });
            // 13 is the longest RFC the pattern accepts: 4 letters, 6 digits and 3 characters.
            _txtRfc = new TextBox { Width = 220, CharacterCasing = CharacterCasing.Upper, MaxLength = 13,
                                    Margin = new Padding(0, 4, 10, 0) };
            _txtRfc.KeyPress += (_, e) => { if (char.IsWhiteSpace(e.KeyChar)) e.Handled = true; };  // no se acepta el espacio
            // Any change, typed or pasted, drops the previous lookup, so after an edit Siguiente
            // needs a new search.
            _txtRfc.TextChanged += (_, _) => { QuitarEspacios(_txtRfc); ReiniciarBusquedaRfc(); };  // ni al pegar
            filaRfc.Controls.Add(_txtRfc);
            _btnBuscar = new BotonMarca { Text = "Buscar", AutoSize = false, MinimumSize = Size.Empty,
                                           Padding = Padding.Empty, Width = 100, Height = 30,
                                           Margin = new Padding(0, 2, 0, 0) };
            _btnBuscar.Click += async (_, _) => await BuscarRfcAsync();
            filaRfc.Controls.Add(_btnBuscar);
            v.Controls.Add(filaRfc);

            _lblEstadoBusqueda = Texto("", 9.5F, color: MarcaActivacion.TextoSuave, bajo: 10);
            v.Controls.Add(_lblEstadoBusqueda);

            // Formulario de la empresa: OCULTO hasta buscar el RFC. RFC encontrado → se confirma
            // sin campos; no encontrado → aparece TODO el formulario, requerido completo.
            TableLayoutPanel tabla = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                Margin = Padding.Empty,
                Visible = false,   // se muestra al confirmar RFC válido y no encontrado
                BackColor = MarcaActivacion.Fondo,
            };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            _panelDatos = tabla;

            Label Rotulo(string texto) => new Label { Text = texto, AutoSize = true, Anchor = AnchorStyles.Left,
                                                       Margin = new Padding(0, 6, 10, 6) };
            TextBox Caja(int ancho) => new TextBox { Width = ancho, Margin = new Padding(0, 4, 18, 4) };

            tabla.Controls.Add(Rotulo("Razón social"));
            _txtRazonSocial = Caja(480);
            _txtRazonSocial.CharacterCasing = CharacterCasing.Upper;
            // Al salir del campo: espacios sobrantes quitados y mayúsculas.
            _txtRazonSocial.Leave += (_, _) => _txtRazonSocial.Text =
                Regex.Replace(_txtRazonSocial.Text.Trim(), @"\s+", " ").ToUpperInvariant();
            tabla.Controls.Add(_txtRazonSocial);
            // The company name spans the other three columns of the four-column table.
            tabla.SetColumnSpan(_txtRazonSocial, 3);

            tabla.Controls.Add(Rotulo("Correo"));
            _txtCorreo = Caja(220);
            // El correo NO lleva espacios: no se pueden teclear y se quitan al salir.
            _txtCorreo.KeyPress += (_, e) => { if (char.IsWhiteSpace(e.KeyChar)) e.Handled = true; };   // un espacio no se ESCRIBE
            _txtCorreo.Leave += (_, _) => _txtCorreo.Text = new string(
                _txtCorreo.Text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();   // y queda en minúsculas
            tabla.Controls.Add(_txtCorreo);

            // Obligatorio: 10 dígitos.
            tabla.Controls.Add(Rotulo("WhatsApp"));
            _txtTelefono = Caja(200);
            // MaxLength and the digit filters come from SoloDigitos.
            SoloDigitos(_txtTelefono, 10);
            tabla.Controls.Add(_txtTelefono);

            // El código postal se consulta AL SALIR del campo; llena ciudad, estado y las
            // colonias. Si no se resuelve no se puede avanzar.
            tabla.Controls.Add(Rotulo("Código postal"));
            _txtCodigoPostal = Caja(220);
            SoloDigitos(_txtCodigoPostal, 5);
            // The code is looked up when the user leaves the field, so partial codes are not sent
            // while typing.
            _txtCodigoPostal.Leave += async (_, _) => await ConsultarCodigoPostalAsync();
            tabla.Controls.Add(_txtCodigoPostal);
            tabla.Controls.Add(Rotulo("Colonia"));
            // Colonias del código postal consultado.
            _cmbColonia = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false,
                                         Margin = new Padding(0, 4, 0, 4) };
            // The combo is enabled only after a lookup returns colonias, and DropDownList allows
            // only those entries.
            tabla.Controls.Add(_cmbColonia);
            // Estado de la consulta del código postal en su propia fila, debajo del código postal.
            _lblEstadoCodigoPostal = new Label { AutoSize = true, ForeColor = MarcaActivacion.TextoSuave,
                                                  Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                                                  Margin = new Padding(0, 0, 0, 4) };
            // This empty cell fills the label column, so the postal-code status lines up under the
            // fields in its own row.
            tabla.Controls.Add(new Label { AutoSize = true });
            tabla.Controls.Add(_lblEstadoCodigoPostal);
            tabla.SetColumnSpan(_lblEstadoCodigoPostal, 3);
            tabla.Controls.Add(Rotulo("Ciudad"));
            _txtCiudad = Caja(220);
            // City and state are filled only from the postal-code lookup and are never typed.
            _txtCiudad.ReadOnly = true;
            _txtCiudad.BackColor = Color.FromArgb(240, 242, 245);
            tabla.Controls.Add(_txtCiudad);
            tabla.Controls.Add(Rotulo("Estado"));
            _txtEstado = Caja(200);
            _txtEstado.ReadOnly = true;
            _txtEstado.BackColor = Color.FromArgb(240, 242, 245);
            tabla.Controls.Add(_txtEstado);

            tabla.Controls.Add(Rotulo("Giro"));
            _cmbGiro = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList,
                                       Margin = new Padding(0, 4, 18, 4) };
            _cmbGiro.Items.AddRange(Giros);
            tabla.Controls.Add(_cmbGiro);
            v.Controls.Add(tabla);

            return v;
        }

        private Control ConstruirActivar()
        {
            Control v = NuevaVista();

            _lblProgreso = Texto("Activando con el servidor de licencias...", 10.5F, bajo: 10);
            v.Controls.Add(_lblProgreso);
            _progreso = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Width = AnchoContenido,
                Height = 14,
                Margin = new Padding(0, 0, 0, 16),
            };
            v.Controls.Add(_progreso);

            // Tarjeta de resultado: faja de color (éxito verde / falla roja) junto al mensaje;
            // se muestra al terminar la activación.
            _tarjetaResultado = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 12, 14, 12),
                Margin = new Padding(0, 0, 0, 14),
                MinimumSize = new Size(AnchoContenido, 0),
                Visible = false,
            };
            _tarjetaResultado.Paint += (_, e) =>
            {
                using SolidBrush faja = new SolidBrush(_activada
                    ? Color.FromArgb(46, 140, 80) : Color.FromArgb(190, 60, 50));
                e.Graphics.FillRectangle(faja, 0, 0, 5, _tarjetaResultado.Height);
            };
            _lblResultado = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), BackColor = Color.Transparent,
                                         Font = new Font("Segoe UI Semibold", 11.5F) };
            _tarjetaResultado.Controls.Add(_lblResultado);
            v.Controls.Add(_tarjetaResultado);

            _lblResumen = Texto("", 10F, bajo: 8);
            _lblResumen.Visible = false;
            v.Controls.Add(_lblResumen);
            return v;
        }

        private Paso PasoActual => _pasos[_indice];

        private void MostrarPaso(int indice)
        {
            _indice = indice;
            Paso paso = PasoActual;

            _cuerpo.SuspendLayout();
            // Views are built once and only swapped here. Clearing the panel does not dispose
            // them, so entered data survives moving back and forth between steps.
            _cuerpo.Controls.Clear();
            _cuerpo.Controls.Add(_vistas[paso]);
            _cuerpo.ResumeLayout();
            // Without this reset, a tall step would open scrolled to wherever the previous one was
            // left.
            _cuerpo.AutoScrollPosition = new Point(0, 0);

            _lblTituloPaso.Text = paso switch
            {
                Paso.Bienvenida => "👋   Bienvenido",
                Paso.Acuerdo => "📄   Acuerdo de licencia de uso",
                Paso.Serie => "🔑   Validar serie",
                Paso.Empresa => "🏢   Registrar empresa",
                _ => "✅   Activar producto",
            };

            // Barra del proceso: completados/actual/pendientes.
            _barraPasos.SuspendLayout();
            // Chips are rebuilt on every step change because each chip's state is fixed when it is
            // constructed. The old ones are disposed, which also takes them out of the bar, and so
            // are their fonts: each chip and chevron made its own.
            while (_barraPasos.Controls.Count > 0)
            {
                var viejo = _barraPasos.Controls[0];
                var fuente = viejo.Font;
                viejo.Dispose();
                fuente.Dispose();
            }
            for (int i = 0; i < _pasos.Count; i++)
            {
                string nombre = _pasos[i] switch
                {
                    Paso.Bienvenida => "Bienvenida",
                    Paso.Acuerdo => "Acuerdo",
                    Paso.Serie => "Serie",
                    Paso.Empresa => "Empresa",
                    _ => "Activar",
                };
                // Steps before the current index count as done, the current one as active, and the
                // rest as pending.
                EstadoPaso estado = i < indice ? EstadoPaso.Hecho
                                  : i == indice ? EstadoPaso.Activo
                                  : EstadoPaso.Pendiente;

                _barraPasos.Controls.Add(new ChipPaso(i + 1, nombre, estado));
                // A chevron goes between chips but not after the last one.
                if (i < _pasos.Count - 1)
                {
                    _barraPasos.Controls.Add(new Label
                    {
                        Text = "›",
                        AutoSize = true,
                        ForeColor = Color.FromArgb(170, 176, 185),
                        Font = new Font("Segoe UI", 13F),
                        Margin = new Padding(2, 0, 6, 0),
                    });
                }
            }
            _barraPasos.ResumeLayout();

            // Paso de la serie: muestra el diagnóstico de la licencia actual de este equipo.
            if (paso == Paso.Serie)
            {
                // The diagnosis is refreshed each time the step is shown, so it reflects the
                // licence state at that moment.
                _lblEstado.Text = LicenseManager.DiagnosticoLicencia();
            }

            ActualizarBotones();
            // Entering the Activar step starts the activation without waiting for it. In preview
            // mode nothing is sent.
            if (paso == Paso.Activar && !_soloVista)
            {
                _ = ActivarAsync();    // la activación real se dispara sola al llegar al paso
            }
        }

        private void ActualizarBotones()
        {
            Paso paso = PasoActual;
            // Going back is blocked on the first step, while an activation runs, and once it has
            // succeeded. A finished activation cannot be redone with other data from here.
            _btnAnterior.Enabled = _indice > 0 && !_activando && !_activada;
            _btnSiguiente.Text = paso == Paso.Activar ? (_activada ? "Finalizar  ✓" : "Reintentar  ↻") : "Siguiente  ▶";
            // Cada paso exige su condición antes de dejar avanzar.
            _btnSiguiente.Enabled = paso switch
            {
                Paso.Acuerdo => _chkAcepto.Checked,
                Paso.Empresa => _busquedaHecha,    // primero se busca el RFC
                Paso.Activar => !_activando,
                _ => true,
            };
            // BotonMarca: repinta cuando cambia el estado habilitado.
            _btnSiguiente.Invalidate();
            _btnAnterior.Invalidate();
        }

        private void Retroceder()
        {
            if (_indice > 0)
            {
                MostrarPaso(_indice - 1);
            }
        }

        // Boton "Siguiente": valida los datos de cada paso antes de dejar avanzar y cierra
        // el último paso con su accion final (activar o terminar).
        private async Task AvanzarAsync()
        {
            switch (PasoActual)
            {
                case Paso.Bienvenida:
                case Paso.Acuerdo:
                    MostrarPaso(_indice + 1);
                    break;
                case Paso.Serie:
                    if (ValidarSerieYEquipo())
                    {
                        MostrarPaso(_indice + 1);
                    }
                    break;
                case Paso.Empresa:
                    if (ValidarEmpresa())
                    {
                        MostrarPaso(_indice + 1);
                    }
                    break;
                case Paso.Activar:
                    if (_activada)
                    {
                        TerminarYReiniciar();
                    }
                    else
                    {
                        await ActivarAsync();   // reintento desde el mismo paso
                    }
                    break;
            }
        }

        // Serie + nombre del equipo. Validación LOCAL de la serie (ValidarSerieNueva incluye SERIE YA REGISTRADA).
        private bool ValidarSerieYEquipo()
        {
            // The equipment name is checked before the serie, which then goes to local validation
            // trimmed.
            if (string.IsNullOrWhiteSpace(_txtNombreEquipo.Text))
            {
                MessageBox.Show(this, "Captura el nombre de este equipo antes de continuar.",
                                "Falta información", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            switch (LicenseManager.ValidarSerieNueva(_txtSerie.Text.Trim()))
            {
                case ResultadoValidacion.Ok:
                    return true;
                case ResultadoValidacion.MalformatoDestino:
                    MessageBox.Show(this, "Captura una serie antes de continuar.",
                                    "Falta información", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                case ResultadoValidacion.LicenciaYaRegistrada:
                    MessageBox.Show(this, "Esa serie ya está registrada en este equipo.",
                                    "Sin cambios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                case ResultadoValidacion.LicenciaInvalida:
                    MessageBox.Show(this, "La serie no tiene el formato correcto (ej. \"A3F2-9B10-77CE-004D\"). " +
                                    "Verifícala con quien te la proporcionó.",
                                    "Serie inválida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                default:
                    return false;
            }
        }

        // RFC cambiado: invalida el resultado de la búsqueda anterior.
        private void ReiniciarBusquedaRfc()
        {
            // While an activation runs, the lookup result it uses is left untouched.
            if (_activando)
            {
                return;
            }
            _busquedaHecha = false;
            _rfcEncontrado = false;
            _clienteEncontrado = null;
            // With no search done there is no form to show, and Siguiente is disabled again on
            // this step.
            _panelDatos.Visible = false;   // sin RFC buscado no hay formulario que enseñar
            _lblEstadoBusqueda.Text = "";
            if (_indice < _pasos.Count && PasoActual == Paso.Empresa)
            {
                ActualizarBotones();
            }
        }

        private async Task BuscarRfcAsync()
        {
            string rfc = _txtRfc.Text.Trim().ToUpperInvariant();
            if (rfc.Length == 0)
            {
                MessageBox.Show(this, "Captura el RFC antes de buscar.", "Falta información",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Validación LOCAL del formato (12 caracteres persona moral, 13 persona física);
            // un teléfono o una razón social no cuentan como RFC: se detiene aquí.
            if (!FormatoRfc.IsMatch(rfc))
            {
                MessageBox.Show(this,
                    "El RFC no tiene el formato correcto. Debe tener 12 caracteres "
                    + "(persona moral) o 13 (persona física): 3 o 4 letras, 6 números de la fecha y 3 de homoclave, sin espacios. "
                    + "Revísalo e inténtalo de nuevo.",
                    "RFC inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The button is disabled during the lookup so a second click cannot start an
            // overlapping search.
            _btnBuscar.Enabled = false;
            _lblEstadoBusqueda.Text = "Buscando...";
            _lblEstadoBusqueda.ForeColor = MarcaActivacion.TextoSuave;
            try
            {
                ClienteEncontrado? encontrado = await ValidadorEnLinea.BuscarClientePorRfcAsync(rfc);
                // This is set only after the lookup returns. If the lookup throws, the flag stays
                // false and Siguiente stays disabled on this step.
                _busquedaHecha = true;
                _clienteEncontrado = encontrado;   // se reenvía intacto al activar
                if (encontrado != null)
                {
                    _rfcEncontrado = true;
                    _lblEstadoBusqueda.Text = "Encontrado: " + (encontrado.RazonSocial ?? encontrado.Nombre) +
                                               " — no hace falta capturar más datos.";
                    _lblEstadoBusqueda.ForeColor = Color.FromArgb(30, 120, 60);
                    // A registered RFC needs no captured data. ValidarEmpresa skips every field
                    // check and takes the company name from the server reply.
                    _panelDatos.Visible = false;     // no hay nada que capturar
                }
                else
                {
                    _rfcEncontrado = false;
                    _lblEstadoBusqueda.Text = "No lo teníamos registrado — captura todos los datos de tu empresa.";
                    _panelDatos.Visible = true;      // ahora SÍ se enseña todo el formulario
                }
            }
            finally
            {
                _btnBuscar.Enabled = true;
                // This runs whether the lookup returned or threw, so the search button and
                // Siguiente always reflect the latest state.
                ActualizarBotones();
            }
        }

        // Consulta el código postal capturado: llena ciudad, estado y lista de colonias. Se dispara al salir del campo;
        // si es inválido o no se encuentra, no se puede avanzar (los datos de dirección son obligatorios).
        private async Task ConsultarCodigoPostalAsync()
        {
            string codigoPostal = _txtCodigoPostal.Text.Trim();
            // Everything derived from the previous code is cleared first. An empty, unknown or
            // failed lookup never leaves an old city, state or colonia list behind.
            _cmbColonia.Items.Clear();
            _cmbColonia.Enabled = false;
            _txtCiudad.Text = "";
            _txtEstado.Text = "";
            _codigoPostalResuelto = false;
            // An emptied field only clears the status, and no lookup is made.
            if (codigoPostal.Length == 0)
            {
                _lblEstadoCodigoPostal.Text = "";
                return;
            }
            _lblEstadoCodigoPostal.Text = "Buscando colonias...";
            _lblEstadoCodigoPostal.ForeColor = MarcaActivacion.TextoSuave;
            ColoniasPorCodigoPostal? datos = await ValidadorEnLinea.ConsultarCodigoPostalAsync(codigoPostal);
            // Si el código cambió mientras se buscaba, esta respuesta ya no es la suya: manda la búsqueda del nuevo.
            if (_txtCodigoPostal.Text.Trim() != codigoPostal) return;
            // Null means no result for this code, and advancing stays blocked.
            if (datos == null)
            {
                _lblEstadoCodigoPostal.Text = "No encontramos ese código postal. Verifícalo e inténtalo de nuevo.";
                _lblEstadoCodigoPostal.ForeColor = Color.FromArgb(190, 60, 50);
                return;
            }
            _cmbColonia.Items.AddRange(datos.Colonias);
            _cmbColonia.Enabled = true;
            _txtCiudad.Text = datos.Municipio;
            _txtEstado.Text = datos.Estado;
            // The status shows the count from the reply, for example "3 colonias encontradas".
            _lblEstadoCodigoPostal.Text = $"{datos.Colonias.Length} colonias encontradas -- elige la tuya.";
            _lblEstadoCodigoPostal.ForeColor = Color.FromArgb(30, 120, 60);
            // This is set last, only after city, state and colonias have all been filled in.
            _codigoPostalResuelto = true;
        }

        // Paso de la empresa completo: valida y captura los datos de la empresa; serie
        // y equipo vienen en su propio paso.
        private bool ValidarEmpresa()
        {
            // The RFC is normalized the same way as for the lookup.
            string rfc = _txtRfc.Text.Trim().ToUpperInvariant();

            if (!_rfcEncontrado)
            {
                // RFC NO registrado: TODOS los campos son obligatorios.
                List<string> faltantes = new List<string>();
                if (_txtRazonSocial.Text.Trim().Length == 0) faltantes.Add("Razón social");
                if (_txtCorreo.Text.Trim().Length == 0) faltantes.Add("Correo");
                if (_txtTelefono.Text.Trim().Length == 0) faltantes.Add("WhatsApp de contacto");
                // The length check only runs when something was typed, so an empty field is listed
                // once, not twice.
                if (_txtTelefono.Text.Trim().Length > 0 && _txtTelefono.Text.Trim().Length != 10)
                    faltantes.Add("WhatsApp de contacto (10 dígitos)");
                if (_txtCorreo.Text.Trim().Length > 0 && !FormatoCorreo.IsMatch(_txtCorreo.Text.Trim()))
                    faltantes.Add("Correo (con formato válido, ej. nombre@empresa.mx)");
                // Only a lookup that returned colonias counts. A code that was rejected or never
                // looked up does not.
                if (!_codigoPostalResuelto) faltantes.Add("Código postal (válido, con colonias encontradas)");
                if (_cmbColonia.SelectedIndex == -1) faltantes.Add("Colonia");
                if (_cmbGiro.SelectedIndex == -1) faltantes.Add("Giro");
                if (faltantes.Count > 0)
                {
                    MessageBox.Show(this,
                        "Revisa los datos de la empresa (todos son obligatorios). Falta o está mal:\n\n• " + string.Join("\n• ", faltantes),
                        "Falta información", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // When the RFC was found, the name sent is the server's RazonSocial, or Nombre when
            // that is null. Otherwise it is the typed name, normalized as on leaving the field, so
            // "  acme   sa " becomes "ACME SA".
            _datosEmpresa = new DatosEmpresa(
                rfc,
                _rfcEncontrado ? (_clienteEncontrado!.RazonSocial ?? _clienteEncontrado!.Nombre)
                               : Regex.Replace(_txtRazonSocial.Text.Trim(), @"\s+", " ").ToUpperInvariant(),
                Vacio(_txtCorreo.Text), Vacio(_txtTelefono.Text),
                _cmbColonia.SelectedItem as string, Vacio(_txtCodigoPostal.Text), Vacio(_txtCiudad.Text),
                Vacio(_txtEstado.Text), _cmbGiro.SelectedItem as string, null);

            return true;
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null. Other text is sent trimmed, so " 12345 "
        /// becomes "12345".
        /// </summary>
        private static string? Vacio(string texto) => texto.Trim().Length == 0 ? null : texto.Trim();

        // Quita los espacios mientras se escribe o se pega.
        // Conserva la posición del caret restando los que va quitando.
        private static void QuitarEspacios(TextBox caja)
        {
            // This returns when there is nothing left to remove, which also ends the nested
            // TextChanged raised by setting Text below.
            if (!caja.Text.Any(char.IsWhiteSpace)) return;
            int posicion = caja.SelectionStart;
            string soloUtiles = new string(caja.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            int quitados = caja.Text.Length - soloUtiles.Length;
            caja.Text = soloUtiles;
            caja.SelectionStart = Math.Max(0, posicion - quitados);
        }

        // Solo acepta DIGITOS en un campo con un maximo fijo (WhatsApp 10, código postal 5),
        // también al pegar. Conserva la posición del caret.
        private static void SoloDigitos(TextBox caja, int maximo)
        {
            caja.MaxLength = maximo;
            // Control characters such as backspace and the paste shortcut are still allowed.
            // Pasted text is filtered by the TextChanged handler instead.
            caja.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            caja.TextChanged += (_, _) =>
            {
                // Once the text holds only digits, the nested TextChanged raised by setting Text
                // returns here.
                if (caja.Text.All(char.IsDigit)) return;
                int posicion = caja.SelectionStart;
                string digitos = new string(caja.Text.Where(char.IsDigit).ToArray());
                int quitados = caja.Text.Length - digitos.Length;
                // The text is also cut to the maximum, so no more than the fixed number of digits
                // is kept.
                caja.Text = digitos.Length > maximo ? digitos.Substring(0, maximo) : digitos;
                caja.SelectionStart = Math.Max(0, posicion - quitados);
            };
        }

        // ---- Activación automática contra el servidor de licencias ----

        private async Task ActivarAsync()
        {
            // This stops a second call from overlapping the one started on entering the step, for
            // example after a quick Reintentar click.
            if (_activando)
            {
                return;
            }
            _activando = true;
            _activada = false;

            // Estado de espera (la activación remota puede tardar varios segundos).
            _tarjetaResultado.Visible = false;
            _lblResumen.Visible = false;
            _progreso.Visible = true;
            _lblProgreso.Visible = true;
            _lblProgreso.Text = "Activando con el servidor de licencias...";
            ActualizarBotones();

            try
            {
                string serie = _txtSerie.Text.Trim();
                string nombreEquipo = _txtNombreEquipo.Text.Trim();

                RespuestaValidacion? respuesta = await ValidadorEnLinea.ActivarAsync(
                    serie, _datosEmpresa, string.IsNullOrWhiteSpace(nombreEquipo) ? null : nombreEquipo);

                // A null reply is reported as a missing connection. A reply with Vigente false
                // carries the server's reason instead.
                if (respuesta == null)
                {
                    MostrarResultado(false, "Se necesita conexión a internet para activar la licencia la primera vez. Verifica tu conexión e intenta de nuevo.");
                    return;
                }
                if (!respuesta.Vigente)
                {
                    // Aquí llegan los errores de VALIDACIÓN del servidor (p. ej. nombre de
                    // equipo repetido): el usuario puede regresar y corregir sin reiniciar.
                    MostrarResultado(false, respuesta.Motivo ?? "No se pudo activar la licencia.");
                    return;
                }

                // Licencia activada: registrar la SERIE para revalidar en línea.
                LicenseManager.RegistrarSerie(serie);

                // There are three cases. A date before year 9999 is shown as day/month/year. A
                // date in year 9999 is shown as a perpetual licence. No date at all shows a dash.
                string vigencia = respuesta.FechaVencimiento.HasValue && respuesta.FechaVencimiento.Value.Year < 9999
                    ? respuesta.FechaVencimiento.Value.ToString("dd/MM/yyyy")
                    : respuesta.FechaVencimiento.HasValue ? "Licencia perpetua (no caduca)" : "—";

                MostrarResultado(true, "✓  Licencia activada correctamente",
                    $"Producto:   {NombreProducto}\n" +
                    $"Serie:   {serie}\n" +
                    $"Vigencia hasta:   {vigencia}\n" +
                    $"Equipo:   {nombreEquipo}\n" +
                    $"Empresa:   {_datosEmpresa?.Rfc} · {_datosEmpresa?.RazonSocial}\n\n" +
                    "Presiona Finalizar: el programa se reiniciará listo para usarse.");
            }
            catch (Exception e)
            {
                // Any exception from the server call or from the local registration becomes a
                // failed result, so Reintentar stays available.
                MostrarResultado(false, "No se pudo completar la activación: " + e.Message);
            }
            finally
            {
                // This runs even after the early returns, so the buttons always leave the waiting
                // state.
                _activando = false;
                ActualizarBotones();
            }
        }

        private void MostrarResultado(bool exito, string mensaje, string? resumen = null)
        {
            // This is set before the card repaints, because its Paint handler reads _activada to
            // pick the green or red strip.
            _activada = exito;
            _progreso.Visible = false;
            _lblProgreso.Visible = false;

            _lblResultado.Text = mensaje;
            _lblResultado.ForeColor = exito ? Color.FromArgb(30, 100, 55) : Color.FromArgb(150, 40, 30);
            _tarjetaResultado.BackColor = exito ? Color.FromArgb(226, 244, 233) : Color.FromArgb(251, 232, 229);
            _tarjetaResultado.Visible = true;
            _tarjetaResultado.Invalidate();

            _lblResumen.Text = resumen ?? "";
            _lblResumen.Visible = resumen != null;

            // On failure, any summary is replaced by the recovery hint, which is always shown.
            if (!exito)
            {
                // La activación falló: el asistente NO se cierra; el usuario regresa con
                // el botón Anterior y corrige lo que toca, o reintenta.
                _lblResumen.Text = "Puedes regresar con Anterior para corregir la serie o los datos de la empresa, o presionar Reintentar.";
                _lblResumen.ForeColor = MarcaActivacion.TextoSuave;
                _lblResumen.Visible = true;
            }
            else
            {
                _lblResumen.ForeColor = MarcaActivacion.TextoPrincipal;
            }
        }

        // ACTIVAR → REINICIAR: termina este proceso y lanza uno limpio listo para usarse.
        private static void TerminarYReiniciar()
        {
            // Restart launches a new instance of the application. Exit(0) then ends this process
            // at once, so nothing in the wizard runs after it.
            Application.Restart();
            Environment.Exit(0);
        }

        // ---- Vista previa de los pasos ----
        // Muestra el paso indicado exactamente como lo ve el usuario, sin conexión ni
        // servidor de licencias.

        public void MostrarPasoParaBancoVisual(int indice, bool? resultadoDeActivacion = null)
        {
            // This is set first so that reaching the Activar step never starts a real activation.
            _soloVista = true;
            // The index is clamped, so a value past the end shows the last step. Which step a
            // given index means depends on whether the agreement step was loaded.
            MostrarPaso(Math.Min(indice, _pasos.Count - 1));
            if (resultadoDeActivacion.HasValue && PasoActual == Paso.Activar)
            {
                bool exito = resultadoDeActivacion.Value;
                MostrarResultado(
                    exito,
                    exito ? "✓  Licencia activada correctamente"
                          : "Se necesita conexión a internet para activar la licencia la primera vez. Verifica tu conexión e intenta de nuevo.",
                    exito ? "Producto:   XML Auditor Pro\n" +
                            "Serie:   0000-0000-0000-0000\n" +
                            "Vigencia hasta:   02/10/2027\n" +
                            "Equipo:   Contabilidad - Recepción\n" +
                            "Empresa:   XAXX010101000 · EMPRESA DE EJEMPLO\n\n" +
                            "Presiona Finalizar: el programa se reiniciará listo para usarse."
                          : null);
                // The buttons are left as they would be after a real attempt has finished.
                _activando = false;
                ActualizarBotones();
            }
        }
    }
}
