using System.IO.Compression;
using Core.Logging;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;

namespace Core.Reportes;

/// <summary>
/// Exportador de tablas a Excel.
/// </summary>
public static class ExportadorTablaExcel
{
    /// <summary>
    /// Escribe en <paramref name="ruta"/> un libro <c>.xlsx</c> con una hoja por cada
    /// <see cref="HojaExcel"/>: el título (si lo trae), los encabezados, las filas con el formato
    /// de su columna y, si alguna columna lleva <c>Sumar</c>, una fila de totales al pie.
    /// El libro se arma completo antes de abrir el archivo, así que uno abierto en Excel falla
    /// con <see cref="IOException"/> sin quedar a medias.
    /// </summary>
    public static void Exportar(string ruta, IEnumerable<HojaExcel> hojas)
    {
        // El libro en streaming baja a disco las filas ya escritas: un millón de filas no cabe en memoria.
        var libro = new SXSSFWorkbook(100);
        try
        {
            var estilos = new Estilos(libro);
            var nombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int totalHojas = 0, totalFilas = 0;
            foreach (var hoja in hojas)
            {
                totalFilas += EscribirHoja(libro, hoja, estilos, nombres);
                totalHojas++;
            }
            // Excel no abre un libro sin hojas.
            if (totalHojas == 0)
                libro.CreateSheet(NombreValido(""));

            using (var archivo = new FileStream(ruta, FileMode.Create, FileAccess.Write))
                libro.Write(archivo);
            Bitacora.Log.Information("Excel exportado a {Ruta}: {Hojas} hoja(s), {Filas} fila(s)", ruta, totalHojas, totalFilas);
        }
        finally
        {
            // Borra los temporales del libro en streaming.
            libro.Dispose();
        }
    }

    /// <summary>Una hoja: título, encabezados, filas y totales. Devuelve cuántas filas de datos escribió.</summary>
    private static int EscribirHoja(IWorkbook libro, HojaExcel hoja, Estilos estilos, ISet<string> nombres)
    {
        // Excel no admite dos hojas con el mismo nombre (sin distinguir mayúsculas): la repetida
        // lleva " (2)", " (3)"… dentro de los 31 caracteres.
        var nombreBase = NombreValido(hoja.Nombre ?? "");
        var nombre = nombreBase;
        for (int n = 2; !nombres.Add(nombre); n++)
        {
            var sufijo = $" ({n})";
            nombre = nombreBase[..Math.Min(nombreBase.Length, 31 - sufijo.Length)] + sufijo;
        }
        var sheet = libro.CreateSheet(nombre);
        var columnas = hoja.Columnas ?? [];
        int fila = 0;

        if (!string.IsNullOrWhiteSpace(hoja.Titulo))
        {
            var titulo = sheet.CreateRow(fila).CreateCell(0);
            titulo.SetCellValue(hoja.Titulo);
            titulo.CellStyle = estilos.Titulo;
            fila += 2;   // una fila en blanco entre el título y la tabla
        }

        var encabezados = sheet.CreateRow(fila++);
        for (int i = 0; i < columnas.Count; i++)
        {
            var celda = encabezados.CreateCell(i);
            celda.SetCellValue(columnas[i].Encabezado);
            celda.CellStyle = estilos.Encabezado;
        }

        int primeraDatos = fila;
        var sumas = new decimal[columnas.Count];
        foreach (var valores in hoja.Filas ?? [])
        {
            var renglon = sheet.CreateRow(fila++);
            if (valores is null) continue;
            for (int i = 0; i < valores.Length; i++)
            {
                var valor = valores[i];
                // Un valor nulo deja la celda vacía.
                if (valor is null or DBNull) continue;
                // Las celdas de más allá de las columnas declaradas van como texto.
                var tipo = i < columnas.Count ? columnas[i].Tipo : TipoColumnaExcel.Texto;
                Escribir(renglon.CreateCell(i), valor, tipo, estilos);
                if (i < columnas.Count && columnas[i].Sumar && valor is decimal or double or int or long or float)
                    sumas[i] += Convert.ToDecimal(valor);
            }
        }
        int filasDatos = fila - primeraDatos;

        // Totales al pie de las columnas marcadas con Sumar: una fórmula SUM con su valor ya calculado.
        if (filasDatos > 0 && columnas.Any(c => c.Sumar))
        {
            var totales = sheet.CreateRow(fila);
            for (int i = 0; i < columnas.Count; i++)
            {
                var celda = totales.CreateCell(i);
                if (columnas[i].Sumar)
                {
                    var letra = CellReference.ConvertNumToColString(i);
                    celda.SetCellFormula($"SUM({letra}{primeraDatos + 1}:{letra}{fila})");
                    celda.SetCellValue((double)sumas[i]);
                    celda.CellStyle = columnas[i].Tipo == TipoColumnaExcel.Moneda ? estilos.TotalMoneda : estilos.Total;
                }
                else
                {
                    // La leyenda va en la primera columna cuando ésa no se suma.
                    if (i == 0) celda.SetCellValue("Total");
                    celda.CellStyle = estilos.Total;
                }
            }
        }

        return filasDatos;
    }

    private static void Escribir(ICell celda, object? valor, TipoColumnaExcel tipo, Estilos estilos)
    {
        switch (valor)
        {
            case DateTime fecha:
                celda.SetCellValue(fecha);
                celda.CellStyle = estilos.Fecha;
                break;
            // Every numeric type is written as a double, the only numeric cell value Excel holds.
            case decimal or double or int or long or float:
                celda.SetCellValue(Convert.ToDouble(valor));
                celda.CellStyle = tipo == TipoColumnaExcel.Moneda ? estilos.Moneda : estilos.Numero;
                break;
            case bool booleano:
                // Booleans are written as text, not as Excel booleans.
                celda.SetCellValue(booleano ? "Sí" : "No");
                break;
            default:
                celda.SetCellValue(valor.ToString());
                break;
        }
    }

    private static string NombreValido(string nombre)
    {
        // Excel forbids these characters in sheet names and caps them at 31 characters. "Ene/Feb"
        // becomes "Ene Feb", and a name left blank becomes "Datos".
        var valido = new string(nombre.Select(ch => ":\\/?*[]".Contains(ch) ? ' ' : ch).ToArray()).Trim();
        return valido.Length == 0 ? "Datos" : valido[..Math.Min(31, valido.Length)];
    }

    /// <summary>Estilos comunes a todas las hojas del libro.</summary>
    private sealed class Estilos
    {
        public readonly ICellStyle Titulo, Encabezado, Numero, Moneda, Fecha, Total, TotalMoneda;

        /// <summary>
        /// Built once per workbook and shared, because a workbook can hold only a limited number of
        /// cell styles.
        /// </summary>
        public Estilos(IWorkbook libro)
        {
            var formato = libro.CreateDataFormat();

            var fuenteTitulo = libro.CreateFont();
            fuenteTitulo.IsBold = true;
            fuenteTitulo.FontHeightInPoints = 14;
            Titulo = libro.CreateCellStyle();
            Titulo.SetFont(fuenteTitulo);

            var fuenteEncabezado = libro.CreateFont();
            fuenteEncabezado.IsBold = true;
            Encabezado = libro.CreateCellStyle();
            Encabezado.SetFont(fuenteEncabezado);
            // The fill color only shows together with the SolidForeground pattern.
            Encabezado.FillForegroundColor = IndexedColors.Grey25Percent.Index;
            Encabezado.FillPattern = FillPattern.SolidForeground;
            Encabezado.BorderBottom = BorderStyle.Thin;

            Numero = libro.CreateCellStyle();
            Numero.DataFormat = formato.GetFormat("#,##0.##");

            Moneda = libro.CreateCellStyle();
            Moneda.DataFormat = formato.GetFormat("$#,##0.00");

            Fecha = libro.CreateCellStyle();
            // In Excel formats, "mm" after "dd" means month.
            Fecha.DataFormat = formato.GetFormat("dd/mm/yyyy");

            Total = libro.CreateCellStyle();
            Total.SetFont(fuenteEncabezado);
            Total.BorderTop = BorderStyle.Thin;

            TotalMoneda = libro.CreateCellStyle();
            // Copies Total's bold font and top border, then adds the currency format.
            TotalMoneda.CloneStyleFrom(Total);
            TotalMoneda.DataFormat = formato.GetFormat("$#,##0.00");
        }
    }
}

/// <summary>
/// Columna tabular de <see cref="HojaExcel"/>. <c>Tipo</c> decide el formato;
/// <c>Sumar</c> marca la columna para totalizarla.
/// </summary>
public sealed record ColumnaExcel(
    string Encabezado,
    TipoColumnaExcel Tipo = TipoColumnaExcel.Texto,
    bool Sumar = false);

/// <summary>
/// Una hoja tabular: nombre, título, columnas y filas.
/// </summary>
public sealed record HojaExcel(
    string Nombre,
    string Titulo,
    List<ColumnaExcel> Columnas,
    List<object?[]> Filas);
