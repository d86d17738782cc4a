using System.IO.Compression;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Core.Reportes;

/// <summary>
/// Exportador de tablas a Excel.
/// </summary>
public static class ExportadorTablaExcel
{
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
