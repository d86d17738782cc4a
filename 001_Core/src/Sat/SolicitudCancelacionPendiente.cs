using System;

namespace Core.Sat;

/// <summary>
/// Cancelacion solicitada por un proveedor que el cliente aun
/// no responde y que debe atenderse antes del plazo indicado.
/// </summary>
public sealed record SolicitudCancelacionPendiente(
    Guid Uuid,
    string Serie,
    string Folio,
    DateTime Fecha,
    string RfcProveedor,
    string Proveedor,
    string Moneda,
    decimal Total,
    string Tipo,
    DateTime DetectadaEl,
    DateTime ResponderAntesDe);
