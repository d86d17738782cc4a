using LicenseCore;
using LicenseCore.Online;

namespace UI.Forms;

/// <summary>
/// Acciones sobre la licencia que están disponibles SIN tener que activar nada
/// (vencida, suspendida, bloqueada, gracia terminada, o aún sin activar). Sirven
/// para que quien pierde el acceso pueda recuperarlo en vez de quedarse sin nada
/// que hacer más que mirar.
/// </summary>
public static class AccionesLicencia
{
    /// <summary>
    /// "Cambiar de equipo": libera esta terminal de la serie actual (sin importar cuántos
    /// equipos lleve activados) para poder volver a activarla aquí o en otro equipo.
    /// Tiene un máximo de cambios por año.
    /// </summary>
    public static async Task CambiarDeEquipoAsync(IWin32Window owner)
    {
        var confirmar = MessageBox.Show(owner,
            "Esto libera SOLO esta terminal de la licencia (los demás equipos activados, si hay, " +
            "siguen igual) para poder activarla en otro equipo (o de nuevo aquí). " +
            "Tienes un máximo de 3 cambios de equipo por año.\n\n¿Continuar?",
            "Cambiar de equipo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer but Yes cancels before the license lookup or the release call.
        if (confirmar != DialogResult.Yes) return;

        var serie = LicenseManager.SerieActual();
        // A null series means nothing is activated here, so there is nothing to release.
        if (serie == null)
        {
            MessageBox.Show(owner, "No hay ninguna licencia activada en este equipo.", "Cambiar de equipo",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var (ok, error) = await ValidadorEnLinea.LiberarEquipoAsync(serie);
        if (!ok)
        {
            // The error text may be null, so a generic message stands in. On failure the program
            // stays open.
            MessageBox.Show(owner, error ?? "No se pudo liberar el equipo.", "Cambiar de equipo",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(owner,
            "Listo. Ya puedes activar esta licencia en el equipo nuevo. El programa se va a cerrar en este equipo.",
            "Cambiar de equipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The program closes only after a confirmed release, because this terminal is no longer
        // part of the license.
        FormPrincipal.SalirCuandoTermine();
    }
}
