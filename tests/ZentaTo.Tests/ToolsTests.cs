/*
 * Exercises the tools and hardware-test HTTP endpoints of an in-process ApiHost, checking the JSON
 * reply text by substring. xUnit builds a fresh class instance per test, so each test gets its own
 * host, disposed afterward.
 */
using System;
using System.Threading;
using Xunit;

namespace ZentaTo.Tests
{
    public class ToolsTests : IDisposable
    {
        private readonly ApiHost _host = new ApiHost();

        public void Dispose() { _host.Dispose(); }

        [Fact]
        public void ToolsStateTellsWhyBitLockerIsNotRead()
        {
            string s = _host.Get("/api/tools/state");
            Assert.Contains("\"ok\":true", s);
            Assert.Contains("\"bitlocker\":[]", s);
            // An empty BitLocker list must come with a non-empty explanation message.
            Assert.DoesNotContain("\"bitlockerMessage\":\"\"", s);
        }

        [Fact]
        public void ActionsAnswerOkOnlyWhenTheyRan()
        {
            // Unknown action names must fail rather than report success.
            Assert.Contains("\"ok\":false", _host.Post("/api/tools/run/xyz", "{}"));

            string bad = _host.Post("/api/tools/run/set-display-mode", "{\"device\":\"\\\\\\\\.\\\\DISPLAY9\",\"width\":\"abc\",\"height\":\"1080\",\"hz\":\"60\"}");
            Assert.Contains("\"ok\":false", bad);
            Assert.Contains("không hợp lệ", bad);

            // These values are all numeric, so this failure must come after parsing, with a
            // message different from the one asserted for the bad width.
            string missing = _host.Post("/api/tools/run/set-display-mode", "{\"device\":\"\\\\\\\\.\\\\DISPLAY9\",\"width\":\"1920\",\"height\":\"1080\",\"hz\":\"144\"}");
            Assert.Contains("\"ok\":false", missing);
            Assert.Contains("Không", missing);
            Assert.DoesNotContain("không hợp lệ", missing);
        }

        [Fact]
        public void ReinitSensorsKeepsLiveReadings()
        {
            // Specs are awaited first so that sensors exist before they are reinitialized.
            _host.WaitForSpecs();
            Assert.Contains("\"ok\":true", _host.Post("/api/tools/run/reinit-sensors", "{}"));

            // Polls every 200 ms for up to five seconds, since live readings may reappear only
            // after the sensors restart.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            string live = _host.Get("/api/live");
            while (!live.Contains("\"cpuLoad\"") && DateTime.UtcNow < end) { Thread.Sleep(200); live = _host.Get("/api/live"); }
            Assert.Contains("\"cpuLoad\"", live);
        }

        [Fact]
        public void HardwareTestAnswersTheStressJobState()
        {
            string cpu = _host.Get("/api/hwtest/cpu");
            Assert.Contains("\"ok\":true", cpu);
            // The endpoint must embed the stress job's cpu state, serialized the same way.
            Assert.Contains(JsonLite.Serialize(_host.Stress.GetAllState()["cpu"]), cpu);

            Assert.Contains("\"ok\":false", _host.Get("/api/hwtest/xyz"));
        }
    }
}
