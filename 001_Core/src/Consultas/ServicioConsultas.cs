using Core.Storage.Empresa;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Core.Consultas
{
    /// <summary>
    /// Servicio de Consultas orientado al flujo del usuario: localizar una factura,
    /// ver qué se ha cobrado o pagado, e imprimir esas facturas en PDF.
    /// </summary>
    public static partial class ServicioConsultas
    {
        private const string ClaveSoloEjercicio = "Tablero.SoloEjercicioActual";
        public const int PagosParaSugerir = 3;

        /// <summary>
        /// Por defecto el Tablero muestra sólo el ejercicio al entrar (la consulta del
        /// histórico hay que pedirla). Se guarda como parámetro de la propia empresa.
        /// </summary>
        public static bool SoloEjercicioActual(string baseDatos)
        {
            using var ctx = EmpresaDbContext.Crear(baseDatos);
            // A missing parameter, or any value other than "0", reads as true, so the filter stays
            // on until it is explicitly saved as off.
            return !ctx.Parametros.AsNoTracking().Any(p => p.Clave == ClaveSoloEjercicio && p.Valor == "0");
        }

        public static void GuardarSoloEjercicioActual(string baseDatos, bool solo)
        {
            using var ctx = EmpresaDbContext.Crear(baseDatos);
            // Find searches by primary key. The first save creates the row and later saves only
            // overwrite its value.
            var p = ctx.Parametros.Find(ClaveSoloEjercicio);
            if (p == null) ctx.Parametros.Add(new ParametroEmpresa { Clave = ClaveSoloEjercicio, Valor = solo ? "1" : "0" });
            else p.Valor = solo ? "1" : "0";
            ctx.SaveChanges();
        }
    }
}
