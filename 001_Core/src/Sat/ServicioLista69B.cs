using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Core.Logging;
using Core.Storage;
using Core.Storage.General;

namespace Core.Sat
{
    /// <summary>
    /// Lista del Art. 69-B del Código Fiscal de la Federación (contribuyentes con
    /// operaciones simuladas), publicada por el SAT.
    ///
    /// Está en la BD compartida: una actualización sirve a toda la empresa.
    /// </summary>
    public static class ServicioLista69B
    {
        public const string Url = "https://omawww.sat.gob.mx/cifras_sat/Documents/Listado_Completo_69-B.csv";

        static Dictionary<string, string> _cache;
        static DateTime? _fechaCache;
        static DateTime _revisadoCache;

        /// <summary>
        /// Only situations that start with "Presunto" or "Definitivo" count as a risk, ignoring
        /// case. Any other situation in the list still comes back from Consultar, but with Riesgo
        /// false.
        /// </summary>
        public static bool EsRiesgo(string situacion) =>
            situacion != null && (situacion.StartsWith("Presunto", StringComparison.OrdinalIgnoreCase) ||
                                  situacion.StartsWith("Definitivo", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Revisa la BD cada minuto: si otra compu actualizó la lista, la
        /// siguiente consulta ya usa la nueva.
        /// </summary>
        public static (bool Riesgo, string Situacion) Consultar(string rfc)
        {
            // On most calls this answers from memory. The shared database is asked only when
            // nothing is loaded yet or the last check is over a minute old.
            if (_cache == null || DateTime.Now - _revisadoCache > TimeSpan.FromMinutes(1))
            {
                // The check time is set before querying, so a slow or failing database is asked at
                // most once a minute, not on every lookup.
                _revisadoCache = DateTime.Now;
                DateTime? fecha = null;
                // If the date can't be read it stays null. Against a stored non-null date that
                // counts as a change and forces a reload attempt.
                try { fecha = FechaDescarga(); } catch { }

                // A full reload happens only when the stored date moved, which is how another
                // machine's update shows up, or when nothing is loaded yet.
                if (_cache == null || fecha != _fechaCache)
                {
                    var cargada = Cargar();
                    // A null result means the database couldn't be read. The previous list and
                    // date stay, so the next check a minute later tries again.
                    if (cargada != null)
                    {
                        _cache = cargada;
                        _fechaCache = fecha;
                    }
                }
            }

            // If no list was ever loaded, every RFC reports no risk instead of throwing. Matching
            // ignores case through the comparer set in Cargar.
            if (!(_cache ?? new Dictionary<string, string>()).TryGetValue(rfc, out var situacion))
                return (false, null);

            return (EsRiesgo(situacion), situacion);
        }

        /// <summary>
        /// Devuelve <see cref="Consultar"/> como función para consultar RFCs contra la lista.
        /// </summary>
        public static Func<string, (bool Riesgo, string Situacion)> Consultor() =>
            Consultar;

        // ---------------- Estado de la copia ----------------

        /// <summary>
        /// Resumen del 69-B: cuántos renglones y de qué se compone. Se lee en la
        /// BD compartida (una sola copia para toda la empresa).
        /// </summary>
        public static ResumenLista69B Resumen()
        {
            using var db = GeneralDbContext.Crear();
            var grupos = db.Lista69B.AsNoTracking()
                .GroupBy(c => c.Situacion)
                .Select(g => new { g.Key, N = g.Count() })
                .ToDictionary(x => x.Key, x => x.N);

            // The total is the sum of the group counts, so it equals the row count. The date is
            // read through a separate context.
            return new ResumenLista69B(FechaDescarga(), grupos.Values.Sum(), grupos);
        }

        /// <summary>Cuándo se actualizó la lista por última vez (en la BD compartida).</summary>
        public static DateTime? FechaDescarga()
        {
            using var db = GeneralDbContext.Crear();
            var parametro = db.Parametros.AsNoTracking().FirstOrDefault(x => x.Clave == ClaveFecha);
            // Guardar writes the value with the "s" format. A missing or unparseable value gives
            // null, which ActualizarSiHaceFaltaAsync treats as never downloaded.
            return DateTime.TryParse(parametro?.Valor, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var fecha) ? fecha : null;
        }

        // ---------------- Actualización ----------------

        static readonly TimeSpan Vigencia = TimeSpan.FromDays(7);

        /// <summary>
        /// Solo descarga si la copia ya pasó de los 7 días (o no existe).
        /// </summary>
        public static async Task ActualizarSiHaceFaltaAsync(
            System.Threading.CancellationToken cancelar = default)
        {
            var fecha = FechaDescarga();
            // For example, a copy saved 6 days 23 hours ago is still fresh, and nothing is
            // downloaded.
            if (fecha is DateTime cuando && DateTime.Now - cuando < Vigencia) return;

            // The failure time lives only in this process's memory. After a restart it is MinValue
            // again, so the first attempt always goes ahead.
            if (DateTime.Now - _ultimoFallo < TimeSpan.FromHours(6)) return; // espera antes de reintentar

            try
            {
                await ActualizarAsync(cancelar);
            }
            catch (Exception ex)
            {
                _ultimoFallo = DateTime.Now;
                Bitacora.Log.Warning(ex, "No se pudo actualizar la lista 69-B del SAT; se usa la copia anterior y se reintenta en 6 horas");
            }
        }

        static DateTime _ultimoFallo = DateTime.MinValue;

        /// <summary>
        /// Descarga la lista del SAT, la lee y la guarda en la BD compartida.
        /// </summary>
        /// <returns>Cuántos renglones quedaron.</returns>
        public static async Task<int> ActualizarAsync(System.Threading.CancellationToken cancelar = default)
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            var bytes = await http.GetByteArrayAsync(DireccionesSat.De(DireccionesSat.VariableLista69B, Url), cancelar);

            // Leer y validar ANTES de tocar la copia que se usa: si el SAT la
            // cambió de formato, la lista no debe quedar en blanco.
            var filas = Interpretar(bytes);
            // Fewer than 1000 rows is taken as a changed format or a bad download. Throwing before
            // Guardar leaves the stored list and its date untouched.
            if (filas.Count < 1000)
                throw new InvalidOperationException(
                    $"La lista 69-B descargada trae solo {filas.Count} renglones: se conserva la anterior.");

            Guardar(filas);
            // Clearing the cache makes this machine reload on its next lookup. Other machines
            // notice the new date within a minute.
            _cache = null;                                   // se recarga en la próxima consulta
            Bitacora.Log.Information("Lista 69-B actualizada: {Filas} contribuyentes", filas.Count);
            return filas.Count;
        }

        // ---------------- Lectura del CSV del SAT ----------------

        /// <summary>
        /// El CSV del SAT va en ANSI/Windows-1252 (no UTF-8): un RFC con ñ se leería
        /// mal. Primero probamos la ruta estricta (UTF-8 con BOM o UTF-8 válido) y,
        /// si no, decodificamos con codepage 1252.
        /// </summary>
        public static List<Contribuyente69B> Interpretar(byte[] contenido)
        {
            // Code page 1252 isn't available through Encoding.GetEncoding on .NET unless this
            // provider is registered.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            string texto;
            // A UTF-8 BOM is dropped so it doesn't stick to the first cell of the first line.
            if (contenido.Length >= 3 && contenido[0] == 0xEF && contenido[1] == 0xBB && contenido[2] == 0xBF)
                texto = Encoding.UTF8.GetString(contenido, 3, contenido.Length - 3);
            else
            {
                try
                {
                    // The strict decoder throws on invalid bytes. A Windows-1252 ñ is the single
                    // byte 0xF1, which isn't valid UTF-8, so such a file falls back to 1252.
                    texto = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                        .GetString(contenido);
                }
                catch (DecoderFallbackException)
                {
                    texto = Encoding.GetEncoding(1252).GetString(contenido);
                }
            }

            // Keyed by RFC ignoring case, so a repeated RFC keeps only its last row.
            var porRfc = new Dictionary<string, Contribuyente69B>(StringComparer.OrdinalIgnoreCase);

            using var sr = new StringReader(texto);
            string linea;
            bool encabezado = false;
            while ((linea = sr.ReadLine()) != null)
            {
                var celdas = Partir(linea);

                if (!encabezado)                         // se saltan las filas hasta la de títulos (RFC en la 2a columna)
                {
                    // The title row itself is skipped too. If no title row is found the result is
                    // empty, and ActualizarAsync then refuses it.
                    encabezado = celdas.Count > 3 && celdas[1].Trim() == "RFC";
                    continue;
                }
                // Cells 1 to 3 are read below, so shorter rows are skipped.
                if (celdas.Count < 4) continue;

                var rfc = celdas[1].Trim().ToUpperInvariant();
                if (rfc.Length < 12 || rfc.Length > 13) continue;   // solo RFC de 12 o 13 caracteres

                porRfc[rfc] = new Contribuyente69B
                {
                    Rfc = rfc,
                    Nombre = Recortar(celdas[2].Trim(), 500),
                    Situacion = Recortar(celdas[3].Trim(), 50)
                };
            }

            return porRfc.Values.ToList();
        }

        /// <summary>Separa la línea respetando comillas (una coma entre comillas no parte la celda).</summary>
        static List<string> Partir(string linea)
        {
            var celdas = new List<string>();
            var celda = new StringBuilder();
            bool enComillas = false;

            for (int i = 0; i < linea.Length; i++)
            {
                char c = linea[i];
                if (enComillas)
                {
                    // Inside quotes a doubled quote is a literal quote. For example, "a""b" gives
                    // a"b.
                    if (c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { celda.Append('"'); i++; }
                    else if (c == '"') enComillas = false;
                    else celda.Append(c);
                }
                else if (c == '"') enComillas = true;
                else if (c == ',') { celdas.Add(celda.ToString()); celda.Clear(); }
                else celda.Append(c);
            }
            // The last cell is added after the loop. So "a,b," gives three cells with an empty
            // last one, and an empty line gives one empty cell.
            celdas.Add(celda.ToString());
            return celdas;
        }

        // ---------------- Copia en la BD compartida ----------------

        const string ClaveFecha = "Lista69B.Descargada";

        /// <summary>
        /// Sustituye la copia entera en la BD compartida (por parámetros: SQL embebido en C#) y marca la fecha.
        /// </summary>
        static void Guardar(List<Contribuyente69B> filas)
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("Rfc", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("Situacion", typeof(string));
            foreach (var c in filas)
                dt.Rows.Add(c.Rfc, c.Nombre, c.Situacion);

            using var cn = new SqlConnection(ConfiguracionSql.CadenaGeneral());
            cn.Open();
            // Delete, bulk insert and date stamp share one transaction. If anything throws before
            // Commit, disposing rolls back and the old list and date remain.
            using var tx = cn.BeginTransaction();

            new SqlCommand("DELETE FROM Sat.Lista69B", cn, tx).ExecuteNonQuery();

            using (var bulk = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, tx))
            {
                bulk.DestinationTableName = "Sat.Lista69B";
                // Bulk copy may take up to 300 seconds, instead of the default 30.
                bulk.BulkCopyTimeout = 300;
                bulk.ColumnMappings.Add("Rfc", "Rfc");
                bulk.ColumnMappings.Add("Nombre", "Nombre");
                bulk.ColumnMappings.Add("Situacion", "Situacion");
                bulk.WriteToServer(dt);
            }

            using (var cmd = new SqlCommand(
                "MERGE Configuracion.Parametros AS d USING (SELECT @c AS Clave) AS s " +
                "ON d.Clave = s.Clave WHEN MATCHED THEN UPDATE SET Valor = @v " +
                "WHEN NOT MATCHED THEN INSERT (Clave, Valor) VALUES (@c, @v);", cn, tx))
            {
                cmd.Parameters.AddWithValue("@c", ClaveFecha);
                // The sortable "s" format is culture-independent, which matches the
                // invariant-culture parse in FechaDescarga.
                cmd.Parameters.AddWithValue("@v", DateTime.Now.ToString("s"));
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        /// <summary>
        /// Lee toda la lista de la BD compartida. Si no hay conexión, devuelve null
        /// y se conserva la copia que ya estaba en memoria.
        /// </summary>
        static Dictionary<string, string> Cargar()
        {
            try
            {
                using var db = GeneralDbContext.Crear();
                return db.Lista69B.AsNoTracking()
                    .ToDictionary(x => x.Rfc, x => x.Situacion, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Bitacora.Log.Warning(ex, "No se pudo leer la lista 69-B"); return null;
            }
        }

        static string Recortar(string s, int largo) => s.Length <= largo ? s : s.Substring(0, largo);
    }
}
