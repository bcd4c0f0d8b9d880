/*
 * Low-level readers behind the RAM, battery and display parts of the hardware specs. RAM comes
 * from the raw SMBIOS table (type 16 arrays, type 17 slots, empty ones included), with WMI
 * Win32_PhysicalMemory / Win32_PhysicalMemoryArray where SMBIOS gives nothing. The battery comes
 * from the root\WMI battery classes and Win32_Battery. Displays come from user32 (current and
 * supported modes), the monitor EDID in the registry and the WMI connection type. Every reader
 * swallows its own failures and leaves defaults, so on a machine without these sources the
 * results are simply empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZentaTo
{
    /// <summary>One SMBIOS type 17 entry (or one WMI module); empty slots have Populated false.</summary>
    public class RamSlotDetail
    {
        public string Locator = "", Bank = "", FormFactorName = "", MemoryTypeName = "", Manufacturer = "", PartNumber = "", SerialNumber = "";
        public bool Populated, IsOnboard;
        public double SizeGB;
        public int SpeedMTs, ConfiguredSpeedMTs;
    }

    /// <summary>
    /// Slot list and the totals derived from it. ChannelMode is "Single Channel" when the
    /// populated slots sit on one channel, "Dual Channel" when on two or more, empty with no slots.
    /// </summary>
    public class RamSummary
    {
        public double TotalGB, MaxBoardGB, OnboardGB, RemovableGB;
        public int TotalSlots, UsedSlots, EmptySlots, ActiveSpeedMTs;
        public string ChannelMode = "", MemoryGeneration = "";
        public List<RamSlotDetail> Slots = new List<RamSlotDetail>();
    }

    /// <summary>Capacities in mWh; HealthPct is full ÷ design × 100 and stays 0 when either is unknown.</summary>
    public class BatteryDetail
    {
        public bool HasBattery, IsCharging, IsDischarging, AcOnline;
        public long DesignCapacityMwh, FullChargeCapacityMwh, CurrentCapacityMwh;
        public double HealthPct, ChargePct, VoltageV, RateWatts;
        public int CycleCount;
        public string Chemistry, Manufacturer, DeviceName, SerialNumber, StatusText;
    }

    /// <summary>
    /// One attached display. DeviceName is the GDI name (\\.\DISPLAY1); SupportedModes holds
    /// distinct modes as dictionaries with keys "w", "h" and "hz".
    /// </summary>
    public class DisplayDetail
    {
        public string DeviceName = "", FriendlyName = "", EdidCode = "", Manufacturer = "", PanelYearWeek = "";
        public bool IsPrimary, IsInternal;
        public int CurrentWidth, CurrentHeight, CurrentHz, MaxWidth, MaxHeight, MaxHz, MaxHzAtNative, BitDepth, ScalePct, MaxTouchPoints;
        public double DiagonalInches, Ppi;
        public List<Dictionary<string, object>> SupportedModes = new List<Dictionary<string, object>>();
    }

    public static class LowLevelHardware
    {
        /// <summary>'RSMB' provider signature for GetSystemFirmwareTable.</summary>
        private const uint RSMB = 0x52534D42;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        /// <summary>The display variant of DEVMODEW (220 bytes); dmSize must hold the struct size before a call. ToolsService uses it too.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        /// <summary>Windows 10 1607+; the per-monitor context makes GetDpiForMonitor answer each monitor's own DPI.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        private const int SM_MAXIMUMTOUCHES = 95;
        private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;
        private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4, DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8;

        /// <summary>SMBIOS memory device form factors (type 17 offset 0x0E), indexed by code.</summary>
        private static readonly string[] SmbiosFormFactors = { "", "Khác", "Không rõ", "SIMM", "SIP", "Chip", "DIP", "ZIP", "Proprietary Card", "DIMM", "TSOP", "Row of chips", "RIMM", "SODIMM", "SRIMM", "FB-DIMM", "Die", "CAMM" };

        /// <summary>Win32_PhysicalMemory.FormFactor names, indexed by code (a different list from SMBIOS).</summary>
        private static readonly string[] WmiFormFactors = { "Không rõ", "Khác", "SIP", "DIP", "ZIP", "SOJ", "Proprietary", "SIMM", "DIMM", "TSOP", "PGA", "RIMM", "SODIMM", "SRIMM", "SMD", "SSMP", "QFP", "TQFP", "SOIC", "LCC", "PLCC", "BGA", "FPBGA", "LGA" };

        /// <summary>SMBIOS memory types (type 17 offset 0x12, also Win32_PhysicalMemory.SMBIOSMemoryType), indexed by code.</summary>
        private static readonly string[] MemoryTypes = ("|Khác|Không rõ|DRAM|EDRAM|VRAM|SRAM|RAM|ROM|FLASH|EEPROM|FEPROM|EPROM|CDRAM|3DRAM|SDRAM|SGRAM|RDRAM|DDR|DDR2|DDR2 FB-DIMM|||" +
            "|DDR3|FBD2|DDR4|LPDDR|LPDDR2|LPDDR3|LPDDR4|NVDIMM|HBM|HBM2|DDR5|LPDDR5|HBM3").Split('|');

        /// <summary>
        /// WMI numbers (any signed or unsigned integer type, or a numeric string) as ulong. Null,
        /// negative or unconvertible values give 0.
        /// </summary>
        public static ulong ToULong(object o)
        {
            try { return o == null ? 0 : Convert.ToUInt64(o, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static string Str(object o) { return o == null ? "" : Convert.ToString(o).Trim(); }

        /// <summary>Runs a WQL query (scope null means root\cimv2) and hands each result to the callback; failures are swallowed.</summary>
        private static void ForEachWmi(string scope, string wql, Action<ManagementBaseObject> each)
        {
            try
            {
                using (var s = scope == null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql))
                using (var res = s.Get())
                    foreach (ManagementBaseObject o in res) each(o);
            }
            catch { }
        }

        // ===================== RAM =====================

        /// <summary>
        /// SMBIOS first; WMI modules only when SMBIOS lists no slot, and the WMI array only when
        /// SMBIOS gives no maximum capacity.
        /// </summary>
        public static RamSummary ReadRamFromSmbiosAndWmi()
        {
            var r = new RamSummary();
            try
            {
                uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
                var buf = new byte[size];
                if (size > 0 && GetSystemFirmwareTable(RSMB, 0, buf, size) == size) r = ParseSmbiosRam(buf);
            }
            catch { }

            if (r.Slots.Count == 0)
            {
                ForEachWmi(null, "SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, SerialNumber, FormFactor, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory", o =>
                {
                    int ff = (int)ToULong(o["FormFactor"]);
                    int mt = (int)ToULong(o["SMBIOSMemoryType"]);
                    if (mt == 0) mt = (int)ToULong(o["MemoryType"]);
                    r.Slots.Add(new RamSlotDetail
                    {
                        Locator = Str(o["DeviceLocator"]), Bank = Str(o["BankLabel"]), Populated = true,
                        // TSOP, SMD, BGA and FPBGA packages are soldered to the board.
                        IsOnboard = ff == 9 || ff == 14 || ff == 21 || ff == 22,
                        FormFactorName = ff < WmiFormFactors.Length ? WmiFormFactors[ff] : "Không rõ",
                        MemoryTypeName = mt < MemoryTypes.Length ? MemoryTypes[mt] : "Không rõ",
                        SizeGB = Math.Round(ToULong(o["Capacity"]) / (1024.0 * 1024 * 1024), 2),
                        SpeedMTs = (int)ToULong(o["Speed"]), ConfiguredSpeedMTs = (int)ToULong(o["ConfiguredClockSpeed"]),
                        Manufacturer = Str(o["Manufacturer"]), PartNumber = Str(o["PartNumber"]), SerialNumber = Str(o["SerialNumber"])
                    });
                });
            }
            if (r.MaxBoardGB <= 0)
            {
                ForEachWmi(null, "SELECT MaxCapacity, MaxCapacityEx, MemoryDevices, Use FROM Win32_PhysicalMemoryArray", o =>
                {
                    if (ToULong(o["Use"]) != 3) return; // 3 = system memory
                    ulong kb = ToULong(o["MaxCapacityEx"]);
                    if (kb == 0) kb = ToULong(o["MaxCapacity"]);
                    r.MaxBoardGB += Math.Round(kb / (1024.0 * 1024), 1);
                    r.TotalSlots = Math.Max(r.TotalSlots, (int)ToULong(o["MemoryDevices"]));
                });
            }
            FillTotals(r);
            return r;
        }

        /// <summary>
        /// Parses the buffer GetSystemFirmwareTable('RSMB') returns: an 8-byte RawSMBIOSData header
        /// (calling method, major, minor, DMI revision, then the table length as a little-endian
        /// DWORD) followed by the structure table. Type 16 arrays used as system memory give the
        /// maximum capacity and slot count; every type 17 entry becomes a slot. Totals are filled.
        /// </summary>
        internal static RamSummary ParseSmbiosRam(byte[] raw)
        {
            var r = new RamSummary();
            int end = Math.Min(raw.Length, 8 + (int)BitConverter.ToUInt32(raw, 4));
            int i = 8;
            while (i + 4 <= end)
            {
                int type = raw[i], len = raw[i + 1];
                if (len < 4 || i + len > end) break;

                // The formatted area is followed by numbered strings, the set ending with a double NUL.
                var strs = new List<string>();
                int j = i + len;
                while (j < end && raw[j] != 0)
                {
                    int k = j;
                    while (k < end && raw[k] != 0) k++;
                    strs.Add(Encoding.ASCII.GetString(raw, j, k - j).Trim());
                    j = k + 1;
                }
                int next = strs.Count == 0 ? j + 2 : j + 1;

                int at = i;
                Func<int, int> b = off => off < len ? raw[at + off] : 0;
                Func<int, int> w = off => off + 1 < len ? BitConverter.ToUInt16(raw, at + off) : 0;
                Func<int, uint> dw = off => off + 3 < len ? BitConverter.ToUInt32(raw, at + off) : 0;
                Func<int, string> s = off => { int n = b(off); return n > 0 && n <= strs.Count ? strs[n - 1] : ""; };

                if (type == 16 && b(0x05) == 3)
                {
                    // Maximum capacity in KB; 0x80000000 points to the extended capacity in bytes.
                    uint kb = dw(0x07);
                    double gb = kb == 0x80000000 ? (len > 0x16 ? BitConverter.ToUInt64(raw, at + 0x0F) / (1024.0 * 1024 * 1024) : 0) : kb / (1024.0 * 1024);
                    r.MaxBoardGB += Math.Round(gb, 1);
                    r.TotalSlots += w(0x0D);
                }
                else if (type == 17)
                {
                    // Size: 0 = empty, 0xFFFF = unknown, 0x7FFF = see extended size (MB); bit 15 set means KB.
                    int size = w(0x0C);
                    double mb = size == 0x7FFF ? (dw(0x1C) & 0x7FFFFFFF) : (size & 0x8000) != 0 ? (size & 0x7FFF) / 1024.0 : size;
                    int ff = b(0x0E), mt = b(0x12);
                    int speed = w(0x15), cfg = w(0x20);
                    if (speed == 0xFFFF) speed = (int)dw(0x54);
                    if (cfg == 0xFFFF) cfg = (int)dw(0x58);
                    r.Slots.Add(new RamSlotDetail
                    {
                        Locator = s(0x10), Bank = s(0x11), Populated = size != 0 && size != 0xFFFF,
                        // Chip, TSOP, Row of chips and Die are soldered on the board.
                        IsOnboard = ff == 0x05 || ff == 0x0A || ff == 0x0B || ff == 0x10,
                        FormFactorName = ff < SmbiosFormFactors.Length ? SmbiosFormFactors[ff] : "Không rõ",
                        MemoryTypeName = mt < MemoryTypes.Length ? MemoryTypes[mt] : "Không rõ",
                        SizeGB = size == 0xFFFF ? 0 : Math.Round(mb / 1024.0, 2),
                        SpeedMTs = speed, ConfiguredSpeedMTs = cfg,
                        Manufacturer = s(0x17), SerialNumber = s(0x18), PartNumber = s(0x1A)
                    });
                }
                else if (type == 127) break;
                i = next;
            }
            FillTotals(r);
            return r;
        }

        /// <summary>Derives counts, sizes, generation, running speed and channel mode from the slot list.</summary>
        private static void FillTotals(RamSummary r)
        {
            var used = r.Slots.Where(x => x.Populated).ToList();
            r.TotalSlots = Math.Max(r.TotalSlots, r.Slots.Count);
            r.UsedSlots = used.Count;
            r.EmptySlots = r.TotalSlots - r.UsedSlots;
            r.OnboardGB = Math.Round(used.Where(x => x.IsOnboard).Sum(x => x.SizeGB), 2);
            r.RemovableGB = Math.Round(used.Where(x => !x.IsOnboard).Sum(x => x.SizeGB), 2);
            r.TotalGB = Math.Round(r.OnboardGB + r.RemovableGB, 2);
            r.MemoryGeneration = used.Select(x => x.MemoryTypeName).FirstOrDefault(t => t != "") ?? "";
            // Memory runs at the slowest module's speed; the configured speed is preferred over the rated one.
            var speeds = used.Select(x => x.ConfiguredSpeedMTs > 0 ? x.ConfiguredSpeedMTs : x.SpeedMTs).Where(v => v > 0).ToList();
            r.ActiveSpeedMTs = speeds.Count > 0 ? speeds.Min() : 0;
            int channels = used.Select(ChannelKey).Distinct().Count();
            r.ChannelMode = channels == 0 ? "" : channels == 1 ? "Single Channel" : "Dual Channel";
        }

        /// <summary>
        /// The channel letter named in the locator or bank ("ChannelA-DIMM0", "P0 CHANNEL B",
        /// "DIMM_A1"), after the controller number where one is named ("Controller1-ChannelA-DIMM0"
        /// gives "1A"), otherwise the bank label (or locator) itself, e.g. "BANK 0" and "BANK 1".
        /// </summary>
        private static string ChannelKey(RamSlotDetail s)
        {
            string text = s.Locator + " " + s.Bank;
            var m = Regex.Match(text, @"channel\s*([a-h])\b|\bdimm[\s_-]?([a-h])\d", RegexOptions.IgnoreCase);
            if (m.Success) return (Regex.Match(text, @"controller\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value + m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant();
            return (s.Bank != "" ? s.Bank : s.Locator).ToUpperInvariant();
        }

        // ===================== PIN =====================

        /// <summary>
        /// Called every second by the poll. Win32_Battery decides whether a battery exists (and
        /// gives fallback values); the root\WMI classes then give capacities, rates and names,
        /// summed over all batteries. Without a battery, or when WMI is missing, only the
        /// "Không có pin" status is set.
        /// </summary>
        public static BatteryDetail ReadBattery()
        {
            var bat = new BatteryDetail { StatusText = "Không có pin" };
            ForEachWmi(null, "SELECT Name, Chemistry, BatteryStatus, EstimatedChargeRemaining, DesignCapacity, FullChargeCapacity FROM Win32_Battery", o =>
            {
                bat.HasBattery = true;
                bat.DeviceName = Str(o["Name"]);
                int chem = (int)ToULong(o["Chemistry"]);
                bat.Chemistry = new[] { "", "Khác", "Không rõ", "Chì-axit", "NiCd", "NiMH", "Li-ion", "Kẽm-khí", "Li-Polymer" }.ElementAtOrDefault(chem);
                // BatteryStatus: 1 discharging, 2 on AC, 3 full, 4/5 low/critical, 6–9 charging.
                // Over several batteries: any charging, any discharging, any on line power.
                int st = (int)ToULong(o["BatteryStatus"]);
                bat.IsCharging |= st >= 6 && st <= 9;
                bat.IsDischarging |= st == 1 || st == 4 || st == 5;
                bat.AcOnline |= st == 2 || st == 3 || bat.IsCharging;
                bat.ChargePct = ToULong(o["EstimatedChargeRemaining"]);
                bat.DesignCapacityMwh = (long)ToULong(o["DesignCapacity"]);
                bat.FullChargeCapacityMwh = (long)ToULong(o["FullChargeCapacity"]);
            });
            if (!bat.HasBattery) return bat;

            long design = 0, full = 0, remain = 0, rateMw = 0, mv = 0;
            int cycles = 0;
            bool statusSeen = false, charging = false, discharging = false, online = false;
            ForEachWmi(@"root\WMI", "SELECT DesignedCapacity, ManufactureName, DeviceName, SerialNumber, Chemistry FROM BatteryStaticData", o =>
            {
                design += (long)ToULong(o["DesignedCapacity"]);
                if (Str(o["ManufactureName"]) != "") bat.Manufacturer = Str(o["ManufactureName"]);
                if (Str(o["DeviceName"]) != "") bat.DeviceName = Str(o["DeviceName"]);
                if (Str(o["SerialNumber"]) != "") bat.SerialNumber = Str(o["SerialNumber"]);
                // Chemistry is four ASCII characters packed into a DWORD, e.g. "LION".
                string chem = Encoding.ASCII.GetString(BitConverter.GetBytes((uint)ToULong(o["Chemistry"]))).Trim('\0', ' ');
                if (chem != "") bat.Chemistry = chem;
            });
            ForEachWmi(@"root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", o => full += (long)ToULong(o["FullChargedCapacity"]));
            ForEachWmi(@"root\WMI", "SELECT RemainingCapacity, ChargeRate, DischargeRate, Voltage, Charging, Discharging, PowerOnline FROM BatteryStatus", o =>
            {
                remain += (long)ToULong(o["RemainingCapacity"]);
                mv = Math.Max(mv, (long)ToULong(o["Voltage"]));
                bool thisDischarging = Convert.ToBoolean(o["Discharging"]);
                statusSeen = true;
                charging |= Convert.ToBoolean(o["Charging"]);
                discharging |= thisDischarging;
                online |= Convert.ToBoolean(o["PowerOnline"]);
                // Rates are signed mW; an unknown rate is 0x80000000, which ToULong turns into 0.
                rateMw += (long)ToULong(thisDischarging ? o["DischargeRate"] : o["ChargeRate"]);
            });
            if (statusSeen) { bat.IsCharging = charging; bat.IsDischarging = discharging; bat.AcOnline = online; }
            ForEachWmi(@"root\WMI", "SELECT CycleCount FROM BatteryCycleCount", o => cycles += (int)ToULong(o["CycleCount"]));

            if (design > 0) bat.DesignCapacityMwh = design;
            if (full > 0) bat.FullChargeCapacityMwh = full;
            if (remain > 0) bat.CurrentCapacityMwh = remain;
            if (bat.DesignCapacityMwh > 0 && bat.FullChargeCapacityMwh > 0) bat.HealthPct = Math.Round(bat.FullChargeCapacityMwh * 100.0 / bat.DesignCapacityMwh, 1);
            if (remain > 0 && bat.FullChargeCapacityMwh > 0) bat.ChargePct = Math.Min(100.0, Math.Round(remain * 100.0 / bat.FullChargeCapacityMwh, 1));
            bat.RateWatts = Math.Round(rateMw / 1000.0, 2);
            bat.VoltageV = Math.Round(mv / 1000.0, 2);
            bat.CycleCount = cycles;
            bat.StatusText = bat.IsCharging ? "Đang sạc" : bat.IsDischarging ? "Đang xả pin" : "Đã sạc đầy / cắm sạc";
            return bat;
        }

        // ===================== MÀN HÌNH =====================

        /// <summary>
        /// Every adapter output attached to the desktop (mirroring drivers skipped), with its
        /// first monitor's EDID from the registry. Touch points go to the internal panel, or to
        /// the primary display when none is internal.
        /// </summary>
        public static List<DisplayDetail> ReadDisplays()
        {
            var list = new List<DisplayDetail>();
            try
            {
                var ad = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                for (uint i = 0; EnumDisplayDevices(null, i, ref ad, 0); i++)
                {
                    if ((ad.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0 || (ad.StateFlags & DISPLAY_DEVICE_MIRRORING_DRIVER) != 0) continue;
                    var d = new DisplayDetail { DeviceName = ad.DeviceName, FriendlyName = ad.DeviceString, IsPrimary = (ad.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0 };
                    ReadMonitor(ad.DeviceName, d);
                    ReadModes(d);
                    if (d.DiagonalInches > 0 && d.MaxWidth > 0)
                        d.Ppi = Math.Round(Math.Sqrt((double)d.MaxWidth * d.MaxWidth + (double)d.MaxHeight * d.MaxHeight) / d.DiagonalInches, 1);
                    list.Add(d);
                }
                int touch = GetSystemMetrics(SM_MAXIMUMTOUCHES);
                var touchTarget = list.FirstOrDefault(x => x.IsInternal) ?? list.FirstOrDefault(x => x.IsPrimary);
                if (touchTarget != null) touchTarget.MaxTouchPoints = touch;
            }
            catch { }
            return list;
        }

        /// <summary>
        /// The monitor's interface name (\\?\DISPLAY#DELA0B1#5&amp;…&amp;UID4353#{guid}) locates its
        /// registry EDID and its WmiMonitorConnectionParams instance. Output technologies
        /// 0x80000000 (internal), 6 (LVDS), 11 (embedded DisplayPort) and 13 (embedded UDI) mark
        /// the laptop panel.
        /// </summary>
        private static void ReadMonitor(string adapterName, DisplayDetail d)
        {
            try
            {
                var mon = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                if (!EnumDisplayDevices(adapterName, 0, ref mon, EDD_GET_DEVICE_INTERFACE_NAME)) return;
                if (!string.IsNullOrEmpty(mon.DeviceString)) d.FriendlyName = mon.DeviceString;
                string[] p = (mon.DeviceID ?? "").Split('#');
                if (p.Length < 3) return;
                string instance = @"DISPLAY\" + p[1] + @"\" + p[2];
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters"))
                {
                    var edid = k == null ? null : k.GetValue("EDID") as byte[];
                    if (edid != null) ParseEdid(edid, d);
                }
                ForEachWmi(@"root\WMI", "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams", o =>
                {
                    // Instance names carry a "_0" suffix after the device instance path.
                    if (!Str(o["InstanceName"]).StartsWith(instance + "_", StringComparison.OrdinalIgnoreCase)) return;
                    ulong tech = ToULong(o["VideoOutputTechnology"]);
                    d.IsInternal = tech == 0x80000000 || tech == 6 || tech == 11 || tech == 13;
                });
            }
            catch { }
        }

        /// <summary>
        /// Current mode, bit depth and scale, then every distinct width × height × Hz the driver
        /// lists. The largest resolution counts as native; MaxHzAtNative is its highest refresh.
        /// </summary>
        private static void ReadModes(DisplayDetail d)
        {
            try
            {
                var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                if (EnumDisplaySettings(d.DeviceName, -1, ref dm))
                {
                    d.CurrentWidth = dm.dmPelsWidth; d.CurrentHeight = dm.dmPelsHeight; d.CurrentHz = dm.dmDisplayFrequency;
                    // Bits per colour channel: the EDID value when it gave one, else 8 for 24/32-bit modes.
                    if (d.BitDepth == 0) d.BitDepth = Math.Min(8, dm.dmBitsPerPel / 3);
                    d.ScalePct = ReadScalePct(dm.dmPositionX, dm.dmPositionY);
                }
                var seen = new HashSet<string>();
                for (int m = 0; EnumDisplaySettings(d.DeviceName, m, ref dm); m++)
                {
                    int w = dm.dmPelsWidth, h = dm.dmPelsHeight, hz = dm.dmDisplayFrequency;
                    if (!seen.Add(w + "x" + h + "@" + hz)) continue;
                    d.SupportedModes.Add(new Dictionary<string, object> { { "w", w }, { "h", h }, { "hz", hz } });
                    if ((long)w * h > (long)d.MaxWidth * d.MaxHeight) { d.MaxWidth = w; d.MaxHeight = h; }
                    d.MaxHz = Math.Max(d.MaxHz, hz);
                }
                foreach (var mode in d.SupportedModes)
                    if ((int)mode["w"] == d.MaxWidth && (int)mode["h"] == d.MaxHeight) d.MaxHzAtNative = Math.Max(d.MaxHzAtNative, (int)mode["hz"]);
            }
            catch { }
        }

        /// <summary>
        /// The monitor's effective DPI as a percentage of 96, read in a per-monitor DPI context
        /// (the process itself is only system-aware); falls back to the system DPI.
        /// </summary>
        private static int ReadScalePct(int x, int y)
        {
            IntPtr old = IntPtr.Zero;
            try
            {
                old = SetThreadDpiAwarenessContext(new IntPtr(-3)); // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE
                IntPtr hmon = MonitorFromPoint(new POINT { X = x, Y = y }, 2); // MONITOR_DEFAULTTONEAREST
                uint dx, dy;
                if (GetDpiForMonitor(hmon, 0, out dx, out dy) == 0 && dx > 0) return (int)Math.Round(dx * 100 / 96.0);
            }
            catch { }
            finally { try { if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old); } catch { } }
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(g.DpiX * 100 / 96.0); } catch { return 0; }
        }

        /// <summary>
        /// Reads a 128-byte EDID base block into d: maker (3-letter PNP id from bytes 8–9), EdidCode
        /// (maker + product code from bytes 10–11, e.g. "DELA0B1"), PanelYearWeek (bytes 16–17),
        /// DiagonalInches (the first detailed timing's size in mm, else bytes 21–22 in cm), the
        /// monitor name descriptor (0xFC) as FriendlyName, and the EDID 1.4 bits per colour as
        /// BitDepth. Blocks without the EDID header are ignored.
        /// </summary>
        internal static void ParseEdid(byte[] e, DisplayDetail d)
        {
            if (e == null || e.Length < 128 || e[0] != 0 || e[1] != 0xFF || e[7] != 0) return;
            int id = (e[8] << 8) | e[9];
            d.Manufacturer = new string(new[] { (char)('@' + ((id >> 10) & 31)), (char)('@' + ((id >> 5) & 31)), (char)('@' + (id & 31)) });
            d.EdidCode = d.Manufacturer + ((e[11] << 8) | e[10]).ToString("X4");
            int year = 1990 + e[17];
            // Week 0 means unknown and 0xFF means byte 17 is a model year.
            d.PanelYearWeek = e[16] >= 1 && e[16] <= 54 ? "Tuần " + e[16] + "/" + year : year.ToString();

            double hmm = e[66] | ((e[68] & 0xF0) << 4), vmm = e[67] | ((e[68] & 0x0F) << 8);
            bool dtd = e[54] != 0 || e[55] != 0;
            if (!dtd || hmm == 0 || vmm == 0) { hmm = e[21] * 10.0; vmm = e[22] * 10.0; }
            if (hmm > 0 && vmm > 0) d.DiagonalInches = Math.Round(Math.Sqrt(hmm * hmm + vmm * vmm) / 25.4, 1);

            if ((e[20] & 0x80) != 0 && e[18] == 1 && e[19] >= 4)
            {
                int bpc = (e[20] >> 4) & 7;
                if (bpc >= 1 && bpc <= 6) d.BitDepth = 4 + 2 * bpc;
            }
            for (int off = 54; off <= 108; off += 18)
            {
                if (e[off] != 0 || e[off + 1] != 0 || e[off + 3] != 0xFC) continue;
                string name = Encoding.ASCII.GetString(e, off + 5, 13);
                int nl = name.IndexOf('\n');
                name = (nl >= 0 ? name.Substring(0, nl) : name).Trim();
                if (name != "") d.FriendlyName = name;
            }
        }
    }
}
