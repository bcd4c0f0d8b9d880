/*
 * Hosts the local web interface in a WebView2 control, or shows a small info window and opens an
 * external browser when the runtime is missing or fails to start. The constructor sets callbacks
 * on the LocalApiServer so that server requests for pickers, clipboard copies, warranty portals,
 * elevation and widget toggling run on this form's UI thread. On Load it builds the tray icon and
 * floating TaskbarMonitorForm before it starts the browser. Minimizing, or choosing background
 * mode when closing, hides the form into the tray and docks the widget. F11 and fullscreen
 * requests from the page share one toggle that saves and restores the window state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZentaTo
{
    internal class MainHostForm : Form
    {
        /// <summary>
        /// The local server address, loaded into the WebView2 or handed to the external browser in
        /// fallback mode.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Supplies the live snapshot that the tray tooltip timer reads, and is passed on to the
        /// floating bar.
        /// </summary>
        private readonly HardwareService _hw;
        private WebView2 _webView;
        
        // Native Tray & Widget Variables
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Created in InitTrayAndMiniBar during Load, so it is null before then; the server toggle
        /// callback and MinimizeToTrayWithWidget check for that.
        /// </summary>
        private TaskbarMonitorForm _miniBar;
        /// <summary>
        /// Set by the tray exit item and by the elevate callback; when true, FormClosing skips the
        /// three-way prompt and goes straight to tearing down the widget and tray icon.
        /// </summary>
        private bool _forceExit = false;

        // Native Fullscreen State
        private bool _isFullscreen = false;
        /// <summary>
        /// These three are captured when entering fullscreen and only hold meaningful values while
        /// _isFullscreen is true.
        /// </summary>
        private FormWindowState _prevWindowState;
        private FormBorderStyle _prevBorderStyle;
        private Rectangle _prevBounds;

        public MainHostForm(string url, LocalApiServer server, HardwareService hw, bool isAdmin)
        {
            _url = url;
            _hw = hw;
            // The title suffix reflects the isAdmin flag passed in by the caller.
            Text = "TOOL CỦA GALDARIX — Bộ Công Cụ Kiểm Tra, Test Chức Năng & Tối Ưu Laptop / PC" + (isAdmin ? " (Administrator)" : " (Chế độ thường)");
            StartPosition = FormStartPosition.CenterScreen;
            
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Width is clamped to 900–1340 and height to 640–880. For example, a 1920×1040 working
            // area gives 1651×915, which is cut to 1340×880. A 1024×728 area gives 880×640, and
            // the width is raised to 900.
            int w = Math.Min(1340, Math.Max(900, (int)(wa.Width * 0.86)));
            int h = Math.Min(880, Math.Max(640, (int)(wa.Height * 0.88)));
            Size = new Size(w, h);
            MinimumSize = new Size(380, 520);
            
            // Dark theme colors
            BackColor = Color.FromArgb(11, 17, 23);
            ForeColor = Color.FromArgb(228, 235, 242);
            // The same icon is reused for the tray icon and the close dialog.
            Icon = Program.BuildAppIcon();
            KeyPreview = true; // let form intercept F11 before WebView2 sinks it

            // Hook OS-level native File Dialog callbacks
            server.PickFurMarkDialogCallback = () =>
            {
                string picked = "";
                // Invoke runs the dialog on the UI thread and blocks the calling thread until it
                // closes, so the callback can return the path synchronously; picked stays empty
                // when the user cancels.
                this.Invoke(new Action(() =>
                {
                    // The filter offers a specific executable name pattern first, then any .exe
                    // file.
                    using (var dlg = new OpenFileDialog
                    {
                        Title = "Chọn tệp chạy FurMark (furmark.exe)",
                        Filter = "FurMark Executable (furmark*.exe)|furmark*.exe;FurMark*.exe|Tất cả file .exe (*.exe)|*.exe"
                    })
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            picked = dlg.FileName;
                        }
                    }
                }));
                return picked;
            };

            server.PickAppsFolderCallback = (currentDir) =>
            {
                string picked = "";
                this.Invoke(new Action(() =>
                {
                    // When currentDir does not exist, the dialog opens in the application's base
                    // directory.
                    using (var dlg = new FolderBrowserDialog
                    {
                        Description = "Chọn thư mục lưu các file cài đặt ứng dụng (nên chọn thư mục trên USB để tái sử dụng offline)",
                        SelectedPath = Directory.Exists(currentDir) ? currentDir : AppDomain.CurrentDomain.BaseDirectory,
                        ShowNewFolderButton = true
                    })
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            picked = dlg.SelectedPath;
                        }
                    }
                }));
                return picked;
            };

            // Clipboard copy callback for portal serial numbers
            server.CopyClipboardCallback = (text) =>
            {
                // BeginInvoke posts the copy to the UI thread without waiting, because the
                // Clipboard class needs an STA thread. Empty text is skipped, and any failure,
                // such as a busy clipboard, is swallowed.
                try { this.BeginInvoke(new Action(() => { try { if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text); } catch { } })); } catch { }
            };

            // Hybrid portal opener: clipboard + embedded warranty WebView2 portal inside our window (with default browser fallback)
            server.OpenWarrantyUrlCallback = (targetUrl, title, serial) =>
            {
                try
                {
                    // Runs on the UI thread. The serial is copied first so it is ready to paste
                    // into the portal whichever way the portal opens.
                    this.BeginInvoke(new Action(() =>
                    {
                        // 1. Copy serial number to clipboard automatically
                        try { if (!string.IsNullOrEmpty(serial)) Clipboard.SetText(serial); } catch { }

                        // 2. Launch native WebView2 portal window
                        try
                        {
                            // A non-empty runtime version means WebView2 is available. The portal
                            // form is owned by this window, and return skips the browser fallback.
                            // If the call throws or returns empty, control drops to the external
                            // browser step.
                            string webViewVer = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                            if (!string.IsNullOrEmpty(webViewVer))
                            {
                                var portalForm = new WarrantyBrowserForm(targetUrl, title, serial);
                                portalForm.Show(this);
                                return;
                            }
                        }
                        catch { }

                        // 3. Ultimate Fallback: standard browser
                        try
                        {
                            // Only absolute http or https addresses reach the shell, so a file
                            // path or other scheme in targetUrl opens nothing.
                            if (IsWebUrl(targetUrl))
                                Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
                        }
                        catch { }
                    }));
                }
                catch { }
            };

            // Elevate to Admin callback (restarts with 'runas' verb & closes current window)
            server.RequestElevateCallback = () =>
            {
                try
                {
                    // The runas verb makes Windows show the elevation prompt. If the user
                    // declines, Process.Start throws and the catch leaves this instance running.
                    // Close is posted only after the elevated process has started, and as a forced
                    // exit, so the close prompt cannot keep this instance beside the new one.
                    var psi = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    this.BeginInvoke(new Action(() => { _forceExit = true; Close(); }));
                }
                catch { }
            };

            // The window handle exists by Load, which ApplyDarkTitleBar needs. Tray and widget are
            // built before the await, so they work while WebView2 is still initializing.
            Load += async (s, e) =>
            {
                Program.ApplyDarkTitleBar(this.Handle);
                
                // Initialize native tray & floating widget
                InitTrayAndMiniBar();

                await InitWebViewOrFallbackAsync();
            };

            // Handle minimize -> auto start floating window & hide main window
            Resize += (s, e) =>
            {
                // A minimized window never stays on the taskbar; it is hidden and replaced by the
                // docked widget.
                if (WindowState == FormWindowState.Minimized)
                {
                    MinimizeToTrayWithWidget();
                }
            };

            // Handle close request
            FormClosing += (s, e) =>
            {
                // Only user-initiated closes that were not forced show the prompt. Other close
                // reasons go straight to cleanup. Action 1 cancels and hides to the tray, 0
                // cancels, and 2 falls through to cleanup and closes.
                if (!_forceExit && e.CloseReason == CloseReason.UserClosing)
                {
                    int action = AskCloseBehavior();
                    if (action == 1) // Run in background (tray + widget)
                    {
                        e.Cancel = true;
                        MinimizeToTrayWithWidget();
                        return;
                    }
                    else if (action == 0) // Cancel
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // Close floating widget if alive
                try { if (_miniBar != null) _miniBar.Close(); } catch { }
                // Closing the widget and hiding the tray icon keeps neither alive after the main
                // window has gone.
                try { if (_trayIcon != null) _trayIcon.Visible = false; } catch { }
            };

            // Hook remote control triggers for widget toggle
            server.ToggleTaskbarWidgetCallback = (bool minimizeMain) =>
            {
                try
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        // True hides the main window and docks the widget. False only toggles the
                        // widget, and does nothing if Load has not built it yet.
                        if (minimizeMain)
                        {
                            MinimizeToTrayWithWidget();
                        }
                        else
                        {
                            if (_miniBar != null)
                            {
                                if (_miniBar.Visible) _miniBar.Hide();
                                else _miniBar.ShowDocked();
                            }
                        }
                    }));
                }
                catch { }
            };

            // F11 keyboard hook
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11)
                {
                    ToggleNativeFullscreen();
                    // Handled keeps the key from reaching child controls after the form has acted
                    // on it.
                    e.Handled = true;
                }
            };
        }

        private void InitTrayAndMiniBar()
        {
            // The widget receives a callback that restores this window, so it can bring the main
            // form back.
            _miniBar = new TaskbarMonitorForm(_hw, () => RestoreFromTray());

            var contextMenu = new ContextMenuStrip();
            var openWindowItem = new ToolStripMenuItem("Mở cửa sổ TOOL CỦA GALDARIX");
            openWindowItem.Font = new Font(openWindowItem.Font, FontStyle.Bold);
            openWindowItem.Click += (s, e) => RestoreFromTray();

            var toggleWidgetItem = new ToolStripMenuItem("Bật / Tắt Thanh thông số nổi (Taskbar)");
            toggleWidgetItem.Click += (s, e) =>
            {
                // The same show/hide toggle the server callback performs, without the null check,
                // since this menu only exists after the widget is created.
                if (_miniBar.Visible) _miniBar.Hide();
                else _miniBar.ShowDocked();
            };

            var exitItem = new ToolStripMenuItem("Thoát hẳn TOOL CỦA GALDARIX");
            exitItem.Click += (s, e) =>
            {
                // Setting the flag before Close makes FormClosing skip the prompt and go straight
                // to cleanup.
                _forceExit = true;
                try { _miniBar.Close(); } catch { }
                try { _trayIcon.Visible = false; } catch { }
                Close();
            };

            contextMenu.Items.Add(openWindowItem);
            contextMenu.Items.Add(toggleWidgetItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(exitItem);

            // The icon is visible from startup, not only while the window is hidden.
            _trayIcon = new NotifyIcon
            {
                Icon = this.Icon,
                Text = "TOOL CỦA GALDARIX — Đang chạy nền",
                ContextMenuStrip = contextMenu,
                Visible = true
            };

            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();

            // Update tray tooltip periodically
            System.Windows.Forms.Timer trayUpdateTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            // Runs every 1.5 seconds on the UI thread and does nothing while the icon is hidden or
            // the snapshot is empty. Missing keys read as 0. Example: cpuLoad 37.6, ramUsed 7.84,
            // ramTotal 16 format as "CPU: 38% | RAM: 7.8/16GB".
            trayUpdateTimer.Tick += (s, e) =>
            {
                try
                {
                    if (_trayIcon == null || !_trayIcon.Visible) return;
                    var snap = _hw.GetLiveSnapshot();
                    if (snap == null || snap.Count == 0) return;

                    double cpu = snap.ContainsKey("cpuLoad") ? Convert.ToDouble(snap["cpuLoad"]) : 0;
                    double ram = snap.ContainsKey("ramUsed") ? Convert.ToDouble(snap["ramUsed"]) : 0;
                    double rt = snap.ContainsKey("ramTotal") ? Convert.ToDouble(snap["ramTotal"]) : 0;
                    double gt = snap.ContainsKey("gpuTemp") ? Convert.ToDouble(snap["gpuTemp"]) : 0;
                    double w = snap.ContainsKey("batW") ? Convert.ToDouble(snap["batW"]) : 0;

                    string tip = string.Format("TOOL CỦA GALDARIX\nCPU: {0:0}% | RAM: {1:0.0}/{2:0}GB\nGPU: {3:0}°C | Nguồn: {4:0}W", cpu, ram, rt, gt, w);
                    // NotifyIcon.Text on .NET Framework rejects text longer than 63 characters, so
                    // the tip is cut. The end of the last line can be lost when readings grow
                    // wider.
                    if (tip.Length > 63) tip = tip.Substring(0, 63);
                    _trayIcon.Text = tip;
                }
                catch { }
            };
            trayUpdateTimer.Start();
        }

        private void MinimizeToTrayWithWidget()
        {
            // The widget is docked only if it is not already visible, so repeated minimizes do not
            // dock it again. The balloon asks for an 1800 ms display.
            this.Hide();
            if (_miniBar != null && !_miniBar.Visible)
            {
                _miniBar.ShowDocked();
            }
            if (_trayIcon != null)
            {
                _trayIcon.ShowBalloonTip(1800, "TOOL CỦA GALDARIX đang chạy ngầm", "Thanh thông số realtime đã bật ngay trên Taskbar. Bấm đúp để mở lại cửa sổ chính.", ToolTipIcon.Info);
            }
        }

        private void RestoreFromTray()
        {
            // Show comes before resetting WindowState so the hidden, minimized form returns as a
            // normal window; Activate brings it to the front.
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        private int AskCloseBehavior()
        {
            int result = 0; // 0 = Cancel, 1 = Run in background, 2 = Close
            // Closing the dialog with its title-bar button leaves result at 0, which is treated as
            // cancel. Enter maps to background mode through AcceptButton, and Escape maps to
            // cancel.
            using (var dlg = new Form
            {
                Text = "Đóng TOOL CỦA GALDARIX",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(440, 185),
                BackColor = Color.FromArgb(18, 26, 35),
                ForeColor = Color.FromArgb(228, 235, 242),
                ShowInTaskbar = false,
                Icon = Icon
            })
            {
                var lbl = new Label
                {
                    Text = "Bạn muốn thu nhỏ chạy ngầm (hiện thông số ở Taskbar)\nhay tắt hẳn ứng dụng?",
                    Location = new Point(20, 20),
                    Size = new Size(390, 48),
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Regular)
                };

                var btnBg = new Button
                {
                    Text = "Chạy ngầm Taskbar",
                    Location = new Point(20, 92),
                    Size = new Size(150, 36),
                    BackColor = Color.FromArgb(77, 163, 255),
                    ForeColor = Color.FromArgb(4, 16, 29),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnBg.FlatAppearance.BorderSize = 0;
                // Each button sets result before closing. ShowDialog then returns, and result is
                // read after the dialog is disposed.
                btnBg.Click += (s, e) => { result = 1; dlg.Close(); };

                var btnClose = new Button
                {
                    Text = "Tắt hẳn",
                    Location = new Point(180, 92),
                    Size = new Size(115, 36),
                    BackColor = Color.FromArgb(255, 107, 107),
                    ForeColor = Color.FromArgb(25, 4, 4),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnClose.FlatAppearance.BorderSize = 0;
                btnClose.Click += (s, e) => { result = 2; dlg.Close(); };

                var btnCancel = new Button
                {
                    Text = "Hủy",
                    Location = new Point(305, 92),
                    Size = new Size(98, 36),
                    BackColor = Color.FromArgb(24, 34, 45),
                    ForeColor = Color.FromArgb(228, 235, 242),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    Cursor = Cursors.Hand
                };
                btnCancel.FlatAppearance.BorderColor = Color.FromArgb(46, 66, 88);
                btnCancel.Click += (s, e) => { result = 0; dlg.Close(); };

                dlg.Controls.Add(lbl);
                dlg.Controls.Add(btnBg);
                dlg.Controls.Add(btnClose);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnBg;
                dlg.CancelButton = btnCancel;

                // The title-bar call needs a window handle, so it waits for the dialog's Load.
                dlg.Load += (s, e) => Program.ApplyDarkTitleBar(dlg.Handle);
                dlg.ShowDialog(this);
            }
            return result;
        }

        private async Task InitWebViewOrFallbackAsync()
        {
            // Check if WebView2 Runtime is available on the system
            string webViewVersion = null;
            try
            {
                // The call returns empty or throws when no runtime is installed; both lead to the
                // fallback branch.
                webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch { }

            if (string.IsNullOrEmpty(webViewVersion))
            {
                // Fallback mode: No WebView2 Runtime found
                Controls.Clear();
                // Fallback mode shrinks the form to a fixed small window with an info label and a
                // button that opens the browser again. It also opens the browser once straight
                // away.
                var info = new Label
                {
                    Text = "TOOL CỦA GALDARIX đang chạy ở chế độ Trình duyệt App độc lập\n" +
                           "(Máy chưa cài WebView2 Runtime — tự động mở trình duyệt có sẵn).\n\n" +
                           "Địa chỉ cục bộ: " + _url + "\n" +
                           "Đóng cửa sổ này khi bạn đã kiểm tra máy xong.",
                    Dock = DockStyle.Top,
                    Height = 115,
                    Padding = new Padding(16, 16, 16, 4),
                    Font = new Font("Segoe UI", 9.5f)
                };
                var openBtn = new Button
                {
                    Text = "Mở lại giao diện TOOL CỦA GALDARIX",
                    Location = new Point(16, 125),
                    Size = new Size(210, 36),
                    BackColor = Color.FromArgb(77, 163, 255),
                    ForeColor = Color.Black,
                    FlatStyle = FlatStyle.Flat
                };
                openBtn.Click += (s, e) => LaunchBrowserAppWindow(_url);
                Size = new Size(460, 210);
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                Controls.Add(info);
                Controls.Add(openBtn);
                LaunchBrowserAppWindow(_url); // Also automatically open app browser window
                return;
            }

            // WebView2 mode active
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(11, 17, 23)
            };
            // The control is added to the form before initialization so it has a host window.
            Controls.Add(_webView);

            try
            {
                // User Data Folder for WebView2 in TEMP folder
                string userDataFolder = Path.Combine(Path.GetTempPath(), "ZentaTo_WebView2Data");
                // A fixed folder under the temp path holds the browser profile and is reused by
                // every run.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // This must finish before CoreWebView2 is touched. A failure here or in any setup
                // below jumps to the catch fallback.
                await _webView.EnsureCoreWebView2Async(env);

                // Automatically approve camera, microphone & clipboard permissions
                _webView.CoreWebView2.PermissionRequested += (object sender, CoreWebView2PermissionRequestedEventArgs pe) =>
                {
                    // Only these three kinds are granted; every other permission request keeps its
                    // default state.
                    if (pe.PermissionKind == CoreWebView2PermissionKind.Camera ||
                        pe.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        pe.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    {
                        pe.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Native Fullscreen support for the WebView2
                _webView.CoreWebView2.ContainsFullScreenElementChanged += (sender, fe) =>
                {
                    // Toggling only when the page state differs from _isFullscreen keeps F11 and
                    // page fullscreen in step. Example: the page leaves fullscreen while F11
                    // fullscreen is active, so the flags differ and the window is restored once,
                    // not twice.
                    bool isFullScreen = _webView.CoreWebView2.ContainsFullScreenElement;
                    if (isFullScreen != _isFullscreen)
                    {
                        ToggleNativeFullscreen();
                    }
                };

                // Settings
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // The default context menu and status bar are switched off before navigation
                // starts.
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Navigate to local server URL
                _webView.Source = new Uri(_url);
            }
            catch
            {
                // Fallback if WebView2 initialization fails
                Controls.Clear();
                // Same fallback as the missing-runtime branch. Controls.Clear removes the partly
                // initialized WebView2 first.
                var info = new Label
                {
                    Text = "TOOL CỦA GALDARIX đang chạy ở chế độ Trình duyệt App độc lập\n" +
                           "(Máy chưa cài WebView2 Runtime — tự động mở trình duyệt có sẵn).\n\n" +
                           "Địa chỉ cục bộ: " + _url + "\n" +
                           "Đóng cửa sổ này khi bạn đã kiểm tra máy xong.",
                    Dock = DockStyle.Top,
                    Height = 115,
                    Padding = new Padding(16, 16, 16, 4),
                    Font = new Font("Segoe UI", 9.5f)
                };
                var openBtn = new Button
                {
                    Text = "Mở lại giao diện TOOL CỦA GALDARIX",
                    Location = new Point(16, 125),
                    Size = new Size(210, 36),
                    BackColor = Color.FromArgb(77, 163, 255),
                    ForeColor = Color.Black,
                    FlatStyle = FlatStyle.Flat
                };
                openBtn.Click += (s, e) => LaunchBrowserAppWindow(_url);
                Size = new Size(460, 210);
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                Controls.Add(info);
                Controls.Add(openBtn);
                LaunchBrowserAppWindow(_url);
            }
        }

        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static void LaunchBrowserAppWindow(string url)
        {
            // Fixed install paths are tried in order, and the first existing one that starts wins.
            // The --app switch opens the page in a window without tabs or an address bar, and
            // --window-size sets its initial size.
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(path, "--app=" + url + " --window-size=1320,860") { UseShellExecute = false });
                        // A path that exists but fails to start is skipped in favour of the next
                        // candidate.
                        return;
                    }
                    catch { }
                }
            }
            // When no candidate exists or all fail, the URL is handed to the system's default
            // handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void ToggleNativeFullscreen()
        {
            if (!_isFullscreen)
            {
                // Enter fullscreen
                _prevWindowState = WindowState;
                // State is saved before anything changes, so exiting can put every value back
                // exactly.
                _prevBorderStyle = FormBorderStyle;
                _prevBounds = Bounds;

                // Leaving the maximized state first makes the new Bounds the visible size instead
                // of only the restore size.
                WindowState = FormWindowState.Normal; // Unmaximize if currently maximized
                FormBorderStyle = FormBorderStyle.None; // Hide borders, title bar, maximize box

                // Cover the full physical monitor bounds
                Rectangle screenBounds = Screen.FromControl(this).Bounds;
                // Uses the full bounds of the monitor holding the form, taskbar area included, not
                // its working area.
                Bounds = screenBounds;
                _isFullscreen = true;
            }
            else
            {
                // Exit fullscreen
                FormBorderStyle = _prevBorderStyle;
                // Border style is restored first and the saved bounds next, then the window state.
                // A window that was maximized therefore maximizes again over its old normal
                // bounds.
                Bounds = _prevBounds;
                WindowState = _prevWindowState;
                _isFullscreen = false;
            }
        }
    }
}
