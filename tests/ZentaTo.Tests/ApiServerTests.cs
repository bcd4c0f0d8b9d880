using System;
using System.Collections.Generic;
using System.IO;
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
                Assert.Contains("\"ok\":true", _h.Api.Post("/api/apps/start", "{\"ids\":\"chrome\",\"downloadOnly\":\"true\"}"));
                string p = "";
                for (int i = 0; i < 50; i++)
                {
                    p = _h.Api.Get("/api/apps/progress");
                    if (p.Contains("\"running\":false")) break;
                    Thread.Sleep(100);
                }
                Assert.Contains("\"chrome\":\"downloaded\"", p);
                Assert.Contains("\"cached\":true", _h.Api.Get("/api/apps/catalog"));
            }
            finally { File.Delete(cached); }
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
