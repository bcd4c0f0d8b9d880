/*
 * Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which no package registry
 * serves here. A sensor library reads devices through kernel drivers, so this plain stand-in only
 * carries the types and members the program calls: Open finds no hardware, and the program's own
 * fallbacks (performance counters, ACPI, estimates) supply the live readings.
 */
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }

    public enum SensorType { Voltage, Power, Clock, Temperature, Load, Fan, SmallData }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }

        /// <summary>Devices found by Open; this stand-in has no device access, so the list stays empty.</summary>
        public IList<IHardware> Hardware { get { return _hardware.AsReadOnly(); } }

        public void Open() { _hardware.Clear(); }

        public void Close() { _hardware.Clear(); }
    }
}
