// SKELETON: to be written for real (issue 5).
using System;
using System.Collections.Generic;

namespace ZentaTo
{
    public class ToolsService
    {
        public ToolsService(HardwareService hw, StressService stress) { }
        public Dictionary<string, object> GetToolsState() { return new Dictionary<string, object>(); }
        public Dictionary<string, object> ExecuteAction(string action, Dictionary<string, string> pars) { return new Dictionary<string, object>(); }
        public Dictionary<string, object> QueryHardwareTest(string name) { return new Dictionary<string, object>(); }
    }
}
