/*
 * Starts the app. A named mutex blocks a second copy, then the theme loads and a modal LoginForm
 * runs; the main window opens only if login returns OK.
 */
using IxvaLio.UI;

namespace IxvaLio;

static class Program
{
    /// <summary>应用程序的主入口点。</summary>
    [STAThread]
    static void Main()
    {
        // 单实例：发现已有实例就提示并退出。
        using var mutex = new Mutex(true, @"IxvaLio.SingleInstance", out bool fresh);
        // fresh is false when another process already owns the named mutex, so this copy shows a
        // notice and exits.
        if (!fresh)
        {
            MessageBox.Show("微维 PC 版已经在运行中。", "微维", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        Theme.Load();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (new LoginForm().ShowDialog() != DialogResult.OK) return;
        Application.Run(new MainForm());
    }
}
