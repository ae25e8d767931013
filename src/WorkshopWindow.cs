/*
 * Hosts the portal in one WebView2 control inside a Windows Forms window, with a toolbar of
 * navigation buttons and a full-size overlay panel. The overlay covers the browser while it loads
 * or after a failure. InitializeBrowser builds the browser and wires every guard event.
 * NavigationCompleted hides the overlay on success, while Message shows it again and refreshes the
 * buttons through UpdateButtons. The flags initializing, needsReset and closing are shared by all
 * handlers to decide whether the browser may be used or must be rebuilt. In test mode the window
 * stays invisible, and OnlineCheck drives the navigation and records its outcome in TestResult.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class WorkshopWindow : Form
{
    private readonly string startUrl;
    private readonly CoreWebView2Environment sharedEnvironment;
    private readonly bool testMode;
    /// <summary>
    /// Starts at 4 and keeps that value unless OnlineCheck runs: 0 when every page check passes, 5
    /// when a check throws, 6 when the watchdog fires.
    /// </summary>
    public int TestResult = 4;
    private readonly ToolStrip bar = new ToolStrip();
    private readonly Panel host = new Panel();
    private readonly Panel overlay = new Panel();
    private readonly Label heading = new Label();
    private readonly Label detail = new Label();
    private readonly Button retry = new Button();
    private readonly ToolStripLabel status = new ToolStripLabel();
    private readonly ToolStripButton back, forward, refresh, home, downloads;
    private readonly Color purple = Color.FromArgb(91, 73, 225);
    private WebView2 browser;
    private CoreWebView2 core;
    /// <summary>
    /// needsReset is true from the start of InitializeBrowser until just before the first Navigate,
    /// and again after a fatal page or process failure. While it is true, core must not be used,
    /// and Reload rebuilds the whole browser.
    /// </summary>
    private bool initializing, closing, needsReset;
    /// <summary>
    /// Counts downloads currently in progress. FormClosing reads it to decide whether to ask before
    /// exiting.
    /// </summary>
    private int activeDownloads;
    /// <summary>
    /// Ratio of screen DPI to 96, measured once in the constructor. For example, 144 DPI gives 1.5,
    /// so Px(48) returns 72.
    /// </summary>
    private float scale = 1f;
    private int Px(int value) { return (int)Math.Round(value * scale); }
    public WorkshopWindow(string url = WorkshopSite.Home, CoreWebView2Environment shared = null, bool test = false)
    {
        startUrl = url; sharedEnvironment = shared; testMode = test;
        // Automatic scaling is off because every size below is passed through Px by hand.
        AutoScaleMode = AutoScaleMode.None;
        using (Graphics measure = CreateGraphics()) scale = measure.DpiX / 96.0f;
        Font = new Font("Microsoft YaHei UI", 9.25f);
        Text = WorkshopSite.Brand + "  ·  客户工作台  " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size workSize = Screen.PrimaryScreen.WorkingArea.Size;
        // Clamped to the working area, so at scale 1.5 the width of 2070 shrinks to fit a
        // 1920-pixel-wide work area.
        Size = new Size(Math.Min(Px(1380), workSize.Width), Math.Min(Px(910), workSize.Height));
        MinimumSize = new Size(Math.Min(Px(860), workSize.Width), Math.Min(Px(560), workSize.Height));
        KeyPreview = true; BackColor = Color.White;
        bar.Dock = DockStyle.Top; bar.AutoSize = false; bar.Height = Px(48); bar.Font = Font;
        bar.BackColor = Color.White; bar.GripStyle = ToolStripGripStyle.Hidden; bar.RenderMode = ToolStripRenderMode.System;
        bar.Padding = new Padding(Px(14), Px(6), Px(14), Px(6)); bar.ImageScalingSize = new Size(Px(18), Px(18));
        ToolStripLabel title = new ToolStripLabel(WorkshopSite.Brand, Icon.ToBitmap());
        title.Font = new Font(Font, FontStyle.Bold); title.ForeColor = Color.FromArgb(53, 49, 103);
        title.Margin = new Padding(0, 0, Px(16), 0); bar.Items.Add(title);
        bar.Items.Add(new ToolStripSeparator());
        back = ActionButton("返回", "返回（Alt + 左箭头）", "back", GoBack);
        forward = ActionButton("", "前进（Alt + 右箭头）", "forward", GoForward);
        refresh = ActionButton("刷新", "刷新（F5）", "reload", Reload);
        home = ActionButton("工作台", "回到工作台（Alt + Home）", "home", ToHome);
        downloads = ActionButton("下载记录", "下载记录（Ctrl + J）", "downloads", ShowDownloads);
        downloads.Alignment = ToolStripItemAlignment.Right;
        // Right-aligned items are laid out from the right edge in the order they are added, so the
        // downloads button sits outermost and the status label to its left.
        status.Alignment = ToolStripItemAlignment.Right; status.ForeColor = Color.FromArgb(113, 119, 140); status.Margin = new Padding(Px(10), 0, Px(14), 0); bar.Items.Add(status);
        host.Dock = DockStyle.Fill; overlay.Dock = DockStyle.Fill; overlay.BackColor = Color.FromArgb(247, 248, 253);
        heading.Font = new Font(Font.FontFamily, 16, FontStyle.Bold); heading.ForeColor = Color.FromArgb(38, 39, 68);
        heading.TextAlign = detail.TextAlign = ContentAlignment.MiddleCenter; detail.ForeColor = Color.FromArgb(88, 93, 118);
        retry.Text = "重新连接"; retry.BackColor = purple; retry.ForeColor = Color.White; retry.FlatStyle = FlatStyle.Flat;
        retry.FlatAppearance.BorderSize = 0; retry.Click += delegate { Reload(); };
        overlay.Controls.AddRange(new Control[] { heading, detail, retry });
        overlay.Resize += delegate {
            // height holds half the overlay height, so all three controls are placed relative to
            // the vertical centre.
            int width = overlay.Width, height = overlay.Height / 2;
            heading.SetBounds(Px(20), height - Px(90), width - Px(40), Px(48));
            detail.SetBounds(Px(20), height - Px(42), width - Px(40), Px(62));
            retry.SetBounds(width / 2 - Px(67), height + Px(36), Px(134), Px(41));
        };
        host.Controls.Add(overlay);
        Controls.Add(host); Controls.Add(bar);
        Message("正在打开工作台", "正在准备专用浏览器环境…", false);
        // In test mode the window is moved far off-screen and made fully transparent, so the check
        // runs without visible UI.
        if (testMode) { ShowInTaskbar = false; Opacity = 0; StartPosition = FormStartPosition.Manual; Location = new Point(-24000, -24000); }
        // Browser setup waits for Shown, so the window already exists when the async work and its
        // continuations run.
        Shown += async delegate {
            if (testMode) await OnlineCheck();
            else await InitializeBrowser();
        };
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            // Only a close started by the user can be cancelled by the prompt. A programmatic
            // Close, as in test mode, skips it.
            if (activeDownloads > 0 && e.CloseReason == CloseReason.UserClosing && MessageBox.Show("仍有文件在下载。现在退出可能中断下载，确定退出吗？", WorkshopSite.Brand, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            // Once set, every async continuation and browser event handler returns early, so
            // nothing touches controls that are being disposed.
            closing = true;
        };
    }
    private ToolStripButton ActionButton(string text, string hint, string glyph, Action action)
    {
        // The glyph is drawn in an 18-unit design grid. The scale transform maps it onto a bitmap
        // of Px(18) pixels.
        Bitmap image = new Bitmap(Px(18), Px(18));
        using (Graphics g = Graphics.FromImage(image))
        using (Pen pen = new Pen(Color.FromArgb(71, 74, 105), 1.65f)) {
            g.ScaleTransform(scale, scale);
            g.SmoothingMode = SmoothingMode.AntiAlias; pen.LineJoin = LineJoin.Round; pen.StartCap = pen.EndCap = LineCap.Round;
            if (glyph == "back" || glyph == "forward") {
                // Forward reuses the back arrow, mirrored: shifting by 18 and flipping x maps
                // point (10,3) to (8,3).
                if (glyph == "forward") { g.TranslateTransform(18, 0); g.ScaleTransform(-1, 1); }
                g.DrawLines(pen, new[] { new Point(10, 3), new Point(4, 9), new Point(10, 15) }); g.DrawLine(pen, 4, 9, 15, 9);
            } else if (glyph == "reload") {
                g.DrawArc(pen, 3, 3, 12, 12, 10, 313); g.DrawLines(pen, new[] { new Point(10, 6), new Point(15, 6), new Point(15, 1) });
            } else if (glyph == "home") {
                g.DrawPolygon(pen, new[] { new Point(2, 8), new Point(9, 2), new Point(16, 8), new Point(16, 15), new Point(11, 15), new Point(11, 10), new Point(7, 10), new Point(7, 15), new Point(2, 15) });
            } else {
                g.DrawLine(pen, 9, 2, 9, 11); g.DrawLines(pen, new[] { new Point(5, 7), new Point(9, 11), new Point(13, 7) });
                g.DrawLines(pen, new[] { new Point(2, 12), new Point(2, 15), new Point(16, 15), new Point(16, 12) });
            }
        }
        ToolStripButton button = new ToolStripButton(text, image); button.ToolTipText = hint; button.AccessibleName = hint;
        button.ForeColor = Color.FromArgb(61, 65, 91); button.Padding = new Padding(Px(7), 0, Px(7), 0);
        button.Click += delegate { action(); }; bar.Items.Add(button); return button;
    }
    private void UpdateButtons()
    {
        // The buttons that call core require a finished, non-reset browser. Refresh stays enabled
        // even after a failure, so Reload can rebuild the browser.
        bool ready = core != null && !needsReset && !initializing;
        back.Enabled = ready && core.CanGoBack; forward.Enabled = ready && core.CanGoForward;
        home.Enabled = downloads.Enabled = ready; refresh.Enabled = !initializing;
    }
    private void Message(string title, string body, bool failure)
    { heading.Text = title; detail.Text = body; retry.Visible = failure; status.Text = failure ? "连接中断" : "正在连接"; if (browser != null) browser.Visible = false; overlay.Visible = true; overlay.BringToFront(); UpdateButtons(); }
    private async Task InitializeBrowser()
    {
        // Prevents overlapping rebuilds, and any rebuild after the window has begun closing.
        if (initializing || closing) return;
        initializing = true; needsReset = true; core = null;
        // The old control is disposed before a new one is made. Handlers from the old core then
        // fail their ReferenceEquals(current, core) checks and ignore late events.
        if (browser != null) { browser.Dispose(); browser = null; }
        activeDownloads = 0;
        Message("正在打开工作台", "正在准备专用浏览器环境…", false);
        try
        {
            // Device.Connect runs on a worker thread so the UI stays responsive. Its
            // ClockException and VerificationException are caught below with their own messages.
            Device device = await Task.Run(() => Device.Connect(testMode, sharedEnvironment != null));
            // A window opened from a pop-up reuses its parent's environment. Only the first window
            // creates one, in the test directory or the normal profile.
            CoreWebView2Environment environment = sharedEnvironment ?? await CoreWebView2Environment.CreateAsync(null, testMode ? WorkshopSite.ProbeDirectory : WorkshopSite.Profile, null);
            // Checked after each await, because the user may have closed the window while it was
            // pending.
            if (closing) return;
            browser = new WebView2(); browser.Dock = DockStyle.Fill; host.Controls.Add(browser); overlay.BringToFront();
            if (testMode) {
                CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
                // Test runs use a private-mode controller, so cookies and storage from the check
                // are not kept in that profile.
                options.IsInPrivateModeEnabled = true;
                await browser.EnsureCoreWebView2Async(environment, options);
            } else await browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            core = browser.CoreWebView2; browser.AllowExternalDrop = false;
            // Captured per browser instance, so handlers can tell whether the core that raised an
            // event is still the live one.
            CoreWebView2 current = core;
            CoreWebView2Settings secure = core.Settings;
            secure.AreDevToolsEnabled = false; secure.AreDefaultContextMenusEnabled = false; secure.AreHostObjectsAllowed = false;
            secure.IsWebMessageEnabled = false; secure.IsStatusBarEnabled = false; secure.IsPasswordAutosaveEnabled = false;
            secure.IsGeneralAutofillEnabled = false; secure.IsBuiltInErrorPageEnabled = false; secure.IsSwipeNavigationEnabled = true;
            // Every certificate error cancels the navigation. NavigationCompleted then reports it
            // as a certificate failure.
            core.ServerCertificateErrorDetected += delegate(object s, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; status.Text = "证书校验失败"; };
            core.ClientCertificateRequested += delegate(object s, CoreWebView2ClientCertificateRequestedEventArgs e) { e.Cancel = true; e.Handled = true; };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
            // Frames use a separate WorkshopSite.Frame rule, independent of the main-page rule
            // below.
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !WorkshopSite.Frame(e.Uri); };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true; string destination = e.Uri;
                if (!testMode && e.IsUserInitiated && WorkshopSite.MainPage(destination)) {
                    // The new window is created through BeginInvoke, outside the event callback.
                    // It shares this window's environment, and it is only created for
                    // user-initiated requests outside test mode.
                    BeginInvoke((Action)(() => { if (!closing) new WorkshopWindow(destination, environment).Show(this); }));
                } else status.Text = "已阻止新窗口";
            };
            // The "*" filter with All routes every request of the page through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                // Rejected requests get a synthesized empty 403 response without reaching the
                // network. Test mode also passes the method to OnlineTestResource, so the check
                // can be limited further.
                if (!WorkshopSite.Resource(e.Request.Uri) || (testMode && !WorkshopSite.OnlineTestResource(e.Request.Uri, e.Request.Method)))
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                else device.Apply(e.Request);
            };
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                // A navigation is allowed when it is a main page, or a download URL that is not a
                // blob. Everything else is cancelled.
                if (!WorkshopSite.MainPage(e.Uri) && (!WorkshopSite.Download(e.Uri) || WorkshopSite.Blob(e.Uri))) { e.Cancel = true; status.Text = "已阻止站外跳转"; return; }
                status.Text = "正在连接";
            };
            core.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                if (closing || needsReset || !ReferenceEquals(current, core)) return;
                // A cancelled navigation, such as one cancelled in NavigationStarting, is not
                // treated as a connection failure.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) { status.Text = WorkshopSite.Domain; return; }
                if (!e.IsSuccess || e.HttpStatusCode >= 400) {
                    // Any error status whose enum name contains "Certificate" is treated as a
                    // certificate problem and gets the clock-and-certificate advice.
                    bool certificate = e.WebErrorStatus.ToString().IndexOf("Certificate", StringComparison.Ordinal) >= 0;
                    Message(certificate ? "无法验证站点证书" : "暂时无法打开工作台", certificate ? "连接已阻止。请检查系统时间，或请管理员检查站点证书。" : "请检查网络或稍后重试。  " + (e.HttpStatusCode >= 400 ? "HTTP " + e.HttpStatusCode : e.WebErrorStatus.ToString()), true);
                    return;
                }
                if (current.Source.StartsWith(WorkshopSite.Home, StringComparison.Ordinal)) {
                    bool rejected;
                    // ExecuteScriptAsync returns JSON, so a true result arrives as the string
                    // "true". A script error counts as not rejected.
                    try { rejected = await current.ExecuteScriptAsync("location.pathname==='/app' && document.body.classList.contains('installer')") == "true"; } catch (Exception) { rejected = false; }
                    // State is checked again after the await, because the window may have closed
                    // or the browser been replaced meanwhile.
                    if (closing || needsReset || !ReferenceEquals(current, core)) return;
                    // Setting needsReset makes the next Reload rebuild the browser and reconnect
                    // the device instead of just reloading the page.
                    if (rejected) { needsReset = true; Message("安装凭证未通过验证", "请同步 Windows 系统时间后点「重新连接」。若仍然失败，请核对官网最新版本或联系工坊客服。", true); return; }
                }
                status.Text = WorkshopSite.Domain; overlay.Visible = false; browser.Visible = true; browser.BringToFront(); browser.Focus(); UpdateButtons();
            };
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) {
                if (closing || !ReferenceEquals(current, core)) return;
                // Only browser-process or renderer exits force a rebuild. Other failure kinds
                // leave the page as it is.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) { needsReset = true; Message("工作台运行已中断", "请重新连接，未保存的内容可能需要重新填写。", true); }
            };
            core.HistoryChanged += delegate { if (!closing && !needsReset) UpdateButtons(); };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) {
                CoreWebView2DownloadOperation operation = e.DownloadOperation;
                if (testMode || !WorkshopSite.Download(operation.Uri)) { e.Cancel = true; status.Text = "已阻止外部下载"; return; }
                // Handled stays false so the built-in download UI keeps working. The counter is
                // raised here because the operation starts out in progress.
                e.Handled = false; activeDownloads++; status.Text = "正在下载";
                bool running = true;
                operation.StateChanged += delegate {
                    if (closing || !ReferenceEquals(current, core)) return;
                    bool nowRunning = operation.State == CoreWebView2DownloadState.InProgress;
                    // The count changes only when the state moves into or out of InProgress. An
                    // interruption takes it from 1 to 0, and a resume brings it back to 1.
                    if (running != nowRunning) activeDownloads += nowRunning ? 1 : -1;
                    running = nowRunning; status.Text = activeDownloads > 0 ? "正在下载" : operation.State == CoreWebView2DownloadState.Completed ? "下载完成" : "下载已中断";
                };
            };
            // Shortcuts pressed while the browser has focus arrive here. ProcessCmdKey covers the
            // rest of the form.
            browser.KeyDown += delegate(object s, KeyEventArgs e) { if (Shortcut(e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; } };
            // Stored certificate decisions are cleared before the first navigation. needsReset is
            // cleared only here, so every earlier exit leaves the browser marked for a rebuild.
            await core.ClearServerCertificateErrorActionsAsync(); if (closing) return; needsReset = false; core.Navigate(startUrl);
        }
        catch (Device.ClockException) { if (!closing) Message("请先同步系统时间", "请在 Windows 的「日期和时间」中点「立即同步」，然后点「重新连接」。无需重新安装。", true); }
        catch (Device.VerificationException) { if (!closing) Message("安装凭证未通过验证", "请确认正在使用官网最新版，检查网络后点「重新连接」。若仍然失败，请联系工坊客服。", true); }
        catch (Exception failure) { if (!closing) { needsReset = true; Message("无法连接客户工作台", "请确认网络、系统时间和 WebView2 运行时正常，并完整解压官网最新版。\n" + failure.GetType().Name + (failure is WebException ? " " + ((WebException)failure).Status : ""), true); } }
        finally { initializing = false; if (!closing) UpdateButtons(); }
    }
    /// <summary>
    /// Polls every 180 ms for up to 20 seconds until the page has finished loading and the script
    /// condition is true. It throws at once if a failure overlay or a reset appears, and it keeps
    /// waiting while only the loading overlay is up.
    /// </summary>
    private async Task WaitForPage(string label, string condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!closing && DateTime.UtcNow < deadline) {
            await Task.Delay(180);
            if (needsReset || core == null || (overlay.Visible && retry.Visible)) throw new Exception(label + " failed: " + heading.Text + " / " + detail.Text);
            if (overlay.Visible) continue;
            // The caller's condition is combined with readyState === 'complete', so elements are
            // checked only on a finished document.
            string value = await core.ExecuteScriptAsync("Boolean(document.readyState==='complete' && (" + condition + "))");
            if (value == "true") { Console.WriteLine("PASS " + label); return; }
        }
        throw new Exception("Page check timeout: " + label);
    }
    private async Task OnlineCheck()
    {
        // Independent 95-second limit for the whole check. When it fires, it sets TestResult to 6
        // and closes the window.
        Timer watchdog = new Timer(); watchdog.Interval = 95000;
        watchdog.Tick += delegate { TestResult = 6; Close(); }; watchdog.Start();
        try {
            // The pages are checked in a fixed order: login, registration with its policy links,
            // then each policy page. Each navigation waits for the previous check to pass.
            await InitializeBrowser();
            await WaitForPage("login, CSS, brand image", @"location.pathname==='/app' &&
                    document.querySelector('form[data-form=login] #username') &&
                    document.querySelector('#password[type=password]') &&
                    document.querySelector('#access button[type=submit]') &&
                    Array.from(document.images).some(i=>new URL(i.src).pathname==='/logo.svg' && i.naturalWidth>0) &&
                    Array.from(document.querySelectorAll('link[rel=stylesheet]')).some(i=>new URL(i.href).pathname==='/app.css' && i.sheet)");
            core.Navigate(WorkshopSite.Home + "?mode=register");
            await WaitForPage("registration and policy links", @"location.search==='?mode=register' &&
                    document.querySelector('form[data-form=register] #consent') &&
                    document.querySelector('a[href=""/terms""][target=""_blank""]') &&
                    document.querySelector('a[href=""/privacy""][target=""_blank""]')");
            foreach (string path in new[] { "/terms", "/privacy" }) {
                core.Navigate("https://" + WorkshopSite.Domain + path);
                await WaitForPage(path, "location.pathname==='" + path + "' && document.querySelector('h1') && document.body.innerText.length>100");
            }
            Console.WriteLine("PASS isolated WebView2 read-only check. No accounts or submissions.");
            TestResult = 0;
        }
        catch (Exception failure) { Console.Error.WriteLine(failure.Message); TestResult = 5; }
        finally {
            watchdog.Stop();
            // Closes the invisible window when the check ends, unless it is already closing.
            if (!closing) Close();
            watchdog.Dispose();
        }
    }
    private void GoBack() { if (back.Enabled) core.GoBack(); }
    private void GoForward() { if (forward.Enabled) core.GoForward(); }
    private void ToHome() { if (home.Enabled) core.Navigate(WorkshopSite.Home); }
    /// <summary>
    /// async void because the toolbar, the retry button and the shortcuts call it as a plain
    /// Action.
    /// </summary>
    private async void Reload()
    {
        if (initializing) return;
        // Three cases: rebuild when there is no usable browser; go back to the start URL when an
        // overlay is still shown; otherwise reload the current page.
        if (needsReset || core == null) await InitializeBrowser(); else if (overlay.Visible) core.Navigate(startUrl); else core.Reload();
    }
    private void ShowDownloads()
    {
        if (!downloads.Enabled) return;
        // Toggles the built-in download dialog.
        if (core.IsDefaultDownloadDialogOpen) core.CloseDefaultDownloadDialog();
        else core.OpenDefaultDownloadDialog();
    }
    private bool Shortcut(Keys key)
    {
        // Matches exact key combinations, so Alt+Shift+Left, for example, is not treated as Back.
        switch (key) {
            case Keys.Alt | Keys.Left: case Keys.BrowserBack: GoBack(); return true;
            case Keys.Alt | Keys.Right: case Keys.BrowserForward: GoForward(); return true;
            case Keys.F5: case Keys.Control | Keys.R: case Keys.BrowserRefresh: Reload(); return true;
            case Keys.Alt | Keys.Home: case Keys.BrowserHome: ToHome(); return true;
            case Keys.Control | Keys.J: ShowDownloads(); return true;
            default: return false;
        }
    }
    /// <summary>
    /// Handles shortcuts before the focused control sees them, and passes any other key to the base
    /// handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { return Shortcut(keyData) || base.ProcessCmdKey(ref msg, keyData); }
}
