// SKELETON: to be written for real (issue 3).
using System;
using System.Collections.Generic;

namespace ZentaTo
{
    public class RamSlotDetail
    {
        public string Locator = "", Bank = "", FormFactorName = "", MemoryTypeName = "", Manufacturer = "", PartNumber = "", SerialNumber = "";
        public bool Populated, IsOnboard;
        public double SizeGB;
        public int SpeedMTs, ConfiguredSpeedMTs;
    }

    public class RamSummary
    {
        public double TotalGB, MaxBoardGB, OnboardGB, RemovableGB;
        public int TotalSlots, UsedSlots, EmptySlots, ActiveSpeedMTs;
        public string ChannelMode = "", MemoryGeneration = "";
        public List<RamSlotDetail> Slots = new List<RamSlotDetail>();
    }

    public class BatteryDetail
    {
        public bool HasBattery, IsCharging, IsDischarging, AcOnline;
        public long DesignCapacityMwh, FullChargeCapacityMwh, CurrentCapacityMwh;
        public double HealthPct, ChargePct, VoltageV, RateWatts;
        public int CycleCount;
        public string Chemistry, Manufacturer, DeviceName, SerialNumber, StatusText;
    }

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
        public static ulong ToULong(object o) { return 0; }
        public static RamSummary ReadRamFromSmbiosAndWmi() { return new RamSummary(); }
        public static BatteryDetail ReadBattery() { return new BatteryDetail(); }
        public static List<DisplayDetail> ReadDisplays() { return new List<DisplayDetail>(); }
    }
}
