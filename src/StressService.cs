/*
 * Runs the three stress jobs of the burn-in page: "cpu" (busy worker threads), "ram" (allocates a
 * share of free memory and writes then verifies bit patterns pass after pass) and "gpu" (FurMark
 * at a chosen resolution, or a WebGL load drawn by the page when no FurMark is found). Each job
 * has one StressJobState. A monitor thread per running job samples the HardwareService readings
 * once a second and ends the job at its duration, at its temperature limit, when FurMark exits
 * early or on request; the end leaves a summary in LastResult and the samples as a CSV file in
 * stress_logs beside the exe (LastCsvPath is empty when that write fails).
 * GetAllState copies every job into plain dictionaries under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace ZentaTo
{
    /// <summary>
    /// Owns the three stress jobs for the lifetime of the app. The state in _jobs stays in place
    /// between runs, and _runs holds only the jobs that are running now. Disposing the service
    /// stops every running job.
    /// </summary>
    public class StressService : IDisposable
    {
        /// <summary>
        /// The archive that DownloadFurMarkPortable fetches and unpacks into PortableFolder.
        /// </summary>
        private const string FurMarkPortableUrl = "https://geeks3d.com/downloads/2024p/furmark2/FurMark_2.4.0.0_win64.zip";

        /// <summary>The threads, process and stop signal of one running job.</summary>
        private class JobRun
        {
            /// <summary>
            /// Volatile, so that the worker loops see the flag without taking the lock. Only
            /// FinishJob sets it, after the monitor loop has ended.
            /// </summary>
            public volatile bool Stop;
            /// <summary>
            /// The stop reason given to StopJob. Only the first one is kept. The monitor reads it
            /// under the lock after Wake fires.
            /// </summary>
            public string Why;
            /// <summary>
            /// StopJob sets this event to cut the monitor's one-second wait short, so a stop takes
            /// effect without waiting for the next sample.
            /// </summary>
            public readonly ManualResetEvent Wake = new ManualResetEvent(false);
            public Thread Monitor;
            public readonly List<Thread> Workers = new List<Thread>();
            /// <summary>
            /// Stays null when the job is not GPU, when no FurMark exe was found, or when
            /// Process.Start threw. The monitor polls it for an early exit, and FinishJob kills it
            /// if it is still alive.
            /// </summary>
            public Process FurMark;
            /// <summary>
            /// CpuWorker stores its final numbers here, so the results of its busy loop are kept in
            /// a field.
            /// </summary>
            public double Sink;
        }

        /// <summary>
        /// Guards every field of the StressJobState objects and the _runs map. Worker and monitor
        /// threads take it for each update, so GetAllState sees consistent values.
        /// </summary>
        private readonly object _lock = new object();
        private readonly HardwareService _hw;
        /// <summary>
        /// Holds exactly the keys "cpu", "ram" and "gpu", created in the constructor and never
        /// removed. Any other id is rejected by StartJob and StopJob.
        /// </summary>
        private readonly Dictionary<string, StressJobState> _jobs = new Dictionary<string, StressJobState>();
        /// <summary>
        /// A job has an entry here from StartJob until the end of FinishJob. StopJob uses this to
        /// tell whether a job is running.
        /// </summary>
        private readonly Dictionary<string, JobRun> _runs = new Dictionary<string, JobRun>();

        public StressService(HardwareService hw)
        {
            _hw = hw;
            // Searched once here for the initial state. StartJob searches again on each GPU run,
            // so a FurMark installed or downloaded later is picked up.
            string furmark = DetectFurMark();
            foreach (string kind in new[] { "cpu", "ram", "gpu" })
            {
                _jobs[kind] = new StressJobState { Kind = kind, DetectedFurMarkPath = furmark };
            }
        }

        /// <summary>
        /// Builds the snapshot under a single lock, so no job is caught halfway through an update.
        /// </summary>
        public Dictionary<string, object> GetAllState()
        {
            Dictionary<string, object> all = new Dictionary<string, object>();
            lock (_lock)
            {
                foreach (KeyValuePair<string, StressJobState> kv in _jobs) { all[kv.Key] = JobToDict(kv.Value); }
            }
            return all;
        }

        private static Dictionary<string, object> JobToDict(StressJobState st)
        {
            List<object> samples = new List<object>();
            // Only the last 60 samples are sent, which is about the last minute at one sample a
            // second. For example, with 75 samples, indices 15 to 74 are sent.
            for (int i = Math.Max(0, st.Samples.Count - 60); i < st.Samples.Count; i++)
            {
                StressSample s = st.Samples[i];
                samples.Add(new Dictionary<string, object> { { "sec", s.Sec }, { "temp", s.Temp }, { "load", s.Load }, { "clock", s.Clock }, { "power", s.Power } });
            }
            return new Dictionary<string, object> {
                { "kind", st.Kind }, { "running", st.Running }, { "durationSec", st.DurationSec },
                { "intensity", st.Intensity }, { "tempLimit", st.TempLimit }, { "preset", st.Preset },
                { "customFurMarkPath", st.CustomFurMarkPath }, { "usingWebGl", st.UsingWebGlFallback },
                { "elapsedSec", st.ElapsedSec }, { "samples", samples },
                { "ramAllocatedMb", st.RamAllocatedMb }, { "ramPattern", st.RamCurrentPattern },
                { "ramPasses", st.RamPasses }, { "ramScannedGb", st.RamScannedGb },
                { "ramSpeedMBps", st.RamSpeedMBps }, { "ramBitErrors", st.RamBitErrors },
                { "detectedFurMarkPath", st.DetectedFurMarkPath }, { "lastResult", st.LastResult },
                { "lastCsvPath", st.LastCsvPath }
            };
        }

        private static Dictionary<string, object> Answer(bool ok, string message)
        {
            return new Dictionary<string, object> { { "ok", ok }, { "message", message } };
        }

        private static string Label(string kind) { return kind.ToUpperInvariant(); }

        /// <summary>
        /// Returns an ok/message map. Setup that reads or writes shared state runs under the lock.
        /// Threads and the FurMark process are created and started outside it.
        /// </summary>
        public Dictionary<string, object> StartJob(string id, Dictionary<string, string> options)
        {
            StressJobState st;
            JobRun run = new JobRun();
            lock (_lock)
            {
                // Checks the id and whether the job is already running in the same lock that then
                // marks it running, so two concurrent starts of one job cannot both pass.
                if (id == null || !_jobs.TryGetValue(id, out st)) { return Answer(false, "Không có bài kiểm tra \"" + id + "\"."); }
                if (st.Running) { return Answer(false, "Bài kiểm tra " + Label(id) + " đang chạy."); }

                int n;
                string v;
                // Options that are missing or do not parse keep the values of the previous run.
                // The numbers are not range-checked here.
                if (options.TryGetValue("duration", out v) && int.TryParse(v, out n)) { st.DurationSec = n; }
                if (options.TryGetValue("intensity", out v) && int.TryParse(v, out n)) { st.Intensity = n; }
                if (options.TryGetValue("tempLimit", out v) && int.TryParse(v, out n)) { st.TempLimit = n; }
                if (options.TryGetValue("preset", out v) && !string.IsNullOrEmpty(v)) { st.Preset = v; }
                if (options.TryGetValue("furmarkPath", out v) && v != null) { st.CustomFurMarkPath = v; }

                // Clears every counter of the previous run, but keeps LastCsvPath until this run
                // finishes.
                st.Running = true;
                st.StartedAt = DateTime.Now;
                st.ElapsedSec = 0;
                st.Samples.Clear();
                st.LastResult = null;
                st.UsingWebGlFallback = false;
                st.RamAllocatedMb = 0;
                st.RamCurrentPattern = "—";
                st.RamPasses = 0;
                st.RamScannedGb = 0;
                st.RamSpeedMBps = 0;
                st.RamBitErrors = 0;
                // The monitor thread is created here but started last, once the worker threads and
                // FurMark are set up.
                run.Monitor = new Thread(() => MonitorLoop(st, run)) { IsBackground = true, Name = "ZentaTo_Stress_" + id };
                _runs[id] = run;
            }

            string message = "Đã bắt đầu kiểm tra " + Label(id) + ".";
            if (id == "cpu")
            {
                // Intensity 1: half the logical processors run integer math; 2: all of them;
                // 3 and above: all of them with floating-point square roots and sines added.
                int threads = st.Intensity <= 1 ? Math.Max(1, Environment.ProcessorCount / 2) : Environment.ProcessorCount;
                // The heavy floating-point work is added only from intensity 3 up. Intensity 2
                // uses the same thread count but integer math only.
                bool heavy = st.Intensity >= 3;
                for (int i = 0; i < threads; i++)
                {
                    run.Workers.Add(new Thread(() => CpuWorker(run, heavy)) { IsBackground = true, Name = "ZentaTo_StressCpu" });
                }
            }
            else if (id == "ram")
            {
                // Intensity 1: 25%, 2: 50%, 3 and above: 70% of available memory, always
                // leaving at least 1 GB of it free.
                ulong total, avail;
                HardwareService.GetPhysRamUsage(out total, out avail);
                double share = st.Intensity <= 1 ? 0.25 : (st.Intensity == 2 ? 0.5 : 0.7);
                long availMb = (long)(avail / 1048576);
                // For example, with 16384 MB available at intensity 2: min(8192, 15360) is 8192
                // MB. With 1200 MB at intensity 3: min(840, 176) is 176 MB. Below 1088 MB
                // available, the 64 MB floor applies.
                long mb = Math.Max(64, Math.Min((long)(availMb * share), availMb - 1024));
                run.Workers.Add(new Thread(() => RamWorker(st, run, mb)) { IsBackground = true, Name = "ZentaTo_StressRam" });
            }
            else
            {
                string detected = DetectFurMark();
                // A custom path counts only if the file exists there. Otherwise the freshly
                // detected path is used, which may be empty.
                string exe = !string.IsNullOrEmpty(st.CustomFurMarkPath) && File.Exists(st.CustomFurMarkPath) ? st.CustomFurMarkPath : detected;
                if (!string.IsNullOrEmpty(exe))
                {
                    int w, h;
                    PresetSize(st.Preset, out w, out h);
                    try
                    {
                        // FurMark receives the preset's size and the job duration as --max-time,
                        // so it also ends on its own. If it exits before the monitor reaches the
                        // duration, the run ends early.
                        ProcessStartInfo psi = new ProcessStartInfo(exe, "--demo furmark-gl --width " + w + " --height " + h + " --max-time " + st.DurationSec)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = Path.GetDirectoryName(exe)
                        };
                        // If the start throws, the catch leaves FurMark null. The job then reports
                        // the WebGL fallback and runs on the monitor alone.
                        run.FurMark = Process.Start(psi);
                    }
                    catch { }
                }
                // The lock is taken again because these state fields were set outside the first
                // lock.
                lock (_lock)
                {
                    st.DetectedFurMarkPath = detected;
                    st.UsingWebGlFallback = run.FurMark == null;
                }
                message = run.FurMark != null
                    ? "Đã chạy FurMark " + st.Preset + "."
                    : "Không tìm thấy FurMark — trang sẽ tạo tải GPU bằng WebGL.";
            }

            // Workers start before the monitor, so the first sample already sees load.
            foreach (Thread t in run.Workers) { t.Start(); }
            run.Monitor.Start();
            return Answer(true, message);
        }

        /// <summary>
        /// Returns once the monitor has finished or after 15 s, whichever comes first. The answer
        /// is ok either way.
        /// </summary>
        public Dictionary<string, object> StopJob(string id, string why)
        {
            JobRun run;
            lock (_lock)
            {
                if (id == null || !_jobs.ContainsKey(id)) { return Answer(false, "Không có bài kiểm tra \"" + id + "\"."); }
                if (!_runs.TryGetValue(id, out run)) { return Answer(false, "Bài kiểm tra " + Label(id) + " không chạy."); }
                // Only the first reason counts. A later StopJob, for example from Dispose, does
                // not overwrite it.
                if (run.Why == null) { run.Why = why; }
            }
            run.Wake.Set();
            // The monitor runs FinishJob, which joins each worker for up to 10 s, so this wait
            // covers the whole cleanup in the usual case.
            run.Monitor.Join(15000);
            return Answer(true, "Đã dừng kiểm tra " + Label(id) + ".");
        }

        /// <summary>
        /// Takes one sample per second until a stop reason appears, then hands that reason to
        /// FinishJob on this same thread.
        /// </summary>
        private void MonitorLoop(StressJobState st, JobRun run)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string reason = null;
            int sec = 0;
            while (reason == null)
            {
                sec++;
                // Each deadline is measured from the start of the stopwatch, not from the last
                // sample, so slow readings do not add up. For example, if sample 3 finished at
                // 3120 ms, the wait for sample 4 is 880 ms.
                long waitMs = sec * 1000L - sw.ElapsedMilliseconds;
                // Returns true only when Wake was set. A stop request therefore ends the loop
                // without taking another sample.
                if (run.Wake.WaitOne((int)Math.Max(0, waitMs)))
                {
                    lock (_lock) { reason = run.Why; }
                    break;
                }

                StressSample s = new StressSample { Sec = sec };
                if (st.Kind == "gpu")
                {
                    // GPU jobs sample the GPU readings. CPU and RAM jobs both sample the CPU
                    // readings.
                    s.Temp = _hw.CurrentGpuTemp; s.Load = _hw.CurrentGpuLoad; s.Clock = _hw.CurrentGpuClockMhz; s.Power = _hw.CurrentGpuPowerW;
                }
                else
                {
                    s.Temp = _hw.CurrentCpuTemp; s.Load = _hw.CurrentCpuLoad; s.Clock = _hw.CurrentCpuClockGhz; s.Power = _hw.CurrentCpuPowerW;
                }
                lock (_lock)
                {
                    st.ElapsedSec = sec;
                    st.Samples.Add(s);
                }
                // The checks run in order: temperature, then duration, then FurMark exit. A
                // reading at or above the limit wins even on the final second.
                if (s.Temp >= st.TempLimit) { reason = "Quá nhiệt (≥ " + st.TempLimit + "°C)"; }
                else if (sec >= st.DurationSec) { reason = "Hoàn tất " + st.DurationSec + " giây"; }
                else if (run.FurMark != null && run.FurMark.HasExited) { reason = "FurMark đã đóng trước khi hết giờ"; }
            }
            FinishJob(st, run, reason);
        }

        /// <summary>
        /// Runs on the monitor thread. It stops the load, builds the summary and the CSV, and only
        /// then marks the job as not running.
        /// </summary>
        private void FinishJob(StressJobState st, JobRun run, string reason)
        {
            run.Stop = true;
            // Workers check Stop between chunks of work, so they normally end quickly. A worker
            // still alive after 10 s is left behind.
            foreach (Thread t in run.Workers) { t.Join(10000); }
            try { if (run.FurMark != null && !run.FurMark.HasExited) { run.FurMark.Kill(); } } catch { }
            // Asks the runtime to reclaim the test blocks released by the RAM worker.
            if (st.Kind == "ram") { GC.Collect(); }

            List<StressSample> samples;
            Dictionary<string, object> result;
            lock (_lock)
            {
                // The samples are copied so the CSV can be written outside the lock.
                samples = new List<StressSample>(st.Samples);
                double maxTemp = 0, sumTemp = 0, sumLoad = 0, sumClock = 0, maxPower = 0;
                foreach (StressSample s in samples)
                {
                    maxTemp = Math.Max(maxTemp, s.Temp);
                    maxPower = Math.Max(maxPower, s.Power);
                    sumTemp += s.Temp; sumLoad += s.Load; sumClock += s.Clock;
                }
                // With no samples, count is 1, so every average comes out 0 instead of dividing by
                // zero.
                int count = Math.Max(1, samples.Count);
                result = new Dictionary<string, object> {
                    { "reason", reason }, { "durationSec", st.ElapsedSec },
                    { "maxTemp", maxTemp }, { "avgTemp", Math.Round(sumTemp / count, 1) },
                    { "avgLoad", Math.Round(sumLoad / count, 1) }, { "avgClock", Math.Round(sumClock / count, 2) },
                    { "maxPower", maxPower }
                };
                if (st.Kind == "ram")
                {
                    result["ramPasses"] = st.RamPasses;
                    result["ramScannedGb"] = Math.Round(st.RamScannedGb, 2);
                    result["ramBitErrors"] = st.RamBitErrors;
                }
            }

            // Stays empty unless the file was fully written.
            string csvPath = "";
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stress_logs");
                Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder("sec,temp,load,clock,power\r\n");
                foreach (StressSample s in samples)
                {
                    // Invariant culture keeps the decimal point as ".", so values never contain a
                    // comma that would break the CSV columns.
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", s.Sec, s.Temp, s.Load, s.Clock, s.Power));
                }
                // The name is the job kind plus the run's start time to the second, for example
                // cpu_20240101_093000.csv.
                string path = Path.Combine(dir, st.Kind + "_" + st.StartedAt.ToString("yyyyMMdd_HHmmss") + ".csv");
                File.WriteAllText(path, sb.ToString());
                csvPath = path;
            }
            catch { }

            // Running is cleared and the _runs entry removed last, so a new StartJob cannot begin
            // before LastResult is in place.
            lock (_lock)
            {
                st.LastResult = result;
                st.LastCsvPath = csvPath;
                st.Running = false;
                _runs.Remove(st.Kind);
            }
        }

        /// <summary>
        /// Each thread runs a xorshift loop that keeps a core busy. Stop is checked only after each
        /// batch of 200000 steps.
        /// </summary>
        private static void CpuWorker(JobRun run, bool heavy)
        {
            ulong x = 88172645463325252UL;
            double d = 1.0;
            while (!run.Stop)
            {
                for (int i = 0; i < 200000; i++)
                {
                    x ^= x << 13; x ^= x >> 7; x ^= x << 17;
                    if (heavy) { d = Math.Sqrt(d + (x & 1023)) + Math.Sin(d); }
                }
            }
            // Writes the loop's values into Sink after the loop exits.
            run.Sink = x + d;
        }

        /// <summary>
        /// First allocates mb megabytes in blocks of up to 64 MB, then keeps doing passes over all
        /// six patterns until Stop is set. Each pattern is written to every block and then read
        /// back.
        /// </summary>
        private void RamWorker(StressJobState st, JobRun run, long mb)
        {
            List<ulong[]> blocks = new List<ulong[]>();
            long done = 0;
            try
            {
                while (done < mb && !run.Stop)
                {
                    // For example, mb = 200 gives blocks of 64, 64, 64 and 8 MB. A 64 MB block is
                    // 8388608 ulongs.
                    long take = Math.Min(64, mb - done);
                    blocks.Add(new ulong[take * 1048576 / 8]);
                    done += take;
                    lock (_lock) { st.RamAllocatedMb = done; }
                }
            }
            catch (OutOfMemoryException) { }

            // The index p matches PatternWord for 0 to 3. Patterns 4 and 5 are computed per word
            // in the write and verify loops.
            string[] names = { "0x00", "0xFF", "0xAA", "0x55", "Walking 1", "Địa chỉ" };
            while (!run.Stop)
            {
                for (int p = 0; p < names.Length && !run.Stop; p++)
                {
                    lock (_lock) { st.RamCurrentPattern = names[p]; }
                    Stopwatch sw = Stopwatch.StartNew();
                    ulong c = PatternWord(p);
                    long index = 0;
                    foreach (ulong[] b in blocks)
                    {
                        if (run.Stop) { break; }
                        // Pattern 4 sets one bit, picked by the word index mod 64; word 70, for
                        // example, gets bit 6. Pattern 5 stores the word's byte offset across all
                        // blocks; word 3, for example, holds 24.
                        for (int i = 0; i < b.Length; i++) { b[i] = p == 4 ? 1UL << (int)((index + i) & 63) : (p == 5 ? (ulong)(index + i) * 8 : c); }
                        index += b.Length;
                    }
                    long errors = 0;
                    long words = 0;
                    foreach (ulong[] b in blocks)
                    {
                        if (run.Stop) { break; }
                        for (int i = 0; i < b.Length; i++)
                        {
                            // Rebuilds the expected word the same way as the write loop. XOR
                            // leaves only the bits that differ, and PopCount adds them up.
                            ulong x = b[i] ^ (p == 4 ? 1UL << (int)((words + i) & 63) : (p == 5 ? (ulong)(words + i) * 8 : c));
                            if (x != 0) { errors += PopCount(x); }
                        }
                        words += b.Length;
                    }
                    // The 1 ms floor keeps the speed finite when a pass over tiny blocks takes
                    // almost no time.
                    double secs = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    lock (_lock)
                    {
                        st.RamBitErrors += errors;
                        // Counts only the words that were read back, not the words written.
                        st.RamScannedGb += words * 8 / 1073741824.0;
                        // Counts bytes both written and read. For example, 1024 MB of blocks
                        // (134217728 words each way) in 2 s gives 2048 MB / 2 s = 1024 MB/s.
                        st.RamSpeedMBps = Math.Round((index + words) * 8 / 1048576.0 / secs, 1);
                        // A pass counts only when the last pattern finished without a stop
                        // request.
                        if (p == names.Length - 1 && !run.Stop) { st.RamPasses++; }
                    }
                }
            }
        }

        /// <summary>The word of fixed pattern p (0x00, 0xFF, 0xAA, 0x55); patterns 4 (walking ones) and 5 (own byte address) depend on the word index instead.</summary>
        private static ulong PatternWord(int p)
        {
            switch (p)
            {
                case 1: return ulong.MaxValue;
                case 2: return 0xAAAAAAAAAAAAAAAAUL;
                case 3: return 0x5555555555555555UL;
                default: return 0UL;
            }
        }

        /// <summary>
        /// Counts set bits by adding neighbouring bit fields in parallel, then summing the eight
        /// byte counts with the final multiply. For example, 0xFF gives 8.
        /// </summary>
        private static int PopCount(ulong v)
        {
            v = v - ((v >> 1) & 0x5555555555555555UL);
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            v = (v + (v >> 4)) & 0x0F0F0F0F0F0F0F0FUL;
            return (int)((v * 0x0101010101010101UL) >> 56);
        }

        /// <summary>
        /// Any preset not listed, including a null one, gives 1920×1080.
        /// </summary>
        private static void PresetSize(string preset, out int w, out int h)
        {
            switch (preset)
            {
                case "720p": w = 1280; h = 720; break;
                case "1440p": w = 2560; h = 1440; break;
                case "4k": w = 3840; h = 2160; break;
                default: w = 1920; h = 1080; break;
            }
        }

        private static string PortableFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FurMark");
        }

        /// <summary>
        /// FurMark 2 (the command-line furmark.exe that takes the switches StartJob passes) from its
        /// install folder or the portable folder, or "". FurMark 1 takes other switches and is not looked for.
        /// </summary>
        private static string DetectFurMark()
        {
            // The installed copy is preferred. A failure to read the folder path falls through to
            // the portable search.
            try
            {
                string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Geeks3D", "FurMark2_x64", "furmark.exe");
                if (File.Exists(installed)) { return installed; }
            }
            catch { }
            return FindPortableFurMark();
        }

        /// <summary>
        /// Returns the first furmark.exe found anywhere under PortableFolder, or "" when the folder
        /// is missing or the search throws.
        /// </summary>
        private static string FindPortableFurMark()
        {
            try
            {
                if (Directory.Exists(PortableFolder()))
                {
                    string[] found = Directory.GetFiles(PortableFolder(), "furmark.exe", SearchOption.AllDirectories);
                    if (found.Length > 0) { return found[0]; }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Downloads the archive beside the exe, then extracts each file into PortableFolder,
        /// keeping its folder path and overwriting any existing file. The path it returns comes
        /// from the same search DetectFurMark uses.
        /// </summary>
        public static Dictionary<string, object> DownloadFurMarkPortable()
        {
            string dir = PortableFolder();
            string zipPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FurMark_portable.zip");
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ZentaTo/1.0";
                    wc.DownloadFile(FurMarkPortableUrl, zipPath);
                }
                Directory.CreateDirectory(dir);
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Entries with an empty Name are directories. Their folders are created
                        // when their files are extracted.
                        if (string.IsNullOrEmpty(entry.Name)) { continue; }
                        string target = Path.Combine(dir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                // A zip that cannot be deleted does not make the download fail.
                try { File.Delete(zipPath); } catch { }
                string exe = FindPortableFurMark();
                if (exe == "") { return new Dictionary<string, object> { { "ok", false }, { "message", "Đã giải nén nhưng không thấy furmark.exe." }, { "path", "" } }; }
                return new Dictionary<string, object> { { "ok", true }, { "message", "Đã tải FurMark portable." }, { "path", exe } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "ok", false }, { "message", "Không tải được FurMark: " + ex.Message }, { "path", "" } };
            }
        }

        /// <summary>
        /// Copies the ids under the lock because StopJob takes that lock itself, and FinishJob
        /// removes entries from _runs.
        /// </summary>
        public void Dispose()
        {
            List<string> ids;
            lock (_lock) { ids = new List<string>(_runs.Keys); }
            foreach (string id in ids) { StopJob(id, "Đóng ứng dụng"); }
        }
    }
}
