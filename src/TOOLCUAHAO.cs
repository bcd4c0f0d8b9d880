/*
 * Provides two windows for the laptop tool: a warranty lookup form that hosts the manufacturer's
 * page in WebView2, and a borderless overlay that polls hardware readings. The warranty form
 * builds a top bar first, then embeds the browser and starts navigation only once the form has
 * loaded. If the browser engine cannot start, it hands the address to the shell and closes. The
 * overlay runs on a 700 ms timer that first adjusts opacity from the foreground window's position
 * and then redraws four labels from a hardware snapshot.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace ZentaTo
{
    // =====================================================================
    // CỬA SỔ TRA CỨU BẢO HÀNH BÊN TRONG ỨNG DỤNG (thay vì mở trình duyệt ngoài)
    // Dùng Microsoft WebView2; nếu không khởi tạo được thì mở trình duyệt ngoài.
    // =====================================================================
    internal class WarrantyBrowserForm : Form
    {
        private readonly string _url;
        private readonly string _serial;
        /// <summary>
        /// Created in the constructor but only usable after the asynchronous initialisation in the
        /// Load handler.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 _wv;
        public WarrantyBrowserForm(string url, string title, string serial)
        {
            this._url = url;
            // Null becomes an empty string, so every later check on _serial only has to test for
            // emptiness.
            this._serial = serial ?? "";
            this.Text = "Tra cứu bảo hành — " + (title ?? "TOOL CỦA GALDARIX");
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1120, 760);
            this.MinimumSize = new Size(640, 480);
            this.BackColor = Color.FromArgb(11, 17, 23);
            this.ForeColor = Color.FromArgb(228, 235, 242);
            this.Icon = Program.BuildAppIcon();

            var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(18, 26, 35), Padding = new Padding(10, 7, 10, 7) };
            var lbl = new Label
            {
                Text = string.IsNullOrEmpty(this._serial)
                    ? ("Trang chính chủ: " + _url)
                    : ("Đã copy sẵn Serial: " + this._serial + "  (bấm Ctrl+V vào ô tra cứu trên trang)"),
                AutoSize = true, Location = new Point(12, 13), ForeColor = Color.FromArgb(62, 207, 142),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // Both buttons are laid out from the bar's right edge: the external button's left edge
            // is 158 px in (148 wide plus 10 margin), and this one is 108 px further left (100
            // wide plus an 8 px gap); the Right anchor keeps them there as the bar resizes.
            var btnCopy = new Button
            {
                Text = "Copy Serial", Width = 100, Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(bar.Width - (158 + 108), 8),
                BackColor = Color.FromArgb(77, 163, 255), ForeColor = Color.Black, FlatStyle = FlatStyle.Flat,
                Visible = !string.IsNullOrEmpty(this._serial)
            };
            // Hidden when the serial is empty, so it never copies an empty string; a clipboard
            // failure is swallowed and leaves the caption unchanged.
            btnCopy.Click += (s, e) => { try { Clipboard.SetText(_serial); btnCopy.Text = "Đã Copy ✔"; } catch { } };
            var btn = new Button
            {
                Text = "Mở trình duyệt ngoài", Width = 148, Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(bar.Width - 158, 8),
                BackColor = Color.FromArgb(24, 34, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            btn.Click += (s, e) => { try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); } catch { } };
            bar.Controls.Add(lbl);
            bar.Controls.Add(btnCopy);
            bar.Controls.Add(btn);
            this.Controls.Add(bar);

            _wv = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(11, 17, 23) };
            this.Controls.Add(_wv);
            // Docking is laid out from the back of the z-order to the front, so putting the Fill
            // control in front makes it take only the space left under the top bar.
            _wv.BringToFront();
            // Runs on Load because both the dark title bar and the WebView2 control need a real
            // window handle.
            this.Load += async (s, e) =>
            {
                Program.ApplyDarkTitleBar(this.Handle);
                try
                {
                    // A null browser folder selects the installed WebView2 runtime; profile data
                    // goes to a fixed folder under the temp path so it is reused across openings.
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "ZentaTo_WebView2Data"));
                    await _wv.EnsureCoreWebView2Async(env);
                    // Source is set only after the custom environment is attached; otherwise the
                    // control would start with its default environment.
                    _wv.Source = new Uri(_url);
                }
                catch
                {
                    // Any initialisation failure falls back to the system browser and closes this
                    // form, so the user still reaches the page.
                    try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); } catch { }
                    this.Close();
                }
            };
        }
    }

    // =====================================================================
    // OVERLAY MONITOR — cửa sổ nhỏ nổi luôn trên cùng, hiển thị CPU/RAM/GPU/công suất
    // =====================================================================
    internal class TaskbarMonitorForm : Form
    {
        private readonly HardwareService _hw;
        private readonly Timer _timer;
        private readonly Label _lblCpu, _lblRam, _lblGpu, _lblPwr;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Together these keep the overlay out of focus and out of Alt+Tab; with the
                // opacity below 1 the transparent style lets mouse clicks pass through to windows
                // underneath.
                cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/ | 0x00000020 /*TRANSPARENT*/;
                return cp;
            }
        }
        /// <summary>
        /// Makes Show display the overlay without taking focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public TaskbarMonitorForm(HardwareService hw, Action restoreAction)
        {
            _hw = hw;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(442, 36);
            this.BackColor = Color.FromArgb(15, 23, 32);
            this.ForeColor = Color.FromArgb(228, 235, 242);
            this.Opacity = 0.88;
            // Asks DWM for attribute 33 with value 2; on systems where the call fails the
            // exception is ignored and the window keeps square corners.
            try { int round = 2; DwmSetWindowAttribute(this.Handle, 33, ref round, 4); } catch { }

            var accent = new Panel { Dock = DockStyle.Left, Width = 4, BackColor = Color.FromArgb(77, 163, 255) };
            this.Controls.Add(accent);
            var font = new Font("Consolas", 9f, FontStyle.Bold);
            // Columns run 12–130, 132–240, 242–350 and 352–434 px, fitting inside the 442 px width
            // next to the 4 px accent strip.
            _lblCpu = MakeStatLabel(12, 118, Color.FromArgb(110, 185, 255), font);
            _lblRam = MakeStatLabel(132, 108, Color.FromArgb(62, 207, 142), font);
            _lblGpu = MakeStatLabel(242, 108, Color.FromArgb(240, 180, 69), font);
            _lblPwr = MakeStatLabel(352, 82, Color.FromArgb(215, 224, 234), font);

            // Drawing to Width - 1 and Height - 1 keeps the one-pixel border inside the client
            // area: at 442×36 the rectangle covers pixels 0–441 and 0–35.
            this.Paint += (s, e) => { using (var p = new Pen(Color.FromArgb(46, 66, 88), 1f)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); };

            _timer = new Timer { Interval = 700 };
            _timer.Tick += (s, e) => RefreshStatsAndOpacity();
            _timer.Start();
        }

        private Label MakeStatLabel(int x, int w, Color color, Font font)
        {
            var l = new Label { Location = new Point(x, 0), Size = new Size(w, 36), TextAlign = ContentAlignment.MiddleLeft, ForeColor = color, Font = font, Text = "…" };
            this.Controls.Add(l);
            return l;
        }

        public void ShowDocked()
        {
            var bounds = Screen.PrimaryScreen.WorkingArea;
            // Top-right corner of the primary working area: with a working area ending at 1920, X
            // = 1920 − 442 − 12 = 1466.
            this.Location = new Point(bounds.Right - this.Width - 12, bounds.Top + 10);
            RefreshStatsAndOpacity();
            this.Show();
        }

        private void RefreshStatsAndOpacity()
        {
            // Timer ticks while the form is hidden do no work.
            if (!this.Visible) return;
            try
            {
                bool overlapping = false;
                IntPtr fg = GetForegroundWindow();
                if (fg != IntPtr.Zero && fg != this.Handle && !IsIconic(fg))
                {
                    RECT r;
                    if (GetWindowRect(fg, out r))
                    {
                        var winRect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                        // Windows wider than the primary screen plus 20 px are not treated as
                        // covering; on a 1920 px screen, anything 1940 px or wider is ignored.
                        if (winRect.Width < Screen.PrimaryScreen.Bounds.Width + 20 && winRect.IntersectsWith(this.Bounds))
                            overlapping = true;
                    }
                }
                double targetOpacity = overlapping ? 0.28 : 0.88;
                // The 0.05 tolerance skips reassigning opacity when it is already at the target,
                // so most ticks change nothing.
                if (Math.Abs(this.Opacity - targetOpacity) > 0.05)
                    this.Opacity = targetOpacity;

                var d = _hw.GetLiveSnapshot();
                // An empty or missing snapshot leaves the labels showing their previous text.
                if (d == null || d.Count == 0) return;
                // Any missing key reads as 0 (or false), so an absent sensor shows zero rather
                // than failing.
                double cpuLoad = d.ContainsKey("cpuLoad") ? Convert.ToDouble(d["cpuLoad"]) : 0;
                double cpuClock = d.ContainsKey("cpuClock") ? Convert.ToDouble(d["cpuClock"]) : 0;
                double cpuTemp = d.ContainsKey("cpuTemp") ? Convert.ToDouble(d["cpuTemp"]) : 0;
                bool hasCpuTemp = d.ContainsKey("hasCpuTemp") && Convert.ToBoolean(d["hasCpuTemp"]);
                double ramUsed = d.ContainsKey("ramUsed") ? Convert.ToDouble(d["ramUsed"]) : 0;
                double ramTotal = d.ContainsKey("ramTotal") ? Convert.ToDouble(d["ramTotal"]) : 0;
                double gpuLoad = d.ContainsKey("gpuLoad") ? Convert.ToDouble(d["gpuLoad"]) : 0;
                double gpuTemp = d.ContainsKey("gpuTemp") ? Convert.ToDouble(d["gpuTemp"]) : 0;
                double batW = d.ContainsKey("batW") ? Convert.ToDouble(d["batW"]) : 0;
                // Temperature is shown only when the snapshot says it exists and it is positive;
                // otherwise the clock is shown with a G suffix.
                _lblCpu.Text = hasCpuTemp && cpuTemp > 0 ? string.Format("CPU {0:0}% {1:0.0}°C", cpuLoad, cpuTemp) : string.Format("CPU {0:0}% {1:0.00}G", cpuLoad, cpuClock);
                _lblRam.Text = string.Format("RAM {0:0.0}/{1:0}G", ramUsed, ramTotal);
                _lblGpu.Text = gpuTemp > 0 ? string.Format("GPU {0:0}% {1:0}°C", gpuLoad, gpuTemp) : string.Format("GPU {0:0}%", gpuLoad);
                _lblPwr.Text = string.Format("⚡ {0:0}W", batW);
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further ticks from reaching a disposed form.
            if (disposing && _timer != null) _timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A value type holding a whole-second count and four readings; copies are independent.
    /// </summary>
    public struct StressSample
    {
        public int Sec;
        public double Temp;
        public double Load;
        public double Clock;
        public double Power;
    }
}
