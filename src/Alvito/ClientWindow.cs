/*
 * Hosts a single embedded HTML page in a WebView2 control inside a WinForms window, optionally
 * drawing the window frame from the page instead of from Windows. Startup runs once the form is
 * shown: StartBrowser creates the browser, ConfigureBrowser serves the page from memory and
 * filters navigation, permissions and downloads, and a successful navigation turns on the
 * integrated frame and sets pageReady. The page then drives the window through JSON string
 * messages handled by ReceiveWindowCommand (tray, close, theme, update check, push-to-talk key).
 * The window replies with JSON messages about maximize state, update progress and key presses.
 * WndProc, the resize padding and the window-region code together supply the moving, resizing and
 * rounded corners that the removed native frame would otherwise provide.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alvito
{
    sealed class ClientWindow : Form
    {
        /// <summary>
        /// Requests to this host never reach the network: a WebResourceRequested filter answers
        /// them from the embedded page.
        /// </summary>
        private const string Host = "app.alvito.example";
        private const string Home = "https://app.alvito.example/index.html";
        private const string DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/#download-section";
        private const int NonClientRenderingPolicy = 2;
        private const int RenderFromWindowStyle = 0;
        private const int DisableNonClientRendering = 1;
        private const int LegacyDarkFrame = 19;
        private const int DarkFrame = 20;
        private const int WindowCornerPreference = 33;
        private const int RoundCorners = 2;
        private const int FrameBorderColor = 34;
        private const int CaptionColor = 35;
        private const int CaptionTextColor = 36;
        private const int WindowPositionChanged = 0x0047;
        private const int CalculateClientArea = 0x0083;
        private const int NonClientHitTest = 0x0084;
        private const int NonClientPaint = 0x0085;
        private const int NonClientActivate = 0x0086;
        private const int SystemCommand = 0x0112;
        private const int SystemCommandClose = 0xF060;
        private const int ResizeFrameWidth = 32;
        private const int PaddedBorderWidth = 92;
        private const int HitLeft = 10;
        private const int HitRight = 11;
        private const int HitTop = 12;
        private const int HitTopLeft = 13;
        private const int HitTopRight = 14;
        private const int HitBottom = 15;
        private const int HitBottomLeft = 16;
        private const int HitBottomRight = 17;
        private const uint RefreshFrame = 0x0037;
        /// <summary>
        /// Sent with every response for the app page; the policy allows only inline and blob:
        /// scripts, data: images and fonts, and no network connections, forms or framing.
        /// </summary>
        private const string ContentHeaders =
            "Content-Type: text/html; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Content-Security-Policy: default-src 'none'; " +
            "script-src 'unsafe-inline' blob:; worker-src blob:; " +
            "style-src 'unsafe-inline'; img-src data:; font-src data:; " +
            "media-src blob:; connect-src 'none'; base-uri 'none'; " +
            "form-action 'none'; frame-ancestors 'none'";
        private static readonly Version WindowsVersion = Environment.OSVersion.Version;
        /// <summary>
        /// True on Windows 10 builds below 22000, where the rounded corners and hidden native frame
        /// are produced by a window region and by suppressing non-client painting instead of by the
        /// DWM attributes used on later builds.
        /// </summary>
        private static readonly bool NeedsWindowRegion =
            WindowsVersion.Major == 10 && WindowsVersion.Build < 22000;
        private static readonly Color AppBackground = Color.FromArgb(20, 20, 22);
        private static readonly Color AppFrameBorder = Color.FromArgb(51, 45, 63);
        private static readonly Color AuthBackground = Color.FromArgb(217, 201, 232);
        private static readonly Color AppText = Color.FromArgb(237, 240, 243);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr window, int attribute, ref int value, int valueSize);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect bounds);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(
            int left, int top, int right, int bottom, int ellipseWidth, int ellipseHeight);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private readonly WebView2 browser;
        private readonly Label loading;
        private readonly NotifyIcon trayIcon;
        private readonly string userDataFolder;
        /// <summary>
        /// Passed unchanged to LobbyBridge; null when the one- and two-argument constructors are
        /// used.
        /// </summary>
        private readonly Uri lobbyEndpoint;
        private readonly bool officePreview;
        /// <summary>
        /// Appended to Home for the first navigation; IsAppPage ignores fragments, so any value
        /// still counts as the app page.
        /// </summary>
        private readonly string startFragment;
        /// <summary>
        /// Whether the WebView2 runtime accepted non-client region support; integratedFrame is only
        /// switched on from this after a page loads.
        /// </summary>
        private bool customFrameSupported;
        /// <summary>
        /// Current frame mode; when true, WndProc removes the native frame and answers resize hit
        /// tests itself.
        /// </summary>
        private bool integratedFrame;
        /// <summary>
        /// Size and diameter of the region last applied by SetWindowRgn; Size.Empty means no region
        /// is set.
        /// </summary>
        private Size roundedRegionSize;
        private int roundedRegionDiameter;
        /// <summary>
        /// Limits queued corner updates to one pending BeginInvoke at a time.
        /// </summary>
        private bool cornerUpdatePending;
        /// <summary>
        /// Set while SetWindowRgn runs, because the position-change message it causes would
        /// otherwise queue another update.
        /// </summary>
        private bool updatingWindowRegion;
        /// <summary>
        /// True only between a successful navigation and a failure or process exit; gates close
        /// handling, tray hiding, state messages and key polling.
        /// </summary>
        private bool pageReady;
        /// <summary>
        /// Last maximize state sent to the page; null forces the next SendWindowState to send.
        /// </summary>
        private bool? reportedMaximized;
        private FormWindowState stateBeforeTray;
        private bool updateInProgress;
        private readonly Timer voiceKeyTimer;
        private int voiceKey;
        private bool voiceKeyDown;
        /// <summary>
        /// Set when the key is already held as it is chosen or was pressed while this window was in
        /// front, so that press is ignored until the key is released.
        /// </summary>
        private bool voiceKeyNeedsRelease;

        public ClientWindow()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlvitoTeam", "ClientData"))
        {
        }

        internal ClientWindow(string userDataFolder)
            : this(userDataFolder, null)
        {
        }

        internal ClientWindow(string userDataFolder, Uri lobbyEndpoint)
            : this(userDataFolder, lobbyEndpoint, false)
        {
        }

        internal ClientWindow(
            string userDataFolder, Uri lobbyEndpoint, bool officePreview, string startFragment = null)
        {
            // Every constructor ends here; the shorter ones only fill defaults.
            this.userDataFolder = userDataFolder;
            this.lobbyEndpoint = lobbyEndpoint;
            this.officePreview = officePreview;
            // An explicit fragment wins; otherwise the preview mode opens the office login
            // fragment and the normal mode opens no fragment.
            this.startFragment = startFragment ?? (officePreview ? "#office-login" : "");
            Text = officePreview ? "乐鱼社区 · 三端完整联调" : "乐鱼电竞";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemInformation.HighContrast
                ? SystemColors.Window : AppBackground;
            Size minimumSize = new Size(520, 430);
            Size preferredSize = WidescreenSize(Screen.PrimaryScreen.WorkingArea.Size, minimumSize);
            // Clamped to the preferred size so a small screen never makes the minimum larger than
            // the size the window opens with.
            MinimumSize = new Size(Math.Min(minimumSize.Width, preferredSize.Width),
                Math.Min(minimumSize.Height, preferredSize.Height));
            Size = preferredSize;
            // The browser background follows the form color so there is no contrasting flash
            // before the page paints.
            browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            loading = new Label
            {
                Text = "正在打开乐鱼电竞…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : AppText,
                Font = new Font("Microsoft YaHei UI", 13f)
            };
            Controls.Add(browser);
            // Added after the browser, so the loading label starts above it; NavigationCompleted
            // hides it once the page is ready.
            Controls.Add(loading);
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("打开乐鱼社区", null, delegate { RestoreFromTray(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // Closing is posted rather than run inside the menu's click handling.
            trayMenu.Items.Add("退出乐鱼社区", null, delegate { BeginInvoke(new Action(Close)); });
            trayIcon = new NotifyIcon
            {
                Icon = Icon ?? SystemIcons.Application,
                Text = officePreview ? "乐鱼社区 · 本地联调" : "乐鱼社区",
                ContextMenuStrip = trayMenu
            };
            trayIcon.MouseClick += delegate(object sender, MouseEventArgs args)
            {
                if (args.Button == MouseButtons.Left) RestoreFromTray();
            };
            voiceKeyTimer = new Timer { Interval = 24 };
            voiceKeyTimer.Tick += delegate { PollVoiceKey(); };
            Disposed += delegate
            {
                // Hiding first keeps the tray icon from lingering after the process ends.
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayMenu.Dispose();
                voiceKeyTimer.Dispose();
            };
            // The browser is started only once the window is visible, so the loading label shows
            // while WebView2 initializes.
            Shown += async delegate { await StartBrowser(); };
        }

        /// <summary>
        /// Picks a 16:9 size in units of 16 by 9 pixels: the DPI-scaled preference of 108 units,
        /// capped by what fits the work area and by the fit inside a margin, but never below what
        /// the minimum size needs unless the work area itself is smaller. At 96 DPI on a 1920x1040
        /// work area: preferred 108, workAreaFit 115, marginFit 110, minimumUnits 48, result
        /// min(108, 110) = 108, giving 1728x972. On 1366x728: workAreaFit 80, marginFit 75, result
        /// 75, giving 1200x675.
        /// </summary>
        private Size WidescreenSize(Size workArea, Size minimum)
        {
            int preferredHeight = (int)Math.Round(108 * DeviceDpi / 96.0);
            int workAreaFit = Math.Min(workArea.Width / 16, workArea.Height / 9);
            int marginFit = Math.Min((workArea.Width - 64) / 16, (workArea.Height - 48) / 9);
            int minimumUnits = Math.Max((minimum.Width + 15) / 16, (minimum.Height + 8) / 9);
            int heightUnits = Math.Min(Math.Min(preferredHeight, workAreaFit),
                Math.Max(minimumUnits, marginFit));
            return new Size(heightUnits * 16, heightUnits * 9);
        }

        protected override void WndProc(ref Message message)
        {
            // The low four bits of a system command's wParam are reserved for Windows, so they are
            // masked before comparing; once the page is ready, close requests from the system menu
            // or Alt+F4 go to the page instead of closing the form.
            if (message.Msg == SystemCommand && (message.WParam.ToInt64() & 0xFFF0L) == SystemCommandClose
                && pageReady)
            {
                RequestWindowClose();
                message.Result = IntPtr.Zero;
                return;
            }
            if (integratedFrame && NeedsWindowRegion)
            {
                // On the older builds the native frame painting is swallowed so it does not draw
                // over the page.
                if (message.Msg == NonClientPaint)
                {
                    message.Result = IntPtr.Zero;
                    return;
                }
                if (message.Msg == NonClientActivate && WindowState != FormWindowState.Minimized)
                {
                    // An lParam of -1 stops the default handler from repainting the non-client
                    // area on activation changes while the message is still processed.
                    message.LParam = new IntPtr(-1);
                }
            }
            // Returning zero without calling the base handler makes the whole window the client
            // area, which removes the native frame and caption.
            if (integratedFrame && message.Msg == CalculateClientArea
                && message.LParam != IntPtr.Zero)
            {
                // A maximized window's proposed rectangle is clipped to the working area of its
                // monitor so no client content lies off-screen or under the taskbar; if the two do
                // not overlap the proposal is kept.
                if (IsZoomed(message.HWnd))
                {
                    NativeRect calculated = (NativeRect)Marshal.PtrToStructure(
                        message.LParam, typeof(NativeRect));
                    Rectangle bounds = Rectangle.FromLTRB(
                        calculated.Left, calculated.Top, calculated.Right, calculated.Bottom);
                    Rectangle workArea = Screen.FromRectangle(bounds).WorkingArea;
                    Rectangle visible = Rectangle.Intersect(bounds, workArea);
                    if (!visible.IsEmpty)
                    {
                        calculated.Left = visible.Left;
                        calculated.Top = visible.Top;
                        calculated.Right = visible.Right;
                        calculated.Bottom = visible.Bottom;
                        Marshal.StructureToPtr(calculated, message.LParam, false);
                    }
                }
                message.Result = IntPtr.Zero;
                return;
            }
            // Resize edges are answered only in the normal state; maximized or minimized windows
            // fall through to the default hit test.
            if (integratedFrame && message.Msg == NonClientHitTest
                && WindowState == FormWindowState.Normal)
            {
                int resizeEdge = HitTestResizeEdge(message.LParam);
                if (resizeEdge != 0)
                {
                    message.Result = new IntPtr(resizeEdge);
                    return;
                }
            }
            base.WndProc(ref message);
            // Every position or size change, including ones made by SetWindowRgn, may need a new
            // corner region.
            if (message.Msg == WindowPositionChanged) QueueWindowCorners();
        }

        /// <summary>
        /// Returns a hit-test code when the point lies in the resize band given by Padding, or 0 so
        /// the default handler runs. The message packs screen x in the low and y in the high 16
        /// bits as signed values, which keeps negative coordinates on monitors left of or above the
        /// primary one. With a padding of 8, a point at client (3, 3) returns HitTopLeft and (3,
        /// 200) returns HitLeft.
        /// </summary>
        private int HitTestResizeEdge(IntPtr screenPosition)
        {
            long value = screenPosition.ToInt64();
            Point position = PointToClient(new Point(
                unchecked((short)(value & 0xFFFF)), unchecked((short)((value >> 16) & 0xFFFF))));
            Rectangle bounds = ClientRectangle;
            // Points outside the client area are left to the default hit test.
            if (!bounds.Contains(position)) return 0;

            bool left = position.X < Padding.Left;
            bool right = position.X >= bounds.Right - Padding.Right;
            if (position.Y < Padding.Top) return left ? HitTopLeft : right ? HitTopRight : HitTop;
            if (position.Y >= bounds.Bottom - Padding.Bottom)
                return left ? HitBottomLeft : right ? HitBottomRight : HitBottom;
            return left ? HitLeft : right ? HitRight : 0;
        }

        /// <summary>
        /// The padding doubles as the resize band used by HitTestResizeEdge and pushes the docked
        /// browser inward so that band is not covered by the page.
        /// </summary>
        private void UpdateResizePadding()
        {
            int inset = 0;
            if (integratedFrame && WindowState == FormWindowState.Normal)
            {
                uint dpi = (uint)DeviceDpi;
                // Sum of the two system metrics for the current DPI; it stays 0 when maximized or
                // when the native frame is in use.
                inset = GetSystemMetricsForDpi(ResizeFrameWidth, dpi)
                    + GetSystemMetricsForDpi(PaddedBorderWidth, dpi);
            }
            Padding resizePadding = new Padding(inset);
            // Assigning only on change avoids a layout pass on every resize.
            if (Padding != resizePadding) Padding = resizePadding;
        }

        /// <summary>
        /// Switches frame mode; the frame refresh is needed so Windows recalculates the client area
        /// through WndProc with the new mode.
        /// </summary>
        private void SetIntegratedFrame(bool enabled)
        {
            if (integratedFrame == enabled) return;
            integratedFrame = enabled;
            // On older builds non-client rendering is disabled while the page draws the frame and
            // restored to follow the window style otherwise.
            if (NeedsWindowRegion) SetFrameAttribute(NonClientRenderingPolicy,
                enabled ? DisableNonClientRendering : RenderFromWindowStyle);
            UpdateResizePadding();
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, RefreshFrame);
            Invalidate();
            QueueWindowCorners();
        }

        /// <summary>
        /// A recreated handle has no region or DWM attributes, so the region record is reset and
        /// the attributes applied again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            roundedRegionSize = Size.Empty;
            cornerUpdatePending = false;
            // High-contrast mode and Windows before 10 keep the default system frame colors.
            if (SystemInformation.HighContrast || WindowsVersion.Major < 10) return;

            // The newer dark-frame attribute is tried first; if DWM rejects it the older attribute
            // number is used.
            if (!SetFrameAttribute(DarkFrame, 1)) SetFrameAttribute(LegacyDarkFrame, 1);
            if (NeedsWindowRegion && integratedFrame)
                SetFrameAttribute(NonClientRenderingPolicy, DisableNonClientRendering);
            // Build 22000 and later get rounded corners and the frame colors from DWM, so no
            // window region is needed there.
            if (WindowsVersion.Build >= 22000)
            {
                SetFrameAttribute(WindowCornerPreference, RoundCorners);
                SetFrameAttribute(FrameBorderColor, ColorTranslator.ToWin32(AppFrameBorder));
                SetFrameAttribute(CaptionColor, ColorTranslator.ToWin32(AppBackground));
                SetFrameAttribute(CaptionTextColor, ColorTranslator.ToWin32(AppText));
            }
            QueueWindowCorners();
        }

        private void QueueWindowCorners()
        {
            // Does nothing on builds that do not use regions, while one update is already queued,
            // or while a region is being applied.
            if (!NeedsWindowRegion || !IsHandleCreated || Disposing
                || cornerUpdatePending || updatingWindowRegion) return;
            cornerUpdatePending = true;
            BeginInvoke(new Action(delegate
            {
                cornerUpdatePending = false;
                if (IsHandleCreated && !Disposing) UpdateWindowCorners();
            }));
        }

        /// <summary>
        /// Applies a rounded region in the normal state with the integrated frame, and removes it
        /// otherwise. The diameter is 36 pixels scaled by DPI, capped by the smaller window side:
        /// at 144 DPI it is 54. Nothing is done when no region exists and none is wanted, or when
        /// the size and diameter match the last region applied.
        /// </summary>
        private void UpdateWindowCorners()
        {
            bool rounded = integratedFrame && WindowState == FormWindowState.Normal
                && !SystemInformation.HighContrast;
            if (!rounded && roundedRegionSize.IsEmpty) return;
            Size size = Size.Empty;
            int diameter = 0;
            IntPtr region = IntPtr.Zero;
            if (rounded)
            {
                NativeRect bounds;
                if (!GetWindowRect(Handle, out bounds)) return;
                size = new Size(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
                diameter = Math.Min((int)Math.Round(36 * DeviceDpi / 96.0),
                    Math.Min(size.Width, size.Height));
                if (diameter <= 0 || (size == roundedRegionSize && diameter == roundedRegionDiameter))
                    return;
                region = CreateRoundRectRgn(0, 0, size.Width, size.Height, diameter, diameter);
                if (region == IntPtr.Zero) return;
            }
            updatingWindowRegion = true;
            try
            {
                // A non-zero return means Windows now owns the region handle, so it is only
                // recorded; on failure the handle is still ours and is deleted. Passing
                // IntPtr.Zero removes any region.
                if (SetWindowRgn(Handle, region, true) != 0)
                {
                    roundedRegionSize = size;
                    roundedRegionDiameter = diameter;
                }
                else if (region != IntPtr.Zero) DeleteObject(region);
            }
            finally
            {
                updatingWindowRegion = false;
            }
        }

        private bool SetFrameAttribute(int attribute, int value)
        {
            // DwmSetWindowAttribute returns an HRESULT, so any non-negative value counts as
            // success.
            return DwmSetWindowAttribute(Handle, attribute, ref value, sizeof(int)) >= 0;
        }

        /// <summary>
        /// Matches the form, browser background and, on build 22000 and later, the frame border to
        /// the page's current theme.
        /// </summary>
        private void SetAuthFrameColor(bool showAuth)
        {
            if (SystemInformation.HighContrast) return;
            BackColor = showAuth ? AuthBackground : AppBackground;
            browser.DefaultBackgroundColor = BackColor;
            if (WindowsVersion.Build >= 22000)
            {
                SetFrameAttribute(FrameBorderColor,
                    ColorTranslator.ToWin32(showAuth ? AuthBackground : AppFrameBorder));
            }
        }

        private async Task StartBrowser()
        {
            try
            {
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                // The form may be closed during either await, so each one is followed by a
                // disposed check.
                if (IsDisposed) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                CoreWebView2 core = browser.CoreWebView2;
                // Handlers, filters and the in-memory page are set up before the first navigation
                // so its very first request is served from memory.
                ConfigureBrowser(core, environment, ReadApp());
                customFrameSupported = EnableIntegratedFrame(core);
                string clientVersion = Assembly.GetExecutingAssembly()
                    .GetName().Version.ToString(3);
                // Added before navigating so the flags exist on every document, starting with the
                // first; the version is formatted to three parts, for example 1.4.2.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.AlvitoClient = true; window.AlvitoClientVersion = '" + clientVersion
                    + "'; window.AlrevanRememberLogin = true;"
                    + (customFrameSupported ? "window.AlvitoFrame = true;" : "")
                    + (officePreview ? "window.AlrevanOfficePreview = true;" : "window.AlrevanOfficeLive = true;"));
                if (!IsDisposed)
                    core.Navigate(Home + startFragment);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (!IsDisposed) ShowFailure("请安装 Microsoft Edge WebView2 Runtime，再" +
                    "重新打开乐鱼电竞。", true);
            }
            catch (Exception exception)
            {
                if (!IsDisposed) ShowFailure("客户端启动失败。请重新打开应用。\r\n错误代码 " +
                    exception.HResult.ToString("X8"), false);
            }
        }

        /// <summary>
        /// Turns on the browser setting that lets page regions act as the window frame; a runtime
        /// that throws NotImplementedException for it, or high-contrast mode, keeps the native
        /// frame.
        /// </summary>
        private static bool EnableIntegratedFrame(CoreWebView2 core)
        {
            if (SystemInformation.HighContrast) return false;
            try
            {
                core.Settings.IsNonClientRegionSupportEnabled = true;
                return true;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }

        private void ConfigureBrowser(
            CoreWebView2 core, CoreWebView2Environment environment, byte[] html)
        {
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            // The bridge lives as long as the form and is disposed when the form closes.
            LobbyBridge lobby = new LobbyBridge(core, Home, userDataFolder, lobbyEndpoint);
            FormClosed += delegate { lobby.Dispose(); };
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.WebMessageReceived += ReceiveWindowCommand;
            core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
            {
                // A crashed browser process can no longer receive key messages, so push-to-talk is
                // stopped; only process exits clear pageReady.
                SetVoiceKey(0);
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    pageReady = false;
            };
            core.NavigationStarting += delegate(object sender,
                CoreWebView2NavigationStartingEventArgs args)
            {
                // Any navigation other than the exact app page is cancelled; an allowed one also
                // resets the push-to-talk key, which the new page has to set again.
                args.Cancel = !IsAppPage(args.Uri);
                if (!args.Cancel) SetVoiceKey(0);
            };
            core.NewWindowRequested += delegate(object sender,
                CoreWebView2NewWindowRequestedEventArgs args)
            {
                // Marking the request handled without supplying a window stops every popup from
                // opening.
                args.Handled = true;
            };
            core.DownloadStarting += delegate(object sender,
                CoreWebView2DownloadStartingEventArgs args)
            {
                args.Cancel = true;
            };
            core.PermissionRequested += delegate(object sender,
                CoreWebView2PermissionRequestedEventArgs args)
            {
                // Unknown permission kinds (camera, notifications, clipboard,
                // sensors, and any future Web Platform API) are denied. This also
                // prevents third-party origins from surfacing a browser prompt.
                args.State = CoreWebView2PermissionState.Deny;
                if (IsAppOrigin(args.Uri))
                {
                    if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
                        args.State = CoreWebView2PermissionState.Default;
                    else if (args.PermissionKind == CoreWebView2PermissionKind.Autoplay)
                        args.State = CoreWebView2PermissionState.Allow;
                }
                // Decisions are never stored in the profile, so each session asks again.
                args.SavesInProfile = false;
            };
            // Covers every request to the app host, whatever its resource type or source.
            core.AddWebResourceRequestedFilter(
                "https://" + Host + "/*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += delegate(object sender,
                CoreWebView2WebResourceRequestedEventArgs args)
            {
                // Only a GET for the app page gets the HTML; any other request to the host gets an
                // empty 204. Each response gets its own read-only stream over the shared bytes,
                // because a response stream is consumed once.
                bool appPage = IsAppPage(args.Request.Uri) && args.Request.Method == "GET";
                args.Response = appPage
                    ? environment.CreateWebResourceResponse(
                        new MemoryStream(html, false), 200, "OK", ContentHeaders)
                    : environment.CreateWebResourceResponse(null, 204, "No Content", "");
            };
            core.NavigationCompleted += delegate(object sender,
                CoreWebView2NavigationCompletedEventArgs args)
            {
                // The integrated frame, ready flag and maximize report are refreshed after each
                // successful load because a new document starts with no window state.
                if (args.IsSuccess)
                {
                    SetIntegratedFrame(customFrameSupported);
                    pageReady = true;
                    reportedMaximized = null;
                    SendWindowState();
                    loading.Visible = false;
                    browser.BringToFront();
                    browser.Focus();
                }
                else if (args.WebErrorStatus !=
                    CoreWebView2WebErrorStatus.OperationCanceled)
                    ShowFailure("页面加载失败。请重新打开乐鱼电竞。", false);
            };
        }

        /// <summary>
        /// Maximize and restore arrive here, so the resize band and the page's maximize state
        /// follow each size change.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateResizePadding();
            SendWindowState();
        }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            UpdateResizePadding();
            QueueWindowCorners();
        }

        /// <summary>
        /// Sends {"windowMaximized":true} or false only when the value differs from the last one
        /// sent; nothing is sent while minimized, before the page is ready, or with the native
        /// frame.
        /// </summary>
        private void SendWindowState()
        {
            if (!integratedFrame || !pageReady || Disposing || IsDisposed
                || WindowState == FormWindowState.Minimized) return;
            bool maximized = WindowState == FormWindowState.Maximized;
            if (reportedMaximized.HasValue && reportedMaximized.Value == maximized) return;
            reportedMaximized = maximized;
            browser.CoreWebView2.PostWebMessageAsJson(maximized
                ? "{\"windowMaximized\":true}" : "{\"windowMaximized\":false}");
        }

        private void HideToTray()
        {
            if (!Visible) return;
            // A minimized window is recorded as Normal so restoring from the tray brings it back
            // on screen.
            stateBeforeTray = WindowState == FormWindowState.Minimized
                ? FormWindowState.Normal : WindowState;
            trayIcon.Visible = true;
            Hide();
        }

        /// <summary>
        /// Lets the page decide how to close; if posting the message throws
        /// InvalidOperationException, the form is closed directly instead.
        /// </summary>
        private void RequestWindowClose()
        {
            if (!Visible) return;
            try { browser.CoreWebView2.PostWebMessageAsJson("{\"windowCloseRequested\":true}"); }
            catch (InvalidOperationException) { BeginInvoke(new Action(Close)); }
        }

        private void RestoreFromTray()
        {
            // Only acts while the window is actually in the tray.
            if (Disposing || IsDisposed || !trayIcon.Visible) return;
            Show();
            WindowState = stateBeforeTray;
            Activate();
            trayIcon.Visible = false;
        }

        private async void ReceiveWindowCommand(
            object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Messages from any document other than the app page are ignored; each command arrives
            // as a JSON string, so the quotes are part of the comparison.
            if (!IsAppPage(args.Source)) return;
            string message = args.WebMessageAsJson;
            if (message == "\"window:tray\"")
            {
                // Hiding is posted so it runs after this message handler returns.
                if (pageReady) BeginInvoke(new Action(HideToTray));
                return;
            }
            if (message == "\"window:exit\"")
            {
                BeginInvoke(new Action(Close));
                return;
            }
            if (message == "\"window:theme:auth\"" || message == "\"window:theme:default\"")
            {
                if (customFrameSupported) SetAuthFrameColor(message == "\"window:theme:auth\"");
                return;
            }
            if (message == "\"update:check\"")
            {
                // Updates are never checked in the preview mode.
                if (!officePreview) await CheckForClientUpdate();
                return;
            }
            int voiceCandidateKey;
            // Accepts "voice-key:" followed by one to three digits inside the JSON quotes, where
            // the value is 0 or falls in 0x30–0x39, 0x41–0x5A or 0x71–0x7B. For the message
            // "voice-key:65" in quotes, the length is 14, the digits "65" are taken from index 11
            // and 65 lies in the second range; 0 turns push-to-talk off.
            if (message.Length >= "\"voice-key:".Length + 2
                && message.Length <= "\"voice-key:".Length + 4
                && message.StartsWith("\"voice-key:", StringComparison.Ordinal)
                && message.EndsWith("\"", StringComparison.Ordinal)
                && int.TryParse(message.Substring("\"voice-key:".Length,
                    message.Length - "\"voice-key:".Length - 1), out voiceCandidateKey)
                && (voiceCandidateKey == 0 || (voiceCandidateKey >= 0x30 && voiceCandidateKey <= 0x39)
                    || (voiceCandidateKey >= 0x41 && voiceCandidateKey <= 0x5A)
                    || (voiceCandidateKey >= 0x71 && voiceCandidateKey <= 0x7B)))
            {
                SetVoiceKey(voiceCandidateKey);
                return;
            }
            // Minimize, maximize and close from the page only apply while the page draws the
            // frame.
            if (!integratedFrame) return;
            switch (message)
            {
                case "\"window:minimize\"": WindowState = FormWindowState.Minimized; break;
                case "\"window:maximize\"":
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized; break;
                case "\"window:close\"": RequestWindowClose(); break;
            }
        }

        /// <summary>
        /// Runs one update at a time: check the latest release, compare with the running assembly
        /// version, confirm with the user, download into the Updates folder under the user data
        /// folder, start the installer and close. Every outcome except a restart sends its final
        /// status to the page from the finally block; returns inside the using still pass through
        /// it.
        /// </summary>
        private async Task CheckForClientUpdate()
        {
            // A restart leaves this flag set, so no second update can start while the form closes.
            if (updateInProgress) return;
            updateInProgress = true;
            string status = "正在检查更新…";
            bool restarting = false;
            ReportUpdate(status, true);
            try
            {
                using (ClientUpdate updater = new ClientUpdate())
                {
                    UpdateRelease release = await updater.CheckAsync();
                    if (IsDisposed || Disposing) return;
                    Version current = Assembly.GetExecutingAssembly().GetName().Version;
                    if (release.Version <= current)
                    {
                        status = "当前已是最新版本。";
                        return;
                    }
                    // Newer versions are only offered to installed copies; other copies get a
                    // message pointing to a manual install.
                    if (!ClientUpdate.IsInstalled(Application.StartupPath))
                    {
                        status = "在线更新适用于安装版。请从官网下载并安装一次。";
                        return;
                    }
                    string version = release.Version.ToString(3);
                    ReportUpdate("发现新版本 " + version, true);
                    if (MessageBox.Show(this,
                        "乐鱼电竞 " + version + " 已发布。安装时客户端会关闭并自动重新打开。现在更新吗？",
                        "客户端更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                        != DialogResult.Yes)
                    {
                        status = "版本 " + version + " 可更新。";
                        return;
                    }
                    ReportUpdate("正在下载并验证更新…", true);
                    string installer = await updater.DownloadAsync(release,
                        Path.Combine(userDataFolder, "Updates"));
                    if (IsDisposed || Disposing) return;
                    ClientUpdate.StartInstaller(installer, Application.StartupPath);
                    restarting = true;
                    ReportUpdate("正在安装更新并重启…", true);
                    BeginInvoke(new Action(Close));
                }
            }
            catch (InvalidOperationException exception) { status = exception.Message; }
            catch (InvalidDataException exception) { status = exception.Message; }
            catch (Exception)
            {
                status = "无法完成更新。请检查网络和安装目录后再试。";
            }
            finally
            {
                updateInProgress = restarting;
                if (!restarting) ReportUpdate(status, false);
            }
        }

        /// <summary>
        /// Posts {"updateStatus":{"status":...,"busy":...}}, with the serializer escaping the text;
        /// nothing is sent once the form is going away or before the browser exists.
        /// </summary>
        private void ReportUpdate(string status, bool busy)
        {
            if (IsDisposed || Disposing || browser.CoreWebView2 == null) return;
            browser.CoreWebView2.PostWebMessageAsJson(
                new JavaScriptSerializer().Serialize(new { updateStatus = new { status, busy } }));
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState marks a key that is down now, so a key already held
        /// when chosen must be released before it counts; the timer polls every 24 ms only while a
        /// key is set.
        /// </summary>
        private void SetVoiceKey(int key)
        {
            voiceKey = key;
            voiceKeyDown = false;
            voiceKeyNeedsRelease = key != 0 && (GetAsyncKeyState(key) & 0x8000) != 0;
            voiceKeyTimer.Enabled = key != 0;
        }

        /// <summary>
        /// Sends {"voicePushToTalk":{"vk":...,"down":...}} only when the effective state changes. A
        /// press that starts while another application is in front counts; a press that starts
        /// while this window, or no window, is in front sets voiceKeyNeedsRelease, so it stays
        /// ignored until released even if focus moves away.
        /// </summary>
        private void PollVoiceKey()
        {
            if (!pageReady || voiceKey == 0 || IsDisposed) return;
            bool down = (GetAsyncKeyState(voiceKey) & 0x8000) != 0;
            IntPtr foreground = GetForegroundWindow();
            if (!down || foreground == Handle || foreground == IntPtr.Zero)
                voiceKeyNeedsRelease = down;
            down = down && !voiceKeyNeedsRelease;
            if (down == voiceKeyDown) return;
            voiceKeyDown = down;
            browser.CoreWebView2.PostWebMessageAsJson("{\"voicePushToTalk\":{\"vk\":" + voiceKey
                + ",\"down\":" + (down ? "true" : "false") + "}}");
        }

        /// <summary>
        /// Matches only https on the default port, the app host, the exact path /index.html and an
        /// empty query; fragments are allowed.
        /// </summary>
        private static bool IsAppPage(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host && uri.IsDefaultPort
                && uri.AbsolutePath == "/index.html" && uri.Query.Length == 0;
        }

        /// <summary>
        /// Same scheme, host and port test as IsAppPage but any path or query passes; used for
        /// permission requests.
        /// </summary>
        private static bool IsAppOrigin(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host && uri.IsDefaultPort;
        }

        private static byte[] ReadApp()
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Alvito.Client.index.html"))
            using (MemoryStream memory = new MemoryStream())
            {
                // The exception is caught by StartBrowser's general handler, which shows its
                // HResult.
                if (stream == null) throw new InvalidOperationException("找不到内置页面。");
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private void ShowFailure(string message, bool offerRuntime)
        {
            // With the page gone, the native frame is restored so the window can still be moved
            // and closed, and close requests no longer go to the page.
            pageReady = false;
            SetIntegratedFrame(false);
            browser.Visible = false;
            loading.Text = message;
            loading.Visible = true;
            loading.BringToFront();
            if (!offerRuntime) return;
            LinkLabel download = new LinkLabel
            {
                Text = "打开 Microsoft WebView2 下载页",
                Dock = DockStyle.Bottom,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 72,
                LinkColor = SystemInformation.HighContrast
                    ? SystemColors.HotTrack : Color.FromArgb(165, 216, 208),
                ActiveLinkColor = SystemInformation.HighContrast
                    ? SystemColors.Highlight : AppText
            };
            download.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs args)
            {
                // The download page opens through the shell; if that throws, the address is shown
                // in a message box instead.
                try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
                catch { MessageBox.Show(DownloadUrl, "Microsoft Edge WebView2 下载地址"); }
            };
            Controls.Add(download);
            download.BringToFront();
        }
    }
}
