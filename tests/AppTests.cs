/*
 * Runs the built program as a separate mono process with its own HOME, or hosts its window on a
 * thread of the test process, and checks what each start leaves behind: the written contract, an
 * empty home after an unknown argument, the startup error file, the stored window height, and
 * hiding to the tray until the named Show and Quit signals arrive. xUnit builds a new instance for
 * each test, so each test gets its own home.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class AppTests
{
    private static readonly string App = Path.Combine(Host.Release, "GarveDor.App.exe");
    /// <summary>
    /// Created once per test instance, so no test sees another's profile or height file.
    /// </summary>
    private readonly string home = Host.Fresh();
    /// <summary>
    /// The same place Open passes as XDG_DATA_HOME plus the program's own folders, so files written
    /// by the window can be found here.
    /// </summary>
    private string Profile => Path.Combine(home, ".local", "share", "GarveDor", "Desktop", "Profile");

    [Fact]
    public void SelfTestWritesTheContractBesideTheProgram()
    {
        string contract = Path.Combine(Host.Release, "native-contract.json");
        // Deleted first, so the assertion below can only pass on a file this run wrote.
        File.Delete(contract);
        Assert.Equal(0, Host.Run(App, "--self-test", home));
        var values = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(contract));
        // JavaScriptSerializer returns whole numbers as boxed int, so they compare equal to these
        // int literals.
        Assert.Equal(new object[] { 456, 480, 1600 }, new[] { values["width"], values["minHeight"], values["maxHeight"] });
    }

    [Fact]
    public void AnUnknownArgumentEndsAtOnceWithoutAProfile()
    {
        Assert.Equal(0, Host.Run(App, "--qa --unknown", home));
        // Not even the profile folder may exist.
        Assert.Empty(Directory.GetFileSystemEntries(home));
    }

    [Fact]
    public void AStartWithoutTheWebViewRuntimeWritesOnlyTheErrorTypeAndHResult()
    {
        // Started rather than run, because this start may not end by itself; the finally kills it
        // either way.
        using var process = Host.Start(App, "", home);
        string error = Path.Combine(Profile, "startup-error.txt");
        // Waits for content, not mere existence, so a file that is created but not yet written is
        // not read.
        try { Assert.True(Host.Until(() => File.Exists(error) && new FileInfo(error).Length > 0)); }
        finally { if (!process.HasExited) process.Kill(); }
        // The whole file must be one exception type name, a space and a signed integer, such as
        // "IOException -5", with no message or stack trace.
        Assert.Matches(new Regex(@"^[A-Za-z]+Exception -?[0-9]+$"), File.ReadAllText(error));
    }

    // Hosts the window here, as Program does, so that its in-process Show and Quit signals can be
    // set; the WebView2 message that the start shows is closed first.
    private VelmelioWindow Open(out Thread thread)
    {
        // This variable is set for the whole test process, so the window created below finds its
        // profile under this test's home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        VelmelioWindow? window = null;
        // Application.Run returns only when the window closes, so the thread ending is what the
        // tests wait for with Join.
        thread = new Thread(() => { window = new VelmelioWindow(false); Application.Run(window); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(Host.Until(() => File.Exists(Path.Combine(Profile, "startup-error.txt"))));
        // The error file is written just before the message opens, so the message is waited for.
        Form? message = null;
        // Open forms are read on the window's thread through Invoke; the first form that is not
        // the window is the message.
        Assert.True(Host.Until(() => (message = On(window!, () => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window))) != null));
        On(window!, message!.Close);
        return window!;
    }

    /// <summary>
    /// Invoke runs the call on the window's thread and waits for it to finish, since controls may
    /// only be touched there.
    /// </summary>
    private static T On<T>(Control window, Func<T> action) => (T)window.Invoke(action);
    private static void On(Control window, Action action) => window.Invoke(action);
    /// <summary>
    /// Single throws when no button, or more than one, has this text.
    /// </summary>
    private static void Click(Form window, string text) => On(window, () => window.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick());
    private static void Signal(string name) { using var signal = EventWaitHandle.OpenExisting(@"Local\GarveDor.Desktop." + name); signal.Set(); }

    [Fact]
    public void TheStoredHeightIsClampedAtStartAndWrittenBackOnHideAndClose()
    {
        Directory.CreateDirectory(Profile);
        string height = Path.Combine(Profile, "window-height.txt");
        // Above the 1600 maximum that the contract test expects, so the start must clamp it.
        File.WriteAllText(height, "2000");
        VelmelioWindow window = Open(out Thread thread);
        Assert.Equal(new Size(456, 1600), On(window, () => window.ClientSize));
        On(window, () => window.ClientSize = new Size(456, 700));
        Click(window, "×");
        Assert.Equal("700", File.ReadAllText(height));
        On(window, () => window.ClientSize = new Size(456, 900));
        Signal("Quit");
        // Quit ends Application.Run, so the join succeeds only if the window really closed.
        Assert.True(thread.Join(30000));
        Assert.Equal("900", File.ReadAllText(height));
    }

    [Fact]
    public void MinimizeCloseAndAUserCloseHideToTheTrayUntilShowAndOnlyQuitCloses()
    {
        VelmelioWindow window = Open(out Thread thread);
        foreach (Action hide in new Action[] { () => Click(window, "−"), () => Click(window, "×"), () => On(window, window.Close) })
        {
            hide();
            // Hidden, not closed: neither visible nor disposed.
            Assert.False(On(window, () => window.Visible || window.IsDisposed));
            Signal("Show");
            // Polled, because the Show signal reaches the window asynchronously.
            Assert.True(Host.Until(() => On(window, () => window.Visible)));
        }
        Signal("Quit");
        Assert.True(thread.Join(30000));
        Assert.True(window.IsDisposed);
    }
}
