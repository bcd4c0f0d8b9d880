using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace ZentaTo.Tests
{
    public class StressTests : IDisposable
    {
        private readonly ApiHost _host = new ApiHost();

        public void Dispose() { _host.Dispose(); }

        private Dictionary<string, object> Job(string kind)
        {
            return (Dictionary<string, object>)_host.Stress.GetAllState()[kind];
        }

        private Dictionary<string, object> WaitForEnd(string kind, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while ((bool)Job(kind)["running"] && DateTime.UtcNow < end) { Thread.Sleep(100); }
            return Job(kind);
        }

        private static bool Ok(string answer) { return JsonLite.ParseFlatObject(answer)["ok"] == "true"; }

        [Fact]
        public void CpuJobRunsAndStopsOnRequestLeavingResultAndCsv()
        {
            Assert.True(Ok(_host.Post("/api/stress/start/cpu", "{\"duration\":\"60\",\"intensity\":\"1\"}")));
            Thread.Sleep(2300);
            string state = _host.Get("/api/stress/state");
            Assert.Contains("\"running\":true", state);
            Assert.Contains("\"durationSec\":60", state);

            Assert.True(Ok(_host.Post("/api/stress/stop/cpu", "{\"why\":\"Dừng để kiểm thử\"}")));
            Dictionary<string, object> job = Job("cpu");
            Assert.False((bool)job["running"]);
            Dictionary<string, object> result = (Dictionary<string, object>)job["lastResult"];
            Assert.Equal("Dừng để kiểm thử", result["reason"]);
            int elapsed = (int)job["elapsedSec"];
            Assert.True(elapsed >= 2);
            Assert.Equal(elapsed, result["durationSec"]);

            string[] lines = File.ReadAllLines((string)job["lastCsvPath"]);
            Assert.Equal("sec,temp,load,clock,power", lines[0]);
            Assert.Equal(elapsed + 1, lines.Length);
            Assert.StartsWith(elapsed + ",", lines[lines.Length - 1]);
        }

        [Fact]
        public void ShortRamJobAllocatesAndVerifiesWithoutBitErrors()
        {
            Assert.True(Ok(_host.Post("/api/stress/start/ram", "{\"duration\":\"10\",\"intensity\":\"1\",\"tempLimit\":\"95\"}")));
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while ((double)Job("ram")["ramScannedGb"] == 0 && DateTime.UtcNow < until) { Thread.Sleep(100); }
            Dictionary<string, object> early = Job("ram");
            Assert.True((bool)early["running"]);
            Assert.True((double)early["ramAllocatedMb"] > 0);
            Assert.True((double)early["ramScannedGb"] > 0);

            Dictionary<string, object> job = WaitForEnd("ram", 30000);
            Dictionary<string, object> result = (Dictionary<string, object>)job["lastResult"];
            Assert.StartsWith("Hoàn tất", (string)result["reason"]);
            Assert.True((double)result["ramScannedGb"] > (double)early["ramScannedGb"]);
            Assert.Equal(0L, result["ramBitErrors"]);
        }

        [Fact]
        public void UnknownJobAndSecondStartAreRefused()
        {
            Assert.False(Ok(_host.Post("/api/stress/start/disk", "{}")));
            Assert.False(Ok(_host.Post("/api/stress/stop/disk", "{}")));
            Assert.False(Ok(_host.Post("/api/stress/stop/cpu", "{}")));

            Assert.True(Ok(_host.Post("/api/stress/start/cpu", "{\"duration\":\"30\"}")));
            string again = _host.Post("/api/stress/start/cpu", "{\"duration\":\"30\"}");
            Assert.False(Ok(again));
            Assert.Contains("đang chạy", again);
            Assert.True(Ok(_host.Post("/api/stress/stop/cpu", "{}")));
        }

        [Fact]
        public void GpuJobWithoutFurMarkRunsInWebGlFallback()
        {
            Assert.True(Ok(_host.Post("/api/stress/start/gpu", "{\"duration\":\"1\",\"preset\":\"4k\",\"furmarkPath\":\"/no/such/furmark.exe\"}")));
            string state = _host.Get("/api/stress/state");
            Assert.Contains("\"usingWebGl\":true", state);
            Assert.Contains("\"preset\":\"4k\"", state);

            Dictionary<string, object> job = WaitForEnd("gpu", 5000);
            Assert.False((bool)job["running"]);
            Assert.Equal(1, job["elapsedSec"]);
            Assert.StartsWith("Hoàn tất", (string)((Dictionary<string, object>)job["lastResult"])["reason"]);
        }

        [Fact]
        public void GpuJobEndsWhenFurMarkExitsEarly()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zt_furmark_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "furmark");
            File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
            System.Diagnostics.Process.Start("chmod", "+x " + exe).WaitForExit();

            string answer = _host.Post("/api/stress/start/gpu", "{\"duration\":\"30\",\"furmarkPath\":\"" + exe + "\"}");
            Assert.Contains("Đã chạy FurMark", answer);
            Dictionary<string, object> job = WaitForEnd("gpu", 8000);
            Assert.False((bool)job["running"]);
            Assert.Equal("FurMark đã đóng trước khi hết giờ", ((Dictionary<string, object>)job["lastResult"])["reason"]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ReadingAtTheTempLimitEndsTheJob()
        {
            Assert.True(Ok(_host.Post("/api/stress/start/gpu", "{\"duration\":\"30\",\"tempLimit\":\"0\"}")));
            Dictionary<string, object> job = WaitForEnd("gpu", 5000);
            Assert.False((bool)job["running"]);
            Assert.Equal("Quá nhiệt (≥ 0°C)", ((Dictionary<string, object>)job["lastResult"])["reason"]);
        }
    }
}
