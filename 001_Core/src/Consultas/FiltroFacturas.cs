using System;

namespace Core.Consultas;

// Filtros para el listado de facturas.
public sealed record FiltroFacturas(
    // true = emitidas (ventas), false = recibidas (gastos)
    bool Emitido = true,
    // null o "Todos" = sin filtro
    string? Estado = null,
    // RfcReceptor (si Emitido) o RfcEmisor (si no)
    string? Rfc = null,
    // true = solo facturas con ComplementoVencido=true
    bool SoloVencidas = false,
    // fragmento a buscar en Nombre, Rfc o Serie+Folio
    string? Texto = null,
    // filtra por Fecha de emision (de la factura, no del pago)
    DateTime? Desde = null,
    DateTime? Hasta = null,
    // Si es false (default), se ocultan filas con Estado="No aplica"
    bool IncluirNoAplica = false);
