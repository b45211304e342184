/*
 * Runs a self-test, or starts one window per mode after enabling DPI awareness and visual styles.
 * A named mutex marks the running instance, and a second launch signals that instance's named
 * event and exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static void Main(string[] args)
    {
        // Any argument other than the two known flags ends the program before setup, and no
        // arguments means normal mode.
        foreach (var argument in args) if (argument != "--qa" && argument != "--self-test") return;
        // Catching the missing entry point lets Windows versions without this function continue.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
        catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var isQa = Array.IndexOf(args, "--qa") >= 0;
        var isSelfTest = Array.IndexOf(args, "--self-test") >= 0;
        if (isSelfTest)
        {
            using (var window = new VelmelioWindow(true, true)) { window.VerifyContract(); }
            return;
        }
        bool created;
        // QA and normal modes use different names, so one of each can run together.
        using (var single = new Mutex(true, "Local\\GarveDor.Desktop." + (isQa ? "QAInstance" : "Instance"), out created))
        {
            if (!created)
            {
                try
                {
                    // If the event cannot be opened, the second launch simply exits.
                    using (var showEvent = EventWaitHandle.OpenExisting("Local\\GarveDor.Desktop." + (isQa ? "QAShow" : "Show"))) { showEvent.Set(); }
                }
                catch (WaitHandleCannotBeOpenedException) { }
                return;
            }
            try { using (var window = new VelmelioWindow(isQa, false)) { Application.Run(window); } }
            finally { single.ReleaseMutex(); }
        }
    }
}
