using System.IO;
using System.IO.Compression;
using System.Text;
using Core.Cargas;
using Core.Consultas;
using Core.Reportes;
using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Core.Documentos;

/// <summary>
/// Datos de <b>Documentos</b>: lo que pidió el usuario convertido en un
/// <c>SELECT</c> con parámetros, o la misma consulta abierta como tabla o como
/// archivo. <b>El filtro se resuelve una sola vez</b> (<see cref="Armar"/>):
/// pintar, exportar los seleccionados y bajarlos como <c>.zip</c> toman las
/// mismas condiciones, así que la vista, el Excel y la descarga no se pueden
/// contradecir.
/// </summary>
/// <remarks>
/// <para>La vista base es el <b>CFDI</b> (<c>Cfdi.Comprobantes</c>), una fila por
/// comprobante, y las demás la <b>detallan</b>: <c>Conceptos</c> (una fila por
/// concepto) y <c>PagosAplicados</c> (una por pago aplicado, que en los
/// complementos vive en <c>Pagos.DocumentosRelacionados</c>). Nóminas es la
/// vista de los <b>recibos de nómina</b> (<c>Nomina.Recibos</c>, un recibo por
/// empleado).</para>
/// </remarks>
public static class ServicioDocumentos
{
    /// <summary>Filas máximo que deja llevarse a Excel (un único libro).</summary>
    public const int MaximoExcel = 1_000_000;

    /// <summary>Valores distintos máximo que se ofrecen como catálogo de un filtro.</summary>
    public const int MaximoSugerencias = 40;

    public static ResultadoDocumentos Consultar(string baseDatos, PedidoDocumentos pedido)
    {
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();

        // Contabilidad se adjunta a la base de ESA empresa, y la ruta de su archivo
        // se escribe al crear la base: si el equipo es otro, el archivo existe pero
        // SQL Server no la halla. Se revisa que la base resuelva de verdad; si no,
        // la consulta sigue sin ella.
        if (pedido.BaseContabilidad is not null && !ConfiguracionSql.InstanciasSeparadas)
        {
            using var esta = new SqlCommand("SELECT HAS_DBACCESS(@b)", cn);
            esta.Parameters.AddWithValue("@b", pedido.BaseContabilidad);
            // HAS_DBACCESS returns 1 only when the database exists and is reachable. Any other
            // value clears BaseContabilidad, so the columns resolved next leave out the accounting
            // ones.
            if (esta.ExecuteScalar() is not 1)
                pedido = pedido with { BaseContabilidad = null };
        }
        // Columns must be resolved after the accounting check; otherwise they could reference a
        // database that does not resolve.
        var columnas = CatalogoColumnas.Resolver(
            pedido.Vista, pedido.Columnas, pedido.BaseContabilidad, pedido.Sistemas, pedido.Emitido);

        var (fromWhere, where, parametros) = Armar(pedido);
        var orden = OrdenDe(pedido);
        // Page size stays between 50 and 1000: 20 becomes 50, 5000 becomes 1000. Page 3 at 100
        // rows skips 300 rows.
        int tamano = Math.Clamp(pedido.TamanoPagina, 50, 1000);
        int pagina = Math.Max(0, pedido.Pagina);

        var filas = new List<object?[]>();
        using (var cmd = Comando(cn,
            $"SELECT c.Uuid, {string.Join(", ", columnas.Select((c, i) => $"{c.Sql} AS c{i}"))} {fromWhere} {where} " +
            $"ORDER BY {orden} OFFSET {pagina * tamano} ROWS FETCH NEXT {tamano} ROWS ONLY",
            parametros))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                // Slot 0 always holds the Uuid, so catalog column i sits at index i + 1.
                var fila = new object?[columnas.Count + 1];
                for (int i = 0; i < fila.Length; i++)
                    fila[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                fila[0] = fila[0]?.ToString();
                filas.Add(fila);
            }
        }

        int total, uuidsDistintos;
        var sumas = columnas.Where(c => c.Tipo == "moneda").ToList();
        var selectSumas = string.Concat(sumas.Select((c, i) => $", {c.Sql} AS s{i}"));
        var sumasTotales = string.Concat(sumas.Select((_, i) => $", SUM(x.s{i})"));
        Dictionary<string, decimal>? totalesPorColumna = null;
        var monedas = new List<string>();
        using (var cmd = Comando(cn,
            $"SELECT COUNT(*), COUNT(DISTINCT x.Uuid){sumasTotales} FROM (SELECT c.Uuid{selectSumas} {fromWhere} {where}) x",
            parametros))
        using (var r = cmd.ExecuteReader())
        {
            r.Read();
            total = r.GetInt32(0);
            uuidsDistintos = r.GetInt32(1);
            if (sumas.Count > 0)
            {
                totalesPorColumna = new Dictionary<string, decimal>();
                for (int i = 0; i < sumas.Count; i++)
                    totalesPorColumna[sumas[i].Clave] = r.IsDBNull(2 + i) ? 0m : r.GetDecimal(2 + i);
            }
        }

        using (var cmd = Comando(cn, $"SELECT DISTINCT c.Moneda {fromWhere} {where}", parametros))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                monedas.Add(r.IsDBNull(0) ? "" : r.GetString(0));
        // Con más de una moneda las sumas no suman manzanas con peras: no se calculan.
        if (monedas.Count > 1)
            totalesPorColumna = null;

        return new ResultadoDocumentos(
            columnas.Select(c => new ColumnaResultado(c.Clave, c.Nombre, c.Tipo)).ToList(), filas, total, uuidsDistintos, totalesPorColumna, monedas);
    }

    /// <summary>
    /// Todos los UUIDs distintos que cumplen el filtro. Sirve a
    /// <b>Seleccionar todo</b> y <b>Exportar seleccionados</b>. El único tope es
    /// la memoria del cliente.
    /// </summary>
    public static List<Guid> Uuids(string baseDatos, PedidoDocumentos pedido)
    {
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        var (fromWhere, where, parametros) = Armar(pedido);
        var uuids = new List<Guid>();
        using var cmd = Comando(cn, $"SELECT DISTINCT c.Uuid {fromWhere} {where}", parametros);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            uuids.Add(r.GetGuid(0));
        return uuids;
    }

    /// <summary>
    /// Manda la vista a un Excel con <see cref="ExportadorTablaExcel"/>. Un libro
    /// es hasta <see cref="MaximoExcel"/> filas; más no cabe en un archivo.
    /// </summary>
    public static int ExportarExcel(string baseDatos, PedidoDocumentos pedido, string ruta, string titulo)
    {
        // The first call supplies the total, the columns and the currencies, and its rows are
        // reused as page 0.
        var todo = Consultar(baseDatos, pedido with { Pagina = 0, TamanoPagina = 1000 });
        var filas = new List<object?[]>(todo.Total);
        int pagina = 0;
        while (filas.Count < Math.Min(todo.Total, MaximoExcel))
        {
            var lote = pagina == 0
                ? todo
                : Consultar(baseDatos, pedido with { Pagina = pagina, TamanoPagina = 1000 });
            // An empty page ends the loop even if the first total has not been reached.
            if (lote.Filas.Count == 0) break;
            filas.AddRange(lote.Filas.Select(f => f.Skip(1).ToArray()));   // se quita el Uuid
            pagina++;
        }

        var columnas = todo.Columnas
            // Los montos de un lote de varias monedas no se marcan en pesos.
            .Select(c =>
            {
                var tipo = c.Tipo switch
                {
                    "moneda" => TipoColumnaExcel.Moneda,
                    "numero" => TipoColumnaExcel.Numero,
                    "fecha" => TipoColumnaExcel.Fecha,
                    _ => TipoColumnaExcel.Texto
                };
                // With more than one currency, amounts keep the money type but are not marked as
                // pesos.
                return new ColumnaExcel(c.Nombre, tipo, Sumar: c.Tipo == "moneda" && todo.Monedas.Count <= 1);
            })
            .ToList();

        ExportadorTablaExcel.Exportar(ruta,
            [new HojaExcel(pedido.Vista, titulo, columnas, filas)]);
        return filas.Count;
    }

    /// <summary>
    /// Un <c>.zip</c> con los XML de los seleccionados, en carpetas
    /// <c>Emitidos|Recibidos / Tipo / Serie-Folio_RFC_UUID.xml</c>
    /// (<see cref="RutaEnZip"/>). El contenido guardado lo abre
    /// <see cref="AlmacenXml.Abrir"/>: el que se guarda puede venir comprimido.
    /// </summary>
    public static ResumenZip ExportarZip(string baseDatos, IReadOnlyCollection<Guid> uuids,
        string ruta, IProgress<int>? avance = null)
    {
        int sinXml = 0, escritos = 0;
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        using var zipStream = new FileStream(ruta, FileMode.Create);
        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Create);
        var nombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Batches of 500 keep each command well below SQL Server's limit of 2100 parameters.
        foreach (var lote in uuids.Chunk(500))
        {
            var filtro = string.Join(",", lote.Select((_, i) => $"@u{i}"));
            using var cmd = new SqlCommand(
                "SELECT c.Uuid, c.Tipo, c.Emitido, c.Serie, c.Folio, c.RfcEmisor, c.RfcReceptor, x.Contenido " +
                "FROM Cfdi.Comprobantes c JOIN Cfdi.Xml x ON x.Uuid = c.Uuid WHERE c.Uuid IN (" + filtro + ")", cn)
            { CommandTimeout = 600 };
            for (int i = 0; i < lote.Length; i++) cmd.Parameters.AddWithValue($"@u{i}", lote[i]);

            int encontrados = 0;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                encontrados++;
                var uuid = r.GetGuid(0);
                bool emitido = r.GetBoolean(2);
                string rutaEntrada = RutaEnZip(
                    r.GetString(1),
                    emitido,
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetString(5), r.GetString(6), uuid) + ".xml";
                // Names are compared without case. A path already written, such as a repeated
                // UUID, is skipped and not counted as written.
                if (!nombres.Add(rutaEntrada)) continue;
                // The entry stream is closed before the next entry, because in Create mode only
                // one entry can be open at a time.
                using var s = zip.CreateEntry(rutaEntrada, CompressionLevel.Optimal).Open();
                s.Write(AlmacenXml.Abrir(baseDatos, (byte[])r.GetValue(7)));
                escritos++;
                avance?.Report(escritos);
            }
            // A requested UUID with no matching row in both Comprobantes and Xml counts as without
            // XML.
            sinXml += lote.Length - encontrados;
        }
        return new ResumenZip(Path.GetFileName(ruta), escritos, sinXml);
    }

    /// <summary>
    /// Donde cae un CFDI dentro del <c>.zip</c>: <c>Emitidos|Recibidos /
    /// Tipo / Serie-Folio_RFC_UUID.xml</c>.
    /// </summary>
    public static string RutaEnZip(string tipo, bool emitido, string? serie, string? folio,
        string rfcEmisor, string rfcReceptor, Guid uuid)
    {
        string emision = emitido ? "Emitidos" : "Recibidos";
        string subtipo = tipo switch
        {
            "I" => "Facturas",
            "E" => "Notas de credito",
            "P" => "Complementos de pago",
            _ => tipo
        };
        // Serie "A" with folio "123" gives "A-123". With no serie it gives "123", and with no
        // folio it gives "A". With neither it gives "", and the number prefix is omitted.
        string numero = ((serie ?? "") + (folio is null ? "" : "-" + folio)).Trim('-');
        // The file is named after the other party: the receiver for issued documents, the issuer
        // for received ones.
        string contraparte = emitido ? rfcReceptor : rfcEmisor;
        string archivo = (numero.Length > 0 ? numero + "_" : "") + contraparte + "_" + uuid.ToString().ToUpperInvariant();
        // Only the file name is cleaned, so the folder separators stay in place.
        return emision + "/" + subtipo + "/" + Limpiar(archivo);
    }

    /// <summary>
    /// Ruta del <c>.zip</c> de cada UUID pedido, ordenadas por fecha del
    /// comprobante. Los UUID que no están en <c>Cfdi.Comprobantes</c> no aparecen.
    /// </summary>
    public static List<(Guid Uuid, string Ruta)> Rutas(string baseDatos, IReadOnlyCollection<Guid> uuids)
    {
        var items = new List<(Guid Uuid, string Ruta, DateTime Fecha)>();
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        foreach (var lote in uuids.Chunk(500))
        {
            var filtro = string.Join(",", lote.Select((_, i) => $"@u{i}"));
            using var cmd = new SqlCommand(
                "SELECT c.Uuid, c.Tipo, c.Emitido, c.Serie, c.Folio, c.RfcEmisor, c.RfcReceptor, c.Fecha " +
                "FROM Cfdi.Comprobantes c WHERE c.Uuid IN (" + filtro + ")", cn);
            for (int i = 0; i < lote.Length; i++) cmd.Parameters.AddWithValue($"@u{i}", lote[i]);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                items.Add((r.GetGuid(0), RutaEnZip(r.GetString(1), r.GetBoolean(2),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetString(5), r.GetString(6), r.GetGuid(0)), r.GetDateTime(7)));
        }
        // OrderBy is stable, so documents with the same date keep the order in which they were
        // read.
        return items.OrderBy(x => x.Fecha).Select(x => (x.Uuid, x.Ruta)).ToList();
    }

    /// <summary>
    /// Los valores distintos que tiene una columna, para ofrecerle el catálogo en
    /// el filtro: del lote que hay en la base y con los otros filtros puestos. Sólo
    /// las columnas de <see cref="CatalogoColumnas.ConSugerencias"/> ofrecen
    /// catálogo; una columna con más de <see cref="MaximoSugerencias"/> valores
    /// no ofrece nada.
    /// </summary>
    public static List<string> Sugerencias(string baseDatos, PedidoDocumentos pedido, string clave)
    {
        if (!CatalogoColumnas.ConSugerencias.Contains(clave)) return new();
        var columna = CatalogoColumnas.Buscar(clave, pedido.BaseContabilidad, pedido.Sistemas);
        if (columna is null || columna.RequiereContabilidad || !columna.Vistas.Contains(pedido.Vista)) return new();

        // El catálogo de una columna se arma con los OTROS filtros, no con el suyo:
        // con él puesto sólo aparecería lo que ya está escrito.
        var otros = (pedido.FiltrosColumna ?? new())
            .Where(f => f.Key != clave
                     && CatalogoColumnas.Buscar(f.Key, null, null)?.RequiereContabilidad != true)
            .ToDictionary(f => f.Key, f => f.Value);
        var (fromWhere, where, parametros) = Armar(pedido with { FiltrosColumna = otros, BaseContabilidad = null });
        using var cn = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        cn.Open();
        // One value beyond the limit is fetched only to detect overflow. Getting 41 rows means the
        // column has too many values, and an empty list is returned.
        using var cmd = Comando(cn,
            $"SELECT TOP {MaximoSugerencias + 1} v FROM (SELECT DISTINCT CONVERT(nvarchar(300), {columna.Sql}) AS v {fromWhere} {where}) x " +
            $"WHERE v IS NOT NULL AND v <> '' ORDER BY v", parametros);
        var valores = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            valores.Add(r.GetString(0));
        return valores.Count > MaximoSugerencias ? new() : valores;
    }

    // ---------------------------------------------------------------------------
    // El filtro, de un solo lugar
    // ---------------------------------------------------------------------------

    private static (string FromWhere, string Where, List<SqlParameter> Parametros) Armar(PedidoDocumentos p)
    {
        string from = p.Vista switch
        {
            "Conceptos" => "FROM Cfdi.Conceptos k JOIN Cfdi.Comprobantes c ON c.Uuid = k.Uuid " +
                           "LEFT JOIN Cfdi.Encabezados d ON d.Uuid = c.Uuid " +
                           "LEFT JOIN Sat.Estatus s ON s.Uuid = c.Uuid " +
                           "LEFT JOIN Conciliacion.EstadoFacturas ef ON ef.Uuid = c.Uuid",
            "PagosAplicados" =>
                "FROM Pagos.DocumentosRelacionados dr JOIN Pagos.Pagos p ON p.Id = dr.PagoId " +
                "JOIN Cfdi.Comprobantes c ON c.Uuid = dr.UuidComplemento " +
                "LEFT JOIN Cfdi.Encabezados d ON d.Uuid = c.Uuid " +
                "LEFT JOIN Sat.Estatus s ON s.Uuid = c.Uuid " +
                "LEFT JOIN Conciliacion.EstadoFacturas ef ON ef.Uuid = c.Uuid",
            "Nomina" => "FROM Cfdi.Comprobantes c JOIN Nomina.Recibos n ON n.Uuid = c.Uuid " +
                        "LEFT JOIN Cfdi.Encabezados d ON d.Uuid = c.Uuid " +
                        "LEFT JOIN Sat.Estatus s ON s.Uuid = c.Uuid " +
                        "LEFT JOIN Conciliacion.EstadoFacturas ef ON ef.Uuid = c.Uuid",
            _ => "FROM Cfdi.Comprobantes c LEFT JOIN Cfdi.Encabezados d ON d.Uuid = c.Uuid " +
                 "LEFT JOIN Sat.Estatus s ON s.Uuid = c.Uuid " +
                 "LEFT JOIN Conciliacion.EstadoFacturas ef ON ef.Uuid = c.Uuid"
        };
        // This condition is always present, so the WHERE clause is never empty.
        var condiciones = new List<string> { "c.Emitido = @emitido" };
        var parametros = new List<SqlParameter> { new("@emitido", p.Emitido) };
        if (p.TiposPermitidos is { } tipos)
        {
            // Los tipos vienen del usuario, pero van como parámetros, nunca armados en
            // el SQL. Una lista vacía no es un error: deja la consulta sin resultados.
            var nombres = tipos.Select((_, i) => "@tp" + i).ToList();
            condiciones.Add(nombres.Count == 0 ? "1 = 0" : "c.Tipo IN (" + string.Join(", ", nombres) + ")");
            parametros.AddRange(tipos.Select((t, i) => new SqlParameter("@tp" + i, t)));
        }
        // Every public query passes through here, so an unknown view fails before any SQL runs.
        condiciones.Add(p.Vista switch
        {
            "Facturas" => "c.Tipo = 'I'",
            "NotasCredito" => "c.Tipo = 'E'",
            "Complementos" or "PagosAplicados" => "c.Tipo = 'P'",
            "Conceptos" => "c.Tipo IN ('I', 'E')",
            "Nomina" => "c.Tipo = 'N'",
            "Traslados" => "c.Tipo = 'T'",
            _ => throw new InvalidOperationException("Vista desconocida.")
        });
        p = p with { Desde = FechasDeUsuario.ParaFiltro(p.Desde), Hasta = FechasDeUsuario.ParaFiltro(p.Hasta) };
        if (p.Desde is { } desde) { condiciones.Add("c.Fecha >= @desde"); parametros.Add(new("@desde", desde.Date)); }
        // Hasta covers the whole day. With Hasta on 31/01, rows before 01/02 00:00 are included.
        if (p.Hasta is { } hasta) { condiciones.Add("c.Fecha < @hasta"); parametros.Add(new("@hasta", hasta.Date.AddDays(1))); }

        switch (p.EstatusSat)
        {
            case "Vigente": condiciones.Add("s.Estado = 'Vigente'"); break;
            case "Cancelado": condiciones.Add("s.Estado = 'Cancelado'"); break;
            case "SinConsultar": condiciones.Add("s.Uuid IS NULL"); break;
        }

        if (!string.IsNullOrWhiteSpace(p.Texto))
        {
            // Busca por parte del texto: serie y folio, RFC, nombres y UUID; en
            // conceptos y en nómina, también sus propios campos.
            var texto = "(ISNULL(c.Serie,'') + ISNULL(c.Folio,'') LIKE @texto OR c.Folio LIKE @texto " +
                        "OR c.RfcEmisor LIKE @texto OR c.RfcReceptor LIKE @texto " +
                        "OR c.NombreEmisor LIKE @texto OR c.NombreReceptor LIKE @texto " +
                        "OR CONVERT(varchar(36), c.Uuid) LIKE @texto";
            if (p.Vista == "Conceptos")
                texto += " OR k.Descripcion LIKE @texto OR k.ClaveProdServ LIKE @texto OR k.NoIdentificacion LIKE @texto";
            if (p.Vista == "Nomina")
                texto += " OR n.NombreEmpleado LIKE @texto OR n.RfcEmpleado LIKE @texto " +
                         "OR n.Curp LIKE @texto OR n.NumEmpleado LIKE @texto";
            condiciones.Add(texto + ")");
            // Escaping makes %, _ and [ typed by the user match literally, not as wildcards.
            parametros.Add(new SqlParameter("@texto", "%" + Escapar(p.Texto.Trim()) + "%"));
        }

        // The counter advances only for filters that apply, so names run @f0, @f1… and never clash
        // with @tp or @texto.
        int i = 0;
        foreach (var (clave, valor) in p.FiltrosColumna ?? new())
        {
            if (string.IsNullOrWhiteSpace(valor)) continue;
            // Se resuelve contra el catálogo: la expresión sale de ahí y no del texto
            // del pedido. Si la columna no es de esta vista, el filtro no aplica.
            var columna = CatalogoColumnas.Buscar(clave, p.BaseContabilidad, p.Sistemas);
            if (columna is null || !columna.Vistas.Contains(p.Vista)) continue;
            // Las fechas se escriben dd/mm/aaaa, como se leen; el resto, parte del texto.
            string nombreParametro = $"@f{i++}";
            // Style 103 renders dates as dd/mm/yyyy, so typing "03/2024" matches every day of that
            // month.
            condiciones.Add(columna.Tipo == "fecha"
                ? "CONVERT(varchar(10), " + columna.Sql + ", 103) LIKE " + nombreParametro
                : "CONVERT(nvarchar(1000), " + columna.Sql + ") LIKE " + nombreParametro);
            parametros.Add(new SqlParameter(nombreParametro, "%" + Escapar(valor.Trim()) + "%"));
        }

        return (from, "WHERE " + string.Join(" AND ", condiciones), parametros);
    }

    /// <summary>
    /// Orden por el que quedan en pantalla y en Excel: la columna que se pidió
    /// (si el catálogo la tiene en esta vista) y, detrás de todo, un desempate
    /// estable, para que las filas con el mismo valor no se repitan ni falten al
    /// cambiar de página.
    /// </summary>
    private static string OrdenDe(PedidoDocumentos p)
    {
        var columna = p.Orden is null ? null : CatalogoColumnas.Buscar(p.Orden, p.BaseContabilidad, p.Sistemas);
        string expresion = columna is not null && columna.Vistas.Contains(p.Vista) ? columna.Sql : "c.Fecha";
        // Concept and applied-payment rows share the Uuid of their document, so the Uuid alone
        // cannot order them; k.Indice and dr.Id set the order within it.
        var desempate = p.Vista switch
        {
            "Conceptos" => new[] { "c.Uuid", "k.Indice" },
            "PagosAplicados" => new[] { "c.Uuid", "dr.Id" },
            _ => new[] { "c.Uuid" }
        };
        // A tie-breaker equal to the sort expression is dropped, because SQL Server rejects the
        // same column twice in an ORDER BY.
        return expresion + " " + (p.Descendente ? "DESC" : "ASC")
               + string.Concat(desempate.Where(d => d != expresion).Select(d => ", " + d));
    }

    /// <summary>
    /// Comando con <b>copias</b> de los parámetros del filtro: un
    /// <see cref="SqlParameter"/> no puede pertenecer a dos comandos, y cada
    /// consulta del pedido usa los mismos.
    /// </summary>
    private static SqlCommand Comando(SqlConnection cn, string sql, List<SqlParameter> parametros)
    {
        // Filters built on CONVERT … LIKE can be slow over large tables, so the timeout is 300
        // seconds.
        var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
        foreach (var p in parametros)
            cmd.Parameters.Add(new SqlParameter(p.ParameterName, p.Value));
        return cmd;
    }

    /// <summary>
    /// "[" is escaped first; otherwise the brackets added around % and _ would be escaped again.
    /// Example: "50%" becomes "50[%]" and the parameter becomes "%50[%]%".
    /// </summary>
    private static string Escapar(string s) => s
        .Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

    private static string Limpiar(string nombre)
    {
        var invalido = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(nombre.Length);
        foreach (char c in nombre) sb.Append(invalido.Contains(c) ? '_' : c);
        return sb.ToString();
    }
}
