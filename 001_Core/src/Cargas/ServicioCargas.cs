using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Core.Cfdi;
using Core.Conciliacion;
using Core.Logging;
using Core.Revision;
using Core.Seguridad;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Core.Cargas;

/// <summary>
/// Lee los XML de una ruta y los guarda en la base del cliente. Está aquí, y no en la interfaz,
/// para poder probarse sin ella y para que otra interfaz pueda aprovecharlo: cargar archivos no
/// es algo de la pantalla, es algo del sistema.
/// </summary>
public static class ServicioCargas
{
    /// <summary>Comprobantes por transacción. Chico a propósito: dejarlos acumular en memoria es
    /// lo que hizo lenta e inútil la primera versión.</summary>
    private const int TamanoBloque = 250;

    /// <summary>El mismo recurso para todo lo que escribe en la base del cliente: dos recursos
    /// distintos serían dos colas que podrían pisarse entre sí.</summary>
    private const string RecursoBloqueo = "XMLAuditorPro.Carga";

    /// <summary>
    /// Otra carga (o el mantenimiento) está corriendo en esta empresa. Se distingue de los demás
    /// errores porque la interfaz tiene que poder decírselo al usuario con palabras suyas y no
    /// arrojarle un error de SQL Server.
    /// </summary>
    public sealed class CargaOcupadaException : InvalidOperationException
    {
        public CargaOcupadaException(string mensaje) : base(mensaje)
        {
        }
    }

    /// <summary>Carga los XML de las rutas en la base de la empresa. Si se pide cancelar, lo leído
    /// hasta ese momento queda guardado y el resumen lo indica.</summary>
    /// <param name="guidAdd">El GUID del cliente de auditoría al que se le descuenta el consumo
    /// de estos timbres (<see cref="Storage.Empresa.Lote.GuidAdd"/>).</param>
    public static ResumenCarga Cargar(string baseDatos, string rfcEmpresa, string usuario,
        IEnumerable<string> rutas, IProgress<AvanceCarga>? avance = null,
        CancellationToken cancelar = default, string origen = "Manual", string? descripcion = null,
        Guid? guidAdd = null)
    {
        var inicio = DateTime.Now;

        // Los ZIP quedan abiertos mientras dure la carga: cada entrada se lee cuando le toca.
        using var zips = new ZipsAbiertos();
        // ToList walks every path and reads every ZIP index before the lock is taken. A ZIP that
        // fails to open has already become an entry that throws when read. The rutas sequence is
        // enumerated more than once, here and in DescribirRutas, so it must be repeatable.
        var archivos = EnumerarArchivos(rutas, zips).ToList();

        // La carga toca tablas de todas las pantallas (lotes, catálogos, timbres, hallazgos) y
        // abre varias pasadas. Dos cargas a la vez se pisaban o se trababan por transacción
        // (#498), y un listado leyendo mientras tanto ve la carga a medias. Todo lo que escribe
        // la base del cliente se serializa aquí mismo; quien llega segundo espera un tiempo
        // limitado y después recibe un aviso claro.
        using var bloqueo = TomarBloqueo(baseDatos);

        var lote = new Lote
        {
            Fecha = inicio,
            Usuario = usuario,
            UsuarioWindows = BitacoraNegocio.UsuarioWindows(),
            Equipo = Environment.MachineName,
            Origen = origen,
            Descripcion = descripcion ?? DescribirRutas(rutas),
            GuidAdd = guidAdd,
            Archivos = archivos.Count
        };

        // El lote se guarda antes de empezar, aunque todavía diga Terminado = false. Al final se
        // vuelve a guardar: si el proceso muere a la mitad, el lote queda inconcluso.
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // This is where lote.Id is assigned. Every record of the load uses it.
            db.Lotes.Add(lote);
            db.SaveChanges();
        }

        // Los UUID ya cargados se leen todos de entrada: con millones de registros, consultar
        // uno por archivo sería mucho más lento.
        Dictionary<Guid, byte[]> existentes;
        // Proveedores y clientes ya cargados, por su clave.
        HashSet<string> proveedores;
        HashSet<string> clientes;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // One read of every UUID and its hash. Retentions are added with the indexer, so a
            // UUID found in both tables keeps the retention's hash.
            existentes = db.Xmls.AsNoTracking().Select(x => new { x.Uuid, x.Huella })
                .ToDictionary(x => x.Uuid, x => x.Huella);
            // Una retención también se distingue por su UUID: un CFDI que se cargue después
            // no puede coincidir, pero conviene que el duplicado se reconozca de antemano.
            foreach (var r in db.Retenciones.AsNoTracking().Select(x => new { x.Uuid, x.Huella }))
                existentes[r.Uuid] = r.Huella;
            proveedores = db.Proveedores.AsNoTracking().Select(p => p.Clave).ToHashSet();
            clientes = db.Clientes.AsNoTracking().Select(c => c.Clave).ToHashSet();
        }

        // A single block is reused for the whole load, and Guardar empties it after each commit.
        var bloque = new Bloque();
        var hallazgos = 0;
        var cancelada = false;

        // True si el CFDI es el mismo comprobante que el ya cargado bajo su UUID: mismo Sello,
        // mismo SelloSAT y misma cadena original.
        bool MismoCfdi(CfdiLeido cfdi, Bloque enCurso)
        {
            try
            {
                // Si el ya cargado está en este bloque, su árbol ya se leyó: no hace falta abrirlo
                // de la base. Si no, se lee de la base por su UUID.
                var enLote = enCurso.Leidos.GetValueOrDefault(cfdi.Uuid);
                if (enLote is null)
                {
                    using var db = EmpresaDbContext.Crear(baseDatos);
                    var contenidoGuardado = db.Xmls.AsNoTracking().Where(x => x.Uuid == cfdi.Uuid).Select(x => x.Contenido).FirstOrDefault();
                    // No row in Xmls means the UUID came from a retention. The answer is then "not
                    // the same".
                    if (contenidoGuardado is null) return false;
                    enLote = LectorCfdi.Leer(AlmacenXml.Abrir(baseDatos, contenidoGuardado));
                }

                var (selloA, satA) = Sellos(cfdi.Documento);
                // With no Sello, an empty value would match any other empty one. So an unsealed
                // file never counts as the same comprehensive receipt.
                if (selloA.Length == 0) return false;
                var (selloB, satB) = Sellos(enLote.Documento);
                if (selloA != selloB || satA != satB) return false;
                return ValidadorSello.CadenaOriginal(cfdi) == ValidadorSello.CadenaOriginal(enLote);
            }
            catch (Exception e)
            {
                Bitacora.Log.Warning(e, "No se pudo comparar {Uuid} con el ya cargado", cfdi.Uuid);
                return false;
            }
        }

        // Una retención se lee aparte, con sus propios impuestos, y se guarda en sus propias tablas.
        void CargarRetencion(ArchivoLote registro, byte[] contenido)
        {
            RetencionLeida r;
            try { r = LectorRetenciones.Leer(contenido); }
            catch (CfdiInvalidoException e) { Marcar(registro, lote, "Rechazado", e.Message); return; }

            registro.Uuid = r.Uuid;

            // Retentions are matched by UUID alone. A retention with a known UUID is always a
            // plain duplicate, whatever its content, and no finding is added.
            if (existentes.ContainsKey(r.Uuid))
            {
                Marcar(registro, lote, "Duplicado", "Ya estaba cargado.");
                return;
            }

            // El emisor y el receptor se comparan con la empresa igual que en un CFDI.
            bool emitido;
            if (r.RfcEmisor == rfcEmpresa) emitido = true;
            else if (r.RfcReceptor == rfcEmpresa) emitido = false;
            else
            {
                Marcar(registro, lote, "Rechazado",
                    $"No pertenece a esta empresa: el emisor es {r.RfcEmisor} y el receptor {r.RfcReceptor ?? r.NombreReceptor}.");
                return;
            }

            var huella = SHA256.HashData(contenido);
            // The UUID is registered here so that a later copy in this same load is also marked as
            // a duplicate.
            existentes[r.Uuid] = huella;
            Marcar(registro, lote, "Nuevo", null);

            bloque.Retenciones.Add(new RetencionCfdi
            {
                Uuid = r.Uuid, Version = r.Version, Emitido = emitido,
                RfcEmisor = r.RfcEmisor, NombreEmisor = Recortar(r.NombreEmisor, 300),
                Nacionalidad = r.Nacionalidad,
                RfcReceptor = r.RfcReceptor, NumRegIdTrib = r.NumRegIdTrib,
                NombreReceptor = Recortar(r.NombreReceptor, 300),
                FechaExp = r.FechaExp, FechaTimbrado = r.FechaTimbrado,
                CveRetenc = r.CveRetenc, DescRetenc = r.DescRetenc is null ? null : Recortar(r.DescRetenc, 100),
                Ejercicio = r.Ejercicio, MesIni = r.MesIni, MesFin = r.MesFin,
                MontoTotOperacion = r.MontoTotOperacion, MontoTotGrav = r.MontoTotGrav,
                MontoTotExent = r.MontoTotExent, MontoTotRet = r.MontoTotRet,
                IsrRetenido = Retenido("ISR"), IvaRetenido = Retenido("IVA"), IepsRetenido = Retenido("IEPS"),
                FolioInt = r.FolioInt, Complementos = Recortar(r.Complementos, 300),
                Contenido = Comprimir(contenido), Huella = huella, LoteId = lote.Id
            });
            bloque.RetencionImpuestos.AddRange(r.Impuestos.Select(i => new RetencionImpuesto
            {
                Uuid = r.Uuid, Impuesto = i.Impuesto, Base = i.Base, Monto = i.Monto,
                TipoPago = i.TipoPago is null ? null : Recortar(i.TipoPago, 30)
            }));

            // Sums every tax line of that kind. A tax that does not appear gives 0.
            decimal Retenido(string impuesto) => r.Impuestos.Where(i => i.Impuesto == impuesto).Sum(i => i.Monto);
        }

        void ProcesarArchivos()
        {
            for (var i = 0; i < archivos.Count; i++)
            {
                // Se revisa antes de abrir el archivo y no después: lo que ya se leyó se guarda,
                // y cancelar a la mitad no debe dejar nada a medias.
                if (cancelar.IsCancellationRequested)
                {
                    cancelada = true;
                    break;
                }

                var archivo = archivos[i];
                // The index is zero-based and reported before the file is processed. The final
                // report after the loop shows count of count.
                avance?.Report(new AvanceCarga(i, archivos.Count, archivo.Nombre));

                // Every file gets a record, including ignored and rejected ones. Archivos.Count
                // therefore counts files, not receipts.
                var registro = new ArchivoLote { LoteId = lote.Id, Nombre = Recortar(archivo.Nombre, 400) };
                bloque.Archivos.Add(registro);

                if (!archivo.EsXml)
                {
                    Marcar(registro, lote, "Ignorado", "No es un archivo XML.");
                    continue;
                }

                byte[] contenido;
                try { contenido = archivo.Leer(); }
                catch (Exception e)
                {
                    Marcar(registro, lote, "Rechazado", "No se pudo leer el archivo: " + e.Message);
                    continue;
                }

                // No es un CFDI: es una retención de pagos (CFDI de retenciones 1.0 / 2.0), otro
                // documento con su propio RFC, su equivalente al UUID y sus impuestos.
                if (EsRetencion(contenido))
                {
                    CargarRetencion(registro, contenido);
                    continue;
                }

                CfdiLeido cfdi;
                try
                {
                    cfdi = LectorCfdi.Leer(contenido);
                }
                catch (CfdiIgnoradoException e)
                {
                    // Un acuse del SAT o un lote de timbrado: no son gasto ni ingreso, y dejarlo
                    // en el resumen sería registrar facturas que no existen.
                    Marcar(registro, lote, "Ignorado", e.Message);
                    continue;
                }
                catch (CfdiInvalidoException e)
                {
                    Marcar(registro, lote, "Rechazado", e.Message);
                    continue;
                }

                registro.Uuid = cfdi.Uuid;

                var huella = SHA256.HashData(contenido);
                // A known UUID has three outcomes. Identical bytes give a plain duplicate. The
                // same seals and original string give a duplicate in another presentation.
                // Anything else gives a duplicate plus a Grave finding.
                if (existentes.TryGetValue(cfdi.Uuid, out var previa))
                {
                    if (previa.AsSpan().SequenceEqual(huella))
                    {
                        Marcar(registro, lote, "Duplicado", "Ya estaba cargado.");
                    }
                    else if (MismoCfdi(cfdi, bloque))
                    {
                        // El mismo CFDI puede llegar de dos sistemas distintos: uno le agrega una
                        // addenda o cambia el orden de los atributos y el texto ya no es idéntico.
                        // No es un CFDI distinto: es el mismo comprobante en otra presentación.
                        Marcar(registro, lote, "Duplicado", "Ya estaba cargado (el archivo solo difiere en formato o addenda; mismos sellos).");
                    }
                    else
                    {
                        // Un UUID no puede ser dos comprobantes distintos, y cuando el contenido
                        // cambia uno de los dos fue alterado después de timbrarse: por eso se
                        // avisa y no solo se omite.
                        Marcar(registro, lote, "Duplicado", "Ya estaba cargado con el mismo UUID pero con contenido distinto: se conservó el primero.");
                        bloque.Hallazgos.Add(NuevoHallazgo(cfdi.Uuid, lote.Id,
                            new HallazgoRevision("MismoUuidDistintoContenido", "Grave",
                                $"El archivo \"{archivo.Nombre}\" trae el mismo UUID que uno ya cargado pero su contenido es distinto. Uno de los dos fue modificado después de timbrarse.")));
                        hallazgos++;
                    }
                    continue;
                }

                bool emitido;
                // RFCs are compared exactly, with case counting. The sender is checked first, so a
                // receipt where both sides are the company counts as emitted.
                if (cfdi.RfcEmisor == rfcEmpresa) emitido = true;
                else if (cfdi.RfcReceptor == rfcEmpresa) emitido = false;
                else
                {
                    Marcar(registro, lote, "Rechazado", $"No pertenece a esta empresa: el emisor es {cfdi.RfcEmisor} y el receptor {cfdi.RfcReceptor}.");
                    continue;
                }

                // The range check runs before the UUID is registered. A rejected oversized file
                // therefore does not make a later copy of the same UUID look like a duplicate.
                var fueraDeRango = ImporteFueraDeRango(cfdi);
                if (fueraDeRango != null)
                {
                    // Un importe que no cabe en la columna haría fallar el guardado del bloque
                    // entero: se rechaza el comprobante, con el campo en el motivo.
                    Marcar(registro, lote, "Rechazado", fueraDeRango);
                    continue;
                }

                // The hash is recorded before the block is saved, so a second copy later in the
                // same load is caught as a duplicate.
                existentes[cfdi.Uuid] = huella;
                // This lets MismoCfdi compare against a CFDI that is still in memory and not yet
                // in the database. Guardar clears it, and after that the comparison reads from the
                // database.
                bloque.Leidos[cfdi.Uuid] = cfdi;
                Marcar(registro, lote, "Nuevo", null);
                Agregar(bloque, cfdi, contenido, huella, emitido, lote.Id);

                foreach (var h in RevisorCfdi.Revisar(cfdi).Concat(ValidadorSello.Revisar(cfdi)))
                {
                    bloque.Hallazgos.Add(NuevoHallazgo(cfdi.Uuid, lote.Id, h));
                    hallazgos++;
                }

                AgregarTercero(bloque, cfdi, emitido, proveedores, clientes);

                // The size check only runs after a new CFDI. A run of ignored, rejected, duplicate
                // or retention files adds records without triggering a save until the next new
                // CFDI or the final Guardar.
                if (bloque.Archivos.Count >= TamanoBloque)
                {
                    Guardar(baseDatos, bloque);
                }
            }

            // Saves whatever is left over. Guardar returns at once if the block is empty.
            Guardar(baseDatos, bloque);
        }

        try
        {
            // Blocks saved before an exception stay committed. The lock is released when bloqueo
            // is disposed, on the way out.
            ProcesarArchivos();
        }
        catch (Exception ex)
        {
            // Lo que ya se guardó queda; el lote se marca terminado, con el error en su
            // descripción.
            MarcarInterrumpido(baseDatos, lote.Id, ex);
            throw;
        }

        // Reconciliation runs after every block is saved, including when the load was cancelled.
        avance?.Report(new AvanceCarga(archivos.Count, archivos.Count, "Recalculando la conciliación…"));
        try
        {
            ServicioConciliacion.Recalcular(baseDatos);
        }
        catch (Exception ex)
        {
            MarcarInterrumpido(baseDatos, lote.Id, ex);
            throw;
        }

        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            // The lot was saved at the start, so Find always finds it. The counters were kept on
            // the detached in-memory copy and are copied onto the tracked one here.
            var guardado = db.Lotes.Find(lote.Id)!;
            guardado.Nuevos = lote.Nuevos;
            guardado.Duplicados = lote.Duplicados;
            guardado.Rechazados = lote.Rechazados;
            guardado.Ignorados = lote.Ignorados;
            guardado.Terminado = true;
            // Trimmed to 500, the same limit used for the description at the start.
            if (cancelada) guardado.Descripcion = Recortar(guardado.Descripcion + " (cancelada por el usuario)", 500);
            db.SaveChanges();
        }

        var resumen = new ResumenCarga(lote.Id, archivos.Count, lote.Nuevos, lote.Duplicados,
            lote.Rechazados, lote.Ignorados, hallazgos, cancelada, DateTime.Now - inicio);
        Bitacora.Log.Information("Carga {Lote} en {Base}: {@Resumen}", lote.Id, baseDatos, resumen);
        return resumen;
    }

    private sealed record ArchivoEntrada(string Nombre, bool EsXml, Func<byte[]> Leer);

    /// <summary>
    /// Un ZIP se abre una sola vez aunque admita miles de archivos, y se cierra al terminar.
    /// Volver a abrirlo para cada entrada —como se hacía antes— releía el índice del ZIP completo
    /// una vez por archivo: en un ZIP con muchas entradas eso vuelve la carga cuadrática, y un
    /// archivo con muchas entradas es lo normal del SAT.
    /// </summary>
    private sealed class ZipsAbiertos : IDisposable
    {
        /// <summary>
        /// Paths are compared ignoring case, so the same ZIP given twice with different casing is
        /// opened once.
        /// </summary>
        private readonly Dictionary<string, ZipArchive> _abiertos = new(StringComparer.OrdinalIgnoreCase);

        public ZipArchive Abrir(string ruta) =>
            _abiertos.TryGetValue(ruta, out var zip) ? zip : _abiertos[ruta] = ZipFile.OpenRead(ruta);

        public void Dispose()
        {
            foreach (var zip in _abiertos.Values) zip.Dispose();
            _abiertos.Clear();
        }
    }

    /// <summary>Lo que se junta para guardarse en una sola transacción.</summary>
    private sealed class Bloque
    {
        public List<ArchivoLote> Archivos { get; } = new();
        public List<Comprobante> Comprobantes { get; } = new();
        public List<XmlComprobante> Xmls { get; } = new();
        public List<byte[]> Certificados { get; } = new();
        public List<Relacion> Relaciones { get; } = new();
        public List<EncabezadoCfdi> Encabezados { get; } = new();
        public List<Concepto> Conceptos { get; } = new();
        public List<ImpuestoCfdi> Impuestos { get; } = new();
        public List<(Pago Pago, List<DocumentoRelacionado> Documentos)> Pagos { get; } = new();
        public List<Hallazgo> Hallazgos { get; } = new();
        public List<ReciboNomina> Nomina { get; } = new();
        public List<RetencionCfdi> Retenciones { get; } = new();
        public List<RetencionImpuesto> RetencionImpuestos { get; } = new();
        public Dictionary<string, Proveedor> Proveedores { get; } = new();
        public Dictionary<string, Cliente> Clientes { get; } = new();
        public Dictionary<Guid, CfdiLeido> Leidos { get; } = new();
    }

    private static IEnumerable<ArchivoEntrada> EnumerarArchivos(IEnumerable<string> rutas, ZipsAbiertos zips)
    {
        // Lo que no puede leerse se informa igual: si un ZIP no abre, el resumen debe decirlo en
        // lugar de aparentar que la ruta estaba vacía.
        var opciones = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System
        };

        IEnumerable<ArchivoEntrada> DeArchivo(string ruta, string nombre)
        {
            var extension = Path.GetExtension(ruta);
            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var lista = new List<ArchivoEntrada>();
                // C# does not allow yield return inside a try that has a catch. So the entries are
                // collected into a list first and yielded after the try.
                try
                {
                    // El ZIP se abre una sola vez y queda abierto hasta que termina la carga;
                    // cada entrada se lee cuando toca procesarla.
                    var abierto = zips.Abrir(ruta);
                    foreach (var entrada in abierto.Entries)
                    {
                        // Folder entries inside a ZIP have an empty Name and are skipped.
                        if (string.IsNullOrEmpty(entrada.Name)) continue;
                        var esXml = Path.GetExtension(entrada.Name).Equals(".xml", StringComparison.OrdinalIgnoreCase);
                        // The closure keeps the entry. It is read later from the same ZipArchive,
                        // which ZipsAbiertos keeps open until the load ends.
                        lista.Add(new ArchivoEntrada(nombre + " › " + entrada.FullName, esXml, () => LeerDeZip(entrada)));
                    }
                }
                catch (InvalidDataException)
                {
                    // A damaged ZIP becomes a single entry marked as XML. That way it reaches the
                    // read step and ends up Rejected with its reason, rather than Ignored or
                    // silently missing.
                    lista.Add(new ArchivoEntrada(nombre, true, () => throw new InvalidDataException("el ZIP está dañado")));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    var motivo = e.Message;
                    lista.Add(new ArchivoEntrada(nombre, true,
                        () => throw new InvalidDataException($"no se pudo abrir el ZIP ({motivo})")));
                }

                foreach (var a in lista)
                    yield return a;
            }
            else
            {
                yield return new ArchivoEntrada(nombre, extension.Equals(".xml", StringComparison.OrdinalIgnoreCase),
                    () => File.ReadAllBytes(ruta));
            }
        }

        foreach (var ruta in rutas)
        {
            if (Directory.Exists(ruta))
            {
                // Paths are sorted case-insensitively so that the order is the same on every run.
                // The name is relative to the folder's parent so it includes the folder itself.
                // For example, "C:\datos\enero\" with the file "a.xml" gives "enero\a.xml".
                foreach (var archivo in Directory.EnumerateFiles(ruta, "*", opciones).Order(StringComparer.OrdinalIgnoreCase))
                    foreach (var a in DeArchivo(archivo, Path.GetRelativePath(Path.GetDirectoryName(ruta.TrimEnd('\\', '/')) ?? ruta, archivo)))
                        yield return a;
            }
            else if (File.Exists(ruta))
            {
                foreach (var a in DeArchivo(ruta, Path.GetFileName(ruta)))
                    yield return a;
            }
        }
    }

    private static byte[] LeerDeZip(ZipArchiveEntry entrada)
    {
        using var stream = entrada.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static string DescribirRutas(IEnumerable<string> rutas)
    {
        var lista = rutas.ToList();
        string nombre = lista.Count == 1
            ? lista[0]
            : $"{lista.Count} elementos: {string.Join(", ", lista.Take(3).Select(Path.GetFileName))}{(lista.Count > 3 ? "…" : "")}";
        return Recortar(nombre, 500);
    }

    /// <summary>Un archivo es una retención si su raíz es «Retenciones» en el namespace de una de
    /// las dos versiones del anexo. Basta la raíz: ningún CFDI ni acuse la lleva.</summary>
    private static bool EsRetencion(byte[] contenido)
    {
        try
        {
            using var ms = new MemoryStream(contenido);
            // A document with a DOCTYPE throws an XmlException here. It is treated as not a
            // retention and goes on to LectorCfdi.
            using var lector = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            lector.MoveToContent();  // salta el prolog (comentarios) y va al elemento raíz
            return lector.LocalName == "Retenciones"
                && (lector.NamespaceURI == LectorRetenciones.Ret1.NamespaceName
                    || lector.NamespaceURI == LectorRetenciones.Ret2.NamespaceName);
        }
        catch (XmlException)
        {
            return false;   // no es XML siquiera: ya lo mencionará el CFDI o el resumen
        }
    }

    private static void Agregar(Bloque bloque, CfdiLeido c, byte[] contenido, byte[] huella, bool emitido, int loteId)
    {
        bloque.Comprobantes.Add(new Comprobante
        {
            Uuid = c.Uuid, Version = Recortar(c.Version, 5), Tipo = c.Tipo, Emitido = emitido,
            RfcEmisor = Recortar(c.RfcEmisor, 13), NombreEmisor = Recortar(c.NombreEmisor, 300),
            RfcReceptor = Recortar(c.RfcReceptor, 13), NombreReceptor = Recortar(c.NombreReceptor, 300),
            Serie = c.Serie is null ? null : Recortar(c.Serie, 25), Folio = c.Folio is null ? null : Recortar(c.Folio, 40),
            Fecha = c.Fecha, FechaTimbrado = c.FechaTimbrado,
            SubTotal = c.SubTotal, Descuento = c.Descuento, Total = c.Total, IvaTrasladado = c.IvaTrasladado,
            Moneda = Recortar(c.Moneda, 3), TipoCambio = c.TipoCambio,
            MetodoPago = c.MetodoPago is null ? null : Recortar(c.MetodoPago, 3),
            FormaPago = c.FormaPago is null ? null : Recortar(c.FormaPago, 2),
            CondicionesDePago = c.CondicionesDePago is null ? null : Recortar(c.CondicionesDePago, 1000),
            SelloUltimos8 = c.Sello.Length < 8 ? c.Sello : c.Sello[^8..],
            LoteId = loteId
        });

        // Preparar may split the certificate out of the XML. The certificate goes in its own list
        // and is written first in Guardar.
        var paraGuardar = AlmacenXml.Preparar(contenido);
        bloque.Xmls.Add(new XmlComprobante { Uuid = c.Uuid, Contenido = paraGuardar.Contenido, Huella = huella });
        if (paraGuardar.Certificado is { } certificado)
            bloque.Certificados.Add(certificado);

        var detalle = ExtractorDetalle.Extraer(c);
        bloque.Encabezados.Add(detalle.Encabezado);
        bloque.Conceptos.AddRange(detalle.Conceptos);
        bloque.Impuestos.AddRange(detalle.Impuestos);

        foreach (var (tipo, uuidRelacionado) in c.Relaciones)
        {
            bloque.Relaciones.Add(new Relacion { Uuid = c.Uuid, TipoRelacion = Recortar(tipo, 2), UuidRelacionado = uuidRelacionado });
        }

        foreach (var pago in c.Pagos)
        {
            var nuevoPago = new Pago
            {
                UuidComplemento = c.Uuid, Indice = pago.Indice, FechaPago = pago.FechaPago,
                FormaPago = pago.FormaPago is null ? null : Recortar(pago.FormaPago, 2),
                Moneda = Recortar(pago.Moneda, 3), TipoCambio = pago.TipoCambio, Monto = pago.Monto
            };
            var documentos = pago.Documentos.Select(d => new DocumentoRelacionado
            {
                UuidComplemento = c.Uuid, UuidFactura = d.UuidFactura,
                Serie = d.Serie is null ? null : Recortar(d.Serie, 25), Folio = d.Folio is null ? null : Recortar(d.Folio, 40),
                MonedaDR = Recortar(d.MonedaDR, 3), Equivalencia = d.Equivalencia, NumParcialidad = d.NumParcialidad,
                ImpSaldoAnt = d.ImpSaldoAnt, ImpPagado = d.ImpPagado, ImpSaldoInsoluto = d.ImpSaldoInsoluto
            }).ToList();
            bloque.Pagos.Add((nuevoPago, documentos));
        }

        if (c.Nomina is { } n)
        {
            bloque.Nomina.Add(new ReciboNomina
            {
                Uuid = c.Uuid,
                RfcEmpleado = Recortar(c.RfcReceptor, 13), NombreEmpleado = Recortar(c.NombreReceptor, 300),
                Curp = n.Curp is null ? null : Recortar(n.Curp, 18),
                NumSeguridadSocial = n.NumSeguridadSocial is null ? null : Recortar(n.NumSeguridadSocial, 15),
                NumEmpleado = n.NumEmpleado is null ? null : Recortar(n.NumEmpleado, 15),
                Departamento = n.Departamento is null ? null : Recortar(n.Departamento, 100),
                Puesto = n.Puesto is null ? null : Recortar(n.Puesto, 100),
                TipoRegimen = n.TipoRegimen is null ? null : Recortar(n.TipoRegimen, 2),
                PeriodicidadPago = n.PeriodicidadPago is null ? null : Recortar(n.PeriodicidadPago, 2),
                TipoNomina = Recortar(n.TipoNomina, 1),
                FechaPago = n.FechaPago, FechaInicialPago = n.FechaInicialPago, FechaFinalPago = n.FechaFinalPago,
                NumDiasPagados = n.NumDiasPagados, SalarioDiarioIntegrado = n.SalarioDiarioIntegrado,
                TotalPercepciones = n.TotalPercepciones, TotalGravado = n.TotalGravado, TotalExento = n.TotalExento,
                TotalSeparacionIndemnizacion = n.TotalSeparacionIndemnizacion,
                TotalDeducciones = n.TotalDeducciones, IsrRetenido = n.IsrRetenido, TotalOtrosPagos = n.TotalOtrosPagos,
                SubsidioEntregado = n.SubsidioEntregado, SubsidioCausado = n.SubsidioCausado,
                Neto = c.Total, Nodos = n.Nodos
            });
        }
    }

    /// <summary>Registra al tercero del CFDI en el catálogo correspondiente. Una nómina o un
    /// traslado no se registran: el receptor de una nómina es un empleado, no un proveedor ni
    /// un cliente.</summary>
    private static void AgregarTercero(Bloque bloque, CfdiLeido c, bool emitido, HashSet<string> proveedores, HashSet<string> clientes)
    {
        // Payroll (N) and transfer (T) receipts add no supplier or client.
        if (c.Tipo is "N" or "T") return;

        // El tercero siempre es el del otro lado de la operación, nunca la empresa misma.
        var rfc = Recortar(emitido ? c.RfcReceptor : c.RfcEmisor, 13);
        // Con el RFC genérico nacional el nombre se toma el del SAT, no el que trae cada factura.
        var nombre = NombreGenerico(rfc)
            ?? Recortar(emitido ? c.NombreReceptor : c.NombreEmisor, 300);

        // El RFC XEXX010101000 (operaciones con extranjeros) no es un solo tercero: su clave
        // lleva también el nombre, para que cada uno sea el suyo (#290).
        var clave = ClaveTercero(rfc, nombre);

        bool extranjero = EsExtranjeroGenerico(rfc);
        if (emitido)
        {
            // For the generic foreign RFC, the first entry with a given key in the block is kept.
            // For any other RFC, each receipt overwrites the entry, so the last name seen in the
            // block is the one saved.
            if (!extranjero || !bloque.Clientes.ContainsKey(clave))
                bloque.Clientes[clave] = new Cliente { Clave = clave, Rfc = rfc, Nombre = nombre };
            clientes.Add(clave);
        }
        else
        {
            if (!extranjero || !bloque.Proveedores.ContainsKey(clave))
                bloque.Proveedores[clave] = new Proveedor { Clave = clave, Rfc = rfc, Nombre = nombre };
            proveedores.Add(clave);
        }
    }

    /// <summary>El nombre genérico con el que el SAT identifica al tercero sin RFC real.</summary>
    public static string? NombreGenerico(string? rfc) =>
        rfc?.Trim().ToUpperInvariant() == "XAXX010101000" ? "PÚBLICO EN GENERAL" : null;

    /// <summary>La clave con la que se guarda a un tercero. Para el extranjero genérico no es el
    /// RFC —todos comparten el mismo— sino el RFC más el nombre normalizado, para que cada uno de
    /// ellos sea el que es y no se les pegue a los demás. Para cualquier otro RFC la clave es el
    /// propio RFC, como siempre.</summary>
    public static string ClaveTercero(string? rfc, string? nombre) =>
        EsExtranjeroGenerico(rfc) ? $"XEXX010101000|{NombreNormalizado(nombre)}" : rfc!;

    /// <summary>El nombre en mayúsculas, sin acentos ni puntuación: «Comercial Ejemplo, S.A. de
    /// C.V.» y «COMERCIAL EJEMPLO SA DE CV» son el mismo tercero escrito distinto en cada factura,
    /// y no pueden volverse dos tarjetas (#267).</summary>
    public static string NombreNormalizado(string? nombre)
    {
        // Example: "Niño & Cía." becomes "NINO CIA". The accents split off under FormD and are
        // dropped. Apostrophes, commas and dots vanish with no space, so "S.A." becomes "SA". Any
        // other run of symbols becomes one space, and a leading symbol adds none.
        var sb = new StringBuilder();
        foreach (var c in (nombre ?? "").Normalize(NormalizationForm.FormD).ToUpperInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            switch (c)
            {
                case '\'' or ',' or '.':
                    continue;
            }
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        var s = sb.ToString().TrimEnd();
        // Capped at 300, the same length as the stored names.
        return s.Length <= 300 ? s : s[..300];
    }

    /// <summary>
    /// Da a cada tercero del extranjero genérico su propia tarjeta, por su nombre (#367). Las bases
    /// cargadas con una versión anterior los tenían todos en una sola tarjeta con la clave del
    /// puro RFC; esto las corrige una sola vez.
    /// </summary>
    /// <remarks>La corrección se hace en código y no como migración SQL: el nombre normalizado
    /// quita acentos y separadores, y T-SQL no lo hace igual en todas las bases. Un parámetro
    /// marca la base ya tratada para no repetirla.</remarks>
    public static void SepararExtranjeros(string baseDatos)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        // The parameter saved at the end makes this run once per database.
        if (db.Parametros.Any(p => p.Clave == "Terceros.ExtranjerosPorNombre")) return;

        foreach (var emitido in new[] { false, true })
        {
            var nombres = db.Comprobantes.AsNoTracking()
                .Where(c => c.Emitido == emitido && c.Tipo != "N" && c.Tipo != "T"
                    && (emitido ? c.RfcReceptor : c.RfcEmisor) == "XEXX010101000")
                .OrderBy(c => c.Fecha)
                .Select(c => emitido ? c.NombreReceptor : c.NombreEmisor)
                .ToList();

            // Cliente and Proveedor share the Tercero base, so one query serves both tables.
            var tabla = emitido ? (IQueryable<Tercero>)db.Clientes : db.Proveedores;
            var genericoExtranjero = tabla.FirstOrDefault(t => t.Clave == "XEXX010101000");
            // Las claves que ya existen, para no repetirlas.
            var yaExiste = tabla.Where(t => t.Rfc == "XEXX010101000").Select(t => t.Clave).ToHashSet();

            foreach (var nombre in nombres)
            {
                var clave = ClaveTercero("XEXX010101000", nombre);
                if (!yaExiste.Add(clave)) continue;
                // Los días de crédito ya acordados se heredan del genérico que se va a borrar:
                // si no se perderían, y la cartera saldría vencida de un día para otro (#137).
                if (emitido)
                    db.Clientes.Add(new Cliente { Clave = clave, Rfc = "XEXX010101000", Nombre = Recortar(nombre, 300), DiasCredito = genericoExtranjero?.DiasCredito });
                else
                    db.Proveedores.Add(new Proveedor { Clave = clave, Rfc = "XEXX010101000", Nombre = Recortar(nombre, 300), DiasCredito = genericoExtranjero?.DiasCredito });
            }
            // El genérico con la clave del puro RFC ya no tiene facturas: se borra.
            if (genericoExtranjero is Cliente gc) db.Clientes.Remove(gc);
            else if (genericoExtranjero is Proveedor gp) db.Proveedores.Remove(gp);
        }

        // Se guarda junto con los cambios: la corrección no se vuelve a correr.
        db.Parametros.Add(new ParametroEmpresa { Clave = "Terceros.ExtranjerosPorNombre", Valor = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) });
        db.SaveChanges();
    }

    /// <summary>El RFC que hace acreedor a un tercero del trato de extranjero (#1470).
    /// «XEXX010101000» son operaciones con CUALQUIER extranjero: el SAT no pide RFC a quien
    /// vive afuera. Los extranjeros que SÍ traen RFC mexicano son ordinarios, NO acreedores del
    /// trato de extranjero: se comportan como el cliente que son, con el estado que diga su
    /// código postal.</summary>
    public static bool EsExtranjeroGenerico(string? rfc) =>
        string.Equals(rfc?.Trim(), "XEXX010101000", StringComparison.OrdinalIgnoreCase);

    /// <summary>Vuelca el bloque a la base en una sola transacción y lo deja vacío.</summary>
    private static void Guardar(string baseDatos, Bloque bloque)
    {
        
        // Every other list only fills after a record has been added to Archivos. An empty Archivos
        // therefore means there is nothing to save.
        if (bloque.Archivos.Count == 0) return;

        using var db = EmpresaDbContext.Crear(baseDatos);
        // Sin detección automática de cambios: con miles de entidades en el bloque, revisarlas
        // todas en cada inserción vuelve lento el guardado.
        db.ChangeTracker.AutoDetectChangesEnabled = false;
        using var tx = db.Database.BeginTransaction();
        // These casts require the SQL Server provider. Certificates are written inside the same
        // transaction, so a rollback drops them too.
        AlmacenXml.AsegurarCertificados((Microsoft.Data.SqlClient.SqlConnection)db.Database.GetDbConnection(),
            (Microsoft.Data.SqlClient.SqlTransaction)tx.GetDbTransaction(), bloque.Certificados);

        db.ArchivosLote.AddRange(bloque.Archivos);
        db.Comprobantes.AddRange(bloque.Comprobantes);
        db.Xmls.AddRange(bloque.Xmls);
        db.Relaciones.AddRange(bloque.Relaciones);
        db.Encabezados.AddRange(bloque.Encabezados);
        db.Conceptos.AddRange(bloque.Conceptos);
        db.Impuestos.AddRange(bloque.Impuestos);
        db.Hallazgos.AddRange(bloque.Hallazgos);
        db.Pagos.AddRange(bloque.Pagos.Select(p => p.Pago));

        db.RecibosNomina.AddRange(bloque.Nomina);
        db.Retenciones.AddRange(bloque.Retenciones);
        db.RetencionImpuestos.AddRange(bloque.RetencionImpuestos);
        // This first save is what generates each Pago.Id. The related documents can only get their
        // PagoId after it, so they are added afterwards, still inside the same transaction.
        db.SaveChanges();

        foreach (var (pago, docs) in bloque.Pagos)
        {
            foreach (var d in docs) d.PagoId = pago.Id;
            db.DocumentosRelacionados.AddRange(docs);
        }

        // Solo se consultan las claves de este bloque, no los catálogos enteros. Un tercero que ya
        // existe no se vuelve a insertar: solo se actualiza su nombre, salvo el del extranjero
        // genérico, cuyo nombre ya forma parte de su clave.
        var clavesProveedores = bloque.Proveedores.Keys.ToList();
        var proveedoresYaCargados = db.Proveedores.Where(p => clavesProveedores.Contains(p.Clave))
            .ToDictionary(p => p.Clave);
        foreach (var proveedor in bloque.Proveedores.Values)
        {
            if (!proveedoresYaCargados.TryGetValue(proveedor.Clave, out var existente))
                db.Proveedores.Add(proveedor);
            else if (!EsExtranjeroGenerico(proveedor.Rfc))
                existente.Nombre = proveedor.Nombre;
        }

        var clavesClientes = bloque.Clientes.Keys.ToList();
        var clientesYaCargados = db.Clientes.Where(c => clavesClientes.Contains(c.Clave))
            .ToDictionary(c => c.Clave);
        foreach (var cliente in bloque.Clientes.Values)
        {
            if (!clientesYaCargados.TryGetValue(cliente.Clave, out var existente))
                db.Clientes.Add(cliente);
            else if (!EsExtranjeroGenerico(cliente.Rfc))
                existente.Nombre = cliente.Nombre;
        }

        // La detección automática está apagada: los nombres cambiados se detectan aquí, antes
        // de guardar.
        db.ChangeTracker.DetectChanges();
        db.SaveChanges();

        tx.Commit();

        // Cleared only after the commit. If any step above throws, the transaction rolls back and
        // the block keeps its contents.
        bloque.Archivos.Clear();
        bloque.Comprobantes.Clear();
        bloque.Xmls.Clear();
        bloque.Certificados.Clear();
        bloque.Relaciones.Clear();
        bloque.Encabezados.Clear();
        bloque.Conceptos.Clear();
        bloque.Impuestos.Clear();
        bloque.Pagos.Clear();
        bloque.Nomina.Clear();
        bloque.Retenciones.Clear();
        bloque.RetencionImpuestos.Clear();
        bloque.Hallazgos.Clear();
        // After this, MismoCfdi reads earlier receipts from the database, where they are now
        // committed.
        bloque.Leidos.Clear();
        bloque.Proveedores.Clear();
        bloque.Clientes.Clear();
    }


    /// <summary>
    /// Toma la cola de la base del cliente para esta carga. La conexión queda abierta mientras
    /// dure: al cerrarse el proceso SQL Server libera el recurso solo, así que un cliente que se
    /// caiga no se queda con todas las cargas de su empresa bloqueadas hasta reiniciar el servidor.
    /// </summary>
    private static TurnoSql TomarBloqueo(string baseDatos)
    {
        var conexion = new Microsoft.Data.SqlClient.SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        conexion.Open();
        using var comando = new Microsoft.Data.SqlClient.SqlCommand("sp_getapplock", conexion)
        {
            CommandType = System.Data.CommandType.StoredProcedure
        };
        comando.Parameters.AddWithValue("@Resource", RecursoBloqueo);
        comando.Parameters.AddWithValue("@LockMode", "Exclusive");
        comando.Parameters.AddWithValue("@LockOwner", "Session");
        // Tres minutos, y nunca infinito; pasado eso la carga falla con su aviso de «ocupada» en
        // vez de dejar al cliente colgado.
        comando.Parameters.AddWithValue("@LockTimeout", 180 * 1000);
        // The command timeout of 200 seconds is kept above the 180-second lock wait. That way a
        // long wait ends with sp_getapplock's own negative result instead of a client timeout
        // exception.
        comando.CommandTimeout = 200;
        var resultado = comando.Parameters.Add("@Resultado", System.Data.SqlDbType.Int);
        resultado.Direction = System.Data.ParameterDirection.ReturnValue;
        try { comando.ExecuteNonQuery(); }
        catch { conexion.Dispose(); throw; }

        // sp_getapplock returns 0 or 1 when the lock is granted and a negative value when it is
        // not: timeout, cancellation, deadlock or error. Only the negative case is treated as
        // busy.
        if ((int)resultado.Value < 0)
        {
            // The connection is closed before throwing, because a session-owned lock that was
            // never granted leaves nothing to release.
            conexion.Dispose();
            // Quién y desde qué equipo, no solo «está ocupada»: se toma del lote sin terminar
            // más reciente; si no hay ninguno, el aviso es general.
            using var consulta = EmpresaDbContext.Crear(baseDatos);
            var estorbo = consulta.Lotes.AsNoTracking().Where(l => !l.Terminado).OrderByDescending(l => l.Id).FirstOrDefault();
            var detalle = estorbo is null
                ? "Otra persona está cargando XML en esta empresa. Espera a que termine e intenta de nuevo."
                : $"{estorbo.Usuario} está cargando XML en esta empresa desde las {estorbo.Fecha:HH:mm} (equipo {estorbo.Equipo}). Espera a que termine e intenta de nuevo.";
            throw new CargaOcupadaException(detalle);
        }

        // The connection now belongs to the returned TurnoSql. The lock lasts exactly as long as
        // that connection stays open.
        return new TurnoSql(conexion, RecursoBloqueo);
    }

    private static void MarcarInterrumpido(string baseDatos, int loteId, Exception ex)
    {
        Bitacora.Log.Error(ex, "La carga {Lote} se interrumpió", loteId);
        try
        {
            using var db = EmpresaDbContext.Crear(baseDatos);
            var lote = db.Lotes.Find(loteId);
            if (lote is null) return;
            lote.Terminado = true;
            // GetBaseException gives the innermost message. The description stays within 500
            // characters.
            lote.Descripcion = Recortar(lote.Descripcion + " (interrumpida por un error: " + ex.GetBaseException().Message + ")", 500);
            db.SaveChanges();
        }
        catch
        {
            // Si el error es la propia base (permisos), marcar el lote también falla y ese
            // no es un segundo problema: es el mismo.
        }
    }

    private static void Marcar(ArchivoLote registro, Lote lote, string resultado, string? motivo)
    {
        registro.Resultado = resultado;
        registro.Motivo = motivo is null ? null : Recortar(motivo, 1000);
        // Any result other than the three listed counts as Ignored.
        switch (resultado)
        {
            case "Nuevo": lote.Nuevos++; break;
            case "Duplicado": lote.Duplicados++; break;
            case "Rechazado": lote.Rechazados++; break;
            default: lote.Ignorados++; break;
        }
    }

    private static Hallazgo NuevoHallazgo(Guid uuid, int loteId, HallazgoRevision h) => new()
    {
        Uuid = uuid, LoteId = loteId, Regla = h.Regla, Gravedad = h.Gravedad,
        Mensaje = Recortar(h.Mensaje, 1000), Fecha = DateTime.Now
    };

    /// <summary>Sello del CFDI y sello del SAT (TFD), para decidir si un archivo ya cargado con el
    /// mismo UUID es el mismo comprobante en otra presentación o un CFDI distinto con el mismo folio.</summary>
    private static (string Cfdi, string Sat) Sellos(XDocument documento)
    {
        var raiz = documento.Root!;
        var timbre = raiz.Descendants(LectorCfdi.Tfd + "TimbreFiscalDigital").FirstOrDefault();
        // A missing Sello or SelloSAT comes back as an empty string.
        return (raiz.Attribute("Sello")?.Value ?? "", timbre?.Attribute("SelloSAT")?.Value ?? "");
    }

    /// <summary>Comprime con gzip para que la carga —el cuello de botella aquí, son muchos archivos chicos— escriba menos. El XML conserva su
    /// texto exacto: descomprimir devuelve los mismos bytes.</summary>
    public static byte[] Comprimir(byte[] contenido)
    {
        using var ms = new MemoryStream();
        // The GZipStream must be disposed before ToArray so its trailer is written. leaveOpen
        // keeps ms usable after that.
        using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(contenido);
        return ms.ToArray();
    }

    /// <summary>Devuelve el XML tal como llegó. Un XML guardado con el certificado aparte no se
    /// abre aquí sino con AlmacenXml.Abrir.</summary>
    public static byte[] Descomprimir(byte[] comprimido)
    {
        // The optimized format cannot be opened by plain gunzip, so it is refused here.
        if (AlmacenXml.EsOptimizado(comprimido))
            throw new InvalidOperationException("Este XML se guardó con el certificado aparte: se abre con AlmacenXml.Abrir.");
        using var gzip = new GZipStream(new MemoryStream(comprimido), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gzip.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// El mensaje con el primer atributo de importe que tiene más de 13 dígitos enteros, o null si
    /// todos caben. Sin esto, un solo comprobante con un importe desmedido haría fallar el
    /// guardado del bloque entero.
    /// </summary>
    private static string? ImporteFueraDeRango(CfdiLeido cfdi)
    {
        // Every attribute of every element is checked, including complements and addenda. Values
        // that do not parse as numbers are skipped.
        foreach (var atributo in cfdi.Documento.Descendants().SelectMany(e => e.Attributes()))
        {
            if (!AtributosImporte.Contains(atributo.Name.LocalName)) continue;
            // Float lets exponent notation through, so "1E14" reads as 100000000000000 and is
            // caught.
            if (!decimal.TryParse(atributo.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var valor)) continue;

            // Example: 9999999999999.99 passes, while 10000000000000 and -10000000000000 are
            // rejected.
            if (Math.Abs(valor) >= RangoImporte)
                return $"El importe {atributo.Name.LocalName}={atributo.Value} es demasiado grande (más de 13 dígitos enteros): revisa el XML.";
        }
        return null;
    }

    /// <summary>Desde aquí un importe tiene más de 13 dígitos enteros y no cabe en la columna.</summary>
    private const decimal RangoImporte = 10_000_000_000_000m;

    /// <summary>Atributos que llevan un importe: un identificador usa los mismos dígitos y no
    /// se revisa.</summary>
    private static readonly HashSet<string> AtributosImporte = new(StringComparer.Ordinal)
    {
        "Total", "SubTotal", "Descuento", "Importe", "ValorUnitario", "Cantidad",
        "Monto", "ImpPagado", "ImpSaldoAnt", "ImpSaldoInsoluto", "Base", "TipoCambio", "TipoCambioP",
        "EquivalenciaDR", "TotalImpuestosTrasladados", "TotalImpuestosRetenidos", "MontoTotalPagos",
        "TotalPercepciones", "TotalDeducciones", "TotalOtrosPagos", "TotalGravado", "TotalExento",
        "ImporteGravado", "ImporteExento", "TotalSueldos", "TotalSeparacionIndemnizacion",
        "TotalJubilacionPensionRetiro"
    };

    /// <summary>
    /// s must not be null. Callers with optional values check for null before calling.
    /// </summary>
    private static string Recortar(string s, int largo) => s.Length <= largo ? s : s[..largo];
}
