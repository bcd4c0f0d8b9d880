/*
 * Collects a machine's hardware details and live sensor readings and hands both out as
 * dictionaries of plain values. The constructor checks for admin rights and reads the base CPU
 * clock, then queues a pool job. That job starts sensors, performance counters and core topology
 * in parallel, builds the static spec dictionary once, takes a first realtime sample and starts a
 * one-second timer. Static specs merge WMI, registry, kernel32, LibreHardwareMonitor and
 * DiskInfoToolkit data, then derive disk health and performance scores and a list of dashboard
 * alerts. Each timer tick builds a new live dictionary and swaps it in under a shared lock;
 * callers read both through the snapshot methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using DiskInfoToolkit;
using LibreHardwareMonitor.Hardware;

namespace ZentaTo
{
    /// <summary>
    /// Owns the sensor Computer, the poll timer and every performance counter, so Dispose must be
    /// called to stop polling and release them. Until IsReady turns true, callers of
    /// GetSpecsSnapshot get progress values instead of specs.
    /// </summary>
    public class HardwareService : IDisposable
    {
        /// <summary>
        /// Null until InitLibreHardwareMonitor assigns it, and null again for a moment inside
        /// ReinitSensors; PollRealtime skips all library sensors while it is null.
        /// </summary>
        private Computer _computer;
        /// <summary>
        /// Created only after the first sample has been taken, then fires PollRealtime every 1000
        /// ms on a pool thread.
        /// </summary>
        private System.Threading.Timer _pollTimer;
        /// <summary>
        /// Set at the start of Dispose so that any later timer callback returns at once.
        /// </summary>
        private bool _disposed;
        public bool IsAdmin { get; private set; }
        /// <summary>
        /// Reads the volatile flag, which turns true at the end of initialization and also when
        /// initialization throws.
        /// </summary>
        public bool IsReady { get { return _isReady; } }
        /// <summary>
        /// The Current* values are overwritten and rounded by every successful PollRealtime call;
        /// when a poll throws they keep the previous values.
        /// </summary>
        public double CurrentCpuTemp { get; private set; }
        public double CurrentCpuLoad { get; private set; }
        public double CurrentCpuClockGhz { get; private set; }
        public double CurrentCpuPowerW { get; private set; }
        public double CurrentGpuTemp { get; private set; }
        public double CurrentGpuLoad { get; private set; }
        public double CurrentGpuClockMhz { get; private set; }
        public double CurrentGpuPowerW { get; private set; }
        public double CurrentRamUsedGb { get; private set; }
        /// <summary>
        /// Set by BuildStaticSpecs, or by the first poll if still zero. ReadGpuSpecs uses it for
        /// the shared-memory text, so it has to be set before the GPUs are read.
        /// </summary>
        public double TotalRamGb { get; private set; }
        /// <summary>
        /// Guards publishing _staticSpecs and _liveData and the close-and-reopen of the Computer in
        /// ReinitSensors.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// System-wide CPU time counter. It stays null if creating it failed, and then the padded
        /// per-thread entries in PollRealtime show 0 load.
        /// </summary>
        private PerformanceCounter _totalCpuUtility;
        /// <summary>
        /// Per-logical-processor counters in sorted instance order. Each instance adds one counter
        /// to each list, but a failure between the two adds can leave the lists at different
        /// lengths, which is why PollRealtime checks the load list's count.
        /// </summary>
        private readonly List<PerformanceCounter> _threadPerfCounters = new List<PerformanceCounter>();
        private readonly List<PerformanceCounter> _threadLoadCounters = new List<PerformanceCounter>();

        /// <summary>
        /// Default base clock, kept until InitCpuBaseClock reads the registry value; every
        /// per-thread clock figure is scaled from it.
        /// </summary>
        private double _cpuBaseMhz = 2500;
        /// <summary>
        /// Reported as the max GHz, and raised only when WMI gives a MaxClockSpeed above the base
        /// clock.
        /// </summary>
        private double _cpuMaxMhz = 4500;
        private int _logicalCount = Environment.ProcessorCount;
        /// <summary>
        /// Assigned by DetectCoreTopologyAndCache through out parameters and indexed by logical
        /// processor number; BuildStaticSpecs reads it, so topology detection must finish first.
        /// </summary>
        private bool[] _isEfficiencyThread;
        private string[] _threadLabels;
        private double _l1Mb, _l2Mb, _l3Mb;
        /// <summary>
        /// Zero when topology detection fails, in which case BuildStaticSpecs takes the WMI core
        /// count instead.
        /// </summary>
        private int _physicalCores;
        /// <summary>
        /// The P and E counts stay zero on CPUs where neither the efficiency classes nor the thread
        /// counts tell the cores apart; the CPU is reported as hybrid only when both counts are
        /// positive.
        /// </summary>
        private int _pCoreCount;
        private int _eCoreCount;

        /// <summary>
        /// Called twice for each relationship type: first with a null buffer to learn the byte
        /// length needed, then with a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(int RelationshipType, IntPtr Buffer, ref uint ReturnedLength);

        /// <summary>
        /// Null until the first BuildStaticSpecs finishes. Each build replaces the whole dictionary
        /// and never edits the published one.
        /// </summary>
        private Dictionary<string, object> _staticSpecs;
        /// <summary>
        /// Starts empty, so GetLiveSnapshot returns an empty copy until the first poll stores data.
        /// </summary>
        private Dictionary<string, object> _liveData = new Dictionary<string, object>();
        /// <summary>
        /// One SMART temperature per disk in storage order. It is refilled on every spec build and
        /// used by the poll when no live storage sensor gives a temperature.
        /// </summary>
        private readonly List<int> _diskTemps = new List<int>();
        /// <summary>
        /// Progress fields are written by the init thread and read from other threads by
        /// GetSpecsSnapshot; volatile keeps those reads current.
        /// </summary>
        private volatile string _initStatus = "Đang khởi tạo bộ đọc phần cứng…";
        private volatile int _initPct = 10;
        private volatile bool _isReady;
        private volatile int _initStep;

        /// <summary>
        /// Milliseconds since boot as a 64-bit count, used for both uptime strings.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(out int firmwareType);

        /// <summary>
        /// Fills the MEMORYSTATUSEX instance. dwLength must hold the struct size before the call,
        /// and the field initializer provides it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Returns quickly. Only the admin check and one registry read run on the caller's thread;
        /// everything else runs on a pool thread, so IsReady is false right after construction.
        /// </summary>
        public HardwareService()
        {
            IsAdmin = CheckIsAdmin();
            InitCpuBaseClock();

            // Khởi tạo phần cứng & đọc cảm biến dàn nền độc lập
            ThreadPool.QueueUserWorkItem(delegate
            {
                InitializeAsync();
            });
        }

        /// <summary>
        /// Runs the startup stages in order and updates step, percent and status before each one,
        /// so a waiting caller can show progress.
        /// </summary>
        private void InitializeAsync()
        {
            try
            {
                _initStep = 1; _initPct = 20;
                _initStatus = "Đang khởi động cảm biến phần cứng & bộ đếm CPU…";
                // Opening the sensor library can take seconds, so it is left out of WaitAll.
                // Topology and counters must finish first: BuildStaticSpecs reads _threadLabels
                // and _isEfficiencyThread, and those stay null until topology detection assigns
                // them.
                Task hwTask = Task.Run(() => InitLibreHardwareMonitor());
                Task perfTask = Task.Run(() => InitPerfCounters());
                Task topoTask = Task.Run(() => DetectCoreTopologyAndCache(out _isEfficiencyThread, out _threadLabels, out _l1Mb, out _l2Mb, out _l3Mb, out _physicalCores, out _pCoreCount, out _eCoreCount));
                Task.WaitAll(topoTask, perfTask);


                _initStep = 2; _initPct = 55;
                // Static specs are built before the wait for sensors because they come only from
                // WMI, the registry, kernel32 and the disk toolkit; passing true makes the toolkit
                // rescan drives.
                _initStatus = "Đang đọc RAM SMBIOS, GPU, SMART ổ cứng, Pin & Màn hình…";
                // Build thông số tĩnh ngay lập tức để UI hiển thị linh kiện nhanh nhất có thể
                BuildStaticSpecs(true);

                _initStep = 3; _initPct = 85;
                // The wait is capped at 6 seconds. If the library has not finished by then, the
                // first sample goes ahead without its sensors, on the counter and ACPI fallbacks.
                _initStatus = "Đang đồng bộ cảm biến nhiệt độ & xung nhịp realtime…";
                // Tối đa chờ 6 giây cho cảm biến chính thức của LibreHardwareMonitor
                hwTask.Wait(6000);
                // Lấy mẫu đo lường lần đầu tiên ngay lập tức
                PollRealtime(null);

                // Ready is set only after the first poll, so the first spec request already finds
                // live data; the timer's first tick follows 1 s later.
                _initStep = 4; _initPct = 100;
                _isReady = true;
                _pollTimer = new System.Threading.Timer(PollRealtime, null, 1000, 1000);
                // Dispose may have run while init was still going; the timer then stops at once.
                if (_disposed) _pollTimer.Dispose();
            }
            catch
            {
                // Reached only when one of these stages throws. The timer is then never created,
                // so live data stays as the last successful poll left it.
                _isReady = true; // Đảm bảo không bao giờ kẹt màn hình chờ
            }
        }

        /// <summary>
        /// Any failure to read the current token counts as non-admin, which adds the elevation
        /// alert in BuildAttentionAlerts.
        /// </summary>
        private static bool CheckIsAdmin()
        {
            try { using (WindowsIdentity id = WindowsIdentity.GetCurrent()) { return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); } }
            catch { return false; }
        }

        // ===================== TOPOLOGY & CACHE (kernel32 GetLogicalProcessorInformationEx) =====================
        private static void DetectCoreTopologyAndCache(out bool[] isEffThread, out string[] threadLabels, out double l1Mb, out double l2Mb, out double l3Mb, out int physCores, out int pCores, out int eCores)
        {
            // Defaults are set first so every out parameter is assigned even when the native calls
            // fail: each thread is labelled C0, C1 and so on, none is marked efficiency, and
            // caches and counts are zero.
            int nLog = Environment.ProcessorCount;
            isEffThread = new bool[nLog];
            threadLabels = new string[nLog];
            for (int i = 0; i < nLog; i++) threadLabels[i] = "C" + i;
            l1Mb = 0; l2Mb = 0; l3Mb = 0;
            physCores = 0; pCores = 0; eCores = 0;

            try
            {
                uint len = 0;
                // Relationship 0 asks for processor cores. This first call passes no buffer only
                // to get the needed size in len, so its false return is expected.
                GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref len);
                if (len > 0)
                {
                    // Unmanaged buffer, freed in the finally block whatever happens while parsing.
                    IntPtr buffer = Marshal.AllocHGlobal((int)len);
                    try
                    {
                        if (GetLogicalProcessorInformationEx(0, buffer, ref len))
                        {
                            // Each tuple holds a core's affinity mask, its efficiency class and
                            // the number of logical processors in that mask.
                            var cores = new List<Tuple<ulong, byte, int>>();
                            long offset = 0;
                            // Records vary in length and each starts with a 4-byte relationship
                            // type and a 4-byte size. The loop steps by that size and stops on a
                            // zero or negative size, so a bad record cannot make it loop forever.
                            while (offset + 8 <= len)
                            {
                                int relType = Marshal.ReadInt32(buffer, (int)offset);
                                int size = Marshal.ReadInt32(buffer, (int)offset + 4);
                                if (size <= 0) break;
                                if (relType == 0) // RelationProcessorCore
                                {
                                    // PROCESSOR_RELATIONSHIP sau header 8 byte: Flags(+8), EfficiencyClass(+9); GroupMask nằm ở offset +32.
                                    byte efficiencyClass = Marshal.ReadByte(buffer, (int)offset + 9);
                                    // The affinity mask is pointer-sized, so a 32-bit process
                                    // reads only 32 bits at the same offset.
                                    ulong groupMask = (ulong)(IntPtr.Size == 8 ? Marshal.ReadInt64(buffer, (int)offset + 32) : Marshal.ReadInt32(buffer, (int)offset + 32));
                                    // Logical processors per core are the set bits of the mask: a
                                    // mask of 0b1100 gives 2.
                                    int logicalCount = CountBits(groupMask);
                                    cores.Add(Tuple.Create(groupMask, efficiencyClass, logicalCount));
                                }
                                offset += size;
                            }
                            physCores = cores.Count;
                            // Any efficiency class above 0 means the OS tells core types apart;
                            // then class 0 cores are marked as efficiency cores.
                            bool hasClasses = cores.Any(c => c.Item2 > 0);
                            // Fallback when every class is 0: if single-thread and multi-thread
                            // cores are mixed, the single-thread ones count as efficiency cores. A
                            // CPU whose cores all have the same thread count sets neither flag and
                            // gets plain C labels.
                            bool hasMixedThreadCounts = cores.Any(c => c.Item3 > 1) && cores.Any(c => c.Item3 == 1);

                            // pIdx and eIdx number P and E cores separately for hybrid labels;
                            // coreIdx numbers every core for the plain labels.
                            int pIdx = 0, eIdx = 0, coreIdx = 0;
                            foreach (var c in cores)
                            {
                                bool isEffClass = false;
                                if (hasClasses) isEffClass = (c.Item2 == 0);
                                else if (hasMixedThreadCounts) isEffClass = (c.Item3 == 1);

                                if (hasClasses || hasMixedThreadCounts)
                                {
                                    if (isEffClass) eCores++; else pCores++;
                                }

                                int tIdx = 0;
                                // Bit i of the mask is taken as logical processor i, limited to 64
                                // bits and to the logical count so writes stay inside the arrays.
                                for (int i = 0; i < 64 && i < nLog; i++)
                                {
                                    if ((c.Item1 & ((ulong)1 << i)) != 0)
                                    {
                                        isEffThread[i] = isEffClass;
                                        if (hasClasses || hasMixedThreadCounts)
                                        {
                                            // Hybrid example: a class-1 core with mask 0b11 gives
                                            // P1·T0 and P1·T1, and a following class-0 core with
                                            // mask 0b100 gives E1·T2. Here the T number is the
                                            // logical index.
                                            threadLabels[i] = (isEffClass ? "E" + (eIdx + 1) : "P" + (pIdx + 1)) + "·T" + i;
                                        }
                                        else
                                        {
                                            // Plain example: with two-thread cores the first core
                                            // gives C1·T0 and C1·T1 and the second C2·T0 and
                                            // C2·T1, with T counting within the core;
                                            // single-thread cores get just C1, C2 and so on.
                                            threadLabels[i] = "C" + (coreIdx + 1) + (c.Item3 > 1 ? "·T" + tIdx : "");
                                        }
                                        tIdx++;
                                    }
                                }
                                // Advanced once per core, after all its bits, so every thread of a
                                // core shares one core number.
                                if (isEffClass) eIdx++; else pIdx++;
                                coreIdx++;
                            }
                        }
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }

                // Cache topology (RelationCache = 2)
                uint cacheLen = 0;
                // The same two-call pattern for relationship 2, the cache records.
                GetLogicalProcessorInformationEx(2, IntPtr.Zero, ref cacheLen);
                if (cacheLen > 0)
                {
                    IntPtr buffer = Marshal.AllocHGlobal((int)cacheLen);
                    try
                    {
                        if (GetLogicalProcessorInformationEx(2, buffer, ref cacheLen))
                        {
                            ulong l1Sum = 0, l2Sum = 0, l3Sum = 0;
                            long offset = 0;
                            while (offset + 8 <= cacheLen)
                            {
                                int relType = Marshal.ReadInt32(buffer, (int)offset);
                                int size = Marshal.ReadInt32(buffer, (int)offset + 4);
                                if (size <= 0) break;
                                if (relType == 2)
                                {
                                    byte level = Marshal.ReadByte(buffer, (int)offset + 8);
                                    // CacheSize nằm tại offset 12 (header 8 + Level 1 + Associativity 1 + LineSize 2)
                                    uint cacheSize = (uint)Marshal.ReadInt32(buffer, (int)offset + 12);
                                    // Every record of a level is added, so per-core caches sum
                                    // into one total, and caches of the same level are not split
                                    // by type.
                                    if (level == 1) l1Sum += cacheSize;
                                    else if (level == 2) l2Sum += cacheSize;
                                    else if (level == 3) l3Sum += cacheSize;
                                }
                                offset += size;
                            }
                            // Bytes become MB with two decimals: 33,554,432 bytes gives 32. Levels
                            // stay 0 when the calls fail, and BuildStaticSpecs then takes L2 and
                            // L3, but not L1, from WMI.
                            l1Mb = Math.Round(l1Sum / (1024.0 * 1024.0), 2);
                            l2Mb = Math.Round(l2Sum / (1024.0 * 1024.0), 2);
                            l3Mb = Math.Round(l3Sum / (1024.0 * 1024.0), 2);
                        }
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each v &amp;= v - 1 clears the lowest set bit, so the loop runs once per set bit: 0b1011
        /// takes three rounds and returns 3.
        /// </summary>
        private static int CountBits(ulong v)
        {
            int c = 0;
            while (v != 0) { v &= (v - 1); c++; }
            return c;
        }

        // ===================== CPU & REALTIME =====================
        private void InitCpuBaseClock()
        {
            try
            {
                // Reads the ~MHz value of processor 0. If the key or value is missing or cannot be
                // read, the 2500 MHz default stays.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("~MHz");
                        if (v != null) _cpuBaseMhz = Convert.ToDouble(v);
                    }
                }
            }
            catch { }
        }

        private void InitPerfCounters()
        {
            try
            {
                // The last argument opens the counter read-only. The first NextValue only primes
                // it, since rate counters need two samples and the first read returns 0; later
                // polls then get real values.
                _totalCpuUtility = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                _totalCpuUtility.NextValue();
            }
            catch { }

            try
            {
                PerformanceCounterCategory cat = new PerformanceCounterCategory("Processor Information");
                // Instances are named group,index. Names without a comma and _Total entries are
                // dropped, and the rest are sorted by group*256+index: 0,5 sorts as 5 and 1,3 as
                // 259. This keeps numeric order, where string order would put 0,10 before 0,2.
                List<string> insts = cat.GetInstanceNames()
                    .Where(n => n.Contains(",") && !n.Contains("_Total"))
                    .OrderBy(n =>
                    {
                        string[] parts = n.Split(',');
                        int group = 0, core = 0;
                        int.TryParse(parts[0], out group);
                        if (parts.Length > 1) int.TryParse(parts[1], out core);
                        return group * 256 + core;
                    })
                    .ToList();
                foreach (string inst in insts)
                {
                    try
                    {
                        // % Processor Performance is the running clock as a percentage of base,
                        // which PollRealtime multiplies by _cpuBaseMhz. Each counter is primed
                        // like the total one, and an instance that throws is skipped, so the list
                        // can hold fewer entries than there are logical processors.
                        PerformanceCounter pc = new PerformanceCounter("Processor Information", "% Processor Performance", inst, true);
                        pc.NextValue();
                        _threadPerfCounters.Add(pc);

                        PerformanceCounter tc = new PerformanceCounter("Processor Information", "% Processor Time", inst, true);
                        tc.NextValue();
                        _threadLoadCounters.Add(tc);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void InitLibreHardwareMonitor()
        {
            try
            {
                // Enables the CPU, GPU, memory, motherboard, storage and battery groups. The field
                // is set only when Open returns, so no poll walks the hardware while it is still
                // being filled. If Open throws, the error is swallowed and the field still gets
                // the object.
                Computer computer = new Computer()
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsStorageEnabled = true,
                    IsBatteryEnabled = true
                };
                try { computer.Open(); }
                finally { _computer = computer; }
            }
            catch { }
        }

        /// <summary>
        /// Closes and reopens the sensor library under the lock. Polling afterwards refreshes live
        /// data at once instead of waiting for the next tick.
        /// </summary>
        public void ReinitSensors()
        {
            lock (_lock)
            {
                try { if (_computer != null) lock (_computer) _computer.Close(); }
                catch { }
                _computer = null;
                InitLibreHardwareMonitor();
            }
            PollRealtime(null);
        }

        public Dictionary<string, object> GetSpecsSnapshot(bool forceRefresh)
        {
            // Before init finishes, a call that is not forced gets a small progress dictionary
            // (loading flag, status text, percent, step, admin flag) instead of specs.
            if (!_isReady && !forceRefresh)
                return new Dictionary<string, object> { { "loading", true }, { "status", _initStatus }, { "pct", _initPct }, { "step", _initStep }, { "isAdmin", IsAdmin } };
            // A forced call rebuilds on the caller's thread, disk rescan included, even while init
            // is still running. Otherwise a build happens only when no specs exist yet.
            if (forceRefresh || _staticSpecs == null)
            {
                BuildStaticSpecs(forceRefresh);
            }
            // Returns the stored dictionary itself, not a copy, so callers share one object until
            // the next build replaces it.
            lock (_lock) { return _staticSpecs; }
        }

        public Dictionary<string, object> GetLiveSnapshot()
        {
            // Copies only the top level under the lock. Nested lists and dictionaries are shared
            // with the stored snapshot, but every poll builds new ones, so the copy stays
            // consistent.
            lock (_lock) return new Dictionary<string, object>(_liveData);
        }

        // ===================== SPEC TĨNH (đọc 1 lần) =====================
        public void BuildStaticSpecs(bool reloadDisks)
        {
            // Builds a whole new dictionary and publishes it only at the end, under the lock, so
            // readers never see a half-built snapshot. Later sections rely on the order: RAM
            // before GPUs, because the shared-memory text uses TotalRamGb, and disks, RAM and
            // board before the alerts, which read them back from root.
            var root = new Dictionary<string, object>();
            root["isAdmin"] = IsAdmin;

            // --- Máy & hệ thống (WMI chuẩn, ổn định trên .NET 4.0) ---
            string machine = Environment.MachineName, mfgSys = "", os = Environment.OSVersion.VersionString, build = "";
            // A dash marks any field WMI did not supply; Clean returns the same dash for null or
            // blank values.
            string biosVendor = "—", biosVer = "—", biosDate = "—", installDate = "—", brdMaker = "—", brdModel = "—", serial = "—", sku = "—", biosSerial = "—";
            try
            {
                // The model is used only when it differs from the generic placeholder text, giving
                // manufacturer plus model; otherwise machine keeps the computer name.
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Model, SystemSKUNumber FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in s.Get()) { mfgSys = Convert.ToString(o["Manufacturer"] ?? "").Trim(); string mdl = Convert.ToString(o["Model"] ?? "").Trim(); sku = Clean(o["SystemSKUNumber"]); if (!string.IsNullOrEmpty(mdl) && !mdl.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)) machine = (mfgSys + " " + mdl).Trim(); }
                // The baseboard names the machine only when the system query left the computer
                // name in place, prefixing the maker when one is known.
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
                    foreach (ManagementObject o in s.Get()) { brdMaker = Clean(o["Manufacturer"]); brdModel = Clean(o["Product"]); serial = Clean(o["SerialNumber"]); if (machine == Environment.MachineName && brdModel != "—") machine = (brdMaker != "—" ? brdMaker + " " : "") + brdModel; }
                // WMI dates are strings that begin yyyymmdd. Characters 6–7, 4–5 and 0–3 are
                // rearranged into dd/mm/yyyy, and a string shorter than 8 characters leaves the
                // dash.
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS"))
                    foreach (ManagementObject o in s.Get()) { biosVendor = Clean(o["Manufacturer"]); biosVer = Clean(o["SMBIOSBIOSVersion"]); biosSerial = Clean(o["SerialNumber"]); string d = Convert.ToString(o["ReleaseDate"] ?? ""); if (d.Length >= 8) biosDate = d.Substring(6, 2) + "/" + d.Substring(4, 2) + "/" + d.Substring(0, 4); }
                using (var s = new ManagementObjectSearcher("SELECT Caption, BuildNumber, InstallDate, OSArchitecture FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // Caption and build number replace the Environment version string when WMI
                        // answers; the build is appended in parentheses below only when present.
                        os = Clean(o["Caption"]); build = Clean(o["BuildNumber"]);
                        string d = Convert.ToString(o["InstallDate"] ?? "");
                        if (d.Length >= 8) installDate = d.Substring(6, 2) + "/" + d.Substring(4, 2) + "/" + d.Substring(0, 4);
                    }
            }
            catch { }
            // Uptime from milliseconds since boot: 90,061,000 ms is 1 day, 1 hour, 1 minute and 1
            // second, shown as 1 ngày 01 giờ 01 phút. The day part is left out below one day and
            // seconds are dropped.
            TimeSpan up = TimeSpan.FromMilliseconds(GetTickCount64Native());
            string uptimeStr = (up.Days > 0 ? up.Days + " ngày " : "") + up.Hours.ToString("00") + " giờ " + up.Minutes.ToString("00") + " phút";
            root["machine"] = machine;
            root["os"] = os + (!string.IsNullOrEmpty(build) ? " (Build " + build + ")" : "");
            root["uptime"] = uptimeStr;

            // --- CPU ---
            string cpuName = "CPU", socket = "—", virt = "—", microcode = "—";
            // Starts from the topology core count and Environment.ProcessorCount, either of which
            // WMI may replace below.
            int cores = _physicalCores, threads = _logicalCount;
            try
            {
                // Only the first Win32_Processor instance is read, because the loop ends with
                // break.
                using (var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, SocketDesignation, VirtualizationFirmwareEnabled, L2CacheSize, L3CacheSize FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get())
                    {
                        cpuName = Clean(o["Name"]);
                        int nc = (int)LowLevelHardware.ToULong(o["NumberOfCores"]);
                        int nt = (int)LowLevelHardware.ToULong(o["NumberOfLogicalProcessors"]);
                        // The WMI core count is used only when topology detection found no cores;
                        // a positive WMI thread count always replaces the default.
                        if (nc > 0 && _physicalCores == 0) cores = nc;
                        if (nt > 0) threads = nt;
                        double maxMhz = LowLevelHardware.ToULong(o["MaxClockSpeed"]);
                        // _cpuMaxMhz changes only when WMI reports more than the registry base
                        // clock; otherwise the 4500 default stays.
                        if (maxMhz > _cpuBaseMhz) _cpuMaxMhz = maxMhz;
                        socket = Clean(o["SocketDesignation"]);
                        // The virtualization text is set only when WMI returns the property, so
                        // the dash remains on systems that do not report it.
                        if (o["VirtualizationFirmwareEnabled"] != null) virt = Convert.ToBoolean(o["VirtualizationFirmwareEnabled"]) ? "Đã bật (VT-x / AMD-V)" : "Đang tắt";
                        // WMI gives cache sizes in KB, so dividing by 1024 gives MB, used only for
                        // levels topology detection left at 0: 12,288 KB becomes 12.
                        if (_l2Mb <= 0) _l2Mb = Math.Round(LowLevelHardware.ToULong(o["L2CacheSize"]) / 1024.0, 2);
                        if (_l3Mb <= 0) _l3Mb = Math.Round(LowLevelHardware.ToULong(o["L3CacheSize"]) / 1024.0, 2);
                        break;
                    }

                // Đọc microcode update revision
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (k != null)
                    {
                        // The registry value is read as a byte array of at least 8 bytes. The
                        // 32-bit word at offset 4 is used, or the word at offset 0 when that one
                        // is zero, and shown in hex; a zero result leaves the dash.
                        byte[] rev = k.GetValue("Update Revision") as byte[];
                        if (rev != null && rev.Length >= 8)
                        {
                            uint microVal = BitConverter.ToUInt32(rev, 4);
                            if (microVal == 0) microVal = BitConverter.ToUInt32(rev, 0);
                            if (microVal > 0)
                            {
                                microcode = "0x" + microVal.ToString("X");
                            }
                        }
                    }
                }
            }
            catch { }

            // Gom chuỗi mô tả nhân lai Intel P/E
            string coreDesc = (_pCoreCount > 0 && _eCoreCount > 0)
                ? cores + " nhân (" + _pCoreCount + " P-core + " + _eCoreCount + " E-core)"
                : cores + " nhân vật lý";

            // Gom chi tiết luồng ảo
            var threadMeta = new List<Dictionary<string, object>>();
            // One entry per logical processor with the label and efficiency flag from topology;
            // indexes past the arrays, or all of them before topology has run, get a T-prefixed
            // label and false.
            for (int i = 0; i < _logicalCount; i++)
            {
                string tLabel = _threadLabels != null && i < _threadLabels.Length ? _threadLabels[i] : "T" + i;
                bool tIsE = _isEfficiencyThread != null && (i < _isEfficiencyThread.Length) && _isEfficiencyThread[i];
                threadMeta.Add(new Dictionary<string, object> { { "idx", i }, { "label", tLabel }, { "isE", tIsE } });
            }

            // GHz values are MHz divided by 1000 with two decimals, so 2592 MHz becomes 2.59.
            root["cpu"] = new Dictionary<string, object> {
                { "name", cpuName }, { "cores", cores }, { "threads", threads }, { "coreDesc", coreDesc }, { "isHybrid", _pCoreCount > 0 && _eCoreCount > 0 },
                { "baseGhz", Math.Round(_cpuBaseMhz / 1000.0, 2) }, { "maxGhz", Math.Round(_cpuMaxMhz / 1000.0, 2) },
                { "l1Mb", _l1Mb }, { "l2Mb", _l2Mb }, { "l3Mb", _l3Mb }, { "socket", socket }, { "virt", virt },
                { "microcode", microcode }, { "threadMeta", threadMeta }
            };

            // --- RAM (SMBIOS Type 17 + nguồn WMI; có fallback tổng GB nếu SMBIOS thiếu) ---
            var ram = LowLevelHardware.ReadRamFromSmbiosAndWmi();
            // Prefers the SMBIOS/WMI total. When that is zero, the OS physical memory is converted
            // to GB with one decimal: 17,013,882,880 bytes gives 15.8.
            TotalRamGb = ram.TotalGB > 0 ? ram.TotalGB : Math.Round(GetTotalPhysRamBytes() / (1024.0 * 1024 * 1024), 1);

            var ramSlotsList = new List<Dictionary<string, object>>();
            // Copies every slot record from the SMBIOS reader with its populated and onboard flags
            // into a plain dictionary.
            foreach (var s in ram.Slots)
            {
                ramSlotsList.Add(new Dictionary<string, object> {
                    { "locator", s.Locator }, { "bank", s.Bank }, { "populated", s.Populated }, { "isOnboard", s.IsOnboard },
                    { "formFactor", s.FormFactorName }, { "memType", s.MemoryTypeName }, { "sizeGb", s.SizeGB },
                    { "speed", s.SpeedMTs }, { "cfgSpeed", s.ConfiguredSpeedMTs },
                    { "maker", s.Manufacturer }, { "part", s.PartNumber }, { "serial", s.SerialNumber }
                });
            }
            // The channel text set here is what BuildAttentionAlerts tests for a Single prefix,
            // together with emptySlots.
            root["ram"] = new Dictionary<string, object> {
                { "totalGb", TotalRamGb }, { "maxBoardGb", ram.MaxBoardGB }, { "totalSlots", ram.TotalSlots },
                { "usedSlots", ram.UsedSlots }, { "emptySlots", ram.EmptySlots }, { "onboardGb", ram.OnboardGB },
                { "removableGb", ram.RemovableGB }, { "channel", ram.ChannelMode }, { "gen", ram.MemoryGeneration },
                { "speed", ram.ActiveSpeedMTs }, { "slots", ramSlotsList }
            };

            // --- GPU (chuẩn Win32_VideoController trên mọi bản Windows) ---
            var gpus = ReadGpuSpecs();
            // Already sorted so that discrete adapters come first.
            root["gpus"] = gpus;

            // --- Ổ cứng (DiskInfoToolkit SMART/NVMe — giống CrystalDiskInfo + Active@ SMART Monitor) ---
            var disks = ReadStorageSpecs(reloadDisks);
            // Reading the disks also refills _diskTemps as a side effect.
            root["disks"] = disks;

            var board = new Dictionary<string, object>();
            // Each check swallows its own failures and returns a default, so one failing query
            // never stops the rest of the build.
            bool uefi = CheckIsUefi();
            bool sbOn = CheckSecureBoot();
            string tpmStatus = CheckTpm();
            bool defOn = CheckDefender();
            string actStat = CheckActivationQuick();
            string oemKey = ReadOemProductKey();
            var problemDevs = ReadProblematicDevices();

            board["maker"] = brdMaker; board["model"] = brdModel; board["serial"] = serial; board["biosSerial"] = biosSerial; board["sku"] = sku;
            board["biosVendor"] = biosVendor; board["biosVer"] = biosVer; board["biosDate"] = biosDate; board["bootMode"] = uefi ? "UEFI" : "Legacy BIOS";
            // Reuses the OS string built above, build number included.
            board["secureBoot"] = sbOn ? "Đang bật" : "Đang tắt"; board["tpm"] = tpmStatus; board["os"] = root["os"]; board["arch"] = Environment.Is64BitOperatingSystem ? "64-bit (x64)" : "32-bit (x86)";
            board["installDate"] = installDate; board["uptime"] = uptimeStr; board["activation"] = actStat; board["oemKey"] = oemKey; board["defender"] = defOn ? "Đang bật bảo vệ thời gian thực" : "Tắt hoặc dùng Antivirus khác";
            board["problemDevices"] = problemDevs;
            root["board"] = board;

            // --- Pin & Màn hình ---
            var bat = LowLevelHardware.ReadBattery();
            // The same dictionary shape is produced again on each poll from a fresh battery
            // reading.
            root["battery"] = BuildBatteryDict(bat);

            // The raw display list also goes to the alert builder, which compares MaxHzAtNative
            // with CurrentHz.
            var disps = LowLevelHardware.ReadDisplays();
            var dispList = new List<Dictionary<string, object>>();
            foreach (var d in disps)
            {
                dispList.Add(new Dictionary<string, object> {
                    { "deviceName", d.DeviceName }, { "name", d.FriendlyName }, { "edid", d.EdidCode }, { "maker", d.Manufacturer }, { "yearWeek", d.PanelYearWeek }, { "primary", d.IsPrimary }, { "internal", d.IsInternal },
                    { "curW", d.CurrentWidth }, { "curH", d.CurrentHeight }, { "curHz", d.CurrentHz }, { "maxW", d.MaxWidth }, { "maxH", d.MaxHeight }, { "maxHz", d.MaxHz }, { "maxHzNative", d.MaxHzAtNative },
                    { "inches", d.DiagonalInches }, { "ppi", d.Ppi }, { "bitDepth", d.BitDepth }, { "scale", d.ScalePct }, { "touchPoints", d.MaxTouchPoints },
                    { "modes", d.SupportedModes }
                });
            }
            root["displays"] = dispList;

            // Built last because it reads the disks and RAM entries back out of root.
            root["alerts"] = BuildAttentionAlerts(root, disps, problemDevs, bat);

            // Publishing is a single reference swap under the lock; earlier snapshots held by
            // callers are left untouched.
            lock (_lock) _staticSpecs = root;
        }

        /// <summary>Card GPU: thử đọc RAM chính xác ≥4GB từ Registry Class GUID, fallback WMI Win32_VideoController.AdapterRAM (DWORD 32-bit dễ bị cắt ở 4GB).</summary>
        private List<Dictionary<string, object>> ReadGpuSpecs()
        {
            // Maps each DriverDesc to the memory size in its registry subkey. Keys ignore case so
            // they can be matched against WMI adapter names.
            Dictionary<string, ulong> adapterRamByName = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (classKey != null)
                    {
                        foreach (string sub in classKey.GetSubKeyNames())
                        {
                            // Only subkeys whose names start with 0 are read; other entries under
                            // the class key are skipped.
                            if (!sub.StartsWith("0")) continue;
                            using (RegistryKey k = classKey.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = Convert.ToString(k.GetValue("DriverDesc") ?? "").Trim();
                                object memObj = k.GetValue("HardwareInformation.qwMemorySize");
                                if (!string.IsNullOrEmpty(desc) && memObj != null)
                                {
                                    ulong val = 0;
                                    byte[] bObj = memObj as byte[];
                                    // The size may come back as a QWORD (long), as binary read
                                    // little-endian from its first 8 bytes, or as text. Anything
                                    // that yields 0 is not stored.
                                    if (memObj is long) val = (ulong)(long)memObj;
                                    else if (bObj != null && bObj.Length >= 8) val = BitConverter.ToUInt64(bObj, 0);
                                    else ulong.TryParse(memObj.ToString(), out val);
                                    if (val > 0) adapterRamByName[desc] = val;
                                }
                            }
                        }
                    }
                }
            } catch { }

            var gpus = new List<Dictionary<string, object>>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion, DriverDate, VideoProcessor, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = Clean(o["Name"]);
                        ulong ramBytes = LowLevelHardware.ToULong(o["AdapterRAM"]);
                        // The registry size wins when it is larger than the 32-bit WMI AdapterRAM:
                        // WMI 4 GB against registry 8 GB keeps 8 GB.
                        if (adapterRamByName.TryGetValue(name, out ulong regRam) && regRam > ramBytes) ramBytes = regRam;
                        string dv = Clean(o["DriverVersion"]);
                        string dd = "—"; string x = Convert.ToString(o["DriverDate"] ?? "");
                        // Driver dates get the same yyyymmdd to dd/mm/yyyy rearrangement as the
                        // BIOS date.
                        if (x.Length >= 8) dd = x.Substring(6, 2) + "/" + x.Substring(4, 2) + "/" + x.Substring(0, 4);
                        
                        // Xác định chính xác GPU rời (NVIDIA / AMD / Intel Arc) và loại trừ card đồ hoạ Intel UHD tích hợp CPU
                        string nm = name.ToUpperInvariant();
                        // The discrete flag comes only from vendor and product substrings in the
                        // upper-cased name; every other adapter counts as integrated.
                        bool discrete = nm.Contains("NVIDIA") || nm.Contains("GEFORCE") || nm.Contains("RTX") || nm.Contains("GTX") || nm.Contains("QUADRO") ||
                                        nm.Contains("RADEON RX") || nm.Contains("ARC A");
                        double gbSize = Math.Round(ramBytes / (1024.0 * 1024 * 1024), 1);
                        // Discrete cards with a known size show dedicated GB. Other cards with a
                        // size show half of total RAM as the shared limit (16 GB RAM gives ~8 GB),
                        // and cards with no size show only the shared-memory text. Adapters
                        // without a current resolution get a standby text.
                        gpus.Add(new Dictionary<string, object> {
                            { "name", name }, { "isDiscrete", discrete },
                            { "vramGb", gbSize },
                            { "vramText", discrete && gbSize > 0 ? gbSize + " GB Dedicated" : gbSize > 0 ? "Dùng chung RAM (tối đa ~" + Math.Round(TotalRamGb / 2.0, 0) + " GB)" : "Dùng chung RAM hệ thống" },
                            { "driver", dv }, { "driverDate", dd }, { "processor", Clean(o["VideoProcessor"]) },
                            { "output", o["CurrentHorizontalResolution"] != null ? o["CurrentHorizontalResolution"] + "×" + o["CurrentVerticalResolution"] + " @ " + o["CurrentRefreshRate"] + " Hz" : "Chế độ chờ / Optimus" }
                        });
                    }
            }
            catch { }
            // Comparing b's flag to a's sorts in descending order of the flag, so discrete
            // adapters come before integrated ones.
            gpus.Sort((a, b) => Convert.ToBoolean(b["isDiscrete"]).CompareTo(Convert.ToBoolean(a["isDiscrete"])));
            return gpus;
        }

        /// <summary>
        /// Reads SMART data for every drive through DiskInfoToolkit and turns it into display
        /// entries with health and performance scores. If the toolkit throws or finds no drives, it
        /// falls back to a basic WMI list with fixed placeholder scores.
        /// </summary>
        private List<Dictionary<string, object>> ReadStorageSpecs(bool reload)
        {
            var disks = new List<Dictionary<string, object>>();
            try
            {
                // A reload rescans storage devices; otherwise the list found earlier is reused and
                // only updated below.
                if (reload) StorageManager.ReloadStorages();
                var list = StorageManager.Storages;
                if (list != null && list.Count > 0)
                {
                    // Cleared only when drives were found, so a failed read keeps the previous
                    // temperatures for the poll fallback.
                    lock (_diskTemps) _diskTemps.Clear();
                    int idx = 0;
                    foreach (Storage st in list)
                    {
                        // Update failures are ignored, so whatever SMART data the object already
                        // holds is still shown.
                        try { st.Update(); } catch { }

                        // Model names are trimmed of NUL padding and spaces; a drive without a
                        // model is named by its PhysicalDrive number.
                        string name = (!string.IsNullOrWhiteSpace(st.Model)) ? st.Model.Trim('\0', ' ') : ("PhysicalDrive" + st.DriveNumber);
                        bool nvme = st.IsNVMe;
                        // NVMe drives always count as SSDs, so every SSD rule below applies to
                        // them too.
                        bool ssd = st.IsSSD || nvme;

                        // The inspector supplies the PCIe link, rotation speed, partition
                        // alignment, write cache and TRIM state, sector sizes and standard ATA
                        // thresholds used below.
                        DiskLowLevelExtras extras = StorageDeepInspector.InspectPhysicalDrive(st.DriveNumber, st.DeviceID, name, nvme, ssd);

                        // Examples: an NVMe drive with a known link gets NVMe SSD · plus the
                        // current link text; an HDD with a known speed gets HDD 7200 RPM.
                        string kind = nvme ? (extras.Pcie.Found ? "NVMe SSD · " + extras.Pcie.FormattedCurrent : "NVMe SSD") : (ssd ? "SATA SSD" : (extras.RotationRpm > 0 ? "HDD " + extras.RotationRpm + " RPM" : "HDD cơ học"));
                        double gb = Math.Round(st.TotalSize / (1024.0 * 1024 * 1024), 1);
                        double freeGb = st.TotalFreeSize.HasValue ? Math.Round(st.TotalFreeSize.Value / (1024.0 * 1024 * 1024), 1) : 0;
                        // Example: 95.3 GB free of 476.9 GB gives 20.0%. When size or free space
                        // is unknown it defaults to 50, and the free-space check below is skipped
                        // anyway.
                        double freePct = (gb > 0 && freeGb > 0) ? Math.Round(freeGb * 100.0 / gb, 1) : 50.0;
                        // Below 950 GB only GB is shown: 931.5 GB stays as is, while 1907.7 GB
                        // becomes 1.86 TB (1907.7 GB).
                        string cap = gb < 950 ? (gb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB") : (Math.Round(gb / 1024.0, 2) + " TB (" + gb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB)");
                        
                        // Assigned in both branches of the bus check below.
                        string iface;

                        // Chi tiết SMART thuộc tính
                        var sattrList = new List<object[]>();
                        // Measured hours are preferred, then detected hours, then 0; SATA
                        // attribute 9 can still fill a 0 later.
                        ulong hoursSmart = st.Smart != null && st.Smart.MeasuredPowerOnHours > 0 ? st.Smart.MeasuredPowerOnHours : (st.Smart != null ? st.Smart.DetectedPowerOnHours : 0);
                        ulong cycles = (ulong)(st.Smart != null ? st.Smart.PowerOnCount : 0);
                        // HostWrites divided by 1024 with two decimals, or 0 when absent; SATA
                        // attribute 241 can fill a 0 later.
                        double writtenTb = st.Smart != null && st.Smart.HostWrites.HasValue && st.Smart.HostWrites.Value > 0 ? Math.Round(st.Smart.HostWrites.Value / 1024.0, 2) : 0.0;
                        double readTb = st.Smart != null && st.Smart.HostReads.HasValue && st.Smart.HostReads.Value > 0 ? Math.Round(st.Smart.HostReads.Value / 1024.0, 2) : 0.0;
                        int temp = st.Smart != null && st.Smart.Temperature.HasValue ? st.Smart.Temperature.Value : 0;
                        // Drive-reported limits are used when positive; otherwise the defaults are
                        // 82/85 °C for NVMe, 70/78 °C for SATA SSD and 55/60 °C for HDD.
                        int tWarn = st.Smart != null && st.Smart.TemperatureWarning.HasValue && st.Smart.TemperatureWarning.Value > 0 ? st.Smart.TemperatureWarning.Value : (nvme ? 82 : (ssd ? 70 : 55));
                        int tCrit = st.Smart != null && st.Smart.TemperatureCritical.HasValue && st.Smart.TemperatureCritical.Value > 0 ? st.Smart.TemperatureCritical.Value : (nvme ? 85 : (ssd ? 78 : 60));
                        // Starts from the toolkit's Life value, or 100 when absent; the scoring
                        // below adjusts or replaces it.
                        int health = st.Smart != null && st.Smart.Life.HasValue && st.Smart.Life.Value >= 0 ? st.Smart.Life.Value : 100;

                        // Error counters stay 0 unless the matching attribute is present; they
                        // feed both the health score and the realloc total.
                        ulong reallocated = 0, pending = 0, uncorrectables = 0, offlineUncorr = 0, crcErrs = 0, cmdTimeouts = 0;
                        // NVMe spare starts at 100 and its threshold at 10, so a drive that
                        // reports neither never trips the spare-below-threshold cap.
                        ulong nvmeSpare = 100, nvmeSpareThr = 10, nvmeMediaErr = 0;
                        ulong nvmeWarnTempTime = 0, nvmeTempTrans = 0, nvmeThermThrottleTime = 0;
                        // Row number for NVMe entries, which have no attribute IDs of their own.
                        int rowNumber = 1;

                        if (st.Smart != null && st.Smart.SmartAttributes != null)
                        {
                            foreach (var attr in st.Smart.SmartAttributes)
                            {
                                // Bỏ qua cảm biến nhiệt phụ NVMe không có giá trị RAW
                                string attrName = (attr.Info?.Name ?? "");
                                ulong rawULong = attr.Attribute.RawValueULong;
                                // Zero-valued NVMe temperature sensors are skipped before the row
                                // number advances, so numbering stays gapless.
                                if (nvme && rawULong == 0 && attrName.StartsWith("Temperature Sensor", StringComparison.OrdinalIgnoreCase)) continue;

                                // NVMe rows get sequential hex numbers 01, 02 and so on; SATA rows
                                // show their attribute ID in hex, so 194 shows as C2.
                                string pId = nvme ? rowNumber.ToString("X2") : attr.Attribute.ID.ToString("X2");
                                rowNumber++;
                                
                                // Dịch tên thuộc tính SMART
                                string localName = TranslateSmartName(attr.Attribute.ID, attrName, nvme);
                                byte curv = attr.Attribute.CurrentValue, worst = attr.Attribute.WorstValue, thr = attr.Attribute.Threshold;

                                // Bù ngưỡng chuẩn ATA khi ổ SATA báo threshold = 0
                                if (!nvme && thr == 0 && extras.AtaThresholds.TryGetValue(attr.Attribute.ID, out byte stdThr)) thr = stdThr;

                                string status = "good";
                                string rawStr = FormatSmartRaw(attr.Attribute.ID, rawULong, nvme, ssd, attrName);

                                if (nvme)
                                {
                                    // Chấm điểm dựa trên SMART chuẩn NVMe của ổ
                                    string cleanName = attrName.ToUpperInvariant();
                                    // Names are matched upper-cased by substring, so order
                                    // matters: Available Spare is matched exactly so that the
                                    // Threshold attribute reaches its own branch.
                                    if (cleanName.Contains("CRITICAL WARNING"))
                                    {
                                        if (rawULong > 0) status = "bad";
                                    }
                                    else if (cleanName.Contains("MEDIA"))
                                    {
                                        nvmeMediaErr = rawULong;
                                        if (rawULong > 0) status = "bad";
                                    }
                                    else if (cleanName == "AVAILABLE SPARE")
                                    {
                                        nvmeSpare = rawULong;
                                    }
                                    else if (cleanName.Contains("AVAILABLE SPARE THRESHOLD"))
                                    {
                                        nvmeSpareThr = rawULong;
                                    }
                                    else if (cleanName.Contains("PERCENTAGE USED"))
                                    {
                                        // Percentage used from 80 to 94 warns and 95 or more is
                                        // bad.
                                        if (rawULong >= 80) status = rawULong >= 95 ? "bad" : "warn";
                                    }
                                    else if (cleanName.Contains("WARNING COMPOSITE TEMPERATURE TIME"))
                                    {
                                        nvmeWarnTempTime = rawULong;
                                        if (rawULong > 0) status = "warn";
                                    }
                                    else if (cleanName.Contains("CRITICAL COMPOSITE TEMPERATURE TIME"))
                                    {
                                        if (rawULong > 0) status = "bad";
                                    }
                                    else if (cleanName.Contains("TRANSITION COUNT"))
                                    {
                                        // Both transition counts add into nvmeTempTrans, while
                                        // each row warns on its own when above 20.
                                        nvmeTempTrans += rawULong;
                                        if (rawULong > 20) status = "warn";
                                    }
                                    else if (cleanName.Contains("TOTAL TIME FOR THERMAL MANAGEMENT"))
                                    {
                                        // Both thermal-management time totals add into one figure
                                        // that drives the throttling-history penalty.
                                        nvmeThermThrottleTime += rawULong;
                                    }

                                    // The spec text uses the spare threshold known so far, which
                                    // is the default 10 until the threshold row has been read.
                                    string spec = ExplainNvmeSmartSpec(attrName, warnTemp: tWarn, critTemp: tCrit, spareThr: nvmeSpareThr);
                                    sattrList.Add(new object[] { pId, localName, rawStr, spec, status });
                                }
                                else
                                {
                                    // Only the low 32 bits count (16 bits for ID 188). Reallocated
                                    // 1–50 warns and above 50 is bad; pending (197) warns on any
                                    // count; uncorrectable (187) 1–10 warns and above 10 is bad;
                                    // offline uncorrectable (198) is bad on any count; CRC (199)
                                    // warns from 15; timeouts warn above 20. Any other attribute
                                    // is bad when its normalized value is at or below a nonzero
                                    // threshold, such as current 5 with threshold 10.
                                    if (attr.Attribute.ID == 5) { reallocated = rawULong & 0xFFFFFFFF; if (reallocated > 0) status = reallocated > 50 ? "bad" : "warn"; }
                                    else if (attr.Attribute.ID == 197) { pending = rawULong & 0xFFFFFFFF; if (pending > 0) status = "warn"; }
                                    else if (attr.Attribute.ID == 187) { uncorrectables = rawULong & 0xFFFFFFFF; if (uncorrectables > 0) status = uncorrectables > 10 ? "bad" : "warn"; }
                                    else if (attr.Attribute.ID == 198) { offlineUncorr = rawULong & 0xFFFFFFFF; if (offlineUncorr > 0) status = "bad"; }
                                    else if (attr.Attribute.ID == 199) { crcErrs = rawULong & 0xFFFFFFFF; if (crcErrs >= 15) status = "warn"; }
                                    else if (attr.Attribute.ID == 188) { cmdTimeouts = rawULong & 0xFFFF; if (cmdTimeouts > 20) status = "warn"; }
                                    else if (thr > 0 && curv > 0 && curv <= thr) { status = "bad"; }

                                    // These fill values the toolkit left at 0: attribute 9 gives
                                    // hours from the low 24 bits, 12 gives cycles, and 194 or 190
                                    // give the temperature from the low byte.
                                    if (attr.Attribute.ID == 9 && hoursSmart == 0) hoursSmart = rawULong & 0xFFFFFF;
                                    if (attr.Attribute.ID == 12 && cycles == 0) cycles = rawULong & 0xFFFFFFFF;
                                    if (attr.Attribute.ID == 194 || attr.Attribute.ID == 190) { if (temp == 0) temp = (int)(rawULong & 0xFF); }
                                    // LBA totals use 512 bytes per LBA and only raw values above
                                    // 100,000: 4,294,967,296 LBAs gives 2.0 TB.
                                    if (attr.Attribute.ID == 241 && writtenTb <= 0 && rawULong > 100000) writtenTb = Math.Round(rawULong * 512.0 / (1024.0 * 1024 * 1024 * 1024), 2);
                                    if (attr.Attribute.ID == 242 && readTb <= 0 && rawULong > 100000) readTb = Math.Round(rawULong * 512.0 / (1024.0 * 1024 * 1024 * 1024), 2);
                                    // SATA rows have seven columns (ID, name, current, worst,
                                    // threshold, raw, status), while NVMe rows have five (ID,
                                    // name, raw, spec text, status).
                                    sattrList.Add(new object[] { pId, localName, curv.ToString(), worst.ToString(), thr.ToString(), rawStr, status });
                                }
                            }
                        }
                        // A 0 is stored too, so the list keeps one entry per drive in order.
                        lock (_diskTemps) _diskTemps.Add(temp);

                        // Điểm sức khỏe: SSD có giá trị Life thì trừ theo lỗi, còn lại tính từ các thuộc tính lỗi
                        if (st.Smart != null && st.Smart.Life.HasValue && ssd)
                        {
                            if (nvmeMediaErr > 0 || reallocated > 0 || uncorrectables > 0)
                            {
                                health = Math.Max(1, health - (int)Math.Min(45, (nvmeMediaErr + reallocated + uncorrectables) * 6));
                            }
                            if (nvme && nvmeSpare < nvmeSpareThr) health = Math.Min(health, 25);
                        }
                        else
                        {
                            // Otherwise the score starts at 100 and subtracts log-scaled
                            // penalties: 7 reallocated sectors cost min(45, 8 + log2(8)·6) = 26,
                            // giving 74. Pending sectors count only while nothing is reallocated,
                            // at 2 points each up to 15, and an otherwise perfect HDD with more
                            // than 40,000 hours drops to 95.
                            double score = 100.0;
                            if (reallocated > 0) score -= Math.Min(45.0, 8.0 + Math.Log(reallocated + 1, 2) * 6.0);
                            if (uncorrectables > 0) score -= Math.Min(50.0, 14.0 + Math.Log(uncorrectables + 1, 2) * 8.0);
                            if (offlineUncorr > 0) score -= Math.Min(55.0, 18.0 + Math.Log(offlineUncorr + 1, 2) * 8.0);
                            if (pending > 0 && reallocated == 0) score -= Math.Min(15.0, pending * 2.0);
                            if (score >= 99.0 && !ssd && hoursSmart > 40000) score = 95.0;
                            // Rounded and kept within 1–100.
                            health = Math.Max(1, Math.Min(100, (int)Math.Round(score)));
                        }

                        // ===================== ĐÁNH GIÁ HIỆU NĂNG I/O & HOẠT ĐỘNG =====================
                        double perf = 100.0;
                        // Performance starts at 100 and loses a fixed percentage per finding;
                        // every finding, good or bad, adds a reason line showing the same penalty.
                        var perfReasons = new List<string>();

                        // 1. Băng thông giao tiếp (PCIe Lane / SATA Rev)
                        if (nvme && extras.Pcie.Found)
                        {
                            iface = extras.Pcie.FormattedCurrent + " | Tối đa " + extras.Pcie.FormattedMax + " (" + extras.Pcie.TheoreticalMaxGBs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB/s)";
                            // A narrow link takes precedence: a drive running x2 of x4 loses 18
                            // and skips the generation check. With full width, running below the
                            // maximum generation loses 12.
                            if (extras.Pcie.CurWidth < extras.Pcie.MaxWidth)
                            {
                                perf -= 18.0;
                                perfReasons.Add("⚠ Nghẽn số làn PCIe: Đang chạy x" + extras.Pcie.CurWidth + " thay vì tối đa x" + extras.Pcie.MaxWidth + " (-18%)");
                            }
                            else if (extras.Pcie.CurGen < extras.Pcie.MaxGen)
                            {
                                perf -= 12.0;
                                perfReasons.Add("⚠ Giới hạn khe M.2: Ổ hỗ trợ PCIe " + extras.Pcie.MaxGen + ".0 nhưng khe đang chạy PCIe " + extras.Pcie.CurGen + ".0 (-12%)");
                            }
                            else
                            {
                                perfReasons.Add("✔ Băng thông Bus tối đa: " + extras.Pcie.FormattedCurrent + " (" + extras.Pcie.TheoreticalMaxGBs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB/s)");
                            }
                        }
                        else
                        {
                            // SATA and other buses use the ATA transfer mode text;
                            // FormatBusAndMode turns it into the interface label.
                            string transferMode = st.ATAInfo != null ? st.ATAInfo.TransferMode.ToString() : "";
                            iface = FormatBusAndMode(st.BusType.ToString(), transferMode);
                            // Only SSDs are penalized for a SATA II link, matched by the Sata300
                            // mode name.
                            if (ssd && transferMode.IndexOf("Sata300", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                perf -= 20.0;
                                perfReasons.Add("⚠ Nghẽn cổng SATA II (3.0 Gb/s): SSD bị giới hạn ~270 MB/s thay vì 550 MB/s của SATA III (-20%)");
                            }
                            else
                            {
                                perfReasons.Add("✔ Giao tiếp chuẩn tối đa: " + iface);
                            }
                        }

                        // 2. Lỗi đường truyền Cáp (CRC) & Timeout
                        if (crcErrs > 0)
                        {
                            // Fewer than 15 CRC errors cost 2. From 15 on, the cost is 3 +
                            // round(log2 count), at most 12: 100 errors give 3 + 7 = 10.
                            int penCrc = crcErrs < 15 ? 2 : Math.Min(12, 3 + (int)Math.Round(Math.Log(crcErrs, 2.0)));
                            perf -= penCrc;
                            perfReasons.Add("⚠ Lịch sử " + crcErrs.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + " lỗi tín hiệu cáp SATA (UDMA CRC 0xC7) (-" + penCrc + "%)");
                        }
                        // Command timeouts above 20 cost 5, matching the warn threshold of their
                        // SMART row.
                        if (cmdTimeouts > 20) { perf -= 5.0; perfReasons.Add("⚠ Ghi nhận " + cmdTimeouts + " lần trễ lệnh giao tiếp (Command Timeout 0xBC) (-5%)"); }

                        // 3. Căn chỉnh Phân vùng 4K & Write Cache
                        if (!extras.Is4KAligned)
                        {
                            // A misaligned first partition costs 15; the aligned branch shows the
                            // offset in KB and the partition style.
                            perf -= 15.0;
                            perfReasons.Add("✖ Phân vùng lệch chuẩn 4K Sector (gây ghi đúp Read-Modify-Write) (-15%)");
                        }
                        else
                        {
                            perfReasons.Add("✔ Phân vùng căn chỉnh chuẩn 4K Aligned (Offset " + (extras.FirstPartitionOffsetBytes / 1024) + " KB · " + extras.PartitionStyle + ")");
                        }

                        // The write cache counts as on when either the toolkit or the inspector
                        // reports it.
                        bool wcOn = st.IsVolatileWriteCachePresent || extras.WriteCacheEnabled;
                        if (!wcOn)
                        {
                            perf -= 12.0;
                            perfReasons.Add("✖ Bộ đệm ghi (Write-Back Cache) đang tắt, giảm tốc độ ghi ngẫu nhiên 4K (-12%)");
                        }

                        if (ssd)
                        {
                            // SSDs need both drive support and OS TRIM enabled to avoid the
                            // 7-point loss.
                            if (!st.IsTrimSupported || !extras.OsTrimEnabled)
                            {
                                perf -= 7.0;
                                perfReasons.Add("⚠ Lệnh TRIM dọn rác NAND chưa kích hoạt đầy đủ (-7%)");
                            }
                            else
                            {
                                perfReasons.Add("✔ Lệnh TRIM & Bộ đệm ghi tốc độ cao (Volatile Write Cache) đều đang Bật");
                            }
                        }

                        // 4. Dynamic SLC Cache & Không gian trống vùng nền
                        if (ssd && gb > 0 && freeGb > 0)
                        {
                            // Free-space tiers for SSDs: under 4% costs 18, under 10% costs 9,
                            // under 15% costs 4, and 15% or more costs nothing.
                            if (freePct < 4.0)
                            {
                                perf -= 18.0; perfReasons.Add("✖ Ổ SSD quá đầy (chỉ còn trống " + freePct.ToString("0.0") + "%) — Cạn vùng đệm SLC Cache, tốc độ ghi giảm mạnh (-18%)");
                            }
                            else if (freePct < 10.0)
                            {
                                perf -= 9.0; perfReasons.Add("⚠ Dung lượng trống thấp (" + freePct.ToString("0.0") + "%) — Bộ đệm SLC Cache bị thu hẹp khi chép file lớn (-9%)");
                            }
                            else if (freePct < 15.0)
                            {
                                perf -= 4.0; perfReasons.Add("⚠ Dung lượng trống dưới 15% (" + freePct.ToString("0.0") + "%) — Nên giữ trống >=15% để tối ưu SLC Cache (-4%)");
                            }
                            else
                            {
                                perfReasons.Add("✔ Vùng trống dồi dào (" + freePct.ToString("0.0") + "% trống) — Bộ đệm Dynamic SLC Cache đạt tốc độ tối đa");
                            }
                        }

                        // 5. Nhiệt độ vận hành & Giảm xung bảo vệ
                        if (temp >= tWarn)
                        {
                            // At or above the warning limit costs 15; below it, 66 °C for SSDs or
                            // 52 °C for HDDs costs 6. A temperature of 0 triggers neither.
                            perf -= 15.0;
                            perfReasons.Add("✖ Nhiệt độ hiện tại quá cao (" + temp + "°C >= " + tWarn + "°C) — Controller đang giảm xung bảo vệ! (-15%)");
                        }
                        else if ((ssd && temp >= 66) || (!ssd && temp >= 52))
                        {
                            perf -= 6.0;
                            perfReasons.Add("⚠ Nhiệt độ vận hành khá nóng (" + temp + "°C) (-6%)");
                        }

                        // 6. Lịch sử bị giảm xung nóng NVMe (NVMe Thermal Throttling History)
                        if (nvme)
                        {
                            // NVMe throttling history costs 3, or 6 when the warning-temperature
                            // time is above 10; it applies when that time is nonzero or throttle
                            // time exceeds 30.
                            if (nvmeWarnTempTime > 0 || nvmeThermThrottleTime > 30)
                            {
                                int penWarn = nvmeWarnTempTime > 10 ? 6 : 3;
                                perf -= penWarn;
                                perfReasons.Add("⚠ Từng bị bóp băng thông do nóng trong quá khứ (" + nvmeTempTrans + " lần · " + nvmeThermThrottleTime + "s) (-" + penWarn + "%)");
                            }
                        }

                        // Rounded and kept within 35–100, so findings adding up to 70 points still
                        // give 35.
                        int perfScore = Math.Max(35, Math.Min(100, (int)Math.Round(perf)));

                        var letters = new List<string>();
                        if (st.Partitions != null)
                        {
                            foreach (Partition p in st.Partitions)
                            {
                                // Drive letters are read by reflection from a DriveLetter property
                                // on each partition, upper-cased and suffixed with a colon; a
                                // partition that throws or has no letter is skipped.
                                try { var pi = p.GetType().GetProperty("DriveLetter"); if (pi != null) { var dl = pi.GetValue(p, null); if (dl != null) { string ls = dl.ToString().Trim('\0', ' '); if (!string.IsNullOrEmpty(ls) && char.IsLetter(ls[0])) letters.Add(char.ToUpperInvariant(ls[0]) + ":"); } } } catch { }
                            }
                        }

                        // ===================== DỰ ĐOÁN & DỮ LIỆU BỔ SUNG =====================
                        double daysPoweredOn = Math.Round(hoursSmart / 24.0, 1);
                        // Example: 10 TB written over 200 days gives 10240 / 200 = 51.2 GB per
                        // day. It stays 0 below half a day or with no write figure.
                        double dailyWriteGb = writtenTb > 0 && daysPoweredOn >= 0.5 ? Math.Round((writtenTb * 1024.0) / Math.Max(1.0, daysPoweredOn), 1) : 0.0;
                        string lifeEstStr = "Ổn định lâu dài";
                        // Wear percent is taken as 100 minus health, so the life estimate depends
                        // on the health score above.
                        int usedPct = Math.Max(0, 100 - health);

                        // Estimated only for SSDs with at least 5 days powered on; everything else
                        // keeps the default text.
                        if (ssd && daysPoweredOn >= 5.0)
                        {
                            if (usedPct == 0)
                            {
                                lifeEstStr = "> 8 năm (Chưa hao mòn % nào)";
                            }
                            else
                            {
                                // Days per worn percent times the remaining percent: 200 days at
                                // health 90 gives 20 days per percent and 1800 days left, about
                                // 4.9 years. Under one year the result is shown in months, at
                                // least 1.
                                double daysPerPct = daysPoweredOn / usedPct;
                                double remainDays = health * daysPerPct;
                                double remainYears = remainDays / 365.0;
                                if (remainYears >= 8.0)
                                    lifeEstStr = "> 8 năm (Theo mức ghi hiện tại)";
                                else if (remainYears < 1.0)
                                    lifeEstStr = "≈ " + Math.Max(1, (int)Math.Round(remainYears * 12.0)) + " tháng (Nên lên kế hoạch sao lưu)";
                                else
                                    lifeEstStr = "≈ " + remainYears.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " năm (Theo tốc độ ghi " + dailyWriteGb.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " GB/ngày)";
                            }
                        }

                        // 512-byte logical with 4096-byte physical shows as 512e, 4096-byte
                        // logical as 4Kn; any other combination shows the logical size with the
                        // 512n label.
                        string sectorInfo = extras.LogicalSectorBytes == 512 && extras.PhysicalSectorBytes == 4096
                            ? "512B logic / 4096B vật lý (512e)"
                            : extras.LogicalSectorBytes == 4096
                                ? "4096B Native (4Kn)"
                                : extras.LogicalSectorBytes + "B Native (512n)";

                        string trimInfo = ssd
                            ? (st.IsTrimSupported
                                ? (extras.OsTrimEnabled ? "Hỗ trợ · Windows đang Bật TRIM" : "Ổ hỗ trợ · Windows đang Tắt TRIM!")
                                : "Không báo cáo")
                            : "Không áp dụng (HDD cơ)";

                        // realloc sums reallocated, uncorrectable, offline-uncorrectable and media
                        // errors for the alert builder; benchLetter is the first drive letter or
                        // empty.
                        disks.Add(new Dictionary<string, object> {
                            { "idx", idx }, { "driveNum", st.DriveNumber }, { "name", name }, { "kind", kind },
                            { "isNvme", nvme }, { "isSsd", ssd },
                            { "health", health }, { "perf", perfScore }, { "perfReasons", perfReasons },
                            { "temp", temp }, { "tempLimits", "Cảnh báo " + tWarn + "°C · Tới hạn " + tCrit + "°C" },
                            { "hours", hoursSmart }, { "days", daysPoweredOn }, { "cycles", cycles },
                            { "writtenTb", writtenTb }, { "readTb", readTb }, { "dailyWriteGb", dailyWriteGb }, { "lifeEst", lifeEstStr },
                            { "iface", iface }, { "cap", cap }, { "totalGb", gb }, { "freeGb", freeGb }, { "freePct", freePct },
                            { "sectorInfo", sectorInfo }, { "alignInfo", extras.Is4KAligned ? ("Chuẩn 4K (" + (extras.FirstPartitionOffsetBytes / 1024) + " KB · " + extras.PartitionStyle + ")") : ("Lệch 4K! (" + extras.PartitionStyle + ")") },
                            { "cacheInfo", (wcOn ? "Đã bật (Write-Back Cache)" : "Đang tắt") }, { "rpmInfo", (ssd ? "NAND Flash (Không cơ học)" : (extras.RotationRpm > 0 ? extras.RotationRpm + " vòng/phút (RPM)" : "HDD Từ tính")) }, { "trim", trimInfo },
                            { "fw", !string.IsNullOrWhiteSpace(st.Firmware) ? st.Firmware.Trim('\0', ' ') : "—" }, { "serial", !string.IsNullOrWhiteSpace(st.SerialNumber) ? st.SerialNumber.Trim('\0', ' ') : "—" }, { "letters", letters.Count > 0 ? string.Join(", ", letters) : "Disk " + st.DriveNumber },
                            { "benchLetter", letters.Count > 0 ? letters[0] : "" }, { "realloc", reallocated + uncorrectables + offlineUncorr + nvmeMediaErr },
                            { "smart", sattrList }
                        });
                        idx++;
                    }
                    // Returns here whenever the toolkit listed any drive; the WMI fallback runs
                    // only after an exception or an empty list.
                    return disks;
                }
            }
            catch { }

            // Fallback WMI nếu DLL Smart thất bại hoàn toàn
            try
            {
                // Fallback entries carry fixed placeholder values and fewer keys than the SMART
                // entries.
                using (var s = new ManagementObjectSearcher("SELECT Index, Model, InterfaceType, MediaType, Size, SerialNumber, FirmwareRevision, Status FROM Win32_DiskDrive"))
                {
                    int idx = 0;
                    foreach (ManagementObject o in s.Get())
                    {
                        double gb = Math.Round(LowLevelHardware.ToULong(o["Size"]) / (1024.0 * 1024 * 1024), 1);
                        // Health is 95 when WMI status is OK and 65 otherwise; perf 95 and temp 38
                        // are fixed values.
                        disks.Add(new Dictionary<string, object> {
                            { "idx", idx++ }, { "driveNum", LowLevelHardware.ToULong(o["Index"]) }, { "name", Clean(o["Model"]) }, { "kind", Clean(o["MediaType"]) },
                            { "health", Clean(o["Status"]) == "OK" ? 95 : 65 }, { "perf", 95 }, { "temp", 38 }, { "hours", 0 }, { "days", 0 }, { "cycles", 0 },
                            { "writtenTb", 0 }, { "readTb", 0 }, { "iface", Clean(o["InterfaceType"]) }, { "cap", gb + " GB" }, { "trim", "Cần quyền Admin để đọc SMART chi tiết" },
                            { "fw", Clean(o["FirmwareRevision"]) }, { "serial", Clean(o["SerialNumber"]) }, { "letters", "" }, { "realloc", 0 }, { "smart", new List<object[]>() }
                        });
                    }
                }
            } catch { }

            return disks;
        }

        private static string TranslateSmartName(byte id, string origName, bool isNvme)
        {
            // NVMe names are translated by exact trimmed match. Unknown names come back unchanged,
            // or as a generic label when empty.
            if (isNvme)
            {
                string c = (origName ?? "").Trim();
                switch (c)
                {
                    case "Critical Warning": return "Critical Warning (Cảnh báo lỗi nghiêm trọng)";
                    case "Composite Temperature": return "Composite Temperature (Nhiệt độ tổng hợp SSD)";
                    case "Available Spare": return "Available Spare (Khối chip nhớ dự phòng còn lại)";
                    case "Available Spare Threshold": return "Available Spare Threshold (Ngưỡng dự phòng tối thiểu)";
                    case "Percentage Used": return "Percentage Used (Mức hao mòn tuổi thọ NAND)";
                    case "Data Units Read": return "Data Units Read (Tổng lượng dữ liệu đã đọc)";
                    case "Data Units Written": return "Data Units Written (Tổng lượng dữ liệu đã ghi TBW)";
                    case "Host Read Commands": return "Host Read Commands (Tổng số lệnh đọc từ máy chủ)";
                    case "Host Write Commands": return "Host Write Commands (Tổng số lệnh ghi từ máy chủ)";
                    case "Controller Busy Time": return "Controller Busy Time (Thời gian bận của Controller)";
                    case "Power Cycles": return "Power Cycles (Tổng số lần bật nguồn)";
                    case "Power On Hours": return "Power On Hours (Tổng thời gian hoạt động)";
                    case "Unsafe Shutdowns": return "Unsafe Shutdowns (Số lần mất điện / tắt đột ngột)";
                    case "Media and Data Integrity Errors": return "Media & Data Integrity Errors (Lỗi hỏng dữ liệu NAND)";
                    case "Number of Error Information Log Entries": return "Error Info Log Entries (Bản ghi nhật ký lỗi Controller)";
                    case "Warning Composite Temperature Time": return "Warning Temperature Time (Thời gian vượt ngưỡng nóng)";
                    case "Critical Composite Temperature Time": return "Critical Temperature Time (Thời gian quá nhiệt nguy hiểm)";
                    case "Thermal Management Temperature 1 Transition Count": return "Thermal Throttle T1 Count (Số lần giảm xung nhiệt mức 1)";
                    case "Thermal Management Temperature 2 Transition Count": return "Thermal Throttle T2 Count (Số lần giảm xung nhiệt mức 2)";
                    case "Total Time For Thermal Management Temperature 1": return "Thermal Throttle T1 Time (Tổng thời gian giảm xung mức 1)";
                    case "Total Time For Thermal Management Temperature 2": return "Thermal Throttle T2 Time (Tổng thời gian giảm xung mức 2)";
                    default:
                        if (c.StartsWith("Temperature Sensor", StringComparison.OrdinalIgnoreCase))
                        {
                            // The sensor number is whatever follows the prefix: Temperature Sensor
                            // 2 gives 2.
                            string num = c.Substring("Temperature Sensor".Length).Trim();
                            return "Temperature Sensor " + num + " (Cảm biến nhiệt độ phụ #" + num + ")";
                        }
                        break;
                }
                return string.IsNullOrEmpty(c) ? "Thuộc tính NVMe" : c;
            }

            // SATA attributes are translated by ID, since their names may be missing.
            switch (id)
            {
                case 0x01: return "Raw Read Error Rate (Tỷ lệ lỗi đọc bề mặt)";
                case 0x02: return "Throughput Performance (Hiệu suất thông lượng)";
                case 0x03: return "Spin-Up Time (Thời gian khởi tốc mâm đĩa)";
                case 0x04: return "Start/Stop Count (Số chu kỳ quay/dừng trục)";
                case 0x05: return "Reallocated Sectors Count (Sector lỗi đã cấp phát lại)";
                case 0x07: return "Seek Error Rate (Tỷ lệ lỗi định vị đầu đọc)";
                case 0x08: return "Seek Time Performance (Hiệu năng định vị đầu từ)";
                case 0x09: return "Power-On Hours (Tổng thời gian hoạt động)";
                case 0x0A: return "Spin Retry Count (Số lần thử khởi động lại mâm)";
                case 0x0B: return "Recalibration Retries (Số lần hiệu chuẩn lại cơ học)";
                case 0x0C: return "Power Cycle Count (Số lần bật nguồn)";
                // Wear-related IDs keep the drive's own name when present, with a fixed wear
                // suffix appended.
                case 0xA9: case 0xAD: case 0xB1: case 0xCA: case 0xE7: case 0xE8:
                    return (!string.IsNullOrWhiteSpace(origName) ? origName : "SSD Wear Leveling") + " (Độ đồng đều / Tuổi thọ NAND)";
                case 0xB3: return "Used Reserved Block Count (Khối dự phòng đã dùng)";
                case 0xB5: return "Program Fail Count (Số lỗi ghi trang NAND)";
                case 0xB6: return "Erase Fail Count (Số lỗi xóa khối NAND)";
                case 0xB7: return "Runtime Bad Block (Khối lỗi phát sinh khi chạy)";
                case 0xAE: case 0xAF: case 0xC0: case 0xEB: return "Unsafe Shutdown / POR Recovery (Tắt nguồn đột ngột)";
                case 0xBB: return "Reported Uncorrectable Errors (Lỗi ECC không thể sửa)";
                case 0xBC: return "Command Timeout (Quá hạn lệnh giao tiếp)";
                case 0xBE: case 0xC2: return "Temperature (Nhiệt độ ổ cứng)";
                case 0xBF: return "G-Sense Error Rate (Cảm biến chấn động / va đập)";
                case 0xC1: return "Load/Unload Cycle Count (Chu kỳ gác đầu từ)";
                case 0xC3: return "Hardware ECC Recovered ( Sửa lỗi ECC phần cứng)";
                case 0xC4: return "Reallocation Event Count (Sự kiện chuyển dời Sector lỗi)";
                case 0xC5: return "Current Pending Sector Count (Sector yếu chờ xử lý)";
                case 0xC6: return "Uncorrectable Sector Count (Sector hỏng không thể khôi phục)";
                case 0xC7: return "UltraDMA CRC Error Count (Lỗi nhiễu cáp / tín hiệu SATA)";
                case 0xF0: return "Head Flying Hours (Số giờ bay đầu từ)";
                case 0xF1: return "Total LBAs Written (Tổng dữ liệu đã ghi)";
                case 0xF2: return "Total LBAs Read (Tổng dữ liệu đã đọc)";
                default:
                    // An unknown ID with a blank name becomes the hex form, so 0xAA gives Thuộc
                    // tính 0xAA.
                    return string.IsNullOrWhiteSpace(origName) ? "Thuộc tính 0x" + id.ToString("X2") : origName;
            }
        }

        private static string ExplainNvmeSmartSpec(string origName, int warnTemp, int critTemp, ulong spareThr)
        {
            // Returns reference text for each NVMe attribute by exact trimmed name; the
            // temperature texts carry the drive's own limits, and unknown names get a generic
            // sensor text.
            string c = (origName ?? "").Trim();
            switch (c)
            {
                case "Critical Warning": return "Chuẩn = 0 (Khác 0 là lỗi phần cứng/quá nhiệt/hết khối dự phòng)";
                case "Composite Temperature": return "Cảnh báo >= " + warnTemp + " °C · Tới hạn >= " + critTemp + " °C";
                case "Available Spare": return "Tối ưu 100% (Cảnh báo khi tụt xuống <= " + spareThr + "%)";
                case "Available Spare Threshold": return "Ngưỡng cảnh báo khối dự phòng do hãng đặt (" + spareThr + "%)";
                case "Percentage Used": return "0% = Mới tinh · 100% = Chạm mức TBW bảo hành thiết kế";
                case "Data Units Read": return "1 đơn vị = 512.000 byte dữ liệu đọc thực tế";
                case "Data Units Written": return "1 đơn vị = 512.000 byte dữ liệu ghi vào NAND";
                case "Host Read Commands": return "Số yêu cầu I/O đọc hệ điều hành gửi xuống ổ";
                case "Host Write Commands": return "Số yêu cầu I/O ghi hệ điều hành gửi xuống ổ";
                case "Controller Busy Time": return "Tổng số phút chip điều khiển xử lý lệnh I/O";
                case "Power Cycles": return "Tổng số chu kỳ cấp nguồn / khởi động máy";
                case "Power On Hours": return "Tổng số giờ ổ được cấp nguồn hoạt động";
                case "Unsafe Shutdowns": return "Mất nguồn trước khi nhận lệnh tắt sạch từ HĐH";
                case "Media and Data Integrity Errors": return "Chuẩn bắt buộc = 0 (Lớn hơn 0 là lỗi ô nhớ NAND/CRC!)";
                case "Number of Error Information Log Entries": return "Số bản ghi thông báo giao thức trong bộ nhớ NVMe";
                case "Warning Composite Temperature Time": return "Chuẩn = 0 phút (Thời gian chạy trên " + warnTemp + " °C)";
                case "Critical Composite Temperature Time": return "Chuẩn = 0 phút (Thời gian chạy trên " + critTemp + " °C)";
                case "Thermal Management Temperature 1 Transition Count": return "Số lần tự hạ xung nhẹ để giữ mát Controller";
                case "Thermal Management Temperature 2 Transition Count": return "Số lần hạ xung sâu để chống quá nhiệt";
                case "Total Time For Thermal Management Temperature 1": return "Tổng số giây chạy ở trạng thái giảm xung mức 1";
                case "Total Time For Thermal Management Temperature 2": return "Tổng số giây chạy ở trạng thái giảm xung mức 2";
                default: return "Cảm biến trên bo mạch NVMe (ASIC / NAND)";
            }
        }

        /// <summary>Dịch nhãn Bus Type và Transfer Mode thành văn bản giao diện gọn gàng.</summary>
        private static string FormatBusAndMode(string bus, string mode)
        {
            // Strips the enum prefixes and maps known values. Example: bus Usb with mode Sata300
            // gives USB (SATA II 3.0 Gb/s).
            string bClean = (bus ?? "").Replace("BusType", "");
            if (bClean.Equals("Nvme", StringComparison.OrdinalIgnoreCase)) bClean = "NVMe PCIe";
            else if (bClean.Equals("Sata", StringComparison.OrdinalIgnoreCase)) bClean = "SATA";
            else if (bClean.Equals("Usb", StringComparison.OrdinalIgnoreCase)) bClean = "USB";

            string mClean = (mode ?? "").Replace("TransferMode", "");
            if (mClean.Equals("Sata600", StringComparison.OrdinalIgnoreCase)) mClean = "SATA III 6.0 Gb/s | Tối đa SATA III 6.0 Gb/s";
            else if (mClean.Equals("Sata300", StringComparison.OrdinalIgnoreCase)) mClean = "SATA II 3.0 Gb/s";
            else if (mClean.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) mClean = "";

            // A SATA bus with a known mode shows only the mode text. An Unknown mode is blanked so
            // only the bus shows, and an empty bus and mode give a dash.
            if (!string.IsNullOrEmpty(mClean)) return bClean == "SATA" ? mClean : (bClean + " (" + mClean + ")");
            return !string.IsNullOrEmpty(bClean) ? bClean : "—";
        }

        /// <summary>Hiển thị giá trị Raw dưới dạng số nguyên thuần, giờ, Celsius, hoặc kèm dung lượng thực tế cho SATA & NVMe.</summary>
        private static string FormatSmartRaw(byte id, ulong raw, bool isNvme, bool isSsd, string origName)
        {
            // vi-VN formatting groups thousands with dots and uses a comma for decimals, so
            // 1234567 shows as 1.234.567.
            System.Globalization.CultureInfo vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            if (isNvme)
            {
                string clean = (origName ?? "").Trim();
                if (clean == "Composite Temperature" || clean.StartsWith("Temperature Sensor", StringComparison.OrdinalIgnoreCase))
                {
                    // Values from 250 to 400 are treated as Kelvin (310 shows as 37 °C), values
                    // from 1 to 129 as Celsius, and anything else shows a dash.
                    if (raw >= 250 && raw <= 400) return (raw - 273) + " °C";
                    if (raw > 0 && raw < 130) return raw + " °C";
                    return "—";
                }
                if (clean == "Available Spare" || clean == "Available Spare Threshold" || clean == "Percentage Used")
                {
                    return raw + "%";
                }
                if (clean == "Data Units Read" || clean == "Data Units Written")
                {
                    // Each unit is 512,000 bytes: 2,000,000 units is 1.024e12 bytes, under 1 TB in
                    // binary units, so it shows as 953,7 GB.
                    double tb = raw * 512000.0 / (1024.0 * 1024 * 1024 * 1024);
                    double gb = raw * 512000.0 / (1024.0 * 1024 * 1024);
                    string sz = tb >= 1.0 ? tb.ToString("F2", vi) + " TB" : gb.ToString("F1", vi) + " GB";
                    return raw.ToString("N0", vi) + " (" + sz + ")";
                }
                if (clean == "Controller Busy Time" || clean == "Warning Composite Temperature Time" || clean == "Critical Composite Temperature Time")
                {
                    return raw.ToString("N0", vi) + " phút";
                }
                if (clean.StartsWith("Total Time For Thermal Management", StringComparison.OrdinalIgnoreCase))
                {
                    return raw.ToString("N0", vi) + " giây";
                }
                if (clean == "Power On Hours")
                {
                    // Hours are also shown as days with one decimal: 4,800 hours gives 200,0 ngày.
                    return raw.ToString("N0", vi) + " giờ (" + (raw / 24.0).ToString("F1", vi) + " ngày)";
                }
                if (clean == "Power Cycles" || clean == "Unsafe Shutdowns" || clean.EndsWith("Transition Count", StringComparison.OrdinalIgnoreCase))
                {
                    return raw.ToString("N0", vi) + " lần";
                }
                return raw.ToString("N0", vi);
            }

            // SATA temperature is the low byte of the raw value; higher bytes are ignored.
            if (id == 0xC2 || id == 0xBE)
            {
                return (raw & 0xFF) + " °C";
            }
            if (id == 0x09 || id == 0xF0)
            {
                // Power-on and head-flying hours use the low 24 bits.
                return (raw & 0xFFFFFF).ToString("N0", vi) + " giờ";
            }
            if (id == 0xF1 || id == 0xF2)
            {
                // This local holds raw·512/2^30. At 1024 or more it is shown in TB and at 1 or
                // more in GB; smaller values fall through to the plain number at the end.
                double tb = raw * 512.0 / (1024 * 1024 * 1024);
                if (tb >= 1024) return raw.ToString("N0", vi) + " LBA (" + (tb / 1024.0).ToString("F2", vi) + " TB)";
                if (tb >= 1) return raw.ToString("N0", vi) + " LBA (" + tb.ToString("F1", vi) + " GB)";
            }
            // Count attributes show only the low 32 bits of the raw value.
            if (id == 0x0C || id == 0x04 || id == 0x05 || id == 0xC4 || id == 0xC5 || id == 0xC6 || id == 0xC7 || id == 0xBC)
            {
                return (raw & 0xFFFFFFFF).ToString("N0", vi);
            }
            return raw.ToString("N0", vi);
        }

        /// <summary>
        /// Used for both the static and the live battery entry; missing strings become a dash.
        /// </summary>
        private static Dictionary<string, object> BuildBatteryDict(BatteryDetail b)
        {
            return new Dictionary<string, object>
            {
                { "hasBattery", b.HasBattery }, { "isCharging", b.IsCharging }, { "isDischarging", b.IsDischarging }, { "acOnline", b.AcOnline },
                { "design", b.DesignCapacityMwh }, { "full", b.FullChargeCapacityMwh }, { "now", b.CurrentCapacityMwh },
                { "healthPct", b.HealthPct }, { "chargePct", b.ChargePct }, { "cycles", b.CycleCount },
                { "volt", b.VoltageV }, { "watts", b.RateWatts }, { "chem", b.Chemistry ?? "—" },
                { "maker", b.Manufacturer ?? "—" }, { "name", b.DeviceName ?? "—" }, { "serial", b.SerialNumber ?? "—" },
                { "status", b.StatusText ?? "—" }
            };
        }

        /// <summary>Cảnh báo Dashboard (Nút chẩn đoán trực tiếp tính năng tương ứng để tiết kiệm thời gian sửa chữa).</summary>
        private List<Dictionary<string, object>> BuildAttentionAlerts(Dictionary<string, object> root, List<DisplayDetail> disps, List<Dictionary<string, string>> problemDevs, BatteryDetail bat)
        {
            // Each alert carries level, title, description, an action name, its argument and a
            // button label. The admin alert comes first. Batteries under 80% health warn and under
            // 60% are bad; a health of 0 is skipped.
            var alerts = new List<Dictionary<string, object>>();
            if (!IsAdmin)
                alerts.Add(new Dictionary<string, object> { { "level", "warn" }, { "title", "Đang chạy quyền người dùng thường (chưa có Admin)" }, { "desc", "Bật quyền Admin để đọc đầy đủ bảng SMART ổ cứng, BitLocker và chia ổ." }, { "act", "elevate" }, { "arg", "" }, { "btn", "Chạy Admin" } });

            var dlist = root["disks"] as List<Dictionary<string, object>>;
            if (dlist != null)
            {
                foreach (var d in dlist)
                {
                    // Disks alert when health is below 80 or any bad sector is counted, and are
                    // bad below 60; fallback WMI disks with health 65 therefore always warn.
                    int h = Convert.ToInt32(d["health"]);
                    ulong ra = Convert.ToUInt64(d["realloc"]);
                    if (h < 80 || ra > 0)
                        alerts.Add(new Dictionary<string, object> { { "level", h < 60 ? "bad" : "warn" }, { "title", "Ổ " + d["name"] + " sức khỏe " + h + "%" + (ra > 0 ? " (" + ra + " sector lỗi)" : "") }, { "desc", "Nên sao lưu dữ liệu quan trọng và kiểm tra chi tiết bảng SMART." }, { "act", "specgo" }, { "arg", "storage" }, { "btn", "Xem SMART" } });
                }
            }

            // Pin chai
            if (bat.HasBattery && bat.HealthPct > 0 && bat.HealthPct < 80)
                alerts.Add(new Dictionary<string, object> { { "level", bat.HealthPct < 60 ? "bad" : "warn" }, { "title", "Pin còn " + bat.HealthPct.ToString("0.0") + "% dung lượng thiết kế (chai " + (100.0 - bat.HealthPct).ToString("0.0") + "%)" }, { "desc", bat.FullChargeCapacityMwh.ToString("N0") + " / " + bat.DesignCapacityMwh.ToString("N0") + " mWh · " + bat.CycleCount + " chu kỳ sạc." }, { "act", "specgo" }, { "arg", "battery" }, { "btn", "Xem Pin" } });

            foreach (var d in disps)
            {
                // Needs more than 5 Hz of headroom: a panel running 60 Hz with a native 165 Hz
                // alerts, one running 59 Hz with a native 60 Hz does not.
                if (d.MaxHzAtNative > d.CurrentHz + 5)
                    alerts.Add(new Dictionary<string, object> { { "level", "warn" }, { "title", "Màn hình " + d.FriendlyName + " đang chạy " + d.CurrentHz + " Hz (tối đa " + d.MaxHzAtNative + " Hz)" }, { "desc", "Bấm để mở tab Màn hình và bật tần số quét tối đa " + d.MaxHzAtNative + " Hz chỉ với 1 chạm." }, { "act", "specgo" }, { "arg", "display" }, { "btn", "Bật " + d.MaxHzAtNative + " Hz" } });
            }

            // Only the count and the first device with its error code are shown, however many
            // devices fail.
            if (problemDevs.Count > 0)
                alerts.Add(new Dictionary<string, object> { { "level", "warn" }, { "title", "Phát hiện " + problemDevs.Count + " thiết bị thiếu hoặc lỗi Driver trong Device Manager" }, { "desc", problemDevs[0]["name"] + " (Mã lỗi " + problemDevs[0]["code"] + ")" }, { "act", "specgo" }, { "arg", "board" }, { "btn", "Xem thiết bị" } });

            var ram = root["ram"] as Dictionary<string, object>;
            // Requires both a Single channel text and at least one empty slot, so soldered-only
            // memory with no free slot raises no alert.
            if (ram != null && Convert.ToString(ram["channel"]).StartsWith("Single") && Convert.ToInt32(ram["emptySlots"]) > 0)
                alerts.Add(new Dictionary<string, object> { { "level", "warn" }, { "title", "RAM đang chạy Single Channel (" + ram["emptySlots"] + " khe còn trống)" }, { "desc", "Gắn thêm 1 thanh RAM để kích hoạt Dual Channel giúp tăng 15–30% hiệu năng CPU/iGPU." }, { "act", "specgo" }, { "arg", "ram" }, { "btn", "Xem khe RAM" } });

            // Always added last, whatever the findings above.
            alerts.Add(new Dictionary<string, object> { { "level", "acc" }, { "title", "Kiểm tra tải nặng & nhiệt độ (CPU / RAM / GPU FurMark)" }, { "desc", "Chạy bài Stress Test để kiểm tra tản nhiệt, độ ổn định RAM và xem máy có bị tuột xung không." }, { "act", "go" }, { "arg", "stress" }, { "btn", "Stress Test" } });
            return alerts;
        }

        // ===================== POLL REALTIME (mỗi 1s) =====================
        private void PollRealtime(object state)
        {
            // A callback that starts after Dispose returns at once. The whole body is wrapped, so
            // a failing poll keeps the previous live data.
            if (_disposed) return;
            try
            {
                // --- CPU Clock theo luồng logic ---
                double totalUtility = 0;
                // Total utility is kept within 0–100; if the counter is missing or throws it stays
                // 0, and the CPU Total load sensor may replace it below.
                try { if (_totalCpuUtility != null) totalUtility = Math.Min(100.0, Math.Max(0, _totalCpuUtility.NextValue())); } catch { }

                List<double> coreClocks = new List<double>();
                List<double> coreLoads = new List<double>();
                double sumClock = 0;
                int numCounters = 0;
                for (int i = 0; i < _threadPerfCounters.Count; i++)
                {
                    // Defaults make a failed read show the base clock (100% performance) and 0
                    // load.
                    double perfPct = 100.0;
                    double loadPct = 0.0;
                    try { perfPct = _threadPerfCounters[i].NextValue(); } catch { }
                    try { if (i < _threadLoadCounters.Count) loadPct = Math.Min(100.0, Math.Max(0f, _threadLoadCounters[i].NextValue())); } catch { }

                    // Example: base 2500 MHz at 140% performance gives 3.5 GHz.
                    double mhz = Math.Round(_cpuBaseMhz * (perfPct / 100.0) / 1000.0, 2);
                    // Readings below 0.4 GHz are replaced by the base clock.
                    if (mhz < 0.4) mhz = Math.Round(_cpuBaseMhz / 1000.0, 2);
                    coreClocks.Add(mhz);
                    coreLoads.Add(Math.Round(loadPct, 0));
                    sumClock += mhz;
                    numCounters++;
                }
                // Missing counters are padded up to the logical count with the base clock and the
                // total load, so the lists always match the thread metadata.
                while (coreClocks.Count < _logicalCount)
                {
                    coreClocks.Add(Math.Round(_cpuBaseMhz / 1000.0, 2));
                    coreLoads.Add(Math.Round(totalUtility, 0));
                }
                // The average covers only real counters; with none it is the base clock.
                double avgGhz = numCounters > 0 ? Math.Round(sumClock / numCounters, 2) : Math.Round(_cpuBaseMhz / 1000.0, 2);

                // --- RAM Usage Thật ---
                ulong totalPhys, availPhys;
                GetPhysRamUsage(out totalPhys, out availPhys);
                // Used memory is total minus available: 16 GB total with 6 GB available gives 10
                // GB.
                double ramUsedGb = Math.Round((totalPhys - availPhys) / (1024.0 * 1024 * 1024), 2);
                // Fills TotalRamGb when the spec build has not done so yet.
                if (TotalRamGb <= 0) TotalRamGb = Math.Round(totalPhys / (1024.0 * 1024 * 1024), 1);

                // --- LibreHardwareMonitor: Cảm biến CPU/GPU/Pin/Quạt ---
                double cpuTemp = 0, cpuPower = 0, gpuTemp = 0, gpuLoad = 0, gpuClk = 0, gpuPower = 0, vramUsed = 0;
                double gpuHotSpot = 0, gpuMemClk = 0;
                bool hasRealTemp = false;
                double fan1 = 0, fan2 = 0;
                double v12 = 0, v5 = 0, v33 = 0, vcore = 0, gpuVolt = 0;
                List<double> diskTemps = new List<double>();
                double diskTemp = 0;

                // The walk holds the Computer it started with, locked, so a re-open or an overlapping
                // poll neither empties nor updates its hardware meanwhile.
                Computer comp = _computer;
                if (comp != null) lock (comp)
                {
                    // A device whose Update throws is skipped for this poll only.
                    foreach (IHardware hw in comp.Hardware)
                    {
                        try { hw.Update(); } catch { continue; }
                        if (hw.HardwareType == HardwareType.Cpu)
                        {
                            double hwLoad = 0;
                            foreach (ISensor s in hw.Sensors)
                            {
                                if (!s.Value.HasValue) continue;
                                float v = s.Value.Value;

                                // Only readings between 1 and 130 °C count.
                                if (s.SensorType == SensorType.Temperature && v > 1 && v < 130)
                                {
                                    // A Package, Core Max or Tctl sensor always overwrites, so the
                                    // last one seen wins; any other sensor replaces the value only
                                    // when it is higher.
                                    if (s.Name.Contains("Package") || s.Name.Contains("Core Max") || s.Name.Contains("Tctl") || v > cpuTemp)
                                    {
                                        cpuTemp = v;
                                        hasRealTemp = true;
                                    }
                                }
                                else if (s.SensorType == SensorType.Power && (s.Name.Contains("Package") || s.Name.Contains("Total") || cpuPower == 0))
                                {
                                    // Package or Total power is preferred, otherwise the first
                                    // power sensor while none is set; only values between 0 and
                                    // 500 W are kept.
                                    if (v > 0 && v < 500) cpuPower = v;
                                }
                                else if (s.SensorType == SensorType.Load && s.Name.Contains("Total"))
                                {
                                    // Total load is kept only to stand in for the counter below.
                                    hwLoad = v;
                                }
                            }
                            // The sensor load replaces the counter value only when the counter
                            // reads about 0.
                            if (totalUtility <= 0.1 && hwLoad > 0) totalUtility = hwLoad;
                        }
                        else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel)
                        {
                            // Counts as discrete when the hardware type is the NVIDIA group, or
                            // the AMD group with RX in the name.
                            bool isDiscreteGpu = (hw.HardwareType == HardwareType.GpuNvidia ||
                                                 (hw.HardwareType == HardwareType.GpuAmd && hw.Name.IndexOf("RX ", StringComparison.OrdinalIgnoreCase) >= 0));
                            // A discrete GPU is always read; another GPU is read only while no GPU
                            // clock or temperature has been set, so a discrete card later in the
                            // list overwrites integrated values.
                            bool wantThis = isDiscreteGpu || (gpuClk == 0 && gpuTemp == 0);

                            // GPU fans fill fan2 first and then fan1, while motherboard fans fill
                            // fan1 first. The first voltage between 0.1 and 3.0 V becomes the GPU
                            // voltage.
                            foreach (ISensor s in hw.Sensors)
                            {
                                if (!s.Value.HasValue) continue;
                                float v = s.Value.Value;
                                if (!wantThis) continue;

                                if (s.SensorType == SensorType.Temperature)
                                {
                                    // Hot spot is kept apart; the core temperature, or the first
                                    // temperature while none is set, becomes the GPU temperature.
                                    if (s.Name.Contains("Hot Spot")) gpuHotSpot = v;
                                    else if (s.Name.Contains("Core") || gpuTemp == 0) gpuTemp = v;
                                }
                                else if (s.SensorType == SensorType.Clock)
                                {
                                    if (s.Name.Contains("Core")) gpuClk = v;
                                    else if (s.Name.Contains("Memory")) gpuMemClk = v;
                                }
                                else if (s.SensorType == SensorType.Load && (s.Name == "GPU Core" || (s.Name.Contains("D3D 3D") && gpuLoad == 0)))
                                {
                                    // Takes the GPU Core load sensor, or the first D3D 3D sensor
                                    // while none is set; a later GPU Core sensor overwrites it.
                                    gpuLoad = v;
                                }
                                else if (s.SensorType == SensorType.Power)
                                {
                                    // The highest power reading among the GPU's sensors is kept.
                                    if (v > gpuPower) gpuPower = v;
                                }
                                else if (s.SensorType == SensorType.SmallData)
                                {
                                    // Memory sensors report MB, so dividing by 1024 gives GB;
                                    // shared memory is used only while no dedicated figure has
                                    // been set.
                                    if ((s.Name.Contains("GPU Memory Used") || s.Name.Contains("D3D Dedicated Memory Used") || (s.Name.Contains("D3D Shared Memory Used") && vramUsed == 0)) && v > 0)
                                        vramUsed = Math.Round(v / 1024.0, 2);
                                }
                                else if (s.SensorType == SensorType.Fan)
                                {
                                    // Quạt tản nhiệt GPU
                                    if (fan2 == 0 && v > 0) fan2 = v;
                                    else if (fan1 == 0 && v > 0) fan1 = v;
                                }
                                else if (s.SensorType == SensorType.Voltage && v > 0.1f && v < 3.0f && gpuVolt == 0)
                                {
                                    gpuVolt = Math.Round(v, 3);
                                }
                            }
                        }
                        else if (hw.HardwareType == HardwareType.Motherboard)
                        {
                            // Motherboard readings come from its sub-hardware, each updated
                            // separately; one that throws is skipped.
                            foreach (IHardware sub in hw.SubHardware)
                            {
                                try { sub.Update(); } catch { continue; }
                                foreach (ISensor s in sub.Sensors)
                                {
                                    if (!s.Value.HasValue) continue;
                                    // 1. Quạt máy tính
                                    if (s.SensorType == SensorType.Fan && s.Value.Value > 0)
                                    {
                                        // Board fans fill fan1, then fan2, and are never
                                        // overwritten once set.
                                        if (fan1 == 0) fan1 = s.Value.Value;
                                        else if (fan2 == 0) fan2 = s.Value.Value;
                                        continue;
                                    }

                                    // 2. Nhiệt độ CPU qua Super I/O (dự phòng)
                                    if (!hasRealTemp && s.SensorType == SensorType.Temperature && s.Name.Contains("CPU") && s.Value.Value > 15 && s.Value.Value < 115)
                                    {
                                        // A CPU temperature from the board is used only when no
                                        // CPU sensor gave one, and only between 15 and 115 °C.
                                        cpuTemp = s.Value.Value;
                                        hasRealTemp = true;
                                        continue;
                                    }

                                    // 3. Điện áp nguồn (bỏ qua giá trị dưới 0.2V)
                                    if (s.SensorType == SensorType.Voltage && s.Value.Value > 0.2f && s.Value.Value < 16.0f)
                                    {
                                        // Rails are matched by name, or by a value in the rail's
                                        // typical range, and the first match sets each rail. The
                                        // else-if chain means one reading fills at most one rail:
                                        // 12.1 V fills +12V and is never tried for +5V.
                                        float val = s.Value.Value;
                                        string name = s.Name ?? "";
                                        
                                        // +12V
                                        if ((name.Contains("+12V") || name.Contains("12V") || (val >= 10.5f && val <= 13.5f)) && v12 == 0)
                                            v12 = Math.Round(val, 2);
                                        // +5V
                                        else if ((name.Contains("+5V") || name.Contains("5V") || (val >= 4.4f && val <= 5.6f)) && v5 == 0)
                                            v5 = Math.Round(val, 2);
                                        // +3.3V
                                        else if ((name.Contains("+3.3V") || name.Contains("3.3V") || name.Contains("3VCC") || name.Contains("AVCC") || (val >= 2.9f && val <= 3.7f)) && v33 == 0)
                                            v33 = Math.Round(val, 2);
                                        // VCore
                                        else if ((name.Contains("VCore") || name.Contains("CPU Core")) && vcore == 0)
                                            vcore = Math.Round(val, 3);
                                    }
                                }
                            }
                        }
                        else if (hw.HardwareType == HardwareType.Storage)
                        {
                            foreach (ISensor s in hw.Sensors)
                            {
                                // Only the first valid temperature of each storage device is
                                // taken; the highest of them becomes diskTemp.
                                if (s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value.Value > 0 && s.Value.Value < 120)
                                {
                                    double t = Math.Round(s.Value.Value, 0);
                                    diskTemps.Add(t);
                                    if (t > diskTemp) diskTemp = t;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Fallback ACPI Thermal Zone nếu không đọc được cảm biến CPU
                if (!hasRealTemp)
                {
                    // Last fallback: the ACPI thermal zone. Readings outside 15–115 °C or within
                    // 0.3 of 27.85 are rejected, leaving the CPU temperature unknown.
                    double acpiTemp = ReadAcpiThermalCelsius();
                    if (acpiTemp > 15 && acpiTemp < 115 && Math.Abs(acpiTemp - 27.85) > 0.3)
                    {
                        cpuTemp = acpiTemp;
                        hasRealTemp = true;
                    }
                }


                // ===================== TÍNH MỨC TIÊU THỤ THỰC TẾ =====================
                // Ước tính công suất CPU theo tải nếu cảm biến không báo
                bool estimatedCpuPower = false;
                if (cpuPower <= 0.1)
                {
                    estimatedCpuPower = true;
                    // Estimated as 8 W + load · 55 W · clock ratio: 50% load at 3.0 GHz with a 2.5
                    // GHz base gives 8 + 0.5·55·1.2 = 41.0 W. The ratio's divisor is at least 1.5.
                    cpuPower = Math.Round(8.0 + (totalUtility / 100.0) * 55.0 * (avgGhz / Math.Max(1.5, _cpuBaseMhz / 1000.0)), 1);
                }

                // Công suất pin; nếu không có pin thì ước tính từ CPU + GPU
                var bat = LowLevelHardware.ReadBattery();
                // Uses the battery rate when above 0.2 W; otherwise CPU plus GPU power plus 12 W.
                double batW = bat.HasBattery && bat.RateWatts > 0.2 ? bat.RateWatts : Math.Round(cpuPower + gpuPower + 12.0, 1);

                // True when any board rail was read, so the three rail values are meaningful only
                // when this is set.
                bool hasPsuVoltages = (v12 > 0 || v5 > 0 || v33 > 0);


                // ===================== ĐỊNH MỨC PSU & TẢI TỐI ĐA =====================
                int estFullLoadW = EstimateSystemFullLoadWatts();
                // Adds 150 W of headroom before picking a tier: an estimate of 324 W gives 474 W,
                // which rounds up to 500.
                int psuRecW = RoundUpPsuTier(estFullLoadW + 150); // Dự phòng thêm 150W

                // Public properties are updated together with the live dictionary built below.
                CurrentCpuLoad = Math.Round(totalUtility, 1);
                CurrentCpuClockGhz = avgGhz;
                CurrentCpuTemp = Math.Round(cpuTemp, 1);
                CurrentCpuPowerW = Math.Round(cpuPower, 1);
                CurrentRamUsedGb = ramUsedGb;
                CurrentGpuLoad = Math.Round(gpuLoad, 1);
                CurrentGpuTemp = Math.Round(gpuTemp, 1);
                CurrentGpuClockMhz = Math.Round(gpuClk, 0);
                CurrentGpuPowerW = Math.Round(gpuPower, 1);

                // Same uptime format as the static specs, recomputed every second.
                TimeSpan up = TimeSpan.FromMilliseconds(GetTickCount64Native());
                string uptimeStr = (up.Days > 0 ? up.Days + " ngày " : "") + up.Hours.ToString("00") + " giờ " + up.Minutes.ToString("00") + " phút";

                // When no live sensor gave a disk temperature, the highest SMART temperature from
                // the last spec build is used.
                double smartDiskTemp;
                lock (_diskTemps) smartDiskTemp = _diskTemps.Count > 0 ? _diskTemps.Max() : 0;
                var live = new Dictionary<string, object> {
                    { "cpuLoad", CurrentCpuLoad }, { "cpuTemp", CurrentCpuTemp }, { "hasCpuTemp", hasRealTemp }, { "cpuClock", CurrentCpuClockGhz }, { "cpuPower", CurrentCpuPowerW }, { "estCpuPower", estimatedCpuPower },
                    { "ramUsed", CurrentRamUsedGb }, { "ramTotal", TotalRamGb },
                    { "gpuLoad", CurrentGpuLoad }, { "gpuTemp", CurrentGpuTemp }, { "gpuHotSpot", Math.Round(gpuHotSpot, 1) }, { "gpuClock", CurrentGpuClockMhz }, { "gpuMemClock", Math.Round(gpuMemClk, 0) }, { "gpuPower", CurrentGpuPowerW }, { "vramUsed", vramUsed },
                    { "fan1", Math.Round(fan1, 0) }, { "fan2", Math.Round(fan2, 0) }, { "diskTemp", diskTemp > 0 ? diskTemp : smartDiskTemp }, { "diskTemps", diskTemps },
                    { "batW", batW }, { "v12", v12 }, { "v5", v5 }, { "v33", v33 }, { "vcore", vcore }, { "gpuVolt", gpuVolt }, { "hasPsuVoltages", hasPsuVoltages }, { "estFullLoadW", estFullLoadW }, { "psuRecW", psuRecW },
                    { "battery", BuildBatteryDict(bat) },
                    { "cores", coreClocks }, { "coreLoads", coreLoads }, { "uptime", uptimeStr }
                };

                // Swapped in whole under the lock; GetLiveSnapshot copies from whichever
                // dictionary is current.
                lock (_lock) _liveData = live;
            }
            catch { }
        }

        /// <summary>Ước tính công suất PSU cần thiết khi CPU & GPU chạy 100% tải (Stress Test).</summary>
        private int EstimateSystemFullLoadWatts()
        {
            // Defaults apply when the specs are not built yet: 65 + 0 + 45 + 7 = 117 W. The static
            // specs are read without the lock.
            int cpuWatts = 65; // Mức cơ bản Ultrabook
            int gpuWatts = 0;  // iGPU
            int disks = 1;

            try
            {
                if (_staticSpecs != null)
                {
                    var cpu = _staticSpecs["cpu"] as Dictionary<string, object>;
                    if (cpu != null)
                    {
                        string cpuName = Convert.ToString(cpu["name"] ?? "").ToUpperInvariant();
                        int cores = Convert.ToInt32(cpu["cores"]);
                        // CPU watts come from model-number substrings first, then from core count:
                        // 12 or more cores 140 W, 8 or more 105 W, else 65 W.
                        if (cpuName.Contains("14900K") || cpuName.Contains("13900K")) cpuWatts = 250;
                        else if (cpuName.Contains("14700K") || cpuName.Contains("13700K") || cpuName.Contains("7950X") || cpuName.Contains("9950X")) cpuWatts = 210;
                        else if (cpuName.Contains("14600K") || cpuName.Contains("13600K") || cpuName.Contains("12600K") || cpuName.Contains("7900X")) cpuWatts = 175;
                        else if (cores >= 12) cpuWatts = 140;
                        else if (cores >= 8) cpuWatts = 105;
                        else cpuWatts = 65;
                    }

                    var gpus = _staticSpecs["gpus"] as List<Dictionary<string, object>>;
                    if (gpus != null)
                    {
                        foreach (var g in gpus)
                        {
                            if (Convert.ToBoolean(g["isDiscrete"]))
                            {
                                string gName = Convert.ToString(g["name"] ?? "").ToUpperInvariant();
                                // Only the first discrete GPU is rated, by model-number
                                // substrings; an unmatched discrete GPU gets 115 W.
                                if (gName.Contains("4090") || gName.Contains("5090")) gpuWatts = 450;
                                else if (gName.Contains("4080") || gName.Contains("5080") || gName.Contains("7900 XTX")) gpuWatts = 340;
                                else if (gName.Contains("4070 TI") || gName.Contains("3080") || gName.Contains("7800 XT")) gpuWatts = 285;
                                else if (gName.Contains("3070") || gName.Contains("2080") || gName.Contains("2070 SUPER") || gName.Contains("4070")) gpuWatts = 215;
                                else if (gName.Contains("3060") || gName.Contains("4060") || gName.Contains("2060") || gName.Contains("6600")) gpuWatts = 160;
                                else gpuWatts = 115; // Laptop RTX 30/40 Series thường 60W~140W
                                break;
                            }
                        }
                    }

                    var disksList = _staticSpecs["disks"] as List<Dictionary<string, object>>;
                    // At least one disk is always counted.
                    if (disksList != null) disks = Math.Max(1, disksList.Count);
                }
            }
            catch { }

            int sysBase = 45;
            int diskWatts = disks * 7;
            // Example: 105 W CPU + 160 W GPU + 45 W base + 2 disks · 7 W gives 324 W.
            return cpuWatts + gpuWatts + sysBase + diskWatts;
        }

        /// <summary>Chuẩn định mức PSU thị trường (>= công suất ước tính, tối thiểu 350W).</summary>
        private static int RoundUpPsuTier(int watts)
        {
            // Returns the smallest tier at or above the input; anything above 1200 still returns
            // 1200, and anything up to 350 returns 350.
            int[] tiers = new[] { 350, 450, 500, 550, 650, 750, 850, 1000, 1200 };
            foreach (int t in tiers)
            {
                if (watts <= t) return t;
            }
            return 1200;
        }

        private static double ReadAcpiThermalCelsius()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
                {
                    // Keeps the highest zone reading below 120 °C; with no zones it returns 0.
                    double best = 0;
                    foreach (ManagementObject o in s.Get())
                    {
                        double raw = LowLevelHardware.ToULong(o["HighPrecisionTemperature"]);
                        // Values above 2000 are read as tenths of Kelvin: 3231 gives 323.1 −
                        // 273.15 = 49.95 °C. Otherwise the Temperature field is taken as whole
                        // Kelvin.
                        double c = raw > 2000 ? (raw / 10.0) - 273.15 : LowLevelHardware.ToULong(o["Temperature"]) - 273.15;
                        if (c > best && c < 120) best = c;
                    }
                    return Math.Round(best, 1);
                }
            }
            catch { return 0; }
        }

        private static ulong GetTickCount64Native()
        {
            // If the native call fails, Environment.TickCount is reinterpreted as unsigned, so a
            // negative value turns into a large positive one.
            try { return GetTickCount64(); }
            catch { return (uint)Environment.TickCount; }
        }

        public static ulong GetTotalPhysRamBytes()
        {
            ulong total, avail;
            // Only the total is returned; the available figure is ignored.
            GetPhysRamUsage(out total, out avail);
            return total;
        }

        public static void GetPhysRamUsage(out ulong total, out ulong avail)
        {
            MEMORYSTATUSEX mem = new MEMORYSTATUSEX();
            // If the call fails or throws, fixed values of 8 GB total and 4 GB available are returned.
            bool ok = false;
            try { ok = GlobalMemoryStatusEx(mem); } catch { }
            if (ok)
            {
                total = mem.ullTotalPhys;
                avail = mem.ullAvailPhys;
                return;
            }
            total = 8UL * 1024 * 1024 * 1024;
            avail = 4UL * 1024 * 1024 * 1024;
        }

        // ===================== WMI SECURITY & ACTIVATION (.NET 4.0 safe) =====================
        private static bool CheckIsUefi()
        {
            try
            {
                // The Secure Boot state key counts as UEFI. Without it, the firmware type Windows
                // booted with decides (2 is UEFI); only where that call is missing or fails do the
                // Panther folder plus winload.efi count as UEFI. Any other exception returns true.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State")) { if (key != null) return true; }
                try { int firmwareType; if (GetFirmwareType(out firmwareType)) return firmwareType == 2; } catch { }
                return Directory.Exists(@"C:\Windows\Panther") && File.Exists(@"C:\Windows\System32\winload.efi");
            }
            catch { return true; }
        }

        private static bool CheckSecureBoot()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    // Secure Boot is on only when UEFISecureBootEnabled equals 1; a missing key or
                    // value gives false.
                    if (key != null) return Convert.ToInt32(key.GetValue("UEFISecureBootEnabled", 0)) == 1;
                }
            }
            catch { }
            return false;
        }

        private static string CheckTpm()
        {
            try
            {
                // Only the first TPM instance is read; the spec version keeps the text before the
                // first comma.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsActivated_InitialValue, IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string spec = Convert.ToString(o["SpecVersion"] ?? "").Split(',')[0].Trim();
                        bool enabled = o["IsEnabled_InitialValue"] != null && Convert.ToBoolean(o["IsEnabled_InitialValue"]);
                        return (string.IsNullOrEmpty(spec) ? "TPM" : "TPM " + spec) + (enabled ? " (Đã bật)" : " (Đang tắt)");
                    }
                }
            }
            catch { }

            try
            {
                // When WMI gives nothing, the mere presence of the TPM service key produces a
                // generic supported message.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TPM")) { if (k != null) return "Có hỗ trợ TPM (cần quyền Admin để xem phiên bản)"; }
            }
            catch { }
            return "Không phát hiện TPM";
        }

        private static bool CheckDefender()
        {
            try
            {
                // Returns the first non-null real-time protection flag; no instance or a failed
                // query gives false.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"))
                    foreach (ManagementObject o in s.Get()) if (o["RealTimeProtectionEnabled"] != null) return Convert.ToBoolean(o["RealTimeProtectionEnabled"]);
            }
            catch { }
            return false;
        }

        private static string CheckActivationQuick()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT LicenseStatus, Name FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = Convert.ToString(o["Name"] ?? "");
                        // Activated only when a product whose name contains Windows has
                        // LicenseStatus 1; anything else falls through to the manual-check text.
                        if (name.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0 && Convert.ToInt32(o["LicenseStatus"]) == 1) return "Đã kích hoạt bản quyền";
                    }
            }
            catch { }
            return "Chưa kích hoạt hoặc kiểm tra thủ công";
        }

        private static string ReadOemProductKey()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT OA3xOriginalProductKey FROM SoftwareLicensingService"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string k = Convert.ToString(o["OA3xOriginalProductKey"] ?? "").Trim();
                        // Returns the first non-empty OA3x key value, otherwise a fixed message.
                        if (!string.IsNullOrEmpty(k)) return k;
                    }
            }
            catch { }
            return "Không nhúng key OEM trong BIOS";
        }

        public static List<Dictionary<string, string>> ReadProblematicDevices()
        {
            var list = new List<Dictionary<string, string>>();
            try
            {
                // Lists every device whose Config Manager error code is nonzero, with an
                // explanation for the code.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        int code = Convert.ToInt32(o["ConfigManagerErrorCode"]);
                        list.Add(new Dictionary<string, string> { { "name", Clean(o["Name"]) }, { "id", Clean(o["DeviceID"]) }, { "code", code.ToString() }, { "reason", ExplainCmError(code) } });
                    }
                }
            }
            catch { }
            return list;
        }

        private static string ExplainCmError(int code)
        {
            switch (code)
            {
                case 1: return "Chưa cấu hình đúng (Thiếu driver)";
                case 10: return "Thiết bị không thể khởi động (Code 10)";
                case 22: return "Đang bị vô hiệu hóa thủ công";
                case 28: return "Chưa cài đặt Driver (Code 28)";
                case 31: return "Windows không nạp được driver (Code 31)";
                case 43: return "Thiết bị báo lỗi phần cứng / driver (Code 43 — hay gặp trên GPU lỗi!)";
                case 52: return "Driver chưa ký số hợp lệ (Code 52)";
                default: return "Mã lỗi Device Manager " + code;
            }
        }

        /// <summary>
        /// Null, empty and whitespace values all become a dash; other values are trimmed.
        /// </summary>
        private static string Clean(object o) { if (o == null) return "—"; string s = Convert.ToString(o).Trim(); return !string.IsNullOrEmpty(s) ? s : "—"; }

        public void Dispose()
        {
            // The timer is disposed first so no new polls start, then the sensor library (once a
            // poll still walking it lets go, as in ReinitSensors) and every counter are released,
            // each in its own try so one failure does not stop the rest.
            _disposed = true;
            try { if (_pollTimer != null) _pollTimer.Dispose(); } catch { }
            try { Computer comp = _computer; if (comp != null) lock (comp) comp.Close(); } catch { }
            foreach (PerformanceCounter pc in _threadPerfCounters) { try { pc.Dispose(); } catch { } }
            foreach (PerformanceCounter tc in _threadLoadCounters) { try { tc.Dispose(); } catch { } }
            try { if (_totalCpuUtility != null) _totalCpuUtility.Dispose(); } catch { }
        }
    }
}
