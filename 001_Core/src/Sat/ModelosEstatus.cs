/*
 * Declares two immutable records: a tally of status lookup progress and the fields of one status
 * result.
 */
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore;

namespace Core.Sat;

public sealed record AvanceEstatus(int Consultados, int Total, int Cancelados, int Errores);

public sealed record ResultadoEstatus(string? Estado, string? CodigoEstatus, string? EsCancelable,
    string? EstatusCancelacion, string? ValidacionEfos);
