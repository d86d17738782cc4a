using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat.Descarga;

public static partial class ServicioDescargaSat
{
    /// <summary>
    /// Los CFDI de la base que el SAT reporta cancelados, con fecha de emisión del
    /// <paramref name="desde"/> al <paramref name="hasta"/> (días completos), el más
    /// recientemente cancelado primero. Sin fecha de cancelación del SAT vale la de la consulta,
    /// y la fila lo dice (<see cref="Cancelado.SinFechaDelSat"/>).
    /// </summary>
    public static List<Cancelado> Canceladas(string baseDatos, DateTime desde, DateTime hasta)
    {
        var inicio = desde.Date;
        var fin = hasta.Date.AddDays(1);
        using var db = EmpresaDbContext.Crear(baseDatos);
        return db.EstatusSat.AsNoTracking()
            .Where(s => s.Estado == "Cancelado")
            .Join(db.Comprobantes.AsNoTracking().Where(c => c.Fecha >= inicio && c.Fecha < fin),
                s => s.Uuid, c => c.Uuid, (s, c) => new
                {
                    c.Uuid, c.Emitido, c.Serie, c.Folio, c.Fecha, c.RfcEmisor, c.NombreEmisor, c.RfcReceptor,
                    c.NombreReceptor, c.Moneda, c.Total, c.Tipo, s.EstatusCancelacion, s.FechaCancelacion, s.FechaConsulta,
                })
            .AsEnumerable()
            .Select(x =>
            {
                // La contraparte: el receptor de lo emitido y el emisor de lo recibido; su RFC si no trae nombre.
                var (rfc, nombre) = x.Emitido ? (x.RfcReceptor, x.NombreReceptor) : (x.RfcEmisor, x.NombreEmisor);
                return new Cancelado(x.Uuid, x.Emitido, x.Serie ?? "", x.Folio ?? "", x.Fecha,
                    string.IsNullOrWhiteSpace(nombre) ? rfc : nombre, x.Moneda, x.Total, x.Tipo,
                    x.EstatusCancelacion ?? "", x.FechaCancelacion ?? x.FechaConsulta, x.FechaCancelacion is null);
            })
            .OrderByDescending(c => c.FechaCancelacion)
            .ThenBy(c => c.Uuid)
            .ToList();
    }

    /// <summary>
    /// El inicio para volver a pedir el periodo de <paramref name="s"/>: el mismo minuto, un
    /// segundo más por cada solicitud que ya hubo de ese periodo, porque el SAT no acepta dos
    /// veces la misma (5002, 5005). <see cref="AlMinuto"/> las sigue juntando.
    /// </summary>
    private static DateTime Recorrer(IEnumerable<SolicitudSat> todas, SolicitudSat s)
    {
        var minuto = AlMinuto(s.Desde);
        var ocupados = todas.Where(o => o.Folio == null && o.Tipo == s.Tipo && o.Contenido == s.Contenido
                && o.Hasta == s.Hasta && o.Desde >= minuto && o.Desde < minuto.AddMinutes(1))
            .Select(o => o.Desde)
            .ToHashSet();
        var desde = minuto.AddSeconds(ocupados.Count);
        while (ocupados.Contains(desde))
        {
            desde = desde.AddSeconds(1);
        }

        return desde;
    }

    /// <summary>La petición que repite la solicitud <paramref name="s"/> (mismo lado, contenido,
    /// propósito y folio) desde <paramref name="desde"/>.</summary>
    private static PeticionDescarga Peticion(SolicitudSat s, DateTime desde) => new(
        Enum.Parse<TipoDescarga>(s.Tipo), Enum.Parse<ContenidoDescarga>(s.Contenido), desde, s.Hasta,
        Revision: s.Proposito == "Revision", Folio: s.Folio, Periodo: s.Proposito == "Periodo",
        Ejercicio: s.Proposito == "Ejercicio", Retenciones: s.Proposito == "Retenciones");

    /// <summary>
    /// Lo que ya salió hacia el SAT o está por salir: en preparación, bajando, encolada o por
    /// volver a pedir.
    /// </summary>
    private static bool EnCamino(SolicitudSat s) => s.Estado is "Pendiente" or "Descargando" or "PorPedir" or "Repetir";

    private static DateTime Mayor(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Una solicitud por hacer: la petición, la solicitud que reemplaza (encolada o por
    /// repetir), la nota para su mensaje y la clave que la marca como pedida en la corrida.
    /// </summary>
    private sealed record Pedido(PeticionDescarga Peticion, int? Reemplaza, string? Nota, string? Clave);

    private sealed partial class Corrida
    {
        /// <summary>
        /// Lo que ya se pidió en esta corrida (lo nuevo de una combinación, la revisión o las
        /// retenciones de un lado). La corrida vuelve a pedir en cada vuelta de la espera y no
        /// debe pedir lo mismo dos veces.
        /// </summary>
        private readonly HashSet<string> _pedidas = [];

        /// <summary>
        /// Pide al SAT lo que toca, en este orden: lo encolado y lo que el SAT perdió (Repetir),
        /// las fallas cuyo reintento ya venció, la revisión de cancelaciones, lo nuevo de cada
        /// lado (<see cref="Combinaciones"/>) si ya pasó <paramref name="espera"/> desde la
        /// última, las retenciones una vez al día y unos cuantos XML faltantes por folio. Nunca
        /// deja más de <see cref="MaximoAbiertas"/> abiertas a la vez; lo que no cabe se pide en
        /// la siguiente vuelta. Con <c>soloRevision</c> no pide nada.
        /// </summary>
        public async Task PedirAsync(TimeSpan espera)
        {
            if (soloRevision)
            {
                return;
            }

            _aviso = null;
            var plan = Planear(espera);
            for (var k = 0; k < plan.Count && !Detenida; k++)
            {
                var (peticion, reemplaza, nota, clave) = plan[k];
                if (peticion.Folio is not null && _foliosPedidos >= FoliosPorCorrida)
                {
                    continue;
                }

                if (ContarAbiertas() >= MaximoAbiertas)
                {
                    _aviso = $"El SAT ya está preparando {MaximoAbiertas} solicitudes, el máximo a la vez: lo demás se pide en cuanto termine alguna.";
                    break;
                }

                avance?.Report(new AvanceDescarga(k, plan.Count, $"Pidiendo al SAT {Describir(Nueva(peticion))}…"));
                var id = await PedirPeriodoAsync(peticion, null, nota);
                if (clave is not null)
                {
                    _pedidas.Add(clave);
                }

                if (peticion.Folio is not null)
                {
                    _foliosPedidos++;
                }

                if (reemplaza is { } anterior)
                {
                    Marcar(anterior, x =>
                    {
                        x.Estado = "Repetida";
                        x.Mensaje = $"Se pidió al SAT como la solicitud {id}.";
                    });
                }
            }

            if (Detenida)
            {
                _aviso = _topeDelDia
                    ? "El SAT avisó que se llegó al límite de solicitudes del día: lo que falta se pide mañana."
                    : $"El SAT rechazó {_fallidasSeguidas} solicitudes seguidas (la última con el código {ultimoCodigo}): ya no se le pide más en esta descarga.";
            }
        }

        /// <summary>Lo que toca pedir ahora, en orden (ver <see cref="PedirAsync"/>).</summary>
        private List<Pedido> Planear(TimeSpan espera)
        {
            var plan = new List<Pedido>();
            var que = Que(baseDatos);
            var lados = Lados(que);
            List<SolicitudSat> todas;
            using (var db = EmpresaDbContext.Crear(baseDatos))
            {
                todas = db.SolicitudesSat.AsNoTracking().ToList();
            }

            // Lo encolado (periodos, ejercicios y folios) y lo que el SAT perdió, en el orden
            // en que llegó. Lo perdido se recorre un segundo para que el SAT lo acepte otra vez,
            // y en una corrida se vuelve a pedir una sola vez.
            foreach (var s in todas.Where(s => s.Estado is "PorPedir" or "Repetir").OrderBy(s => s.Id))
            {
                var repetir = s.Estado == "Repetir";
                var clave = repetir ? $"Repetir.{s.Tipo}.{s.Contenido}.{AlMinuto(s.Desde):s}.{s.Hasta:s}.{s.Folio}" : null;
                if (clave is not null && _pedidas.Contains(clave))
                {
                    continue;
                }

                plan.Add(new Pedido(Peticion(s, repetir && s.Folio is null ? Recorrer(todas, s) : s.Desde), s.Id,
                    repetir ? $"Se vuelve a pedir la solicitud {s.Id}." : null, clave));
            }

            // Las fallas de periodo cuyo reintento ya venció. La fallida se queda como está:
            // cuenta para la racha de su periodo.
            foreach (var falla in FallasPendientes(todas).Where(f => f.Reintento <= ahora).OrderBy(f => f.Ultima.Id))
            {
                plan.Add(new Pedido(Peticion(falla.Ultima, Recorrer(todas, falla.Ultima)), null,
                    $"Reintento de la solicitud {falla.Ultima.Id} (falló {falla.Seguidas} vez/veces).", null));
            }

            var fin = Truncar(ahora.AddMinutes(-1));

            // La revisión de cancelaciones: la metadata desde InicioRevision de cada lado, una vez
            // al día en automático y cada EntreRevisionesManuales con el botón.
            var entreRevisiones = espera == EntreManuales ? EntreRevisionesManuales : EntreRevisiones;
            var inicioRevision = Mayor(ServicioEstatusSat.InicioRevision(ahora), Minimo(ahora));
            foreach (var tipo in lados)
            {
                var clave = "Revision." + tipo;
                var suyas = todas.Where(s => s.Proposito == "Revision" && s.Tipo == tipo.ToString()).ToList();
                if (_pedidas.Contains(clave) || suyas.Any(EnCamino)
                    || suyas.Any(s => s.Estado is not ("Fallida" or "Repetida") && ahora - s.FechaSolicitud < entreRevisiones)
                    || inicioRevision >= fin)
                {
                    continue;
                }

                plan.Add(new Pedido(new PeticionDescarga(tipo, ContenidoDescarga.Metadata, inicioRevision, fin, Revision: true),
                    null, null, clave));
            }

            // Lo nuevo de cada lado: desde donde termina lo ya cubierto (menos el traslape) o desde
            // «Descargar desde», hasta un minuto antes de ahora.
            var desde = Mayor(Desde(baseDatos, ahora), Minimo(ahora));
            foreach (var (tipo, contenido) in Combinaciones.Where(c => lados.Contains(c.Tipo)))
            {
                var clave = $"{tipo}.{contenido}";
                var suyas = todas.Where(s => s.Folio == null && s.Tipo == tipo.ToString() && s.Contenido == contenido.ToString()
                    && s.Proposito is "Descarga" or "Periodo").ToList();
                if (_pedidas.Contains(clave) || suyas.Any(s => s.Proposito == "Descarga" && EnCamino(s)))
                {
                    continue;
                }

                var ultima = suyas.Where(s => s.Proposito == "Descarga" && s.Estado is not ("Fallida" or "Repetida"))
                    .Max(s => (DateTime?)s.FechaSolicitud);
                if (ultima is { } u && ahora - u < espera)
                {
                    continue;
                }

                var inicio = Inicio(suyas, desde);
                if (inicio < fin)
                {
                    plan.Add(new Pedido(new PeticionDescarga(tipo, contenido, inicio, fin), null, null, clave));
                }
            }

            // Las retenciones de los dos lados, una vez al día, si la empresa las descarga.
            if (retenciones && que.Retenciones)
            {
                foreach (var tipo in new[] { TipoDescarga.Recibidos, TipoDescarga.Emitidos })
                {
                    var clave = "Retenciones." + tipo;
                    var suyas = todas.Where(s => s.Folio == null && s.Proposito == "Retenciones" && s.Tipo == tipo.ToString()).ToList();
                    if (_pedidas.Contains(clave) || suyas.Any(EnCamino)
                        || suyas.Any(s => s.Estado is not ("Fallida" or "Repetida") && ahora - s.FechaSolicitud < EntreRetenciones))
                    {
                        continue;
                    }

                    var inicio = Inicio(suyas, desde);
                    if (inicio < fin)
                    {
                        plan.Add(new Pedido(new PeticionDescarga(tipo, ContenidoDescarga.CFDI, inicio, fin, Retenciones: true),
                            null, null, clave));
                    }
                }
            }

            // Los XML que la lista del SAT trae y que el paquete no trajo, unos cuantos por folio.
            // No hoy si el SAT ya dijo que se llegó al límite del día.
            var folios = FoliosPorCorrida - _foliosPedidos - plan.Count(p => p.Peticion.Folio is not null);
            if (folios > 0 && !todas.Any(s => s.Codigo == 5011 && s.FechaSolicitud.Date == ahora.Date))
            {
                foreach (var (uuid, emitido) in Faltantes(todas, desde, folios))
                {
                    var momento = Truncar(ahora);
                    plan.Add(new Pedido(new PeticionDescarga(emitido ? TipoDescarga.Emitidos : TipoDescarga.Recibidos,
                        ContenidoDescarga.CFDI, momento, momento, Folio: uuid), null, null, null));
                }
            }

            return plan;
        }

        /// <summary>
        /// Desde dónde pedir lo nuevo: si lo ya pedido (terminado o en camino) cubre
        /// <paramref name="desde"/>, desde el final de ese tramo menos el <see cref="Traslape"/>;
        /// si no, desde <paramref name="desde"/>.
        /// </summary>
        private static DateTime Inicio(IEnumerable<SolicitudSat> suyas, DateTime desde)
        {
            var inicio = desde;
            foreach (var (d, h) in ServicioAlDia.Unir(suyas
                         .Where(s => s.Estado is "Terminada" or "SinDatos" or "Pendiente" or "Descargando")
                         .Select(s => (s.Desde, s.Hasta))))
            {
                if (d <= desde.AddSeconds(1) && h > desde)
                {
                    inicio = Mayor(desde, h - Traslape);
                }
            }

            return Truncar(inicio);
        }

        /// <summary>
        /// Hasta <paramref name="cuantos"/> XML faltantes (<see cref="XmlFaltantes"/>) de
        /// «Descargar desde» en adelante que no vienen ya en un paquete en camino de su lado.
        /// </summary>
        private List<(Guid Uuid, bool Emitido)> Faltantes(List<SolicitudSat> todas, DateTime desde, int cuantos)
        {
            var enCamino = todas.Where(s => s.Folio == null && s.Contenido == "CFDI" && s.Proposito != "Retenciones" && EnCamino(s))
                .ToList();
            var elegidos = new List<(Guid Uuid, bool Emitido)>();
            using var db = EmpresaDbContext.Crear(baseDatos);
            foreach (var lote in XmlFaltantes(baseDatos, ahora).Chunk(500))
            {
                var ids = lote.Select(f => f.Uuid).ToList();
                var fechas = db.EstatusSat.AsNoTracking()
                    .Where(e => ids.Contains(e.Uuid))
                    .Select(e => new { e.Uuid, e.FechaEmision })
                    .ToDictionary(e => e.Uuid, e => e.FechaEmision);
                foreach (var (uuid, emitido) in lote)
                {
                    var lado = emitido ? "Emitidos" : "Recibidos";
                    // Sin fecha de emisión no se sabe si es de antes de «Descargar desde»: esa se
                    // trae a mano.
                    if (fechas.GetValueOrDefault(uuid) is not { } fecha || fecha < desde
                        || enCamino.Any(s => s.Tipo == lado && s.Desde <= fecha && s.Hasta >= fecha))
                    {
                        continue;
                    }

                    elegidos.Add((uuid, emitido));
                    if (elegidos.Count >= cuantos)
                    {
                        return elegidos;
                    }
                }
            }

            return elegidos;
        }

        /// <summary>
        /// Revisa con el SAT cada solicitud abierta, de la más antigua a la más nueva: las que
        /// siguen en preparación se cuentan en <see cref="EnEspera"/> y las terminadas se bajan.
        /// Una que se quedó bajando (la corrida anterior se interrumpió) sigue con sus paquetes.
        /// </summary>
        public async Task RevisarAsync()
        {
            EnEspera = 0;
            List<SolicitudSat> abiertas;
            using (var db = EmpresaDbContext.Crear(baseDatos))
            {
                abiertas = db.SolicitudesSat.AsNoTracking()
                    .Where(s => (s.Estado == "Pendiente" && s.IdSolicitud != null) || s.Estado == "Descargando")
                    .OrderBy(s => s.Id)
                    .ToList();
            }

            for (var i = 0; i < abiertas.Count; i++)
            {
                cancelar.ThrowIfCancellationRequested();
                var s = abiertas[i];
                avance?.Report(new AvanceDescarga(i, abiertas.Count, $"Revisando con el SAT {Describir(s)}…"));
                if (s.Estado == "Descargando")
                {
                    await BajarPaquetesAsync(s.Id, i, abiertas.Count);
                }
                else
                {
                    await RevisarUnaAsync(s, i, abiertas.Count);
                }
            }
        }

        /// <summary>
        /// Baja los paquetes de la solicitud <paramref name="id"/> que faltan, los guarda en
        /// <see cref="CarpetaPaquetes"/> y los aplica: la metadata al estatus y los XML como una
        /// carga más. Cada paquete aplicado queda anotado, así que una corrida interrumpida sigue
        /// donde se quedó sin volver a bajar lo que ya está en la carpeta (el SAT deja bajar cada
        /// paquete solo dos veces). Si el SAT ya no lo entrega (5007, 5008 o 404) la solicitud se
        /// vuelve a pedir; con otro código, falla.
        /// </summary>
        private async Task BajarPaquetesAsync(int id, int i, int total)
        {
            SolicitudSat s;
            using (var db = EmpresaDbContext.Crear(baseDatos))
            {
                s = db.SolicitudesSat.AsNoTracking().First(x => x.Id == id);
            }

            var paquetes = Lista(s.Paquetes);
            var listos = Lista(s.PaquetesListos);
            var carpeta = CarpetaPaquetes(baseDatos);
            Directory.CreateDirectory(carpeta);
            foreach (var paquete in paquetes.Where(p => !listos.Contains(p)).ToList())
            {
                cancelar.ThrowIfCancellationRequested();
                avance?.Report(new AvanceDescarga(i, total, $"Bajando el paquete {listos.Count + 1} de {paquetes.Count}: {Describir(s)}…"));
                var archivo = Path.Combine(carpeta, paquete + ".zip");
                if (!File.Exists(archivo))
                {
                    var r = await sat.DescargarAsync(efirma, paquete, cancelar, s.Proposito == "Retenciones");
                    // Sin encabezado de respuesta el código llega en 0: vale si trae el paquete.
                    if (r.Paquete.Length == 0 || r.CodEstatus is not (5000 or 0))
                    {
                        var repetir = r.CodEstatus is 5007 or 5008 or 404;
                        Marcar(id, x =>
                        {
                            x.Estado = repetir ? "Repetir" : "Fallida";
                            x.Codigo = r.CodEstatus;
                            x.Mensaje = Recortar(r.Paquete.Length == 0 && r.CodEstatus is 5000 or 0
                                ? $"El SAT no entregó el paquete {paquete}."
                                : Explicar(r.CodEstatus, r.Mensaje), 500);
                            x.FechaRevision = DateTime.Now;
                        });
                        if (!repetir)
                        {
                            Fallidas++;
                        }

                        return;
                    }

                    // Se escribe aparte y luego se renombra: un paquete a medias nunca queda con su nombre.
                    var temporal = archivo + ".tmp";
                    File.WriteAllBytes(temporal, r.Paquete);
                    File.Move(temporal, archivo);
                }

                int nuevos;
                try
                {
                    nuevos = s.Contenido == "Metadata" ? AplicarMetadata(archivo) : CargarXml(s, archivo);
                }
                catch (InvalidDataException ex)
                {
                    // El ZIP llegó dañado: se borra y se vuelve a pedir la solicitud.
                    Bitacora.Log.Warning(ex, "El paquete {Paquete} del SAT llegó dañado", paquete);
                    File.Delete(archivo);
                    Marcar(id, x =>
                    {
                        x.Estado = "Repetir";
                        x.Mensaje = $"El paquete {paquete} llegó dañado: se vuelve a pedir.";
                        x.FechaRevision = DateTime.Now;
                    });
                    return;
                }

                Paquetes++;
                listos.Add(paquete);
                Marcar(id, x =>
                {
                    x.PaquetesListos = string.Join(",", listos);
                    x.Nuevos += nuevos;
                    x.FechaRevision = DateTime.Now;
                });
            }

            Marcar(id, x =>
            {
                x.Estado = "Terminada";
                x.Mensaje = x.Contenido == "Metadata"
                    ? $"{paquetes.Count} paquete(s) de estatus: {x.Nuevos} estatus nuevo(s) o cambiado(s)."
                    : $"{paquetes.Count} paquete(s): {x.Nuevos} XML nuevo(s).";
                x.FechaRevision = DateTime.Now;
            });
        }
    }
}
