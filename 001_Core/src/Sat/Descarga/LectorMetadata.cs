using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Core.Sat.Descarga;

/// <summary>
/// Interpreta los archivos metadata que envía el SAT. Son archivos de texto delimitados por ~ y los
/// comprimidos en zip pueden contener varios archivos metadata.
/// </summary>
public static class LectorMetadata
{
    /// <summary>
    /// Carga los renglones de todos los archivos txt que contenga el archivo zip de metadata.
    /// </summary>
    public static List<RenglonMetadata> LeerZip(byte[] zip)
    {
        List<RenglonMetadata> resultado = new();
        using ZipArchive comprimido = new(new MemoryStream(zip), ZipArchiveMode.Read);
        // Only .txt entries are read, matched case-insensitively, and other entries are ignored.
        // Each file has its own header, so rows from all files are appended in entry order.
        foreach (ZipArchiveEntry entrada in comprimido.Entries.Where(e => e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
            using StreamReader lector = new(entrada.Open(), Encoding.UTF8);
            resultado.AddRange(LeerTexto(lector.ReadToEnd()));
        }
        return resultado;
    }

    /// <summary>
    /// Analiza el contenido de un archivo metadata. La primera línea no vacía describe las columnas
    /// y cada renglón posterior representa un comprobante.
    /// </summary>
    public static IEnumerable<RenglonMetadata> LeerTexto(string texto)
    {
        // With CRLF endings, stray lone line feeds are removed so they don't split a row.
        // Otherwise every line feed ends a row.
        string[] lineas = texto.Contains("\r\n") ? texto.Split("\r\n").Select(l => l.Replace("\n", "")).ToArray() : texto.Split('\n');
        string[]? encabezado = null;
        foreach (string linea in lineas)
        {
            if (string.IsNullOrWhiteSpace(linea))
            {
                continue;
            }
            string[] campos = linea.Split('~');
            if (encabezado is null)
            {
                // The first non-blank line is the header. Its names are trimmed so column lookups
                // tolerate padding.
                encabezado = campos.Select(c => c.Trim()).ToArray();
                continue;
            }
            // Extra fields mean a name value contained ~. Columns after the first Nombre header
            // shift by that count. For example, with one extra field and Nombre at index 2, a
            // column at index 5 is read from index 6.
            int sobran = campos.Length - encabezado.Length;
            int primerNombre = Array.FindIndex(encabezado, h => h.StartsWith("Nombre", StringComparison.OrdinalIgnoreCase));
            string columna(string nombre)
            {
                int indice = Array.FindIndex(encabezado, h => h.Equals(nombre, StringComparison.OrdinalIgnoreCase));
                if (indice < 0)
                {
                    return "";
                }
                if (sobran > 0 && primerNombre >= 0 && indice > primerNombre)
                {
                    indice += sobran;
                }
                // Absent columns and short rows give an empty string instead of failing.
                return indice < campos.Length ? campos[indice].Trim() : "";
            }
            string receptor()
            {
                if (sobran <= 0)
                {
                    return columna("RfcReceptor");
                }
                // With extra fields the RFC position is unreliable. The first RFC-shaped value
                // after the first name column is taken instead, or an empty string if none
                // matches.
                int inicio = Math.Max(0, primerNombre) + 1;
                string[] valores = campos.Skip(inicio).Take(Math.Max(0, campos.Length - inicio)).Select(c => c.Trim()).ToArray();
                return valores.FirstOrDefault(c => System.Text.RegularExpressions.Regex.IsMatch(c, @"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) ?? "";
            }
            // Rows whose Uuid doesn't parse are skipped. Unparseable dates become null.
            if (Guid.TryParse(columna("Uuid"), out Guid uuid))
            {
                yield return new RenglonMetadata(uuid, columna("RfcEmisor").ToUpperInvariant(), receptor().ToUpperInvariant(), columna("Estatus") == "0",
                    DateTime.TryParse(columna("FechaCancelacion"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime cancelacion) ? cancelacion : null,
                    columna("EfectoComprobante").ToUpperInvariant(),
                    DateTime.TryParse(columna("FechaEmision"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime emision) ? emision : null);
            }
        }
    }
}

/// <summary>
/// Describe el estado de un comprobante dentro de la metadata del SAT: su identificador fiscal,
/// las partes de la operación y su estado de cancelación.
/// </summary>
public sealed record RenglonMetadata(
    /// <summary>Identificador fiscal universal y único del CFDI.</summary>
    Guid Uuid,
    /// <summary>RFC de quien emite el comprobante.</summary>
    string RfcEmisor,
    /// <summary>RFC a favor de quien se expide el comprobante.</summary>
    string RfcReceptor,
    /// <summary>Verdadero cuando el estatus reportado es 0, es decir, el comprobante está cancelado.</summary>
    bool Cancelado,
    /// <summary>Fecha de cancelación, nula si no se ha cancelado o no se pudo interpretar.</summary>
    DateTime? FechaCancelacion,
    /// <summary>Efecto que surte el comprobante, por ejemplo I para ingreso y P para pago.</summary>
    string Efecto = "",
    /// <summary>Fecha de emisión del comprobante, nula si no se pudo interpretar.</summary>
    DateTime? FechaEmision = null);
