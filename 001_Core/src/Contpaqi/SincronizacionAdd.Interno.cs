using System.IO.Compression;
using System.Text;
using Core.Cargas;
using Core.Empresas;
using Core.Logging;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Contpaqi;

/// <summary>Lo que el envío y la lectura del ADD usan por dentro: textos, respaldo, anotaciones y reparaciones.</summary>
public static partial class SincronizacionAdd
{
    /// <summary>
    /// El mensaje de una falla que abarca todas las empresas de un sistema (sin base) y que no viene de una lectura
    /// fallida: no deja en duda a ningún ADD.
    /// </summary>
    private const string TodosDeSistema = "Todas las empresas del sistema";

    /// <summary>
    /// Por qué lo emitido de este RFC espera en un sistema que usa el ADD: la duda de si otra empresa de ese sistema
    /// con este RFC lo timbró, o <c>null</c> si no la hay.
    /// </summary>
    private static string? MotivoPendiente(string sistema, string rfc, DatosCatalogos datos) =>
        MotivoDudaTimbrados(sistema, rfc, datos);

    /// <summary>
    /// El dueño con el ADD que hoy usa su empresa, si la empresa se leyó en su sistema; si no se pudo leer,
    /// <see cref="Dueno.AddActivo"/> queda en <c>null</c>.
    /// </summary>
    private static Dueno ConAddActivo(Dueno dueno, List<EmpresaContpaqi> empresas) =>
        dueno with { AddActivo = empresas.FirstOrDefault(e => e.GuidEmpresa == dueno.Empresa && e.Sistema == dueno.Sistema)?.Add };

    /// <summary>Windows-1252, en la que CONTPAQi guardó algunos XML viejos (o Latin-1 si el equipo no la trae).</summary>
    private static Encoding Codificacion1252()
    {
        try { return Encoding.GetEncoding(1252); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return Encoding.Latin1; }
    }

    /// <summary>
    /// Donde se arman los zip de lo leído del ADD: bajo la misma carpeta de temporales que la interfaz limpia al
    /// arrancar, para que lo que deje una vuelta cortada no se acumule.
    /// </summary>
    private static string CarpetaTemporal()
    {
        var carpeta = Path.Combine(CarpetasApp.Datos, "Temp", "Contpaqi");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// El XML de un <c>DocumentContent.Content</c> del ADD: gzip en Base-64 (lo usual) o el XML tal cual;
    /// <c>null</c> si no es ninguno de los dos.
    /// </summary>
    private static string? TextoDelAdd(string contenido, Encoding codificacion1252)
    {
        var texto = contenido.Trim();
        if (texto.Length == 0) return null;
        if (texto.TrimStart('\uFEFF').StartsWith("<", StringComparison.Ordinal)) return texto;

        byte[] gzip;
        try { gzip = Convert.FromBase64String(texto); }
        catch (FormatException) { return null; }
        // 1F 8B es la firma de gzip.
        if (gzip.Length < 2 || gzip[0] != 0x1F || gzip[1] != 0x8B) return null;
        byte[] bytes;
        try
        {
            using var entrada = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress);
            using var salida = new MemoryStream();
            entrada.CopyTo(salida);
            bytes = salida.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException) { return null; }

        // Con marca de orden de bytes se sabe; sin ella, lo que no es UTF-8 válido se guardó en Windows-1252.
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return codificacion1252.GetString(bytes); }
    }

    /// <summary>
    /// Respalda las bases de documentos del ADD (metadatos y contenido), que son en las que se escribe, en la carpeta
    /// de respaldos de la instancia de CONTPAQi. Devuelve los archivos, separados por "; ".
    /// </summary>
    private static string Respaldar(SqlConnection cn, EmpresaAdd add, string baseDatos)
    {
        var carpeta = ServicioRespaldo.CarpetaRespaldos(cn);
        var cuando = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var archivos = new List<string>();
        foreach (var nombre in new[] { add.DocumentosMetadata, add.DocumentosContenido }
                     .Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var archivo = $"{carpeta.TrimEnd('\\')}\\{nombre}_antes_de_XMLAuditorPro_{cuando}.bak";
            // COPY_ONLY, para no alterar la cadena de respaldos que tenga CONTPAQi; el NAME de un respaldo admite 128 caracteres.
            var etiqueta = $"XML Auditor Pro {nombre} antes de escribir {cuando}";
            using var cmd = new SqlCommand(
                $"BACKUP DATABASE [{nombre.Replace("]", "]]")}] TO DISK = @archivo WITH COPY_ONLY, INIT, NAME = @nombre", cn)
            { CommandTimeout = 3600 };
            cmd.Parameters.AddWithValue("@archivo", archivo);
            cmd.Parameters.AddWithValue("@nombre", etiqueta.Length > 128 ? etiqueta[..128] : etiqueta);
            cmd.ExecuteNonQuery();
            archivos.Add(archivo);
        }
        if (archivos.Count == 0)
            throw new InvalidOperationException("El directorio de CONTPAQi no dice cuáles son las bases de documentos de este ADD.");
        Bitacora.Log.Information("ADD {Add} respaldado antes de mandarle los XML de {Base}: {Archivos}", add.GuidAdd, baseDatos, archivos);
        return string.Join("; ", archivos);
    }

    /// <summary>Anota como vistos en el ADD los UUID que están en él (los que ya lo estaban conservan su fecha).</summary>
    private static void AnotarVistos(string baseDatos, Guid guidAdd, IEnumerable<Guid> uuids)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var ya = db.ControlesAdd.AsNoTracking().Where(c => c.GuidAdd == guidAdd)
            .Select(c => new { c.Uuid, c.Visto }).ToDictionary(c => c.Uuid, c => c.Visto);
        var ahora = DateTime.Now;
        var anotados = 0;
        foreach (var uuid in uuids.Distinct())
        {
            if (!ya.TryGetValue(uuid, out var visto))
                db.ControlesAdd.Add(new ControlAdd { Uuid = uuid, GuidAdd = guidAdd, Visto = ahora });
            else if (visto == null)
            {
                // Only Visto is marked as changed; an authorization on the same row stays as it is.
                var control = new ControlAdd { Uuid = uuid, GuidAdd = guidAdd };
                db.ControlesAdd.Attach(control);
                control.Visto = ahora;
            }
            else continue;
            anotados++;
        }
        if (anotados > 0) db.SaveChanges();
    }

    /// <summary>
    /// Manda a la papelera de este ADD lo que el envío apartó por reemplazado (<see cref="ExtensionesAdd.Reemplazado"/>); ahí se queda <see cref="DiasPapelera"/> días en
    /// los que se puede regresar, y después vence. Si de una vez llegan <see cref="UmbralPapeleraMasiva"/> o más, se
    /// deja la marca de baja masiva para que un administrador decida (<see cref="ResolverPapeleraMasiva"/>).
    /// </summary>
    private static void AlaPapelera(string baseDatos, string enlace, Guid guidAdd, List<Guid> uuids)
    {
        var ahora = DateTime.Now;
        int nuevos = 0;
        using (var db = EmpresaDbContext.Crear(baseDatos))
        {
            var limite = ahora.AddDays(-DiasPapelera);
            foreach (var vencido in db.EnviosAdd.Where(e => e.GuidAdd == guidAdd && e.Resultado == Papelera && e.Fecha < limite).ToList())
                vencido.Resultado = PapeleraVencida;

            var lista = uuids.Distinct().ToList();
            var existentes = lista.Count == 0 ? new Dictionary<Guid, EnvioAdd>()
                : db.EnviosAdd.Where(e => e.GuidAdd == guidAdd && lista.Contains(e.Uuid)).ToDictionary(e => e.Uuid);
            foreach (var uuid in lista)
            {
                if (existentes.TryGetValue(uuid, out var envio) && (envio.Resultado == Papelera || envio.Resultado == PapeleraVencida))
                    continue;
                if (envio == null) db.EnviosAdd.Add(envio = new EnvioAdd { Uuid = uuid, GuidAdd = guidAdd });
                envio.Resultado = Papelera;
                envio.Detalle = $"Lo timbró Nóminas y este ADD es solo de Comercial: no se le manda. Se queda en la papelera {DiasPapelera} días.";
                envio.Fecha = ahora;
                nuevos++;
            }
            db.SaveChanges();
        }

        if (nuevos < UmbralPapeleraMasiva) return;
        // Una baja masiva sin resolver conserva su fecha y suma lo que llegue después.
        var previa = PapeleraMasiva(baseDatos, enlace);
        Guardar(baseDatos, ClaveDelEnlace(ClavePapeleraMasiva, enlace),
            $"{(previa?.Fecha ?? ahora).ToString("s", System.Globalization.CultureInfo.InvariantCulture)}|{(previa?.Cuantos ?? 0) + nuevos}");
        Bitacora.Log.Warning("{Cuantos} CFDI de {Base} se fueron de golpe a la papelera del ADD {Add}: un administrador decide si regresan", nuevos, baseDatos, guidAdd);
    }

    /// <summary>Anota qué pasó al mandar un UUID a un ADD (el resultado anterior se reemplaza).</summary>
    private static void Anotar(string baseDatos, Guid uuid, Guid guidAdd, CargaAdd resultado)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var envio = db.EnviosAdd.Find(uuid, guidAdd);
        if (envio == null) db.EnviosAdd.Add(envio = new EnvioAdd { Uuid = uuid, GuidAdd = guidAdd });
        var detalle = resultado.Detalle ?? (resultado.GuidDocumento is { } g ? $"Documento {g} del ADD." : null);
        envio.Resultado = resultado.Resultado.ToString();
        envio.Detalle = detalle is { Length: > 500 } ? detalle[..500] : detalle;
        envio.Fecha = DateTime.Now;
        db.SaveChanges();
    }

    /// <summary>
    /// Repara los documentos CFDI del ADD que quedaron sin su contenido relacionado (sin fila en <c>DocumentContent</c>
    /// o con ella vacía): se les escribe el XML que este Core tiene de ese UUID. No toca lo que timbró un sistema que
    /// usa el ADD, que es de ese sistema. Devuelve cuántos se repararon.
    /// </summary>
    private static int RepararRelacionados(string baseDatos, SqlConnection cn, EmpresaAdd add, CancellationToken cancelar, UsoAdd uso, TimbradosAdd timbrados)
    {
        var metadata = "[" + add.DocumentosMetadata.Replace("]", "]]") + "]";
        var contenido = "[" + add.DocumentosContenido.Replace("]", "]]") + "]";
        var sinContenido = new List<(Guid Documento, Guid Uuid)>();
        try
        {
            using var q = new SqlCommand(
                $"SELECT d.GuidDocument, c.UUID FROM {metadata}.dbo.Documento d\r\n" +
                $"JOIN {metadata}.dbo.Comprobante c ON c.GuidDocument = d.GuidDocument\r\n" +
                $"WHERE d.Type = 'CFDI' AND c.UUID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM {contenido}.dbo.DocumentContent x\r\n" +
                "    WHERE x.GuidDocument = d.GuidDocument AND x.Content IS NOT NULL AND x.Content <> '')", cn)
            { CommandTimeout = 600 };
            using var r = q.ExecuteReader();
            while (r.Read()) sinContenido.Add((r.GetGuid(0), r.GetGuid(1)));
        }
        catch (SqlException ex)
        {
            // La reparación no detiene el envío: se intenta en la siguiente vuelta.
            Bitacora.Log.Warning(ex, "No se pudo revisar qué documentos del ADD {Add} no tienen su XML", add.GuidAdd);
            return 0;
        }
        if (sinContenido.Count == 0) return 0;

        var emitidos = new Dictionary<Guid, bool>();
        using (var db = EmpresaDbContext.Crear(baseDatos))
            foreach (var parte in sinContenido.Select(x => x.Uuid).Distinct().Chunk(Lote))
                foreach (var c in db.Comprobantes.AsNoTracking().Where(c => parte.Contains(c.Uuid)).Select(c => new { c.Uuid, c.Emitido }))
                    emitidos[c.Uuid] = c.Emitido;

        var reparados = 0;
        foreach (var (documento, uuid) in sinContenido)
        {
            cancelar.ThrowIfCancellationRequested();
            // Sin el CFDI aquí no hay XML que escribirle.
            if (!emitidos.TryGetValue(uuid, out var emitido)) continue;
            if (uso.EsDeComercial(emitido, timbrados.PorComercial(uuid)) || (uso.Nominas && emitido && timbrados.PorNominas(uuid))) continue;

            byte[]? guardado;
            using (var db = EmpresaDbContext.Crear(baseDatos))
                guardado = db.Xmls.AsNoTracking().Where(x => x.Uuid == uuid).Select(x => x.Contenido).FirstOrDefault();
            if (guardado == null) continue;
            try
            {
                var texto = CargadorAdd.Contenido(AlmacenXml.Abrir(baseDatos, guardado));
                using var tx = cn.BeginTransaction();
                using (var cambiar = new SqlCommand($"UPDATE {contenido}.dbo.DocumentContent SET Content = @c WHERE GuidDocument = @g", cn, tx))
                {
                    cambiar.Parameters.AddWithValue("@c", texto);
                    cambiar.Parameters.AddWithValue("@g", documento);
                    // No content row at all: it is added.
                    if (cambiar.ExecuteNonQuery() == 0)
                    {
                        using var meter = new SqlCommand($"INSERT INTO {contenido}.dbo.DocumentContent (GuidDocument, Content) VALUES (@g, @c)", cn, tx);
                        meter.Parameters.AddWithValue("@g", documento);
                        meter.Parameters.AddWithValue("@c", texto);
                        meter.ExecuteNonQuery();
                    }
                }
                tx.Commit();
                reparados++;
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException)
            {
                Bitacora.Log.Warning(ex, "No se pudo escribir el XML de {Uuid} en el documento {Documento} del ADD", uuid, documento);
            }
        }
        if (reparados > 0)
            Bitacora.Log.Information("{N} documentos del ADD {Add} recibieron el XML que les faltaba", reparados, add.GuidAdd);
        return reparados;
    }

    /// <summary>
    /// Las cargas desde CONTPAQi de antes de que se anotara su ADD quedan con el ADD del enlace principal: el de un
    /// enlace <c>ADD:</c>, o el que se guardó para ese enlace. Sin enlace o sin ADD conocido no se toca nada.
    /// </summary>
    private static void AsignarAddALotesViejos(EmpresaDbContext db, string enlacePrincipal)
    {
        if (string.IsNullOrWhiteSpace(enlacePrincipal)) return;
        var enlace = enlacePrincipal.Trim();
        Guid guidAdd;
        if (!(enlace.StartsWith("ADD:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(enlace["ADD:".Length..], out guidAdd)))
        {
            var clave = ClaveDelEnlace(ClaveGuid, enlace);
            if (!Guid.TryParse(db.Parametros.AsNoTracking().FirstOrDefault(p => p.Clave == clave)?.Valor, out guidAdd)) return;
        }

        var viejos = db.Lotes.Where(l => l.Origen == OrigenLote.Contpaqi && l.GuidAdd == null).ToList();
        if (viejos.Count == 0) return;
        foreach (var lote in viejos) lote.GuidAdd = guidAdd;
        db.SaveChanges();
        Bitacora.Log.Information("{N} cargas viejas de CONTPAQi quedan con el ADD {Add}", viejos.Count, guidAdd);
    }

    /// <summary>El ADD de un enlace: el guardado en la última vuelta o, si no hay, el que da el servidor.</summary>
    private static Guid GuidDelEnlace(string baseDatos, string enlace) =>
        Guid.TryParse(Leer(baseDatos, ClaveDelEnlace(ClaveGuid, enlace)), out var g) ? g : Resolver(enlace).GuidAdd;
}
