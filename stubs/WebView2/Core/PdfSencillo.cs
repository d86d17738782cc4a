// Parte del sustituto de WebView2 de Microsoft (su impresión a PDF, CoreWebView2.PrintToPdfAsync):
// arma un PDF 1.4 de una página con líneas de texto en Helvetica, la letra estándar que todo lector
// de PDF trae, en el papel y con los márgenes de los ajustes de impresión.
using System.Globalization;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

internal static class PdfSencillo
{
    private const double PuntosPorPulgada = 72;
    private const double TamanoTitulo = 16;
    private const double TamanoTexto = 10;

    // Ancho promedio de una letra de Helvetica, en fracción del tamaño: para partir las líneas largas.
    private const double AnchoLetra = 0.55;

    /// <summary>Los bytes del PDF: el título arriba y cada línea debajo, partida si no cabe.</summary>
    public static byte[] Armar(CoreWebView2PrintSettings ajustes, string titulo, IEnumerable<string> lineas)
    {
        double ancho = Math.Max(ajustes.PageWidth, 1) * PuntosPorPulgada;
        double alto = Math.Max(ajustes.PageHeight, 1) * PuntosPorPulgada;
        double izquierda = Math.Max(ajustes.MarginLeft, 0) * PuntosPorPulgada;
        double derecha = Math.Max(ajustes.MarginRight, 0) * PuntosPorPulgada;
        double arriba = Math.Max(ajustes.MarginTop, 0) * PuntosPorPulgada;
        double util = Math.Max(ancho - izquierda - derecha, 72);

        var contenido = new StringBuilder();
        double y = alto - arriba - TamanoTitulo;
        foreach (string parte in Partir(titulo, util, TamanoTitulo))
        {
            Texto(contenido, TamanoTitulo, izquierda, y, parte);
            y -= TamanoTitulo * 1.3;
        }

        y -= TamanoTexto;
        foreach (string linea in lineas)
        {
            foreach (string parte in Partir(linea, util, TamanoTexto))
            {
                Texto(contenido, TamanoTexto, izquierda, y, parte);
                y -= TamanoTexto * 1.4;
            }
        }

        byte[] flujo = Latin1(contenido.ToString());

        var objetos = new List<byte[]>
        {
            Latin1("<< /Type /Catalog /Pages 2 0 R >>"),
            Latin1("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Latin1($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(ancho)} {N(alto)}] " +
                   "/Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
            Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
            Unir(Latin1($"<< /Length {flujo.Length} >>\nstream\n"), flujo, Latin1("\nendstream")),
            Latin1($"<< /Title ({Escapar(titulo)}) /Producer (Sustituto de WebView2) >>"),
        };

        using var salida = new MemoryStream();
        Escribir(salida, Latin1("%PDF-1.4\n"));
        // Un comentario con bytes altos: así los programas tratan el archivo como binario.
        Escribir(salida, new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });

        var posiciones = new List<long>();
        for (int i = 0; i < objetos.Count; i++)
        {
            posiciones.Add(salida.Position);
            Escribir(salida, Latin1($"{i + 1} 0 obj\n"));
            Escribir(salida, objetos[i]);
            Escribir(salida, Latin1("\nendobj\n"));
        }

        long xref = salida.Position;
        var tabla = new StringBuilder();
        tabla.Append("xref\n0 ").Append(objetos.Count + 1).Append('\n');
        // Cada entrada mide 20 bytes justos: diez dígitos, cinco, la letra y un fin de línea de dos.
        tabla.Append("0000000000 65535 f\r\n");
        foreach (long p in posiciones)
        {
            tabla.Append(p.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n\r\n");
        }

        tabla.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root 1 0 R /Info 6 0 R >>\n");
        tabla.Append("startxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        Escribir(salida, Latin1(tabla.ToString()));
        return salida.ToArray();
    }

    private static void Texto(StringBuilder contenido, double tamano, double x, double y, string texto)
    {
        contenido.Append("BT /F1 ").Append(N(tamano)).Append(" Tf ")
            .Append(N(x)).Append(' ').Append(N(y)).Append(" Td (")
            .Append(Escapar(texto)).Append(") Tj ET\n");
    }

    // Parte el texto en trozos que quepan en el ancho útil; prefiere cortar en un espacio.
    private static IEnumerable<string> Partir(string texto, double util, double tamano)
    {
        int caben = Math.Max(10, (int)(util / (tamano * AnchoLetra)));
        string resto = texto;
        while (resto.Length > caben)
        {
            int corte = resto.LastIndexOf(' ', caben);
            if (corte <= 0)
            {
                corte = caben;
            }

            yield return resto.Substring(0, corte);
            resto = resto.Substring(corte).TrimStart(' ');
        }

        yield return resto;
    }

    // Una cadena de PDF entre paréntesis: se escapan \ ( ); lo que no cabe en WinAnsi se vuelve '?'.
    private static string Escapar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (char c in texto)
        {
            if (c is '\\' or '(' or ')')
            {
                sb.Append('\\').Append(c);
            }
            else if (c < ' ')
            {
                sb.Append(' ');
            }
            else if (c > '\u00FF' || (c >= '\u0080' && c < '\u00A0'))
            {
                sb.Append('?');
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    private static string N(double valor) => valor.ToString("0.##", CultureInfo.InvariantCulture);

    // Latín-1 y WinAnsi coinciden en todo lo que Escapar deja pasar.
    private static byte[] Latin1(string texto)
    {
        var bytes = new byte[texto.Length];
        for (int i = 0; i < texto.Length; i++)
        {
            bytes[i] = texto[i] <= '\u00FF' ? (byte)texto[i] : (byte)'?';
        }

        return bytes;
    }

    private static byte[] Unir(params byte[][] partes)
    {
        var todo = new byte[partes.Sum(p => p.Length)];
        int i = 0;
        foreach (byte[] p in partes)
        {
            Buffer.BlockCopy(p, 0, todo, i, p.Length);
            i += p.Length;
        }

        return todo;
    }

    private static void Escribir(Stream salida, byte[] bytes) => salida.Write(bytes, 0, bytes.Length);
}
