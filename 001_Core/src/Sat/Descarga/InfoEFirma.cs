using System;

namespace Core.Sat.Descarga
{
    /// <summary>Datos de una e.firma guardada: de quién es, hasta cuándo vale y dónde está.</summary>
    public sealed record InfoEFirma(string Rfc, string Nombre, DateTime VigenteHasta, int DiasParaVencer,
        AlcanceEFirma Alcance = AlcanceEFirma.Usuario);
}
