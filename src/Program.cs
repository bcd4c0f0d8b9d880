/*
 * Starts the desktop app: it hooks up loading of assemblies and the native WebView2 loader stored
 * as resources, may relaunch itself elevated, and then builds the services, the local API server
 * and the main window. The server's loopback URL is what the window loads. A smoke-test mode
 * fetches two API routes over HTTP, writes the live result to a file and exits. Helpers also draw
 * the app icon and ask DWM for a dark title bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace ZentaTo
{
    internal static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Keyed by file name without case, so a later resolve for the same assembly reuses the
        /// copy already loaded and does not load the bytes again.
        /// </summary>
        private static readonly Dictionary<string, Assembly> _loadedCache = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static string _tempNativeDir = null;

        [STAThread]
        private static int Main(string[] args)
        {
            // Registered first, so any later code that needs an embedded managed assembly can find
            // it.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveEmbeddedAssembly;
            PrepareNativeWebView2Loader();

            try { SetProcessDPIAware(); } catch { }

            bool noElevate = false;
            bool smoke = false;
            if (args != null)
            {
                foreach (string a in args)
                {
                    if (string.Equals(a, "--no-elevate", StringComparison.OrdinalIgnoreCase)) { noElevate = true; }
                    // Smoke mode always implies --no-elevate, so an automated run never shows a
                    // UAC prompt.
                    if (string.Equals(a, "--smoke-test", StringComparison.OrdinalIgnoreCase)) { smoke = true; noElevate = true; }
                }
            }

            if (!noElevate && !IsCurrentlyAdmin())
            {
                try
                {
                    // The runas verb asks for elevation. The new process gets --no-elevate so it
                    // will not relaunch itself again, and this one exits with 0.
                    var psi = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = "--no-elevate",
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return 0;
                }
                catch { }
            }

            return RunApplication(smoke);
        }

        private static bool IsCurrentlyAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Puts the native loader matching the process bitness (IntPtr.Size 8 means 64-bit) into a
        /// per-bitness temp folder under a fixed file name. It then adds that folder to the DLL
        /// search path. Every error is swallowed, so startup goes on even if the loader cannot be
        /// placed.
        /// </summary>
        private static void PrepareNativeWebView2Loader()
        {
            try
            {
                _tempNativeDir = Path.Combine(Path.GetTempPath(), "ZentaTo_Runtime_" + (IntPtr.Size == 8 ? "x64" : "x86"));
                Directory.CreateDirectory(_tempNativeDir);

                string targetResName = IntPtr.Size == 8 ? "WebView2Loader_x64.dll" : "WebView2Loader_x86.dll";
                string destLoaderPath = Path.Combine(_tempNativeDir, "WebView2Loader.dll");

                // A file already there is kept only when it holds the embedded loader's bytes, so no
                // other program's DLL joins the search path.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(targetResName))
                {
                    if (s != null)
                    {
                        var buffer = new MemoryStream();
                        s.CopyTo(buffer);
                        byte[] loader = buffer.ToArray();
                        if (!File.Exists(destLoaderPath) || !File.ReadAllBytes(destLoaderPath).SequenceEqual(loader))
                        {
                            File.WriteAllBytes(destLoaderPath, loader);
                        }
                    }
                }

                // Called even when the resource is missing, so the folder still joins the search
                // path.
                SetDllDirectory(_tempNativeDir);
            }
            catch { }
        }

        private static Assembly OnResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";

            // The lock makes concurrent resolves of one name load it only once.
            lock (_loadedCache)
            {
                if (_loadedCache.TryGetValue(assemblyName, out Assembly cached)) return cached;

                Assembly exec = Assembly.GetExecutingAssembly();
                string[] manifestNames = exec.GetManifestResourceNames();
                string resFound = null;

                foreach (string n in manifestNames)
                {
                    if (string.Equals(n, assemblyName, StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith("." + assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        resFound = n;
                        break;
                    }
                }

                if (resFound == null) return null;

                using (Stream s = exec.GetManifestResourceStream(resFound))
                {
                    if (s == null) return null;
                    // Read in a loop because one Read may return fewer bytes than asked for.
                    byte[] data = new byte[s.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int r = s.Read(data, read, data.Length - read);
                        if (r <= 0) break;
                        read += r;
                    }
                    Assembly assemblyRef = Assembly.Load(data);
                    _loadedCache[assemblyName] = assemblyRef;
                    return assemblyRef;
                }
            }
        }

        /// <summary>
        /// Tries the embedded page first, then a file next to the executable under another name,
        /// then a one-line heading so the server always has something to serve.
        /// </summary>
        private static string LoadEmbeddedUiHtml()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("ZentaTo-UI.html"))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch { }

            string externalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZentaTo-Frontend.html");
            if (File.Exists(externalPath)) return File.ReadAllText(externalPath, Encoding.UTF8);

            return "<h1>Không tìm thấy giao diện ZentaTo</h1>";
        }

        private static int RunApplication(bool smokeTest)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string uiHtml = LoadEmbeddedUiHtml();

            // The nested usings dispose in reverse order, so the API server stops before the
            // services it calls are disposed.
            using (HardwareService hw = new HardwareService())
            {
                using (StressService stressSvc = new StressService(hw))
                {
                    using (AppInstallerService appSvc = new AppInstallerService(hw))
                    {
                        ToolsService toolsSvc = new ToolsService(hw, stressSvc);
                        using (LocalApiServer api = new LocalApiServer(hw, stressSvc, toolsSvc, appSvc, uiHtml))
                        {
                            string url = "http://127.0.0.1:" + api.Port + "/";

                            if (smokeTest)
                            {
                                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                                {
                                    // Polls the specs route up to 40 times, 400 ms apart (about 16
                                    // s), until the reply no longer has "loading":true. These GETs
                                    // carry no Origin and hit reading routes, so the server
                                    // accepts them.
                                    for (int i = 0; i < 40; i++)
                                    {
                                        string s = wc.DownloadString(url + "api/specs");
                                        if (!s.Contains("\"loading\":true")) break;
                                        System.Threading.Thread.Sleep(400);
                                    }

                                    string liveJson = wc.DownloadString(url + "api/live");
                                    // The live JSON is written under the base directory's src
                                    // folder, which is created if needed.
                                    string smokePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "src\\smoke_check.txt");
                                    Directory.CreateDirectory(Path.GetDirectoryName(smokePath));
                                    File.WriteAllText(smokePath, liveJson, Encoding.UTF8);
                                }
                                return 0;
                            }

                            // Application.Run blocks until the window closes, and only then do the
                            // usings above dispose.
                            using (MainHostForm window = new MainHostForm(url, api, hw, hw.IsAdmin))
                            {
                                Application.Run(window);
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Draws a 64×64 rounded square with a diagonal blue gradient and a white pulse line, then
        /// turns it into an Icon that the caller owns and must dispose.
        /// </summary>
        internal static Icon BuildAppIcon()
        {
            using (Bitmap bmp = new Bitmap(64, 64))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (System.Drawing.Drawing2D.LinearGradientBrush bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, 0, 64, 64),
                        Color.FromArgb(26, 128, 240),
                        Color.FromArgb(12, 74, 166), 45f))
                    {
                        using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(new Rectangle(2, 2, 60, 60), 14))
                        {
                            g.FillPath(bg, path);
                        }
                    }

                    using (Pen pen = new Pen(Color.White, 5.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    {
                        PointF[] pulsePath = new PointF[]
                        {
                            new PointF(10f, 35f),
                            new PointF(20f, 35f),
                            new PointF(26f, 17f),
                            new PointF(37f, 48f),
                            new PointF(44f, 32f),
                            new PointF(54f, 32f)
                        };
                        g.DrawLines(pen, pulsePath);
                    }

                    // FromHandle does not own the handle, so the icon returned is a copy and the
                    // handle is destroyed here.
                    IntPtr hIcon = bmp.GetHicon();
                    using (Icon borrowed = Icon.FromHandle(hIcon))
                    {
                        Icon owned = (Icon)borrowed.Clone();
                        try { DestroyIcon(hIcon); } catch { }
                        return owned;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one quarter-circle per corner in clockwise order from top-left, and CloseFigure
        /// joins them with the straight edges. For example, Rectangle(2,2,60,60) with r=14 gives
        /// d=28, with arcs at (2,2), (34,2), (34,34) and (2,34).
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle b, int r)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            int d = r * 2;
            path.AddArc(b.X, b.Y, d, d, 180f, 90f);
            path.AddArc(b.Right - d, b.Y, d, d, 270f, 90f);
            path.AddArc(b.Right - d, b.Bottom - d, d, d, 0f, 90f);
            path.AddArc(b.X, b.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        internal static void ApplyDarkTitleBar(IntPtr handle)
        {
            try
            {
                int dark = 1;
                // Tries attribute 20 first and retries with 19 only if that call returns a nonzero
                // result; any exception is ignored, so the title bar just stays as it is.
                if (DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(handle, 19, ref dark, sizeof(int));
                }
            }
            catch { }
        }
    }
}
