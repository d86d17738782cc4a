/*
 * Gives the UI two read-only retention calls: a query by side and fiscal year, and opening a
 * record's original XML in Notepad. Both run inside Puente.EjecutarAsync, which applies the lock
 * checks and returns JSON, and both demand the full scope first.
 */
using System.Runtime.InteropServices;
using Core.Empresas;
using Core.Retenciones;

namespace UI.Bridge;

/// <summary>
/// Consulta de retenciones y percepciones. Solo lee, y solo para el perfil que lo ve todo.
/// </summary>
[ComVisible(true)]
public class RetencionesBridge
{
    public Task<string> Consultar(bool emitido, string ejercicio)
    {
        return Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirTotal();
            var empresa = ContextoUI.RequerirEmpresa();
            // Empty or non-numeric text becomes null, passed on as no year; "2024" gives 2024.
            var ej = int.TryParse(ejercicio, out var n) ? n : (int?)null;
            return await Task.Run(() => ServicioRetenciones.Consultar(empresa.BaseDatos, emitido, ej));
        });
    }

    public Task<string> VerXml(string uuid)
    {
        return Puente.EjecutarAsync(async () =>
        {
            Permisos.RequerirTotal();
            var empresa = ContextoUI.RequerirEmpresa();
            // A malformed uuid throws here and reaches the UI as an error response.
            var id = Guid.Parse(uuid);

            var xml = await Task.Run(() => ServicioRetenciones.XmlOriginal(empresa.BaseDatos, id));
            var ruta = await ArchivosTemporales.XmlParaVer(id, xml);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{ruta}\"") { UseShellExecute = true });
            return null;
        });
    }
}
