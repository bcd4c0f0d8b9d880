// SKELETON: to be written for real (issue 4).
using System;
using System.Collections.Generic;

namespace ZentaTo
{
    public class StressService : IDisposable
    {
        public StressService(HardwareService hw) { }
        public Dictionary<string, object> GetAllState() { return new Dictionary<string, object>(); }
        public Dictionary<string, object> StartJob(string id, Dictionary<string, string> options) { return new Dictionary<string, object>(); }
        public Dictionary<string, object> StopJob(string id, string why) { return new Dictionary<string, object>(); }
        public static Dictionary<string, object> DownloadFurMarkPortable() { return new Dictionary<string, object>(); }
        public void Dispose() { }
    }
}
