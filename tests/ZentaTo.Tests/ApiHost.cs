using System;
using System.Net;
using System.Text;
using System.Threading;

namespace ZentaTo.Tests
{
    /// <summary>
    /// The services joined as Program.RunApplication joins them, with LocalApiServer on a random
    /// loopback port, and small helpers to call its routes. Shared by the tests of one class.
    /// </summary>
    public sealed class ApiHost : IDisposable
    {
        public readonly HardwareService Hw;
        public readonly StressService Stress;
        public readonly AppInstallerService Apps;
        public readonly ToolsService Tools;
        public readonly LocalApiServer Api;

        public ApiHost() : this("<html><body>ui</body></html>") { }

        public ApiHost(string uiHtml)
        {
            Hw = new HardwareService();
            Stress = new StressService(Hw);
            Apps = new AppInstallerService(Hw);
            Tools = new ToolsService(Hw, Stress);
            Api = new LocalApiServer(Hw, Stress, Tools, Apps, uiHtml);
        }

        public string Url(string path) { return "http://127.0.0.1:" + Api.Port + path; }

        public string Get(string path)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.DownloadString(Url(path));
        }

        public string Post(string path, string json)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                return wc.UploadString(Url(path), "POST", json ?? "");
            }
        }

        /// <summary>Waits until /api/specs stops answering loading, or the timeout passes.</summary>
        public string WaitForSpecs(int timeoutMs = 60000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            string s = Get("/api/specs");
            while (s.Contains("\"loading\":true") && DateTime.UtcNow < end) { Thread.Sleep(300); s = Get("/api/specs"); }
            return s;
        }

        public void Dispose()
        {
            Api.Dispose();
            Apps.Dispose();
            Stress.Dispose();
            Hw.Dispose();
        }
    }
}
