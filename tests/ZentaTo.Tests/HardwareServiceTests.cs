using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DiskInfoToolkit;
using Xunit;

namespace ZentaTo.Tests
{
    /// <summary>StorageManager.Storages is static, so these tests never run beside others that rescan disks.</summary>
    [CollectionDefinition("storage", DisableParallelization = true)]
    public class StorageCollection { }

    [Collection("storage")]
    public class HardwareServiceTests
    {
        private static SmartAttributeEntry Attr(byte id, string name, ulong raw, byte cur = 100, byte thr = 0)
        {
            return new SmartAttributeEntry { Attribute = new SmartAttribute { ID = id, CurrentValue = cur, WorstValue = cur, Threshold = thr, RawValueULong = raw }, Info = new SmartAttributeInfo { Name = name } };
        }

        private static object[] Row(Dictionary<string, object> disk, string id)
        {
            return ((List<object[]>)disk["smart"]).Single(r => (string)r[0] == id);
        }

        [Fact]
        public void DiskScoresFollowSmartErrorsSpareAndFreeSpace()
        {
            const ulong GiB = 1024UL * 1024 * 1024;
            var sata = new Storage { DriveNumber = 0, Model = "Test HDD", BusType = BusType.Sata, TotalSize = 500 * GiB, TotalFreeSize = 200 * GiB,
                Smart = new Smart { SmartAttributes = { Attr(5, "Reallocated Sectors Count", 7), Attr(197, "Current Pending Sector Count", 3) } } };
            var nvme = new Storage { DriveNumber = 1, Model = "Test NVMe", IsNVMe = true, BusType = BusType.Nvme, TotalSize = 1000 * GiB, TotalFreeSize = 500 * GiB,
                Smart = new Smart { Life = 98, SmartAttributes = { Attr(0, "Critical Warning", 0), Attr(0, "Available Spare", 5), Attr(0, "Available Spare Threshold", 10), Attr(0, "Media and Data Integrity Errors", 2) } } };
            var full = new Storage { DriveNumber = 2, Model = "Test Full SSD", IsSSD = true, BusType = BusType.Sata, TotalSize = 100 * GiB, TotalFreeSize = 2 * GiB, Smart = new Smart() };

            List<Storage> before = StorageManager.Storages;
            using (var hw = new HardwareService())
            {
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                while (!hw.IsReady && DateTime.UtcNow < end) Thread.Sleep(100);
                Assert.True(hw.IsReady);
                try
                {
                    StorageManager.Storages = new List<Storage> { sata, nvme, full };
                    hw.BuildStaticSpecs(false);
                }
                finally { StorageManager.Storages = before; }

                var specs = hw.GetSpecsSnapshot(false);
                var disks = (List<Dictionary<string, object>>)specs["disks"];
                var titles = ((List<Dictionary<string, object>>)specs["alerts"]).Select(a => (string)a["title"]).ToList();
                Assert.Equal(3, disks.Count);

                // No Life value: 100 - (8 + log2(8)*6) for 7 reallocated = 74; pending sectors (197) only warn while sectors are reallocated.
                Dictionary<string, object> d = disks[0];
                Assert.Equal(74, d["health"]);
                Assert.Equal(7UL, d["realloc"]);
                Assert.Equal("warn", Row(d, "05")[6]);
                Assert.Equal("warn", Row(d, "C5")[6]);
                Assert.Equal(7, Row(d, "05").Length);
                Assert.Contains("Ổ Test HDD sức khỏe 74% (7 sector lỗi)", titles);

                // Life 98 minus 2 media errors * 6 gives 86, then spare 5 under threshold 10 caps it at 25.
                d = disks[1];
                Assert.Equal(25, d["health"]);
                Assert.Equal(2UL, d["realloc"]);
                object[] media = Row(d, "04");
                Assert.Equal(5, media.Length);
                Assert.Equal("bad", media[4]);
                Assert.Equal("good", Row(d, "01")[4]);
                Assert.Contains("Ổ Test NVMe sức khỏe 25% (2 sector lỗi)", titles);

                // 2 GB free of 100 GB: the SSD has run out of SLC cache room; a healthy drive raises no alert.
                d = disks[2];
                Assert.Equal(100, d["health"]);
                Assert.Contains((List<string>)d["perfReasons"], r => r.StartsWith("✖ Ổ SSD quá đầy (chỉ còn trống " + 2.0.ToString("0.0") + "%)") && r.EndsWith("Cạn vùng đệm SLC Cache, tốc độ ghi giảm mạnh (-18%)"));
                Assert.DoesNotContain(titles, t => t.StartsWith("Ổ Test Full SSD"));
            }
        }

        [Fact]
        public void SpecsAndLiveRoutesCarryTheirSections()
        {
            using (var h = new ApiHost())
            {
                string s = h.WaitForSpecs();
                Assert.DoesNotContain("\"loading\":true", s);
                foreach (string key in new[] { "\"cpu\":", "\"ram\":", "\"disks\":", "\"alerts\":" }) Assert.Contains(key, s);
                string live = h.Get("/api/live");
                foreach (string key in new[] { "\"cpuLoad\":", "\"ramTotal\":", "\"cores\":" }) Assert.Contains(key, live);
            }
        }

        [Fact]
        public void PhysRamFallsBackWhenTheNativeCallFails()
        {
            // GlobalMemoryStatusEx does not exist off Windows, so the call throws and the fixed values are used.
            ulong total, avail;
            HardwareService.GetPhysRamUsage(out total, out avail);
            Assert.Equal(8UL << 30, total);
            Assert.Equal(4UL << 30, avail);
        }
    }
}
