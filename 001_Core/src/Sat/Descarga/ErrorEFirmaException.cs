using System;

namespace Core.Sat.Descarga
{
    /// <summary>
    /// Error con un mensaje que ya viene redactado para el usuario (e.firma, conexión,
    /// credenciales, tienda cerrada). La pantalla lo muestra tal cual, mientras que un
    /// error cualquiera -que puede traer rutas o textos del sitio del SAT- se resume en
    /// uno genérico.
    /// </summary>
    public sealed class ErrorEFirmaException : InvalidOperationException
    {
        /// <summary>
        /// It derives from InvalidOperationException, so catch blocks for that type also catch this
        /// one.
        /// </summary>
        public ErrorEFirmaException(string mensaje) : base(mensaje) { }
    }
}
