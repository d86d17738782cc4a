/*
 * Lists cancelled income, credit-note and payment CFDI whose issue month is earlier than their
 * cancellation month, and says what each cancellation affects. Listar reads the user's last-review
 * mark through VistaEl and resolves optional SQL fragments from CatalogoColumnas. It then runs one
 * query and turns each row into a CanceladaMesAnterior, with text from Implica and a flag for rows
 * consulted after the mark. MarcarVista writes that mark under the same per-user parameter key, so
 * rows consulted after that call count as new in the next Listar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Core.Documentos;
using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

/// <summary>
/// CFDI cancelados cuyo periodo de emisión ya estaba cerrado cuando se
/// cancelaron, con lo que la cancelación implica en pagos, notas de
/// crédito, póliza y referencia comercial.
/// </summary>
public static class ServicioCanceladasMesesAnteriores
{
    /// <summary>
    /// Días tras la carga del lote en que un CFDI cancelado sin fecha de
    /// cancelación del SAT todavía no se lista.
    /// </summary>
    public const int DiasTrasCargar = 3;

    /// <summary>
    /// Si el usuario nunca ha revisado la lista, se consideran nuevos los
    /// consultados en estos últimos días.
    /// </summary>
    public const int DiasNuevasSinMarca = 30;

    /// <summary>
    /// Prefix of the Parametros key; the user name is appended, giving one mark per user per
    /// company database.
    /// </summary>
    private const string ClaveVista = "CanceladasMesesAnteriores.Vista.";

    public static ListaCanceladasMesesAnteriores Listar(
        string baseDatos,
        string usuario,
        string? baseContabilidad = null,
        IReadOnlyCollection<string>? sistemas = null,
        DateTime? ahora = null)
    {
        var reloj = ahora ?? DateTime.Now;
        var vistaEl = VistaEl(baseDatos, usuario);
        // With no stored mark and the clock at day 40, the mark becomes day 10, so rows consulted
        // after day 10 are flagged as new.
        var marca = vistaEl ?? reloj.AddDays(-DiasNuevasSinMarca);

        using var conexion = new SqlConnection(ConfiguracionSql.CadenaEmpresa(baseDatos));
        conexion.Open();

        // On a shared instance, HAS_DBACCESS returns 1 only when the login can reach the
        // accounting database. Any other result, including NULL for an unknown name, clears the
        // name so the catalog lookups behave as if no accounting database were given.
        if (baseContabilidad is not null && !ConfiguracionSql.InstanciasSeparadas)
        {
            using var existe = new SqlCommand("SELECT HAS_DBACCESS(@b)", conexion);
            existe.Parameters.AddWithValue("@b", baseContabilidad);
            if (existe.ExecuteScalar() is not (int and 1))
            {
                baseContabilidad = null;
            }
        }

        // Las tres columnas son las del catálogo: sin ellas no se localiza
        // ni la póliza ni la referencia.
        var poliza = CatalogoColumnas.Buscar("PolizaContpaqi", baseContabilidad, sistemas)?.Sql;
        var comercial = CatalogoColumnas.Buscar("AsociadaComercial", baseContabilidad, sistemas)?.Sql;
        var documentoComercial = CatalogoColumnas.Buscar("DocumentoComercial", baseContabilidad, sistemas)?.Sql;
        // Issued CFDI take the DocumentoComercial expression and received ones AsociadaComercial;
        // a missing side yields NULL, and if both are missing the whole reference is the NULL
        // literal.
        var referencia = comercial is not null || documentoComercial is not null
            ? $"CASE WHEN c.Emitido = 1 THEN {documentoComercial ?? "NULL"} ELSE {comercial ?? "NULL"} END"
            : "NULL";

        // La fecha de cancelación la da el SAT cuando responde; a falta de
        // ella vale la de la consulta. El periodo cerrado se mide en meses
        // enteros entre la fecha del CFDI y la de cancelación.
        var relacionadas = CatalogoColumnas.Buscar("CfdiRelacionado")!.Sql;
        var pagadas = CatalogoColumnas.Buscar("FacturasPagadas")!.Sql;

        // Column ordinals used below: 0-6 identity and counterparty, 7 CFDI date, 8 SAT
        // cancellation date, 9 consultation date, 10 total, 11 currency, 12 live complement count
        // (income only, else 0), 13 amount paid, 14 related documents, 15 policy, 16 reference, 17
        // lot load date. A complement with no status row counts as live because of ISNULL. Months
        // are compared as Year*12+Month, so a CFDI from a March cancelled in April qualifies,
        // while one cancelled in the same month does not.
        var sql = $"""
            SELECT c.Uuid, c.Emitido, c.Tipo, c.Serie, c.Folio,
                   CASE WHEN c.Emitido = 1 THEN c.RfcReceptor ELSE c.RfcEmisor END,
                   CASE WHEN c.Emitido = 1 THEN c.NombreReceptor ELSE c.NombreEmisor END,
                   c.Fecha, s.FechaCancelacion, s.FechaConsulta, c.Total, c.Moneda,
                   CASE WHEN c.Tipo = 'I' THEN (SELECT COUNT(DISTINCT r.UuidComplemento) FROM Pagos.DocumentosRelacionados r
                        LEFT JOIN Sat.Estatus rs ON rs.Uuid = r.UuidComplemento WHERE r.UuidFactura = c.Uuid AND ISNULL(rs.Estado, '') <> 'Cancelado') ELSE 0 END,
                   CASE c.Tipo WHEN 'I' THEN (SELECT SUM(r.ImpPagado) FROM Pagos.DocumentosRelacionados r
                        LEFT JOIN Sat.Estatus rs ON rs.Uuid = r.UuidComplemento WHERE r.UuidFactura = c.Uuid AND ISNULL(rs.Estado, '') <> 'Cancelado')
                        WHEN 'P' THEN (SELECT SUM(r.ImpPagado) FROM Pagos.DocumentosRelacionados r WHERE r.UuidComplemento = c.Uuid) END,
                   CASE c.Tipo WHEN 'E' THEN {relacionadas} WHEN 'P' THEN {pagadas} END,
                   {poliza ?? "NULL"}, {referencia}, l.Fecha
            FROM Cfdi.Comprobantes c
            JOIN Sat.Estatus s ON s.Uuid = c.Uuid
            LEFT JOIN Cargas.Lotes l ON l.Id = c.LoteId
            WHERE s.Estado = 'Cancelado' AND c.Tipo IN ('I', 'E', 'P')
              AND YEAR(c.Fecha) * 12 + MONTH(c.Fecha) < YEAR(ISNULL(s.FechaCancelacion, s.FechaConsulta)) * 12 + MONTH(ISNULL(s.FechaCancelacion, s.FechaConsulta))
            ORDER BY ISNULL(s.FechaCancelacion, s.FechaConsulta) DESC
            """;

        var filas = new List<CanceladaMesAnterior>();
        using var comando = new SqlCommand(sql, conexion) { CommandTimeout = 300 };
        using var lector = comando.ExecuteReader();
        while (lector.Read())
        {
            var cancelacion = lector.IsDBNull(8) ? (DateTime?)null : lector.GetDateTime(8);
            var fechaConsulta = lector.GetDateTime(9);

            // A row without an SAT cancellation date is skipped while it was consulted less than
            // DiasTrasCargar days after its lot loaded. With a lot loaded on day 10, a
            // consultation on day 12 is skipped and one on day 13 is kept. Rows whose lot date is
            // NULL are never skipped here. The 'is var' pattern always matches and only captures
            // the null test.
            if (cancelacion is null
                && lector.IsDBNull(17) is var sinCarga
                && !sinCarga
                && fechaConsulta < lector.GetDateTime(17).AddDays(DiasTrasCargar))
            {
                continue;
            }

            var cfdiEl = lector.GetDateTime(7);
            var canceladoEl = cancelacion ?? fechaConsulta;
            var tipo = lector.GetString(2);
            // The CASE yields 0 for non-income types and COUNT returns int, so GetInt32 never sees
            // NULL here.
            var complementos = lector.GetInt32(12);
            var pagado = lector.IsDBNull(13) ? 0m : lector.GetDecimal(13);
            var relacionadasDe = lector.IsDBNull(14) ? null : lector.GetString(14);
            var polizaDe = lector.IsDBNull(15) ? null : lector.GetString(15);
            var refDe = lector.IsDBNull(16) ? null : lector.GetString(16);
            var moneda = lector.GetString(11);

            // Arguments are positional and must follow CanceladaMesAnterior's parameter order. The
            // month gap from a December CFDI to a January cancellation is (Y+1)*12+1 - (Y*12+12) =
            // 1.
            filas.Add(new CanceladaMesAnterior(
                lector.GetGuid(0),
                lector.GetBoolean(1),
                tipo,
                lector.IsDBNull(3) ? null : lector.GetString(3),
                lector.IsDBNull(4) ? null : lector.GetString(4),
                lector.GetString(5),
                lector.GetString(6),
                cfdiEl,
                canceladoEl,
                cancelacion is null,
                fechaConsulta,
                canceladoEl.Year * 12 + canceladoEl.Month - (cfdiEl.Year * 12 + cfdiEl.Month),
                lector.GetDecimal(10),
                moneda,
                complementos,
                pagado,
                relacionadasDe,
                polizaDe,
                refDe,
                Implica(tipo, complementos, pagado, moneda, relacionadasDe, polizaDe, refDe),
                fechaConsulta > marca));
        }

        // The two flags report whether policy and reference expressions were resolved, so a null
        // in those fields can be told apart from an unavailable column.
        return new ListaCanceladasMesesAnteriores(filas, vistaEl, poliza is not null, comercial is not null || documentoComercial is not null);
    }

    /// <summary>
    /// Lo que la cancelación hace visible en la operación interna, en una
    /// frase por cada caso. Vacío cuando no hay nada que revisar.
    /// </summary>
    public static string Implica(string tipo, int complementos, decimal pagado, string moneda,
        string? relacionadas, string? poliza, string? comercial)
    {
        // Sentences are joined with single spaces; with none, the result is an empty string.
        var partes = new List<string>();

        switch (tipo)
        {
            case "I":
                if (complementos > 0)
                {
                    // Pluralizes only when the count is not 1; es-MX N2 renders 1234.5 as
                    // 1,234.50.
                    partes.Add($"Ya tenía {complementos} complemento{(complementos != 1 ? "s" : "")} de pago por {pagado.ToString("N2", CultureInfo.GetCultureInfo("es-MX"))} {moneda}: se pagó y luego se canceló.");
                }
                break;

            // Credit notes and payments both read the related-documents text, which the query
            // fills from CfdiRelacionado for E and FacturasPagadas for P.
            case "E":
                if (!string.IsNullOrEmpty(relacionadas))
                {
                    partes.Add($"Acreditaba {relacionadas}: ese saldo vuelve a subir.");
                }
                break;

            case "P":
                if (!string.IsNullOrEmpty(relacionadas))
                {
                    partes.Add($"Pagaba {relacionadas} ({pagado.ToString("N2", CultureInfo.GetCultureInfo("es-MX"))}): esos pagos dejan de contar.");
                }
                break;
        }

        // Policy and commercial sentences are added for every type, after any type-specific
        // sentence.
        if (!string.IsNullOrEmpty(poliza))
        {
            partes.Add($"Está en la póliza {poliza}: revisa la contabilidad.");
        }
        if (!string.IsNullOrEmpty(comercial))
        {
            partes.Add($"Sigue en Comercial ({comercial}).");
        }

        return string.Join(" ", partes);
    }

    /// <summary>Cuándo revisó su caja por última vez; null si nunca.</summary>
    public static DateTime? VistaEl(string baseDatos, string usuario)
    {
        // A missing parameter or a value that does not parse yields null, which makes Listar fall
        // back to DiasNuevasSinMarca.
        using var db = EmpresaDbContext.Crear(baseDatos);
        var parametro = db.Parametros.AsNoTracking().FirstOrDefault(p => p.Clave == ClaveVista + usuario);
        return DateTime.TryParse(parametro?.Valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var valor)
            ? valor
            : null;
    }

    public static void MarcarVista(string baseDatos, string usuario, DateTime? ahora = null)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);
        var clave = ClaveVista + usuario;
        var parametro = db.Parametros.FirstOrDefault(x => x.Clave == clave);
        if (parametro is null)
        {
            // The first call for a user inserts the parameter; later calls overwrite its value.
            db.Parametros.Add(parametro = new ParametroEmpresa { Clave = clave });
        }
        // The round-trip "O" format is read back by VistaEl with the invariant culture.
        parametro.Valor = (ahora ?? DateTime.Now).ToString("O", CultureInfo.InvariantCulture);
        db.SaveChanges();
    }
}
