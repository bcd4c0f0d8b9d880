/*
 * Stand-in for DiskInfoToolkit, which no package registry serves here. It carries only the types
 * and members the program calls. StorageManager enumerates this machine's real disks (on Linux
 * from /sys/block, leaving out loop, ram and zram devices): model, size, rotational flag and
 * NVMe. SMART needs raw device access, so Smart stays null. Every member is settable, so a
 * caller can hand the program storages of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiskInfoToolkit
{
    public enum BusType { Unknown, Usb, Sata, Virtual, Nvme }

    public enum TransferMode { Unknown, Sata300, Sata600 }

    public class ATAInfo
    {
        public TransferMode TransferMode { get; set; }
    }

    public class Partition
    {
        public char? DriveLetter { get; set; }
    }

    public class SmartAttributeInfo
    {
        public string Name { get; set; }
    }

    public class SmartAttribute
    {
        public byte ID { get; set; }
        public byte CurrentValue { get; set; }
        public byte WorstValue { get; set; }
        public byte Threshold { get; set; }
        public ulong RawValueULong { get; set; }
    }

    /// <summary>One row of the SMART table: the attribute's values and its descriptive info.</summary>
    public class SmartAttributeEntry
    {
        public SmartAttribute Attribute { get; set; } = new SmartAttribute();
        public SmartAttributeInfo Info { get; set; }
    }

    public class Smart
    {
        public ulong MeasuredPowerOnHours { get; set; }
        public ulong DetectedPowerOnHours { get; set; }
        public ulong PowerOnCount { get; set; }
        /// <summary>Host writes and reads in GB.</summary>
        public ulong? HostWrites { get; set; }
        public ulong? HostReads { get; set; }
        public int? Temperature { get; set; }
        public int? TemperatureWarning { get; set; }
        public int? TemperatureCritical { get; set; }
        public int? Life { get; set; }
        public List<SmartAttributeEntry> SmartAttributes { get; set; } = new List<SmartAttributeEntry>();
    }

    public class Storage
    {
        public int DriveNumber { get; set; }
        public string DeviceID { get; set; } = "";
        public string Model { get; set; } = "";
        public string Firmware { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public bool IsNVMe { get; set; }
        public bool IsSSD { get; set; }
        public BusType BusType { get; set; }
        public ATAInfo ATAInfo { get; set; }
        public ulong TotalSize { get; set; }
        public ulong? TotalFreeSize { get; set; }
        public bool IsTrimSupported { get; set; }
        public bool IsVolatileWriteCachePresent { get; set; }
        public Smart Smart { get; set; }
        public List<Partition> Partitions { get; set; } = new List<Partition>();

        /// <summary>Refreshes live data; without device access there is nothing to re-read.</summary>
        public void Update() { }
    }

    public static class StorageManager
    {
        public static List<Storage> Storages { get; set; } = new List<Storage>();

        /// <summary>Rescans the machine's disks into Storages.</summary>
        public static void ReloadStorages()
        {
            var found = new List<Storage>();
            const string root = "/sys/block";
            if (Directory.Exists(root))
            {
                var names = new List<string>(Directory.GetDirectories(root));
                names.Sort(StringComparer.Ordinal);
                foreach (string dir in names)
                {
                    string dev = Path.GetFileName(dir);
                    if (dev.StartsWith("loop") || dev.StartsWith("ram") || dev.StartsWith("zram")) continue;
                    bool nvme = dev.StartsWith("nvme");
                    bool rotational = ReadText(Path.Combine(dir, "queue/rotational")) == "1";
                    ulong sectors;
                    ulong.TryParse(ReadText(Path.Combine(dir, "size")), out sectors);
                    found.Add(new Storage
                    {
                        DriveNumber = found.Count,
                        DeviceID = "/dev/" + dev,
                        Model = ReadText(Path.Combine(dir, "device/model")),
                        Firmware = ReadText(Path.Combine(dir, "device/firmware_rev")),
                        SerialNumber = ReadText(Path.Combine(dir, "device/serial")),
                        IsNVMe = nvme,
                        IsSSD = nvme || !rotational,
                        BusType = nvme ? BusType.Nvme : (dev.StartsWith("sd") ? BusType.Sata : (dev.StartsWith("vd") ? BusType.Virtual : BusType.Unknown)),
                        TotalSize = sectors * 512UL
                    });
                }
            }
            Storages = found;
        }

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch { return ""; }
        }
    }
}
