// Lo que .NET Framework 4.8 no trae y los archivos usan (en .NET moderno viene de fábrica).
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Core
{
    internal static class Compatibilidad
    {
        /// <summary>Suelta todas las entidades que el contexto sigue.</summary>
        public static void Clear(this ChangeTracker seguidas)
        {
            foreach (var e in seguidas.Entries().ToList()) e.State = EntityState.Detached;
        }

        /// <summary>Borra de inmediato las filas de la consulta, por medio del contexto.</summary>
        public static int ExecuteDelete<T>(this IQueryable<T> consulta, DbContext db) where T : class
        {
            var filas = consulta.ToList();
            db.RemoveRange(filas);
            db.SaveChanges();
            return filas.Count;
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var derivador = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return derivador.GetBytes(outputLength);
            }
        }

        extension(TimeSpan)
        {
            public static TimeSpan operator /(TimeSpan lapso, int divisor) => TimeSpan.FromTicks(lapso.Ticks / divisor);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>El corte de arreglos a[x..y].</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (inicio, largo) = range.GetOffsetAndLength(array.Length);
            var r = new T[largo];
            Array.Copy(array, inicio, r, 0, largo);
            return r;
        }
    }

    /// <summary>
    /// Mono no tiene Kernel32: el proveedor de páginas de código que registran LectorCfdi y la Lista 69-B
    /// busca ahí la página del sistema (la 0) y revienta, y NPOI la pide al guardar un .xlsx. Bajo Mono se
    /// registra antes éste, que la contesta con la de Mono; en Windows no se registra.
    /// </summary>
    internal sealed class PaginaDelSistema : EncodingProvider
    {
        [ModuleInitializer]
        internal static void Registrar()
        {
            if (Type.GetType("Mono.Runtime") is not null) Encoding.RegisterProvider(new PaginaDelSistema());
        }

        public override Encoding? GetEncoding(int codepage) => codepage == 0 ? Encoding.Default : null;

        public override Encoding? GetEncoding(string name) => null;
    }
}
