namespace Core.Sat.Descarga;

/// <summary>Otra computadora está bajando del SAT para esta misma empresa al mismo tiempo.
/// Metadata y XML se disputan la lista del SAT de la empresa (dos letreros → el SAT mete 300
/// y regresa 5002); la segunda en llegar avisa y vuelve a intentar en un rato.</summary>
public sealed class DescargaOcupadaException()
    : InvalidOperationException("Ya se está descargando del SAT para esta empresa desde otra computadora. Intenta en unos minutos.");
