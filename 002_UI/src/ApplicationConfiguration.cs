/*
 * Turns on visual styles and default text rendering before any window exists.
 */
using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
