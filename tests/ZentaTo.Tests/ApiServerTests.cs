using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace ZentaTo.Tests
{
    public class ApiServerTests : IClassFixture<ApiServerTests.Host>
    {
        /// <summary>One server for the class, serving the page Program loads.</summary>
        public class Host : IDisposable
        {
            public readonly string Page;
            public readonly ApiHost Api;

            public Host()
            {
                Page = (string)typeof(Program).GetMethod("LoadEmbeddedUiHtml", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Api = new ApiHost(Page);
            }

            public void Dispose() { Api.Dispose(); }
        }

        private readonly Host _h;
        public ApiServerTests(Host h) { _h = h; }

        private string RawRequest(string headers)
        {
            using (var c = new TcpClient("127.0.0.1", _h.Api.Api.Port))
            using (var ns = c.GetStream())
            {
                byte[] req = Encoding.ASCII.GetBytes("GET /api/live HTTP/1.1\r\n" + headers + "\r\n");
                ns.Write(req, 0, req.Length);
                return new StreamReader(ns).ReadLine();
            }
        }

        /// <summary>Starts the apps queue and returns its progress once it has stopped running.</summary>
        private string RunAppsQueue(string body)
        {
            Assert.Contains("\"ok\":true", _h.Api.Post("/api/apps/start", body));
            string p = "";
            for (int i = 0; i < 100; i++)
            {
                p = _h.Api.Get("/api/apps/progress");
                if (p.Contains("\"running\":false")) break;
                Thread.Sleep(100);
            }
            return p;
        }

        [Fact]
        public void RootServesTheEmbeddedPage()
        {
            Assert.Contains("<html", _h.Page, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(_h.Page, _h.Api.Get("/"));
        }

        [Fact]
        public void UnknownRouteAnswersNotOk()
        {
            Assert.Contains("\"ok\":false", _h.Api.Get("/api/nothing-here"));
        }

        [Fact]
        public void ForeignHostOrOriginIsForbidden()
        {
            int port = _h.Api.Api.Port;
            Assert.Contains("403", RawRequest("Host: evil.example:" + port + "\r\n"));
            Assert.Contains("403", RawRequest("Host: 127.0.0.1:" + port + "\r\nOrigin: http://evil.example\r\n"));
            Assert.Contains("200", RawRequest("Host: localhost:" + port + "\r\nOrigin: http://127.0.0.1:" + port + "\r\n"));

            // A plain GET, which another site can send without an Origin, runs no action.
            Assert.Contains("\"ok\":false", _h.Api.Get("/api/copy"));
            Assert.Contains("\"ok\":true", _h.Api.Post("/api/copy", "{}"));
        }

        [Fact]
        public void PlantedNativeLoaderIsReplacedByTheEmbeddedOne()
        {
            string arch = IntPtr.Size == 8 ? "x64" : "x86";
            string dir = Path.Combine(Path.GetTempPath(), "ZentaTo_Runtime_" + arch);
            Directory.CreateDirectory(dir);
            string dll = Path.Combine(dir, "WebView2Loader.dll");
            File.WriteAllBytes(dll, new byte[] { 1, 2, 3 });

            typeof(Program).GetMethod("PrepareNativeWebView2Loader", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            var embedded = new MemoryStream();
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("WebView2Loader_" + arch + ".dll")) s.CopyTo(embedded);
            Assert.Equal(embedded.ToArray(), File.ReadAllBytes(dll));
        }

        [Fact]
        public void WarrantyRejectsNonHttpUrl()
        {
            string r = _h.Api.Post("/api/open-warranty", "{\"url\":\"file:///etc/passwd\",\"serial\":\"X1\"}");
            Assert.Contains("\"ok\":false", r);
            Assert.Contains("Đường dẫn không hợp lệ.", r);
        }

        [Fact]
        public void DiskBenchOnMissingLetterAnswersItsMessage()
        {
            string r = _h.Api.Post("/api/disk-bench", "{\"letter\":\"Q\"}");
            Assert.Contains("\"ok\":false", r);
            Assert.Contains("Ổ đĩa Q: không tồn tại", r);
        }

        [Fact]
        public void AppsCatalogStartAndCachedDownloadOnlyQueue()
        {
            string cat = _h.Api.Get("/api/apps/catalog");
            Assert.Contains("\"id\":\"chrome\"", cat);
            Assert.Contains("\"items\":[", cat);

            Assert.Contains("Vui lòng tích chọn ít nhất 1 ứng dụng.", _h.Api.Post("/api/apps/start", "{\"ids\":\"no-such-app\"}"));

            // An installer already in the save folder is used as is: no download is needed.
            string dir = _h.Api.Apps.SaveDirectory;
            Directory.CreateDirectory(dir);
            string cached = Path.Combine(dir, "GoogleChromeStandaloneEnterprise64.msi");
            File.WriteAllBytes(cached, new byte[200 * 1024]);
            try
            {
                string p = RunAppsQueue("{\"ids\":\"chrome\",\"downloadOnly\":\"true\"}");
                Assert.Contains("\"chrome\":\"downloaded\"", p);
                Assert.Contains("\"cached\":true", _h.Api.Get("/api/apps/catalog"));
            }
            finally { File.Delete(cached); }
        }

        [Fact]
        public void CachedZipWithAnEntryOutsideItsFolderIsNotInstalled()
        {
            // The folder the installer extracts under: Program Files with admin rights, else the user's local data.
            string apps = _h.Api.Hw.IsAdmin ? "C:\\Program Files\\ZentaToApps" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaToApps");
            string outside = Path.Combine(apps, "outside.txt");
            string zip = Path.Combine(_h.Api.Apps.SaveDirectory, "GHelper.zip");
            Directory.CreateDirectory(_h.Api.Apps.SaveDirectory);
            byte[] exe = new byte[200 * 1024];
            new Random(1).NextBytes(exe);
            using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (Stream s = a.CreateEntry("../outside.txt").Open()) s.WriteByte(1);
                using (Stream s = a.CreateEntry("GHelper.exe").Open()) s.Write(exe, 0, exe.Length);
            }
            try
            {
                string p = RunAppsQueue("{\"ids\":\"ghelper\",\"downloadOnly\":\"false\"}");
                Assert.False(File.Exists(outside));
                Assert.Contains("\"ghelper\":\"error\"", p);
            }
            finally
            {
                File.Delete(zip);
                File.Delete(outside);
                if (Directory.Exists(Path.Combine(apps, "ghelper"))) Directory.Delete(Path.Combine(apps, "ghelper"), true);
                if (Directory.Exists(apps) && Directory.GetFileSystemEntries(apps).Length == 0) Directory.Delete(apps);
            }
        }

        [Fact]
        public void JsonLiteEscapesBothWays()
        {
            string text = "a\"b\\c\nd\té\u0001";
            string json = JsonLite.Serialize(new Dictionary<string, object> { { "t", text }, { "n", 1.5 }, { "l", new object[] { 1L, true, null } } });
            Assert.Equal("{\"t\":\"a\\\"b\\\\c\\nd\\té\\u0001\",\"n\":1.5,\"l\":[1,true,null]}", json);

            Dictionary<string, string> back = JsonLite.ParseFlatObject("{ \"t\" : " + json.Substring(5, json.IndexOf(",\"n\"") - 5) + ", \"n\": 42, \"b\": true, \"u\": \"\\u00e9\" }");
            Assert.Equal(text, back["t"]);
            Assert.Equal("42", back["n"]);
            Assert.Equal("true", back["b"]);
            Assert.Equal("é", back["u"]);
            Assert.Empty(JsonLite.ParseFlatObject("not json"));
            Assert.Empty(JsonLite.ParseFlatObject(""));
        }
    }
}
