namespace Core.Consultas;

/// <summary>El estado de una factura de un tercero, lo que el catálogo de terceros suma de ella.</summary>
public sealed record SaldoTercero(string Estado, string Moneda, decimal Saldo, decimal IvaPendiente, bool ComplementoVencido);
