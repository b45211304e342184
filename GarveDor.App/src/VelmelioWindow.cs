/*
 * Hosts a fixed-width, frameless WebView2 window that can only be resized vertically, for an app
 * page on two allowed hosts, and keeps the app alive in the system tray instead of closing. The
 * constructor works out the profile folder, DPI scale and saved height, then builds the web view,
 * window buttons, resize grips, tray menu and cross-process signal listeners. The web view is set
 * up once the form is first shown, and page messages can start a window drag. Hiding to the tray
 * saves the height, mutes and suspends the page, and showing it again resumes it. A visibility
 * counter keeps a slow suspend from undoing a show that happened in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class VelmelioWindow : Form
{
    /// <summary>
    /// Start page; it must also pass AppPage, or messages from it are ignored.
    /// </summary>
    private const string Home = "https://tv-site-intl.example/app";
    /// <summary>
    /// Device pixels per DIP, where 96 DPI gives 1.0; width and height limits are kept in device
    /// pixels from this value.
    /// </summary>
    private double scale = 1.0;
    private int fixedWidth = 456;
    private int minHeight = 480;
    private int maxHeight = 1600;
    private readonly bool qa;
    private readonly string profile;
    private readonly string heightFile;
    private readonly WebView2 web;
    private readonly Button minimize;
    private readonly Button close;
    private readonly Panel grip;
    private readonly Panel topGrip;
    private System.Windows.Forms.Timer? lifetime;
    private readonly bool testMode;
    private readonly NotifyIcon tray;
    private readonly List<EventWaitHandle> signals = new();
    private readonly List<RegisteredWaitHandle> waits = new();
    private bool exiting;
    private bool audioWasMuted;
    private bool mutedForTray;
    /// <summary>
    /// Counts each hide and show, so that a HideToTray whose suspend finishes late can tell the
    /// window was shown again in the meantime.
    /// </summary>
    private int visibilityEpoch;

    internal VelmelioWindow(bool qaMode, bool selfTest = false)
    {
        qa = qaMode;
        testMode = selfTest;
        // The default profile root is under LocalApplicationData, but an executable in
        // X\Releases\<folder>\ uses X as the root instead.
        string product = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveDor", "Desktop");
        DirectoryInfo location = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
        if (location.Parent != null && location.Parent.Name == "Releases" && location.Parent.Parent != null)
        {
            product = location.Parent.Parent.FullName;
        }
        // QA runs keep their profile next to the executable, so they never share browser data or
        // saved height with a normal install.
        profile = qa
            ? Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "qa-profile")
            : Path.Combine(product, "Profile");
        heightFile = Path.Combine(profile, "window-height.txt");
        // For example, a system DPI of 144 gives a scale of 1.5. Systems without this export fall
        // back to 1.0.
        try { scale = GetDpiForSystem() / 96.0; }
        catch (EntryPointNotFoundException) { scale = 1.0; }
        fixedWidth = Px(456);
        minHeight = Px(480);
        maxHeight = Px(1600);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        Text = qa ? "보삼티비 · 실행 검수" : "보삼티비";
        AccessibleName = Text;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = true;
        MinimumSize = new Size(fixedWidth, minHeight);
        MaximumSize = new Size(fixedWidth, maxHeight);
        // The saved height is stored in DIPs and clamped to 480..1600 before scaling, so a
        // hand-edited value of 3000 opens at Px(1600).
        int initialHeight = 664;
        if (!qa)
        {
            try
            {
                if (int.TryParse(File.ReadAllText(heightFile), out int stored))
                {
                    initialHeight = Math.Max(480, Math.Min(1600, stored));
                }
            }
            catch (IOException) { }
        }
        // Only the height is taken from here; SetBoundsCore forces the width to fixedWidth anyway.
        ClientSize = new Size(fixedWidth, Px(initialHeight));
        BackColor = Color.FromArgb(249, 247, 253);
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        web = new WebView2();
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        // Both window buttons hide to the tray. Quitting is only possible from the tray menu, a
        // Quit signal, or the QA timer.
        minimize = WindowButton("−", "트레이로 최소화");
        minimize.Click += (_, _) => HideToTray();
        close = WindowButton("×", "트레이로 닫기");
        close.Click += (_, _) => HideToTray();
        Controls.Add(minimize);
        Controls.Add(close);
        grip = new Panel();
        grip.BackColor = BackColor;
        grip.Cursor = Cursors.SizeNS;
        grip.AccessibleName = "창 세로 크기 조절";
        // Passes the Win32 hit-test code HTBOTTOM, so the system runs a native bottom-edge resize.
        grip.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) MoveOrResize(15); };
        Controls.Add(grip);
        topGrip = new Panel();
        topGrip.BackColor = Color.White;
        topGrip.Cursor = Cursors.SizeNS;
        topGrip.AccessibleName = "창 위쪽 세로 크기 조절";
        // Passes HTTOP, for a native top-edge resize.
        topGrip.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) MoveOrResize(12); };
        Controls.Add(topGrip);

        ContextMenuStrip menu = new();
        menu.Items.Add("열기", null, (_, _) => ShowFromTray());
        menu.Items.Add("업데이트 확인", null, (_, _) => RunUpdater("--check-only"));
        menu.Items.Add("업데이트 후 다시 시작", null, (_, _) => RunUpdater("--restart"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitApp());
        tray = new NotifyIcon();
        tray.Icon = Icon ?? SystemIcons.Application;
        tray.Text = "보삼티비";
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => ShowFromTray();
        // In self-test the icon stays hidden and no signals are registered, and VerifyContract
        // depends on the icon being hidden.
        tray.Visible = !testMode;
        if (!testMode)
        {
            // Other processes wake this window by setting named events. For example, a second
            // launch can set "Show", and an updater can report its result through the Update
            // events.
            RegisterSignal("Show", ShowFromTray);
            RegisterSignal("Quit", ExitApp);
            RegisterSignal("UpdateReady", () => tray.ShowBalloonTip(2500, "보삼티비", "새 버전 준비됨 · 다시 시작하면 적용돼요.", ToolTipIcon.Info));
            RegisterSignal("UpdateCurrent", () => tray.ShowBalloonTip(2000, "보삼티비", "최신 버전이에요.", ToolTipIcon.Info));
            RegisterSignal("UpdateUnavailable", () => tray.ShowBalloonTip(2000, "보삼티비", "업데이트에 연결하지 못했어요.", ToolTipIcon.Info));
        }
        SizeChanged += (_, _) => LayoutWindowButtons();
        // Height is saved when a drag-resize ends, not on every size change.
        ResizeEnd += (_, _) => SaveHeight();
        Shown += async (_, _) =>
        {
            int corner = 2;
            // Attribute 33 is DWMWA_WINDOW_CORNER_PREFERENCE and value 2 asks for rounded corners.
            // The returned code is ignored, so systems without the feature keep square corners.
            try { DwmSetWindowAttribute(Handle, 33, ref corner, 4); }
            catch (EntryPointNotFoundException) { }
            await InitializeWeb();
        };

        // QA windows quit themselves after 900000 ms, which is 15 minutes.
        if (qa && !testMode)
        {
            lifetime = new System.Windows.Forms.Timer();
            lifetime.Interval = 900000;
            lifetime.Tick += (_, _) => ExitApp();
            lifetime.Start();
        }
        LayoutWindowButtons();
    }

    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int length);

    /// <summary>
    /// Converts DIPs to device pixels, rounding to nearest. For example, at scale 1.5, Px(456) is
    /// 684.
    /// </summary>
    private int Px(int dip) => (int)Math.Round(dip * scale);

    private Button WindowButton(string text, string label)
    {
        return new Button
        {
            Text = text,
            AccessibleName = label,
            TabStop = false,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = Color.White,
            ForeColor = Color.FromArgb(133, 119, 151),
            Font = new Font("Segoe UI", 11),
            Cursor = Cursors.Hand
        };
    }

    private void LayoutWindowButtons()
    {
        // Returns until all four controls exist.
        if (minimize == null || close == null || grip == null || topGrip == null) return;
        int size = Px(28);
        minimize.SetBounds(ClientSize.Width - size * 2, 0, size, size);
        close.SetBounds(ClientSize.Width - size, 0, size, size);
        grip.SetBounds(0, ClientSize.Height - Px(5), ClientSize.Width, Px(5));
        // The top grip stops short of the two buttons so they stay clickable. The BringToFront
        // calls lift all four above the docked web view.
        topGrip.SetBounds(0, 0, ClientSize.Width - size * 2, Px(5));
        topGrip.BringToFront();
        minimize.BringToFront();
        close.BringToFront();
        grip.BringToFront();
    }

    private void MoveOrResize(int hit)
    {
        // Releasing the mouse capture and sending WM_NCLBUTTONDOWN with a hit-test code lets
        // Windows run its own move or resize loop, as if the user had pressed that part of a
        // normal frame.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, new IntPtr(hit), IntPtr.Zero);
    }

    private void RegisterSignal(string name, Action action)
    {
        // The event name gets a QA infix, so QA and normal instances never trigger each other.
        // Auto-reset means each Set wakes one callback.
        EventWaitHandle signal = new(false, EventResetMode.AutoReset, @"Local\GarveDor.Desktop." + (qa ? "QA" : "") + name);
        signals.Add(signal);
        // executeOnlyOnce is false, so the wait stays armed after every signal. The callback runs
        // on a pool thread and hands the action to the UI thread with BeginInvoke. It is dropped
        // if the form is gone, and the exception from a handle destroyed in between is swallowed.
        waits.Add(ThreadPool.RegisterWaitForSingleObject(signal, (_, _) =>
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { }
        }, null, Timeout.Infinite, false));
    }

    private async void HideToTray()
    {
        if (testMode || exiting) return;
        SaveHeight();
        // Read after the await: if ShowFromTray ran while TrySuspendAsync was pending, the epochs
        // differ and the now-visible page is resumed again.
        int epoch = ++visibilityEpoch;
        Hide();
        web.Visible = false;
        try
        {
            if (web.CoreWebView2 != null)
            {
                // The user's own mute state is recorded only on the first hide, so hiding twice
                // does not store the forced mute as the user's choice.
                if (!mutedForTray) { audioWasMuted = web.CoreWebView2.IsMuted; mutedForTray = true; }
                web.CoreWebView2.IsMuted = true;
                await web.CoreWebView2.TrySuspendAsync();
                if (epoch != visibilityEpoch && Visible) web.CoreWebView2.Resume();
            }
        }
        catch (InvalidOperationException) { }
    }

    private void ShowFromTray()
    {
        if (exiting || IsDisposed) return;
        visibilityEpoch++;
        try
        {
            if (web.CoreWebView2 != null)
            {
                web.CoreWebView2.Resume();
                // The recorded mute state is put back only if a hide set it.
                if (mutedForTray) { web.CoreWebView2.IsMuted = audioWasMuted; mutedForTray = false; }
            }
        }
        catch (InvalidOperationException) { }
        web.Visible = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        // Set before Close so that OnFormClosing lets this close go through instead of turning it
        // into a hide.
        exiting = true;
        tray.Visible = false;
        Close();
    }

    private void RunUpdater(string arguments)
    {
        // The updater is expected next to this executable. If it is missing, the menu item does
        // nothing.
        string updater = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "GarveDor.Updater.exe");
        if (File.Exists(updater))
        {
            Process.Start(new ProcessStartInfo(updater, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(updater),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close, such as Alt+F4 or closing from the taskbar, becomes a hide unless ExitApp
        // set exiting or the window is in self-test. Closes for other reasons, such as system
        // shutdown, go through.
        if (!exiting && !testMode && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
        }
        base.OnFormClosing(e);
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // Every bounds change, including ones from the system, keeps the fixed width and clamps
        // the height. For example, at scale 1.0 a height of 200 becomes 480.
        if (fixedWidth > 0) width = fixedWidth;
        if (minHeight > 0) height = Math.Max(minHeight, Math.Min(maxHeight, height));
        base.SetBoundsCore(x, y, width, height, specified);
    }
    protected override void WndProc(ref Message message)
    {
        // Swallows WM_NCLBUTTONDBLCLK, so a double-click on the drag area does not maximize or
        // restore the window.
        if (message.Msg == 0xA3) { message.Result = IntPtr.Zero; return; }
        // WM_DPICHANGED: the low word of wParam is the new DPI. The current height is converted to
        // DIPs first so that it survives the scale change. For example, 996 px at 1.5 is 664 DIP,
        // which at DPI 120 (scale 1.25) becomes 830 px.
        if (message.Msg == 0x02E0)
        {
            double currentDip = ClientSize.Height / scale;
            scale = (message.WParam.ToInt64() & 0xffffL) / 96.0;
            fixedWidth = Px(456);
            minHeight = Px(480);
            maxHeight = Px(1600);
            MinimumSize = new Size(fixedWidth, minHeight);
            MaximumSize = new Size(fixedWidth, maxHeight);
            // The system's suggested rectangle is applied first, then the size is overridden with
            // the preserved DIP height.
            base.WndProc(ref message);
            Size = new Size(fixedWidth, Px((int)Math.Round(currentDip)));
            LayoutWindowButtons();
            return;
        }
        base.WndProc(ref message);
    }

    private static bool AppPage(string address)
    {
        Uri? uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort
            && (uri.Host == "tv-site.example" || uri.Host == "tv-site-intl.example") && uri.AbsolutePath == "/app";
    }

    private async Task InitializeWeb()
    {
        try
        {
            Directory.CreateDirectory(profile);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.ZoomFactor = 1.0;
            using Stream script = Assembly.GetExecutingAssembly().GetManifestResourceStream("velmelio.bootstrap")!;
            using StreamReader reader = new(script);
            // The embedded script is registered before the first navigation, so it runs in every
            // document the page loads.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(reader.ReadToEnd());
            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                if (!AppPage(e.Source)) return;
                try
                {
                    // Accepted messages are exactly two-key JSON objects, with type
                    // "velmelio-window" and an action. Only the action "drag" does anything: it
                    // starts a window move as if on a caption. Malformed input from the serializer
                    // is swallowed.
                    if (!(new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) is Dictionary<string, object?> message)
                        || message.Count != 2 || !message.ContainsKey("type") || !message.ContainsKey("action")
                        || message["type"] as string != "velmelio-window") return;
                    if (message["action"] as string == "drag") MoveOrResize(2);
                }
                catch (ArgumentException) { }
            };
            web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // No popup window is ever opened. A user-initiated http or https link goes to the
                // default browser instead, and anything else is dropped.
                e.Handled = true;
                Uri? uri;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                Uri? uri;
                // Any in-view navigation that is not https is cancelled, whatever its host.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https") e.Cancel = true;
            };
            web.Source = new Uri(Home);
        }
        catch (Exception e)
        {
            Directory.CreateDirectory(profile);
            // Records only the exception type name and HResult, then points the user to the
            // WebView2 runtime.
            File.WriteAllText(Path.Combine(profile, "startup-error.txt"), e.GetType().Name + " " + e.HResult);
            MessageBox.Show(this, "앱을 열지 못했어요. Microsoft Edge WebView2가 설치되어 있는지 확인해 주세요.", "보삼티비",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void SaveHeight()
    {
        if (qa) return;
        try
        {
            Directory.CreateDirectory(profile);
            // Stored in DIPs and clamped to 480..1600, matching how the constructor reads it back.
            // For example, 996 px at scale 1.5 saves "664".
            File.WriteAllText(heightFile, Math.Max(480, Math.Min(1600, (int)Math.Round(ClientSize.Height / scale))).ToString());
        }
        catch (IOException) { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        SaveHeight();
        lifetime?.Dispose();
        // The waits are unregistered before their events are disposed, so no pool callback fires
        // on a disposed handle.
        foreach (RegisteredWaitHandle wait in waits) wait.Unregister(null);
        foreach (EventWaitHandle signal in signals) signal.Dispose();
        tray.Visible = false;
        tray.ContextMenuStrip!.Dispose();
        tray.Dispose();
        web.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Self-test that drives SetBounds through normal, too-small and too-large sizes and checks the
    /// clamping. It then checks the frame, edge grips and tray menu, and throws an exception named
    /// after the first check that fails. It expects the hidden tray icon that only selfTest gives.
    /// </summary>
    internal void VerifyContract()
    {
        SetBounds(0, 0, Px(900), Px(700));
        // With no border, the outer Height equals the client height, so it can be compared
        // directly with Px values.
        if (Width != fixedWidth || Height != Px(700)) throw new Exception("width-lock");
        SetBounds(0, 0, Px(200), Px(200));
        if (Width != fixedWidth || Height != minHeight) throw new Exception("minimum-height");
        SetBounds(0, 0, Px(1000), Px(2000));
        if (Width != fixedWidth || Height != maxHeight) throw new Exception("maximum-height");
        if (FormBorderStyle != FormBorderStyle.None || MaximizeBox || MinimumSize.Width != MaximumSize.Width) throw new Exception("window-frame");
        if (topGrip.Top != 0 || topGrip.Height != Px(5) || grip.Bottom != ClientSize.Height
            || topGrip.Cursor != Cursors.SizeNS || grip.Cursor != Cursors.SizeNS) throw new Exception("vertical-edges");
        // The tray menu must have five items, with the exit item last.
        if (tray.Visible || tray.ContextMenuStrip!.Items.Count != 5
            || tray.ContextMenuStrip.Items[4].Text != "종료") throw new Exception("tray-contract");
        // The written contract records the limits in DIPs together with the current scale. It is
        // saved as native-contract.json next to the executable.
        string contract = new JavaScriptSerializer().Serialize(new {
            consecutive = 6, width = 456, minHeight = 480, maxHeight = 1600, widthResizable = false,
            verticalEdges = new[] { "top", "bottom" }, exitOnlyInTray = true, dpi = scale,
            deviceScaleReset = false, frameVisible = false
        });
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "native-contract.json"), contract);
    }
}
