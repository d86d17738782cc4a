/*
 * Keeps one e.firma per RFC (certificate, key and password) encrypted with Windows DPAPI, either
 * in the user's data folder or in the machine-wide one. Guardar opens the pair with EFirma.Abrir,
 * checks that its RFC matches the company, and packs the three values with BinaryWriter. It then
 * encrypts them with the fixed entropy and the scope's protection, writes the file and removes any
 * copy in the other scope. Abrir tries the user copy before the machine one, and AbrirDe unpacks
 * in the same order Guardar writes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Core.Storage;

namespace Core.Sat.Descarga
{
    /// <summary>E.firmas guardadas con DPAPI (cifradas con la sesión de Windows del usuario o del equipo).</summary>
    public static class AlmacenEFirma
    {
        /// <summary>
        /// The file name is the upper-cased RFC plus ".dat", so "abc" and "ABC" share one file;
        /// only the base folder changes with the scope.
        /// </summary>
        static string Ruta(string rfc, AlcanceEFirma alcance = AlcanceEFirma.Usuario) =>
            Path.Combine(alcance == AlcanceEFirma.Usuario ? CarpetasApp.Datos : CarpetasApp.DatosEquipo,
                "EFirma", rfc.ToUpperInvariant() + ".dat");

        /// <summary>
        /// The scope used in Protect must match the one in Unprotect, so a CurrentUser file cannot
        /// be read from another Windows session.
        /// </summary>
        static DataProtectionScope Ambito(AlcanceEFirma alcance) =>
            alcance == AlcanceEFirma.Usuario ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;

        /// <summary>
        /// Both Protect and Unprotect receive this value; changing it leaves every saved file
        /// unreadable, and AbrirDe would return null for them.
        /// </summary>
        static readonly byte[] Entropia = Encoding.UTF8.GetBytes("AllaTix.XMLAuditorPro.EFirma.v1");

        public static InfoEFirma Guardar(string rfcEmpresa, byte[] cer, byte[] key, string contrasena,
            AlcanceEFirma alcance = AlcanceEFirma.Usuario)
        {
            // 1) Que sean válidos, del par, y de ESTA empresa.
            using var ef = EFirma.Abrir(cer, key, contrasena, null, true);
            if (!ef.Rfc.Equals(rfcEmpresa, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Esa e.firma es del RFC {ef.Rfc} y la empresa es {rfcEmpresa.ToUpperInvariant()}. Usa la e.firma de la empresa.");

            // 2) Empaquetar y cifrar.
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // Layout is an Int32 length then the bytes for cer, the same for key, then a
                // length-prefixed UTF-8 string; AbrirDe reads it back in exactly this order.
                w.Write(cer.Length); w.Write(cer);
                w.Write(key.Length); w.Write(key);
                w.Write(contrasena);
            }
            var cifrado = ProtectedData.Protect(ms.ToArray(), Entropia, Ambito(alcance));

            var ruta = Ruta(rfcEmpresa, alcance);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                File.WriteAllBytes(ruta, cifrado);
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "No hay permiso para guardarla para todo el equipo. Pídele a TI que reinstale el programa " +
                    "(deja esa carpeta lista) o guárdala solo para tu usuario.");
            }

            // Si estaba en el otro lado, sale para no quedar dos copias y confusión al leer.
            var otra = Ruta(rfcEmpresa, alcance == AlcanceEFirma.Usuario ? AlcanceEFirma.Equipo : AlcanceEFirma.Usuario);
            // Removing the other copy is best effort: without permission it stays, though Abrir
            // still prefers the user copy.
            try { if (File.Exists(otra)) File.Delete(otra); } catch (UnauthorizedAccessException) { }

            // Info runs before the using disposes ef.
            return Info(ef, alcance);
        }

        public static EFirma Abrir(string rfcEmpresa) => Abrir(rfcEmpresa, out _);

        /// <summary>
        /// Busca primero la de este usuario y, si no hay, la del equipo.
        /// <b>Bajo este orden gana la del usuario</b>: si alguien guardó una propia,
        /// esa queda en uso por encima de la compartida.
        /// </summary>
        public static EFirma Abrir(string rfcEmpresa, out AlcanceEFirma alcance)
        {
            // When nothing is found, the caller gets null together with Usuario.
            alcance = AlcanceEFirma.Usuario;
            foreach (var a in new[] { AlcanceEFirma.Usuario, AlcanceEFirma.Equipo })
            {
                var ef = AbrirDe(rfcEmpresa, a);
                if (ef != null) { alcance = a; return ef; }
            }
            return null;
        }

        static EFirma AbrirDe(string rfcEmpresa, AlcanceEFirma alcance)
        {
            if (!File.Exists(Ruta(rfcEmpresa, alcance))) return null;
            try
            {
                // Decryption failing under another session, or a short or garbled file, falls into
                // the catches below and reads as no saved e.firma.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Ruta(rfcEmpresa, alcance)), Entropia, Ambito(alcance));
                using var r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
                var cer = r.ReadBytes(r.ReadInt32());
                var key = r.ReadBytes(r.ReadInt32());
                var pass = r.ReadString();
                return EFirma.Abrir(cer, key, pass, null, false);
            }
            catch (CryptographicException) { return null; }   // protegido con otra sesión
            catch (InvalidOperationException) { return null; }
            catch (EndOfStreamException) { return null; }
        }

        public static InfoEFirma InfoGuardada(string rfcEmpresa)
        {
            // The opened e.firma is disposed once its data has been copied into the record.
            using var ef = Abrir(rfcEmpresa, out var alcance);
            return ef == null ? null : Info(ef, alcance);
        }

        public static void Quitar(string rfcEmpresa)
        {
            // Only the first copy found is deleted (user before machine), then the method returns;
            // a second call removes the machine copy.
            foreach (var a in new[] { AlcanceEFirma.Usuario, AlcanceEFirma.Equipo })
                if (File.Exists(Ruta(rfcEmpresa, a)))
                {
                    try { File.Delete(Ruta(rfcEmpresa, a)); }
                    catch (UnauthorizedAccessException) { throw new InvalidOperationException("La e.firma está guardada para todo el equipo y no hay permiso para quitarla. Pídele a TI."); }
                    return;
                }
        }

        static InfoEFirma Info(EFirma e, AlcanceEFirma alcance = AlcanceEFirma.Usuario)
        {
            // Example: expiry 10.25 days ahead gives 10; 0.25 days past gives Floor(-0.25) = -1.
            var dias = (int)Math.Floor((e.VigenteHasta - DateTime.Now).TotalDays);
            return new InfoEFirma(e.Rfc, e.Nombre, e.VigenteHasta, dias, alcance);
        }
    }
}
