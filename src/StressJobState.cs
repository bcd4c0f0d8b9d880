/*
 * A mutable record of one stress job's settings and live figures, held in public fields with
 * defaults, so any code holding the instance reads or changes it directly with no locking or
 * checks.
 */
using System;
using System.Collections.Generic;

namespace ZentaTo
{
    public class StressJobState
    {
        public string Kind;
        public bool Running;
        public int DurationSec = 300;
        public int Intensity = 1;
        public int TempLimit = 95;
        public string Preset = "1080p";
        /// <summary>
        /// Path strings start empty rather than null.
        /// </summary>
        public string CustomFurMarkPath = "";
        public bool UsingWebGlFallback;
        public int ElapsedSec;
        public DateTime StartedAt;

        // Sample history & CSV record
        public List<StressSample> Samples = new List<StressSample>();
        public string LastCsvPath = "";

        // RAM low-level test counters & metrics
        public long RamBitErrors;
        public double RamScannedGb;
        public double RamAllocatedMb;
        public double RamSpeedMBps;
        public int RamPasses;
        /// <summary>
        /// Starts as a dash so a display has text before any pattern is set.
        /// </summary>
        public string RamCurrentPattern = "—";

        // Caches & detected paths
        public Dictionary<string, object> LastResult;
        public string DetectedFurMarkPath = "";
    }
}
