/*
 * Runs a small HTTP/1.1 server on the loopback interface that serves the embedded HTML page and
 * answers JSON API calls for that page. A background accept thread hands each connection to a
 * thread-pool worker. Each worker reads one request, checks its Host and Origin headers against
 * the server's own address, and then routes it. The services passed to the constructor and
 * host-supplied callbacks do the real work. Every connection carries exactly one response and is
 * then closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZentaTo
{
    /// <summary>
    /// Embedded HTTP/1.1 server on 127.0.0.1 that exposes hardware data as JSON
    /// and serves the HTML frontend.
    /// </summary>
    public class LocalApiServer : IDisposable
    {
        /// <summary>
        /// The four services are shared by all concurrent request workers, so any call on them may
        /// run at the same time as another request's call.
        /// </summary>
        private readonly HardwareService _hw;
        private readonly StressService _stress;
        private readonly ToolsService _tools;
        private readonly AppInstallerService _apps;
        private readonly TcpListener _listener;
        private readonly Thread _acceptThread;
        /// <summary>
        /// Written by Dispose and read by the accept thread, so volatile makes sure the loop sees
        /// the stop.
        /// </summary>
        private volatile bool _running;
        private readonly string _uiHtml;

        public int Port { get; private set; }

        /// <summary>
        /// Hooks the host sets for UI work such as dialogs, clipboard and windows; a route whose
        /// hook is null skips that action and still answers.
        /// </summary>
        public Func<string> PickFurMarkDialogCallback { get; set; }
        public Func<string, string> PickAppsFolderCallback { get; set; }
        public Action RequestElevateCallback { get; set; }
        public Action<string, string, string> OpenWarrantyUrlCallback { get; set; }
        public Action<string> CopyClipboardCallback { get; set; }
        public Action<bool> ToggleTaskbarWidgetCallback { get; set; }

        public LocalApiServer(HardwareService hw, StressService stress, ToolsService tools, AppInstallerService apps, string uiHtml)
        {
            _hw = hw;
            _stress = stress;
            _tools = tools;
            _apps = apps;
            _uiHtml = uiHtml ?? "<h1>ZentaTo UI Missing</h1>";
            // Port 0 lets the OS pick a free port; Start must run before LocalEndpoint can report
            // the actual port number.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ZentaTo_HttpAccept" };
            _acceptThread.Start();
        }

        private void AcceptLoop()
        {
            // AcceptTcpClient blocks, so the loop only ends when Dispose sets _running to false
            // and stops the listener, which makes the pending accept throw.
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each client runs on a pool thread, so one slow request does not hold up
                    // accepting the next connection.
                    ThreadPool.QueueUserWorkItem(delegate { HandleClient(client); });
                }
                catch
                {
                    // An accept error while still running is ignored and the loop retries.
                    if (!_running) { break; }
                }
            }
        }

        /// <summary>
        /// Errors at any step are swallowed, and the using blocks close both the stream and the
        /// socket.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Timeouts are in milliseconds, so a client that stops sending or reading
                    // cannot hold a worker forever.
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 15000;
                    using (NetworkStream ns = client.GetStream())
                    {
                        string method; string path; string body; string host; string origin;
                        // A malformed or cut-off request line ends the connection with no
                        // response.
                        if (!ReadHttpRequest(ns, out method, out path, out body, out host, out origin)) { return; }

                        // This check runs before routing, so even OPTIONS and the HTML page get
                        // 403 when the Host or Origin header belongs to another address.
                        if (!IsOwnOrigin(host, origin))
                        {
                            WriteHttpResponse(ns, "403 Forbidden", "text/plain", new byte[0]);
                            return;
                        }

                        // Preflight requests get an empty 204 with no CORS headers.
                        if (method == "OPTIONS")
                        {
                            WriteHttpResponse(ns, "204 No Content", "text/plain", new byte[0]);
                            return;
                        }

                        string url = path;
                        string query = "";
                        // Splits off the query. For example, "/api/specs?refresh=1" becomes url
                        // "/api/specs" and query "refresh=1".
                        int q = path.IndexOf('?');
                        if (q >= 0)
                        {
                            url = path.Substring(0, q);
                            query = path.Substring(q + 1);
                        }

                        if (url == "/" || url == "/index.html")
                        {
                            byte[] htmlBytes = Encoding.UTF8.GetBytes(_uiHtml);
                            WriteHttpResponse(ns, "200 OK", "text/html; charset=utf-8", htmlBytes);
                            return;
                        }

                        // Every routed result, including errors and unknown paths, is sent as 200
                        // with a JSON body; failure shows only in the "ok" field.
                        object responseObj = RouteApi(method, url, query, body);
                        string json = JsonLite.Serialize(responseObj);
                        WriteHttpResponse(ns, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
                    }
                }
                catch { /* swallow per-connection errors */ }
            }
        }

        /// <summary>
        /// Matches the path against a fixed chain of checks, in order, and returns a dictionary or
        /// a service result that JsonLite serializes. Prefix routes take the rest of the path as an
        /// id. Their POST bodies are read as flat JSON objects of string values. Any exception
        /// becomes {ok:false, message}.
        /// </summary>
        private object RouteApi(string method, string path, string query, string body)
        {
            try
            {
                // Only the reading routes answer a GET; every other route runs on POST alone, which a
                // browser sends with its Origin, so another site cannot set it off with a plain link.
                bool readOnly = path == "/api/specs" || path == "/api/live" || path == "/api/stress/state" || path == "/api/apps/catalog" ||
                                path == "/api/apps/progress" || path == "/api/tools/state" || path.StartsWith("/api/hwtest/");
                if (method != "POST" && !readOnly)
                {
                    return new Dictionary<string, object> { { "ok", false }, { "message", "Yêu cầu phải gửi bằng POST." } };
                }
                // Only the reading routes get here on a non-POST method; the check above stops the
                // others.
                if (path == "/api/specs")
                {
                    // This is a plain substring test, so "a=1&refresh=1" and "REFRESH=1" also
                    // force a refresh.
                    bool refresh = query.IndexOf("refresh=1", StringComparison.OrdinalIgnoreCase) >= 0;
                    return _hw.GetSpecsSnapshot(refresh);
                }
                if (path == "/api/live")
                {
                    Dictionary<string, object> ls = _hw.GetLiveSnapshot();
                    // The live snapshot is extended in place with the stress state, so one poll
                    // returns both.
                    ls["stress"] = _stress.GetAllState();
                    return ls;
                }
                if (path == "/api/stress/state")
                {
                    return _stress.GetAllState();
                }
                if (path.StartsWith("/api/stress/start/"))
                {
                    // For example, "/api/stress/start/cpu" gives the id "cpu"; an empty id is
                    // passed on as an empty string.
                    string id = path.Substring("/api/stress/start/".Length);
                    Dictionary<string, string> opts = JsonLite.ParseFlatObject(body);
                    return _stress.StartJob(id, opts);
                }
                if (path.StartsWith("/api/stress/stop/"))
                {
                    string id = path.Substring("/api/stress/stop/".Length);
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    // If no reason is sent, a default manual-stop text is used.
                    string why = pars.ContainsKey("why") ? pars["why"] : "Dừng thủ công";
                    return _stress.StopJob(id, why);
                }
                if (path == "/api/disk-bench")
                {
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    // Defaults to drive C when no letter is given. The benchmark runs on this
                    // request's worker, so the response waits for it to finish.
                    string letter = pars.ContainsKey("letter") ? pars["letter"] : "C";
                    DiskBenchResult b = StorageDeepInspector.RunLiveDiskBenchmark(letter);
                    return new Dictionary<string, object> {
                        { "ok", b.Ok }, { "letter", b.DriveLetter },
                        { "seqRead", b.SeqReadMBs }, { "seqWrite", b.SeqWriteMBs },
                        { "r4kRead", b.Rand4KReadMBs }, { "r4kWrite", b.Rand4KWriteMBs },
                        { "r4kReadIops", b.Rand4KReadIops }, { "r4kWriteIops", b.Rand4KWriteIops },
                        { "testedAt", b.TestedAt ?? "" }, { "message", b.Message ?? "" }
                    };
                }
                if (path == "/api/apps/catalog") { return _apps.GetCatalogAndStatus(); }
                if (path == "/api/apps/progress") { return _apps.GetProgressSnapshot(); }
                if (path == "/api/apps/start")
                {
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    string ids = pars.ContainsKey("ids") ? pars["ids"] : "";
                    // Only the exact strings "true" or "1" turn the option on; "True" or "yes"
                    // count as false.
                    bool downloadOnly = pars.ContainsKey("downloadOnly") && (pars["downloadOnly"] == "true" || pars["downloadOnly"] == "1");
                    return _apps.StartQueue(ids, downloadOnly);
                }
                if (path == "/api/apps/stop") { return _apps.StopQueue(); }
                if (path == "/api/apps/pick-dir")
                {
                    // The host's dialog gets the current folder; an empty or null choice, or no
                    // hook at all, is reported as cancelled.
                    string chosen = PickAppsFolderCallback != null ? PickAppsFolderCallback(_apps.SaveDirectory) : "";
                    if (!string.IsNullOrEmpty(chosen)) { return _apps.SetSaveDirectory(chosen); }
                    return new Dictionary<string, object> { { "ok", false }, { "message", "Đã hủy chọn thư mục." } };
                }
                if (path == "/api/apps/open-dir") { return _apps.OpenSaveDirectory(); }
                if (path == "/api/open-warranty")
                {
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    string url = pars.ContainsKey("url") ? pars["url"] : "";
                    string title = pars.ContainsKey("title") ? pars["title"] : "Tra cứu bảo hành";
                    string serial = pars.ContainsKey("serial") ? pars["serial"] : "";
                    bool external = pars.ContainsKey("external") && (pars["external"] == "true" || pars["external"] == "1");

                    // Only http and https URLs get past this check, so other schemes and file
                    // paths are never handed to the shell.
                    if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "message", "Đường dẫn không hợp lệ." } };
                    }

                    // External mode copies the serial to the clipboard and opens the default
                    // browser. Otherwise the host's own viewer is used, with the browser as
                    // fallback when no hook is set. Launch errors are ignored, and the reply
                    // reports success either way.
                    if (external)
                    {
                        if (!string.IsNullOrEmpty(serial) && CopyClipboardCallback != null) { CopyClipboardCallback(serial); }
                        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                    }
                    else
                    {
                        if (OpenWarrantyUrlCallback != null) { OpenWarrantyUrlCallback(url, title, serial); }
                        else { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
                    }
                    return new Dictionary<string, object> { { "ok", true }, { "message", "Đã mở trang " + title + (string.IsNullOrEmpty(serial) ? "" : " (đã copy sẵn mã " + serial + ")") } };
                }
                if (path == "/api/copy")
                {
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    string text = pars.ContainsKey("text") ? pars["text"] : "";
                    // Empty text is skipped without error, and the reply is ok either way.
                    if (!string.IsNullOrEmpty(text) && CopyClipboardCallback != null) { CopyClipboardCallback(text); }
                    return new Dictionary<string, object> { { "ok", true } };
                }
                if (path == "/api/stress/download-furmark") { return StressService.DownloadFurMarkPortable(); }
                if (path == "/api/pick-furmark")
                {
                    string chosen = PickFurMarkDialogCallback != null ? PickFurMarkDialogCallback() : "";
                    // Success means only that the hook returned a non-empty path.
                    return new Dictionary<string, object> { { "ok", !string.IsNullOrEmpty(chosen) }, { "path", chosen ?? "" } };
                }
                if (path == "/api/tools/state") { return _tools.GetToolsState(); }
                if (path.StartsWith("/api/tools/run/"))
                {
                    string action = path.Substring("/api/tools/run/".Length);
                    Dictionary<string, string> pars = JsonLite.ParseFlatObject(body);
                    return _tools.ExecuteAction(action, pars);
                }
                // Listed as a reading route above, so any name after the prefix can be queried
                // with GET.
                if (path.StartsWith("/api/hwtest/"))
                {
                    string testName = path.Substring("/api/hwtest/".Length);
                    return _tools.QueryHardwareTest(testName);
                }
                if (path == "/api/tray/minimize")
                {
                    // true and false pick the two tray behaviours in the host's hook; both replies
                    // report ok whether or not a hook is set.
                    if (ToggleTaskbarWidgetCallback != null) { ToggleTaskbarWidgetCallback(true); }
                    return new Dictionary<string, object> { { "ok", true }, { "message", "Đã thu nhỏ chạy ngầm & bật thanh thông số trên Taskbar." } };
                }
                if (path == "/api/tray/widget")
                {
                    if (ToggleTaskbarWidgetCallback != null) { ToggleTaskbarWidgetCallback(false); }
                    return new Dictionary<string, object> { { "ok", true }, { "message", "Đã bật/tắt thanh thông số nổi trên Taskbar." } };
                }
                if (path == "/api/elevate")
                {
                    // If the process is already elevated, nothing is requested.
                    if (_hw.IsAdmin) { return new Dictionary<string, object> { { "ok", true }, { "message", "Ứng dụng đã có quyền Admin." } }; }
                    // The hook runs on a pool thread after 250 ms, so this route returns its reply
                    // without waiting for the hook.
                    ThreadPool.QueueUserWorkItem(delegate {
                        Thread.Sleep(250);
                        if (RequestElevateCallback != null) { RequestElevateCallback(); }
                    });
                    return new Dictionary<string, object> { { "ok", true }, { "message", "Đang mở hộp thoại xin quyền Admin (UAC)…" } };
                }
                if (path.StartsWith("/api/shell/"))
                {
                    // Lower-cased first, so "/api/shell/DxDiag" matches the "dxdiag" case.
                    string target = path.Substring("/api/shell/".Length).ToLowerInvariant();
                    bool launched = LaunchSystemApplet(target);
                    return new Dictionary<string, object> { { "ok", launched }, { "message", launched ? "Đã mở công cụ Windows." : "Không mở được công cụ Windows: " + target } };
                }
                // Unknown paths report under "error" rather than "message".
                return new Dictionary<string, object> { { "ok", false }, { "error", "Not found: " + path } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "ok", false }, { "message", ex.Message } };
            }
        }

        /// <summary>
        /// Maps a short target name to a fixed system program or settings URI and starts it through
        /// the shell. Names outside the switch, and start failures, return false.
        /// </summary>
        private static bool LaunchSystemApplet(string target)
        {
            try
            {
                string exe = null;
                switch (target)
                {
                    case "devmgmt": exe = "devmgmt.msc"; break;
                    case "diskmgmt": exe = "diskmgmt.msc"; break;
                    case "dxdiag": exe = "dxdiag.exe"; break;
                    case "relmon": exe = "perfmon.exe"; break;
                    case "taskmgr": exe = "taskmgr.exe"; break;
                    case "msinfo": exe = "msinfo32.exe"; break;
                    case "displays": exe = "ms-settings:display"; break;
                }
                if (exe != null)
                {
                    var psi = new ProcessStartInfo(exe) { UseShellExecute = true };
                    // Only the perfmon entry takes an argument, so one program serves the "relmon"
                    // name.
                    if (target == "relmon") { psi.Arguments = "/rel"; }
                    Process.Start(psi);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private bool IsOwnOrigin(string host, string origin)
        {
            string ip = "127.0.0.1:" + Port;
            string local = "localhost:" + Port;
            if (!string.IsNullOrEmpty(host) &&
                !string.Equals(host, ip, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(host, local, StringComparison.OrdinalIgnoreCase)) { return false; }
            if (!string.IsNullOrEmpty(origin) &&
                !string.Equals(origin, "http://" + ip, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(origin, "http://" + local, StringComparison.OrdinalIgnoreCase)) { return false; }
            return true;
        }

        /// <summary>
        /// Reads the same way as the full overload and drops the Host and Origin values.
        /// </summary>
        private static bool ReadHttpRequest(NetworkStream ns, out string method, out string path, out string body)
        {
            string host; string origin;
            return ReadHttpRequest(ns, out method, out path, out body, out host, out origin);
        }

        /// <summary>
        /// Reads the head one byte at a time until the blank line, parses the request line and
        /// three headers, then reads a body of Content-Length bytes. Returns false only if the
        /// stream ends inside the head or the request line has fewer than two parts.
        /// </summary>
        private static bool ReadHttpRequest(NetworkStream ns, out string method, out string path, out string body, out string host, out string origin)
        {
            method = ""; path = ""; body = ""; host = ""; origin = "";
            var headBytes = new List<byte>(2048);
            int state = 0;
            // The head is capped at 32 KiB; at that size reading stops and parsing uses what was
            // read.
            while (headBytes.Count < 32 * 1024)
            {
                int b = ns.ReadByte();
                if (b < 0) { return false; }
                headBytes.Add((byte)b);
                // A small state machine for "\r\n\r\n": states 1 to 4 count the matched
                // CR/LF/CR/LF bytes. Any other byte resets to 0, and a stray CR restarts at 1. For
                // example, "\r\r\n\r\n" still ends in state 4.
                if ((state == 0 || state == 2) && b == 13) { state++; }
                else if ((state == 1 || state == 3) && b == 10) { state++; }
                else { state = (b == 13) ? 1 : 0; }
                if (state == 4) { break; }
            }

            string headAll = Encoding.ASCII.GetString(headBytes.ToArray());
            string[] lines = headAll.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) { return false; }
            string[] reqLine = lines[0].Split(' ');
            if (reqLine.Length < 2) { return false; }
            // Lower-case methods are upper-cased, so "post" is taken as POST.
            method = reqLine[0].ToUpperInvariant();
            path = reqLine[1];
            int contentLen = 0;
            foreach (string l in lines)
            {
                if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // 15 is the length of "Content-Length:"; a value that does not parse leaves
                    // the length at 0, so no body is read.
                    int.TryParse(l.Substring(15).Trim(), out contentLen);
                }
                else if (l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                {
                    host = l.Substring(5).Trim();
                }
                else if (l.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                {
                    origin = l.Substring(7).Trim();
                }
            }
            // Lengths of 0, negative, or 5 MiB and above leave the body empty. The body is not
            // drained, which is harmless because the connection closes after the reply.
            if (contentLen > 0 && contentLen < 5 * 1024 * 1024)
            {
                byte[] bodyBytes = new byte[contentLen];
                int got = 0;
                while (got < contentLen)
                {
                    int r = ns.Read(bodyBytes, got, contentLen - got);
                    // If the peer closes early, the body is decoded from the bytes received so
                    // far.
                    if (r <= 0) { break; }
                    got += r;
                }
                body = Encoding.UTF8.GetString(bodyBytes, 0, got);
            }
            return true;
        }

        private static void WriteHttpResponse(NetworkStream ns, string status, string contentType, byte[] body)
        {
            // Content-Length counts bytes, not characters. Connection: close tells the client this
            // connection carries no second request.
            string head = "HTTP/1.1 " + status + "\r\n" +
                          "Content-Type: " + contentType + "\r\n" +
                          "Content-Length: " + body.Length + "\r\n" +
                          "Cache-Control: no-store, no-cache\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            ns.Write(headBytes, 0, headBytes.Length);
            if (body.Length > 0) { ns.Write(body, 0, body.Length); }
            ns.Flush();
        }

        /// <summary>
        /// The order matters: the flag must be false before Stop makes the blocked accept throw, or
        /// the loop would retry.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            try { _listener.Stop(); } catch { }
        }
    }
}
