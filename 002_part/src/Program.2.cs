using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] arguments)
    {
        bool selfTest = false;
        foreach (string argument in arguments)
        {
            // The flag is read again when the window is built, so here it is only skipped.
            if (argument == "--qa") continue;
            if (argument == "--self-test") { selfTest = true; continue; }
            // Any unknown argument ends the process before a window or tray icon is created.
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using VelmelioWindow window = new(Array.Exists(arguments, value => value == "--qa"), selfTest);
        if (selfTest) { window.VerifyContract(); return; }
        Application.Run(window);
    }
}
