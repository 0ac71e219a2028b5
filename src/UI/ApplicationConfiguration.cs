/*
 * Applies the WinForms visual-style and text-rendering defaults before any form is created.
 */
namespace IxvaLio.UI;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
