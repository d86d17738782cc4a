namespace Core.Consultas;

/// <summary>Cruce de una lista de RFCs contra el catálogo local 69-B, con los CFDIs ya
/// emitidos a cada uno (totalizados por moneda).</summary>
public sealed record Relacionado69B(
    string Rfc, string Nombre, string Situacion, bool Riesgo,
    int Cfdi, List<TotalMoneda> Facturado, DateTime Desde, DateTime Hasta);
