/*
 * Checks each non-cancelled credit note (type "E") in a company database against the non-cancelled
 * income invoices (type "I") it relates to through relation types "01" or "03". Optional filters
 * restrict the notes by direction and start date. It loads cancellations, notes, relations,
 * invoices, tax rows, local-tax headers and all notes crediting those invoices in bulk, then works
 * in memory with lookups keyed by UUID. For each note it compares transferred taxes by presence
 * and rate, withholdings by effective rate on net base, local taxes by presence, and the
 * same-currency credited total. Only notes with at least one reason are returned, in date order,
 * each with a severity flag.
 */
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas;

// Revisión de las notas de crédito contra las facturas que acreditan: impuestos trasladados (IVA, IEPS),
// retenidos (ISR, IVA), impuestos locales y que entre todas las notas no se acredite de más.
// Solo se revisan las notas no canceladas del periodo.

public static class RevisionNotasCredito
{
    /// <summary>
    /// Largest allowed gap between effective withholding rates (amount over net base); 10.00%
    /// against 10.40% passes, against 10.60% it is reported.
    /// </summary>
    private const decimal ToleranciaTasa = 0.005m;
    private static readonly string[] TiposQueAcreditan = ["01", "03"]; // Tipos de relación del SAT que acreditan.

    /// <summary>
    /// A null emitido takes both issued and received notes, and a null desde sets no lower date
    /// bound; the result is empty when no note or no related invoice survives the filters.
    /// </summary>
    public static List<NotaNoCuadraDto> NoCuadran(string baseDatos, bool? emitido = null, DateTime? desde = null)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        // Canceladas (por UUID, que es único global).
        var cancelados = db.EstatusSat.AsNoTracking().Where(e => e.Estado == "Cancelado").Select(e => e.Uuid).ToHashSet();

        // The cancellation filter runs after the first ToList because the UUID set lives in
        // memory, while the type, direction and date filters go into the query.
        var notas = db.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == "E" && (emitido == null || c.Emitido == emitido) && (desde == null || c.Fecha >= desde))
            .ToList()
            .Where(c => !cancelados.Contains(c.Uuid))
            .ToList();
        if (notas.Count == 0) return [];
        var idsNotas = notas.Select(n => n.Uuid).ToList();

        var relaciones = db.Relaciones.AsNoTracking()
            .Where(r => idsNotas.Contains(r.Uuid) && TiposQueAcreditan.Contains(r.TipoRelacion))
            .ToList();
        var idsFacturas = relaciones.Select(r => r.UuidRelacionado).Distinct().ToList();

        // A note whose relations all point to cancelled or non-income documents ends up with no
        // invoices, so no check runs for it and it is not reported.
        var facturas = db.Comprobantes.AsNoTracking()
            .Where(c => idsFacturas.Contains(c.Uuid) && c.Tipo == "I")
            .ToList()
            .Where(c => !cancelados.Contains(c.Uuid))
            .ToDictionary(c => c.Uuid);
        if (facturas.Count == 0) return [];

        var todos = idsNotas.Concat(facturas.Keys).ToList();

        // Tax rows of notes and invoices share one lookup; indexing a UUID with no rows yields an
        // empty sequence rather than throwing.
        var impuestos = db.Impuestos.AsNoTracking().Where(i => todos.Contains(i.Uuid)).ToList().ToLookup(i => i.Uuid);

        // Impuestos locales de cada comprobante: de la cabecera.
        var encabezados = db.Encabezados.AsNoTracking()
            .Where(e => todos.Contains(e.Uuid))
            .Select(e => new { e.Uuid, e.LocalesTrasladados, e.LocalesRetenidos })
            .ToList()
            .ToDictionary(e => e.Uuid);

        var facturasDeNota = relaciones.ToLookup(r => r.Uuid, r => r.UuidRelacionado);

        // Takes every non-cancelled credit note relating these invoices, not only those passing
        // the direction and date filters, so the over-credit check also counts notes outside the
        // period.
        var notasDeFactura = db.Relaciones.AsNoTracking()
            .Where(r => idsFacturas.Contains(r.UuidRelacionado) && TiposQueAcreditan.Contains(r.TipoRelacion))
            .Join(db.Comprobantes.AsNoTracking().Where(c => c.Tipo == "E"), r => r.Uuid, c => c.Uuid, (r, c) => new { r.UuidRelacionado, c.Uuid, c.Total, c.Moneda })
            .ToList()
            .Where(x => !cancelados.Contains(x.Uuid))
            .ToLookup(x => x.UuidRelacionado);

        // A comprobante with no header row counts as having no local taxes.
        bool TieneLocales(Guid u) =>
            encabezados.TryGetValue(u, out var e) && (e.LocalesTrasladados != 0 || e.LocalesRetenidos != 0);

        var resultado = new List<NotaNoCuadraDto>();
        foreach (var n in notas.OrderBy(n => n.Fecha))
        {
            // Distinct drops repeated relation rows, and the ContainsKey filter drops invoices
            // excluded above.
            var facts = facturasDeNota[n.Uuid].Distinct().Where(facturas.ContainsKey).Select(u => facturas[u]).ToList();

            var motivos = new List<string>();
            var grave = false;

            if (facts.Count > 0)
            {
                // Impuestos trasladados: el que trae la factura y no la nota, y viceversa; y si traen ambos, la misma tasa.
                foreach (var (clave, nombre) in new[] { ("002", "IVA"), ("003", "IEPS") })
                {
                    // Exempt rows are left out of both lists, so a note that is exempt in this tax
                    // is not flagged for lacking it.
                    var cF = facts.SelectMany(f => impuestos[f.Uuid]).Where(i => i.Tipo == "Traslado" && i.Impuesto == clave && i.TipoFactor != "Exento").ToList();
                    var cN = impuestos[n.Uuid].Where(i => i.Tipo == "Traslado" && i.Impuesto == clave && i.TipoFactor != "Exento").ToList();
                    var exentaN = impuestos[n.Uuid].Any(i => i.Tipo == "Traslado" && i.Impuesto == clave && i.TipoFactor == "Exento");

                    if (cF.Count > 0 && cN.Count == 0 && !exentaN)
                    {
                        motivos.Add($"No trae {nombre} y la factura sí ({Tasas(cF)}).");
                        // grave is set only when the note lacks a tax the invoice carries, or
                        // when the notes over-credit; extra taxes on the note do not set it.
                        grave = true;
                    }
                    else if (cF.Count == 0 && cN.Count > 0)
                        motivos.Add($"Trae {nombre} ({Tasas(cN)}) y la factura no.");
                    else
                    {
                        // Only Tasa rows with a value are compared, within 0.0005 absolute, so
                        // 0.16 matches 0.1604; Cuota rows never trigger a rate mismatch.
                        var tasasFactura = cF.Where(i => i.TipoFactor == "Tasa" && i.TasaOCuota != null).Select(i => i.TasaOCuota!.Value).ToList();
                        var distintas = cN.Where(i => i.TipoFactor == "Tasa" && i.TasaOCuota != null && !tasasFactura.Any(tf => Math.Abs(tf - i.TasaOCuota!.Value) <= 0.0005m)).ToList();
                        if (tasasFactura.Count > 0 && distintas.Count > 0)
                            motivos.Add($"{nombre} al {Tasas(distintas)} y la factura al {Tasas(cF)}.");
                    }
                }

                // Impuestos retenidos: la tasa efectiva sobre la base neta (subtotal menos descuento) de las facturas y de la nota.
                var retenidos = new[] { ("001", "ISR retenido"), ("002", "IVA retenido") };
                // Summing the bases of all related invoices makes the invoice rate a weighted one:
                // bases 1000 and 3000 with withholdings 100 and 300 give 400 / 4000 = 10%.
                var baseFacturas = facts.Sum(f => f.SubTotal - f.Descuento);
                var baseNota = n.SubTotal - n.Descuento;
                foreach (var (clave, impNombre) in retenidos)
                {
                    var cF = facts.SelectMany(f => impuestos[f.Uuid])
                        .Where(i => i.Tipo == "Retencion" && i.Impuesto == clave)
                        .ToList();
                    var cN = impuestos[n.Uuid]
                        .Where(i => i.Tipo == "Retencion" && i.Impuesto == clave)
                        .ToList();

                    var importeF = cF.Sum(i => i.Importe);
                    var importeN = cN.Sum(i => i.Importe);

                    // A zero base yields rate 0 instead of a division by zero.
                    var tasaF = baseFacturas == 0 ? 0m : importeF / baseFacturas;
                    var tasaN = baseNota == 0 ? 0m : importeN / baseNota;

                    if (importeF > 0 && importeN == 0)
                    {
                        // The expected amount is the note's base times the invoice rate; a base of
                        // 500 at 10% shows ≈ 50.00.
                        motivos.Add($"No trae {impNombre} y la factura retiene {tasaF:P2} (en esta nota serían ≈ {baseNota * tasaF:N2}).");
                        grave = true;
                    }
                    else if (importeF == 0 && importeN > 0)
                        motivos.Add($"Trae {impNombre} ({tasaN:P2}) y la factura no retiene.");
                    else if (importeF > 0 && Math.Abs(tasaF - tasaN) > ToleranciaTasa)
                        motivos.Add($"{impNombre} al {tasaN:P2} y la factura al {tasaF:P2}.");
                }

                // Los impuestos locales: solo presencia.
                var locF = facts.Any(f => TieneLocales(f.Uuid));
                // Only presence is compared: local taxes on any related invoice against local
                // taxes on the note.
                if (locF != TieneLocales(n.Uuid))
                    motivos.Add(locF ? "No trae los impuestos locales que trae la factura." : "Trae impuestos locales y la factura no.");

                // Que entre todas las notas de estas facturas, en la misma moneda, no se acredite de más.
                if (facts.All(f => f.Moneda == n.Moneda))
                {
                    // When any related invoice is in a different currency from the note, this
                    // check is skipped. The note's own total is included in totalNotas, and
                    // DistinctBy counts a note once even when it relates several of these
                    // invoices.
                    var totalFact = facts.Sum(f => f.Total);
                    var totalNotas = facts.SelectMany(f => notasDeFactura[f.Uuid]).Where(x => x.Moneda == n.Moneda).DistinctBy(x => x.Uuid).Sum(x => x.Total);
                    // The 0.05 margin means invoices totalling 1000 and notes totalling 1000.04
                    // pass, while 1000.06 is reported.
                    if (totalNotas > totalFact + 0.05m) { motivos.Add($"Las notas de crédito suman {totalNotas:N2} y la(s) factura(s) {totalFact:N2}: se acreditó de más."); grave = true; }
                }
            }

            if (motivos.Count > 0)
                resultado.Add(new NotaNoCuadraDto(
                    n.Uuid, n.Serie, n.Folio, n.Fecha, n.Emitido,
                    n.Emitido ? n.RfcReceptor : n.RfcEmisor, n.Emitido ? n.NombreReceptor : n.NombreEmisor,
                    n.Total, n.Moneda,
                    string.Join(", ", facts.Select(f => string.IsNullOrEmpty(f.Folio) ? f.Uuid.ToString()[..8] : f.Serie + f.Folio)),
                    motivos, grave));
        }
        return resultado;
    }

    /// <summary>
    /// Cuota values print as plain numbers with up to four decimals and other rows as percentages
    /// with two decimals; duplicates are removed after formatting and the rest joined with " y ".
    /// </summary>
    private static string Tasas(IEnumerable<ImpuestoCfdi> impuestos) =>
        string.Join(" y ", impuestos
            .Select(i => i.TipoFactor == "Cuota" ? $"cuota {i.TasaOCuota:0.####}" : $"{i.TasaOCuota:P2}")
            .Distinct());
}
