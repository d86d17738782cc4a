using Core.Storage;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

// Consulta y total de la nómina ya timbrada.
//
// Lo que se necesita es mirar el TOTAL de nómina del mes y el detalle por empleado:
// cuántos recibos, cuánto se le pagó, cuánto retuvo de ISR.
namespace Core.Nomina;

public static class ServicioNomina
{
    /// <summary>
    /// Example: a receipt paid on the 10th and stamped on the 14th is 4 days late and raises an
    /// alert; stamped on the 13th, it does not.
    /// </summary>
    public const int DiasToleranciaTimbrado = 3;

    // Un recibo de nómina mirado desde Empresa.
    private sealed record Fila(
        ReciboNomina R,
        DateTime FechaTimbrado,
        bool Cancelado,
        // El SAT aún no había validado el recibo cuando se importó: no hay estatus que mostrar.
        bool SinEstatus = false);

    private static DateTime Fecha(Fila f) => f.R.FechaPago ?? f.FechaTimbrado.Date;

    /// <summary>
    /// La revisión de la nómina timbrada por la empresa en un año (por fecha de pago): el total de
    /// cada mes, el de cada empleado, las alertas y cuántos recibos vigentes reporta el SAT que no
    /// están cargados. Sin <paramref name="anio"/>, el año más reciente con recibos.
    /// </summary>
    public static RevisionNomina Revisar(string baseDatos, int? anio)
    {
        using var db = EmpresaDbContext.Crear(baseDatos);

        // Cada recibo con su fecha de timbrado y su estatus ante el SAT (si se consultó).
        var todos = (from r in db.RecibosNomina.AsNoTracking()
                     join c in db.Comprobantes.AsNoTracking() on r.Uuid equals c.Uuid
                     join e in db.EstatusSat.AsNoTracking() on r.Uuid equals e.Uuid into es
                     from e in es.DefaultIfEmpty()
                     where c.Emitido
                     select new { R = r, c.FechaTimbrado, Estado = e == null ? null : e.Estado })
            .ToList()
            .Select(x => new Fila(x.R, x.FechaTimbrado, x.Estado == "Cancelado",
                SinEstatus: x.Estado is not ("Vigente" or "Cancelado")))
            .ToList();

        // Los recibos que otro CFDI vigente sustituye (relación 04).
        var deNomina = todos.Select(f => f.R.Uuid).ToHashSet();
        var sustituidos = db.Relaciones.AsNoTracking()
            .Where(r => r.TipoRelacion == "04"
                        && !db.EstatusSat.Any(e => e.Uuid == r.Uuid && e.Estado == "Cancelado"))
            .Select(r => r.UuidRelacionado)
            .ToList()
            .Where(deNomina.Contains)
            .ToHashSet();

        var anios = todos.Select(f => Fecha(f).Year).Distinct().OrderByDescending(a => a).ToList();
        var elAnio = anio ?? (anios.Count > 0 ? anios[0] : DateTime.Today.Year);
        var delAnio = todos.Where(f => Fecha(f).Year == elAnio).ToList();

        // Los importes suman solo los recibos vigentes; los cancelados se cuentan aparte.
        var meses = delAnio.GroupBy(f => Fecha(f).Month).OrderBy(g => g.Key)
            .Select(g =>
            {
                var vigentes = g.Where(f => !f.Cancelado).Select(f => f.R).ToList();
                return new ResumenMesNomina(elAnio, g.Key, vigentes.Count, vigentes.Select(r => r.RfcEmpleado).Distinct().Count(),
                    g.Count(f => f.Cancelado), vigentes.Sum(r => r.TotalPercepciones), vigentes.Sum(r => r.TotalGravado),
                    vigentes.Sum(r => r.TotalExento), vigentes.Sum(r => r.TotalDeducciones), vigentes.Sum(r => r.IsrRetenido),
                    vigentes.Sum(r => r.SubsidioEntregado), vigentes.Sum(r => r.Neto));
            })
            .ToList();

        // Nombre, CURP y número de empleado, los del recibo más reciente.
        var empleados = delAnio.Where(f => !f.Cancelado).GroupBy(f => f.R.RfcEmpleado)
            .Select(g =>
            {
                var ultimo = g.OrderBy(Fecha).Last().R;
                return new EmpleadoNomina(g.Key, ultimo.NombreEmpleado, ultimo.Curp, ultimo.NumEmpleado, g.Count(),
                    g.Sum(f => f.R.TotalPercepciones), g.Sum(f => f.R.TotalGravado), g.Sum(f => f.R.TotalExento),
                    g.Sum(f => f.R.IsrRetenido), g.Sum(f => f.R.SubsidioEntregado), g.Sum(f => f.R.Neto),
                    g.Min(f => f.R.FechaPago), g.Max(f => f.R.FechaPago));
            })
            .OrderBy(e => e.Nombre)
            .ToList();

        // Nóminas vigentes emitidas en el año que el SAT reporta y que no están cargadas.
        var inicio = new DateTime(elAnio, 1, 1);
        var fin = inicio.AddYears(1);
        var faltantes = db.EstatusSat.AsNoTracking()
            .Count(e => e.Efecto == "N" && e.Emitido == true && e.Estado == "Vigente"
                        && e.FechaEmision >= inicio && e.FechaEmision < fin
                        && !db.Comprobantes.Any(c => c.Uuid == e.Uuid));

        return new RevisionNomina(elAnio, anios, meses, Alertas(delAnio, todos, sustituidos), empleados, faltantes);
    }

    /// <summary>
    /// Taxable pay is scaled to a month as TotalGravado / NumDiasPagados * 30.4. For example, 6,000
    /// over 15 days gives 12,160 and is flagged.
    /// </summary>
    public const decimal GravadoMensualRevisarIsr = 12_000m;

    // Construye las alertas. Todo lo que aquí se marca son situaciones que un revisor debería
    // ver; ninguna bloquea ni cambia un dato.
    private static List<AlertaNomina> Alertas(
        List<Fila> delAnio, List<Fila> todos, HashSet<Guid> sustituidos)
    {
        // Any severity other than the two named sorts after them, so "Info" and unknown values
        // share the last place.
        static int Orden(string g) => g switch { "Grave" => 0, "Advertencia" => 1, _ => 2 };

        static AlertaNomina Alerta(string regla, string gravedad, ReciboNomina r, string detalle) =>
            new(regla, gravedad, r.Uuid, r.RfcEmpleado, r.NombreEmpleado, r.FechaPago, detalle);
        static string Periodo(ReciboNomina r) => r.FechaInicialPago is { } a && r.FechaFinalPago is { } b
            ? $"{a:dd/MM/yyyy} a {b:dd/MM/yyyy}" : "sin periodo";

        var lista = new List<AlertaNomina>();
        // This uses all rows, not only the year's, so a replacement or duplicate can come from
        // another year. Null period dates group together.
        var porClave = todos.Where(f => !f.Cancelado && f.R.TipoNomina == "O")
            .GroupBy(f => (f.R.RfcEmpleado, f.R.FechaInicialPago, f.R.FechaFinalPago))
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var fila in delAnio)
        {
            var r = fila.R;
            if (fila.Cancelado)
            {
                // porClave holds only active ordinary receipts, so any match counts as a
                // replacement.
                var hayOtro = porClave.TryGetValue((r.RfcEmpleado, r.FechaInicialPago, r.FechaFinalPago), out var o) && o.Count > 0;
                // Non-ordinary receipts count as replaced only through sustituidos.
                if (!sustituidos.Contains(r.Uuid) && !(r.TipoNomina == "O" && hayOtro))
                    lista.Add(Alerta("CanceladoSinSustituir", "Advertencia", r,
                        $"Recibo cancelado ({Periodo(r)}, neto {r.Neto:N2}) sin otro vigente que lo sustituya."));
                // Cancelled receipts skip every other rule.
                continue;
            }

            // Un recibo timbrado varios días después de la fecha de pago. La regla solo avisa
            // por encima de una referencia conservadora: no es un incumplimiento, es algo que
            // se debe revisar.
            if (fila.FechaTimbrado.Date > (r.FechaPago ?? fila.FechaTimbrado.Date).AddDays(DiasToleranciaTimbrado))
                lista.Add(Alerta("TimbradoTardio", "Advertencia", r,
                    $"Se timbró el {fila.FechaTimbrado:dd/MM/yyyy}, {(fila.FechaTimbrado.Date - r.FechaPago!.Value).Days} " +
                    $"días después de la fecha de pago ({r.FechaPago:dd/MM/yyyy}). Revisa el plazo que te aplica."));

            // Un recibo ordinario sin ISR retenido ni subsidio, cuyo gravado llevado a un mes
            // supera la referencia, es la primera cifra a comprobar.
            if (r.TipoNomina == "O" && r.IsrRetenido == 0 && r.SubsidioCausado == 0
                && r.NumDiasPagados > 0 && r.TotalGravado / r.NumDiasPagados * 30.4m > GravadoMensualRevisarIsr)
                lista.Add(Alerta("IsrEnCero", "Advertencia", r,
                    $"Sin ISR retenido ni subsidio con {r.TotalGravado:N2} gravados en {r.NumDiasPagados:0.##} días " +
                    $"(≈ {r.TotalGravado / r.NumDiasPagados * 30.4m:N0} al mes)."));

            if (r.TotalSeparacionIndemnizacion > 0)
                lista.Add(Alerta("Finiquito", "Info", r,
                    $"Pago por separación o indemnización de {r.TotalSeparacionIndemnizacion:N2}."));

            // Los asimilados a salarios no cotizan, así que no tienen NSS: que se marque solo
            // cuando el régimen sí lo exige, en sueldos y salarios.
            if (r.TipoRegimen == "02" && r.NumSeguridadSocial is null)
                lista.Add(Alerta("SinNss", "Info", r,
                    "Régimen de sueldos y salarios sin número de seguro social."));
        }

        // Recibos ordinarios repetidos en el mismo periodo: el mismo empleado, con sus mismas
        // fechas de inicio y fin, del que hay más de uno VIGENTE. Los cancelados no cuentan:
        // cancelar y volver a timbrar con el mismo periodo es habitual. Si de alguno no se sabe
        // el estatus, solo es un posible duplicado. La comparación de fechas se hace sobre el
        // campo crudo, no sobre Fecha(), que cae de vuelta a la fecha de timbrado cuando
        // FechaPago viene nulo y haría casar periodos distintos.
        foreach (var grupo in porClave.Where(p => p.Value.Count > 1).Select(p => p.Value))
        {
            // A single row with unknown status lowers the whole group to a possible duplicate.
            var sinCruce = grupo.Count(f => f.SinEstatus);
            // Alerts go only to receipts within the year, even when the group includes rows from
            // other years.
            foreach (var r in grupo.Select(f => f.R).Where(r => delAnio.Any(f => f.R.Uuid == r.Uuid)))
                lista.Add(sinCruce == 0
                    ? Alerta("DuplicadoEnPeriodo", "Grave", r,
                        $"El empleado tiene {grupo.Count} recibos ordinarios vigentes del periodo {Periodo(r)}.")
                    : Alerta("PosibleDuplicado", "Advertencia", r,
                        $"El empleado tiene {grupo.Count} recibos ordinarios del periodo {Periodo(r)} y de {sinCruce} " +
                        "no se sabe si están cancelados. Si se cancelaron y se volvieron a timbrar es normal: " +
                        "actualiza el estatus en el SAT para confirmarlo."));
        }

        // In the descending sort, a null FechaPago goes after every real date.
        return lista.OrderBy(a => Orden(a.Gravedad)).ThenByDescending(a => a.FechaPago).ThenBy(a => a.Empleado).ToList();
    }
}
