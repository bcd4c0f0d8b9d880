/*
 * Reads per-disk storage details from Windows and runs a short timed read/write test on a drive
 * letter. InspectPhysicalDrive is the entry point for a physical disk. It reads the global TRIM
 * registry value and, for NVMe disks, walks the device tree to find the PCIe link. It then opens
 * the raw disk and fills a DiskLowLevelExtras through a chain of DeviceIoControl queries, each of
 * which overwrites the defaults only when it succeeds. RunLiveDiskBenchmark is independent: it
 * writes and then reads a temporary file with unbuffered I/O from one aligned buffer, and returns
 * a DiskBenchResult. Each inspection step swallows its own exceptions, so a failed step leaves its
 * defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices; 
using Microsoft.Win32; 
using Microsoft.Win32.SafeHandles;
using System.IO; 
using System.Diagnostics; 

namespace ZentaTo
{
    /// <summary>
    /// Result of QueryNvmePcieLink; when Found is false, every other field keeps its empty or zero
    /// value.
    /// </summary>
    public class PcieLinkInfo
    {
        public bool Found;
        public string ControllerHwId = "";
        /// <summary>
        /// The raw current link speed value from the device property is used directly as the
        /// generation number.
        /// </summary>
        public int CurGen;
        /// <summary>
        /// Never below CurGen; it may be raised further by the model-name table.
        /// </summary>
        public int MaxGen;
        public int CurWidth;
        public int MaxWidth;
        public string FormattedCurrent = "";
        public string FormattedMax = "";
        /// <summary>
        /// Bandwidth for the current link (CurGen and CurWidth), not the maximum, rounded to two
        /// decimals.
        /// </summary>
        public double TheoreticalMaxGBs;
    }

    /// <summary>
    /// Defaults are what the caller sees for any query that fails or is skipped, for example when
    /// the raw disk cannot be opened.
    /// </summary>
    public class DiskLowLevelExtras
    {
        /// <summary>
        /// Stays 0 unless the disk was opened with read/write access, is not NVMe, is not an SSD,
        /// and reported a value in the accepted range.
        /// </summary>
        public int RotationRpm;
        public PcieLinkInfo Pcie = new PcieLinkInfo();
        public bool WriteCacheEnabled = true;
        public bool OsTrimEnabled = true;
        public bool Is4KAligned = true;
        /// <summary>
        /// A positive default, so the Win32_DiskPartition fallback in InspectPhysicalDrive runs
        /// only if this is set to zero or below.
        /// </summary>
        public long FirstPartitionOffsetBytes = 1048576;
        public string PartitionStyle = "GPT";
        public int LogicalSectorBytes = 512;
        public int PhysicalSectorBytes = 4096;
        /// <summary>
        /// Attribute id mapped to the second byte of its 12-byte entry; filled only for non-NVMe
        /// disks opened with read/write access.
        /// </summary>
        public Dictionary<byte, byte> AtaThresholds = new Dictionary<byte, byte>();
    }

    /// <summary>
    /// Speeds are in MiB/s and IOPS are operations per second; all numbers stay 0 for any phase
    /// that did not run.
    /// </summary>
    public class DiskBenchResult
    {
        public bool Ok;
        public string DriveLetter;
        public double SeqReadMBs;
        public double SeqWriteMBs;
        public double Rand4KReadMBs;
        public double Rand4KWriteMBs;
        public int Rand4KReadIops;
        public int Rand4KWriteIops;
        /// <summary>
        /// Local time of completion as HH:mm:ss, set only on success.
        /// </summary>
        public string TestedAt;
        /// <summary>
        /// Human-readable status or error text, set on both success and failure paths.
        /// </summary>
        public string Message;
    }

    /// <summary>
    /// Stateless helpers; the only shared state is the read-only property keys and constants.
    /// </summary>
    public static class StorageDeepInspector
    {
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_IDW(uint dnDevInst, IntPtr Buffer, int BufferLen, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_DevNode_PropertyW(uint dnDevInst, ref DEVPROPKEY PropertyKey, out uint PropertyType, IntPtr PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
            public DEVPROPKEY(Guid g, uint p) { fmtid = g; pid = p; }
        }

        /// <summary>
        /// The four PCI link property keys below share this format id and differ only in their
        /// property id.
        /// </summary>
        private static readonly Guid PciDevPropGuid = new Guid(0x3ab22e31, 0x8264, 0x4b4e, 0x9a, 0xf5, 0xa8, 0xd2, 0xd8, 0xe3, 0x3e, 0x62);
        private static DEVPROPKEY DEVPKEY_PciDevice_CurrentLinkSpeed = new DEVPROPKEY(PciDevPropGuid, 9);
        private static DEVPROPKEY DEVPKEY_PciDevice_CurrentLinkWidth = new DEVPROPKEY(PciDevPropGuid, 10);
        private static DEVPROPKEY DEVPKEY_PciDevice_MaxLinkSpeed = new DEVPROPKEY(PciDevPropGuid, 11);
        private static DEVPROPKEY DEVPKEY_PciDevice_MaxLinkWidth = new DEVPROPKEY(PciDevPropGuid, 12);

        /// <summary>
        /// Walks up to four ancestors from the disk's device node and stops at the first one whose
        /// ID starts with PCI\ and reports both a nonzero current speed and a nonzero width. A PCI
        /// ancestor that reports zeros is passed over and the walk continues. For example, a disk
        /// that reports speed 3, width 4, max 3 and x4, with a model in the gen-4 table, gives
        /// FormattedCurrent "PCIe 3.0 x4", FormattedMax "PCIe 4.0 x4" and 0.985*4 = 3.94 GB/s.
        /// </summary>
        public static PcieLinkInfo QueryNvmePcieLink(string diskPnpDeviceId, string modelName)
        {
            var info = new PcieLinkInfo();
            // Null or blank IDs return an empty result without calling into cfgmgr32.
            if (string.IsNullOrWhiteSpace(diskPnpDeviceId)) return info;
            try
            {
                uint devInst;
                int cr = CM_Locate_DevNodeW(out devInst, diskPnpDeviceId.Trim(), 0);
                if (cr == 0 && devInst != 0)
                {
                    uint curInst = devInst;
                    // curInst moves up one level per pass, so a node is never revisited; the walk
                    // ends early when CM_Get_Parent fails or returns no parent.
                    for (int i = 0; i < 4; i++)
                    {
                        uint parentInst;
                        int crParent = CM_Get_Parent(out parentInst, curInst, 0);
                        if (crParent != 0 || parentInst == 0) break;
                        curInst = parentInst;

                        string parentId = GetDevNodeId(curInst);
                        if (parentId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                        {
                            int curSpd = ReadDevNodeIntProp(curInst, ref DEVPKEY_PciDevice_CurrentLinkSpeed);
                            int maxSpd = ReadDevNodeIntProp(curInst, ref DEVPKEY_PciDevice_MaxLinkSpeed);
                            int curW = ReadDevNodeIntProp(curInst, ref DEVPKEY_PciDevice_CurrentLinkWidth);
                            int maxW = ReadDevNodeIntProp(curInst, ref DEVPKEY_PciDevice_MaxLinkWidth);

                            if (curSpd > 0 && curW > 0)
                            {
                                info.Found = true;
                                info.ControllerHwId = parentId;
                                info.CurGen = curSpd;
                                info.CurWidth = curW;
                                // Math.Max guards against a reported maximum that is missing (0)
                                // or below the current value.
                                info.MaxGen = Math.Max(curSpd, maxSpd);
                                info.MaxWidth = Math.Max(curW, maxW);

                                // The table only ever raises MaxGen; an unknown model returns 0,
                                // which leaves it unchanged.
                                int knownGen = InferKnownNvmeGenFromModel(modelName);
                                if (knownGen > info.MaxGen) info.MaxGen = knownGen;
                                // Any reported width below 4 is raised to 4 unless the model
                                // matches IsStandardX4Nvme's exclusions.
                                if (info.MaxWidth < 4 && IsStandardX4Nvme(modelName)) info.MaxWidth = 4;

                                info.FormattedCurrent = "PCIe " + info.CurGen + ".0 x" + info.CurWidth;
                                info.FormattedMax = "PCIe " + info.MaxGen + ".0 x" + info.MaxWidth;
                                info.TheoreticalMaxGBs = CalcPcieBandwidthGBs(info.CurGen, info.CurWidth);
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Buffer of 512 bytes holds the 256 UTF-16 characters passed as BufferLen; returns an
        /// empty string on failure, so the caller's StartsWith never sees null.
        /// </summary>
        private static string GetDevNodeId(uint devInst)
        {
            IntPtr buf = Marshal.AllocHGlobal(512);
            try
            {
                if (CM_Get_Device_IDW(devInst, buf, 256, 0) == 0)
                    return Marshal.PtrToStringUni(buf) ?? "";
            }
            finally { Marshal.FreeHGlobal(buf); }
            return "";
        }

        /// <summary>
        /// Interprets the returned value by its reported size: 1 byte, 2 bytes, or the first 4
        /// bytes for larger values. A size of 3, a failed call or a value too large for 16 bytes
        /// all yield 0, which callers treat as "not reported".
        /// </summary>
        private static int ReadDevNodeIntProp(uint devInst, ref DEVPROPKEY key)
        {
            IntPtr buf = Marshal.AllocHGlobal(16);
            try
            {
                uint type;
                uint size = 16;
                if (CM_Get_DevNode_PropertyW(devInst, ref key, out type, buf, ref size, 0) == 0 && size > 0)
                {
                    if (size == 1) return Marshal.ReadByte(buf);
                    if (size == 2) return Marshal.ReadInt16(buf);
                    if (size >= 4) return Marshal.ReadInt32(buf);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return 0;
        }

        /// <summary>
        /// Per-lane GB/s times the lane count, rounded to two places. For example, gen 4 with 4
        /// lanes gives 1.969*4 = 7.876, which rounds to 7.88. Generations above 5 use the gen-5
        /// rate; 0 or negative values use the gen-3 rate.
        /// </summary>
        private static double CalcPcieBandwidthGBs(int gen, int lanes)
        {
            double perLaneGBs;
            switch (gen)
            {
                case 1: perLaneGBs = 0.25; break;
                case 2: perLaneGBs = 0.50; break;
                case 3: perLaneGBs = 0.985; break;
                case 4: perLaneGBs = 1.969; break;
                case 5: perLaneGBs = 3.938; break;
                default: perLaneGBs = (gen >= 5 ? 3.938 : 0.985); break;
            }
            return Math.Round(perLaneGBs * lanes, 2);
        }

        /// <summary>
        /// Case-insensitive substring match on the model; the gen-5 list is checked first, so a
        /// model matching both lists reports 5. Null is treated as empty and returns 0.
        /// </summary>
        private static int InferKnownNvmeGenFromModel(string model)
        {
            string m = (model ?? "").ToUpperInvariant();
            if (m.Contains("T700") || m.Contains("T705") || m.Contains("9100 PRO") || m.Contains("MP700"))
                return 5;
            if (m.Contains("P3PSSD8") || m.Contains("P5PSSD8") || m.Contains("T500") || m.Contains("PM9A1") || m.Contains("PM9B1") ||
                m.Contains("980 PRO") || m.Contains("990 PRO") || m.Contains("990 EVO") || m.Contains("SN770") || m.Contains("SN850") ||
                m.Contains("SN580") || m.Contains("SN740") || m.Contains("KC3000") || m.Contains("SNV2S") || m.Contains("SNV3S") ||
                m.Contains("OM8PGP4") || m.Contains("PC801") || m.Contains("SHPP41") || m.Contains("S70 BLADE"))
                return 4;
            return 0;
        }

        /// <summary>
        /// Returns true for every model, including null or empty, except those containing one of
        /// the three listed substrings.
        /// </summary>
        private static bool IsStandardX4Nvme(string model)
        {
            string m = (model ?? "").ToUpperInvariant();
            if (m.Contains("BC711") || m.Contains("BG4") || m.Contains("BG5"))
                return false; 
            return true;
        }

        /// <summary>
        /// TRIM is reported on when DisableDeleteNotify is 0. Any nonzero value reports it off. A
        /// missing key or value, or a read error, reports it on.
        /// </summary>
        public static bool QueryOsGlobalTrimEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("DisableDeleteNotify");
                        if (val != null)
                        {
                            return Convert.ToInt32(val) == 0;
                        }
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Order matters only in that the raw-disk queries share one handle and run before the WMI
        /// partition fallback, which checks the offset they left behind.
        /// </summary>
        public static DiskLowLevelExtras InspectPhysicalDrive(int driveNumber, string pnpDeviceId, string model, bool isNvme, bool isSsd)
        {
            var ex = new DiskLowLevelExtras();
            ex.OsTrimEnabled = QueryOsGlobalTrimEnabled();

            if (isNvme)
            {
                ex.Pcie = QueryNvmePcieLink(pnpDeviceId, model);
            }

            string physPath = @"\\.\PhysicalDrive" + driveNumber;
            try
            {
                // Tries read/write access with read/write sharing on an existing device. Success
                // is recorded as isAdmin and is the only case where the SMART queries run.
                var h = CreateFile(physPath, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                bool isAdmin = !h.IsInvalid;
                if (h.IsInvalid)
                {
                    h = CreateFile(physPath, GENERIC_READ, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                }

                // The handle from whichever open attempt ran last is disposed here, whether or not
                // it is valid.
                using (h)
                {
                    if (!h.IsInvalid)
                    {
                        // Each query writes its own fields into ex and leaves them untouched on
                        // failure, so their order does not change the result.
                        QueryAlignmentSectorSize(h, ex);
                        QueryWriteCache(h, ex);
                        QueryPartitionLayoutAnd4KAlign(h, ex);

                        // SMART queries are skipped for NVMe disks; the rotation rate is read only
                        // for disks not flagged as SSD.
                        if (isAdmin && !isNvme)
                        {
                            ReadAtaSmartThresholds(h, driveNumber, ex.AtaThresholds);
                            if (!isSsd)
                            {
                                ex.RotationRpm = ReadAtaNominalRotationRate(h, driveNumber);
                            }
                        }
                    }
                }
            }
            catch { }

            if (ex.FirstPartitionOffsetBytes <= 0)
            {
                try
                {
                    // Takes the first partition with a positive starting offset. It updates the
                    // offset and alignment, and sets the style only when the type mentions GPT.
                    using (var searcher = new ManagementObjectSearcher("SELECT StartingOffset, Type FROM Win32_DiskPartition WHERE DiskIndex=" + driveNumber))
                    {
                        foreach (ManagementObject p in searcher.Get())
                        {
                            long off = (long)LowLevelHardware.ToULong(p["StartingOffset"]);
                            if (off > 0)
                            {
                                ex.FirstPartitionOffsetBytes = off;
                                if (off % 4096 != 0) ex.Is4KAligned = false;
                                string pType = Convert.ToString(p["Type"] ?? "");
                                if (pType.IndexOf("GPT", StringComparison.OrdinalIgnoreCase) >= 0)
                                    ex.PartitionStyle = "GPT";
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            return ex;
        }

        /// <summary>
        /// Sends a 12-byte query whose first int is the property id 6 and whose remaining bytes are
        /// zero. It then reads the 32-bit values at output offsets 16 and 20 into the logical and
        /// physical sector sizes, ignoring values below 512 so the 512/4096 defaults survive bad
        /// replies.
        /// </summary>
        private static void QueryAlignmentSectorSize(SafeFileHandle h, DiskLowLevelExtras ex)
        {
            IntPtr inBuf = Marshal.AllocHGlobal(12);
            IntPtr outBuf = Marshal.AllocHGlobal(64);
            try
            {
                // Zeroes the whole input buffer first, because AllocHGlobal memory is not cleared
                // and the trailing fields must be zero.
                for (int i = 0; i < 12; i++) Marshal.WriteByte(inBuf, i, 0);
                Marshal.WriteInt32(inBuf, 0, 6); 

                uint ret;
                bool ok = DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, inBuf, 12, outBuf, 64, out ret, IntPtr.Zero);
                // At least 24 bytes are needed so that both 4-byte fields at offsets 16 and 20
                // were written.
                if (ok && ret >= 24)
                {
                    int logicalBps = Marshal.ReadInt32(outBuf, 16);
                    int physicalBps = Marshal.ReadInt32(outBuf, 20);
                    if (logicalBps >= 512) ex.LogicalSectorBytes = logicalBps;
                    if (physicalBps >= 512) ex.PhysicalSectorBytes = physicalBps;
                }
            }
            catch { }
            finally
            {
                Marshal.FreeHGlobal(inBuf);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        /// <summary>
        /// Sets WriteCacheEnabled from whether the byte at output offset 2 is nonzero, and only
        /// when at least 12 bytes come back.
        /// </summary>
        private static void QueryWriteCache(SafeFileHandle h, DiskLowLevelExtras ex)
        {
            IntPtr outBuf = Marshal.AllocHGlobal(32);
            try
            {
                uint ret;
                bool ok = DeviceIoControl(h, IOCTL_DISK_GET_CACHE_INFORMATION, IntPtr.Zero, 0, outBuf, 32, out ret, IntPtr.Zero);
                if (ok && ret >= 12)
                {
                    byte writeCacheEn = Marshal.ReadByte(outBuf, 2);
                    ex.WriteCacheEnabled = (writeCacheEn != 0);
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(outBuf); }
        }

        /// <summary>
        /// Parses the layout as a 48-byte header (style at offset 0, count at offset 4) followed by
        /// 144-byte entries with the start at entry+8 and the length at entry+16. Style 1 maps to
        /// GPT, 0 to MBR, and anything else to RAW.
        /// </summary>
        private static void QueryPartitionLayoutAnd4KAlign(SafeFileHandle h, DiskLowLevelExtras ex)
        {
            IntPtr outBuf = Marshal.AllocHGlobal(4096);
            try
            {
                uint ret;
                bool ok = DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, IntPtr.Zero, 0, outBuf, 4096, out ret, IntPtr.Zero);
                if (ok && ret >= 48)
                {
                    int pStyle = Marshal.ReadInt32(outBuf, 0);
                    int pCount = Marshal.ReadInt32(outBuf, 4);

                    ex.PartitionStyle = (pStyle == 1) ? "GPT (UEFI)" : ((pStyle == 0) ? "MBR (Legacy)" : "RAW");

                    bool all4kAligned = true;
                    long firstPartOff = 0;

                    // Reads at most 16 entries; the offset check below also stops before any entry
                    // would run past the 4096-byte buffer.
                    int limit = Math.Min(pCount, 16);
                    for (int i = 0; i < limit; i++)
                    {
                        int entOff = 48 + (i * 144);
                        if (entOff + 36 > 4096) break;

                        long startOff = Marshal.ReadInt64(outBuf, entOff + 8);
                        long partLen = Marshal.ReadInt64(outBuf, entOff + 16);

                        // Entries with zero length or zero start are skipped and affect neither
                        // the first offset nor the alignment.
                        if (partLen > 0 && startOff > 0)
                        {
                            // On GPT disks, an entry starting exactly at byte 17408 is ignored for
                            // both the first offset and the alignment check.
                            if (pStyle == 1 && startOff == 17408) continue;
                            if (firstPartOff == 0) firstPartOff = startOff;
                            // For example, a start of 1048576 is aligned, but 32256 leaves
                            // remainder 3584 and marks the whole disk unaligned.
                            if (startOff % 4096 != 0) all4kAligned = false;
                        }
                    }

                    if (firstPartOff > 0) ex.FirstPartitionOffsetBytes = firstPartOff;
                    // With no counted partitions, Is4KAligned stays true and
                    // FirstPartitionOffsetBytes keeps its previous value.
                    ex.Is4KAligned = all4kAligned;
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(outBuf); }
        }

        /// <summary>
        /// Both buffers are zeroed so that unreturned bytes read as 0. The first input int is the
        /// 512-byte data size, and byte 12 carries the low byte of the drive number. Only the first
        /// 32 input bytes are passed to the call.
        /// </summary>
        private static void ReadAtaSmartThresholds(SafeFileHandle h, int driveNum, Dictionary<byte, byte> dict)
        {
            IntPtr inBuf = Marshal.AllocHGlobal(64);
            IntPtr outBuf = Marshal.AllocHGlobal(544);
            try
            {
                for (int i = 0; i < 64; i++) Marshal.WriteByte(inBuf, i, 0);
                for (int i = 0; i < 544; i++) Marshal.WriteByte(outBuf, i, 0);

                Marshal.WriteInt32(inBuf, 0, 512);
                Marshal.WriteByte(inBuf, 4, 0xD1); 
                Marshal.WriteByte(inBuf, 5, 0x01); 
                Marshal.WriteByte(inBuf, 6, 0x01); 
                Marshal.WriteByte(inBuf, 7, 0x4F); 
                Marshal.WriteByte(inBuf, 8, 0xC2); 
                Marshal.WriteByte(inBuf, 9, 0xA0); 
                Marshal.WriteByte(inBuf, 10, 0xB0); 
                Marshal.WriteByte(inBuf, 12, (byte)(driveNum & 0xFF));

                uint bRet;
                bool ok = DeviceIoControl(h, SMART_RCV_DRIVE_DATA, inBuf, 32, outBuf, 544, out bRet, IntPtr.Zero);
                // At least 380 bytes are required, which covers every attribute entry read below;
                // the last byte read is at 18+29*12+1 = 367.
                if (ok && bRet >= 380)
                {
                    // The attribute table starts 2 bytes into the 512-byte data block, which
                    // itself follows a 16-byte header.
                    int offsetAttr = 16 + 2;
                    for (int i = 0; i < 30; i++)
                    {
                        int ent = offsetAttr + (i * 12);
                        byte id = Marshal.ReadByte(outBuf, ent);
                        byte val = Marshal.ReadByte(outBuf, ent + 1);
                        // Ids 0 and 0xFF mark empty slots and are skipped; a repeated id keeps the
                        // value from its later entry.
                        if (id != 0 && id != 0xFF)
                            dict[id] = val;
                    }
                }
            }
            catch { }
            finally
            {
                Marshal.FreeHGlobal(inBuf);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        /// <summary>
        /// Uses the same buffer layout as ReadAtaSmartThresholds, with a different command byte
        /// set. It reads the 16-bit value at data offset 434 and returns it only when it lies
        /// between 3600 and 20000; any other value, or a failure, yields 0.
        /// </summary>
        private static int ReadAtaNominalRotationRate(SafeFileHandle h, int driveNum)
        {
            IntPtr inBuf = Marshal.AllocHGlobal(64);
            IntPtr outBuf = Marshal.AllocHGlobal(544);
            try
            {
                for (int i = 0; i < 64; i++) Marshal.WriteByte(inBuf, i, 0);
                for (int i = 0; i < 544; i++) Marshal.WriteByte(outBuf, i, 0);

                Marshal.WriteInt32(inBuf, 0, 512);
                Marshal.WriteByte(inBuf, 5, 0x01);
                Marshal.WriteByte(inBuf, 6, 0x01); 
                Marshal.WriteByte(inBuf, 9, 0xA0);   
                Marshal.WriteByte(inBuf, 10, 0xEC); 
                Marshal.WriteByte(inBuf, 12, (byte)(driveNum & 0xFF));

                uint bRet;
                bool ok = DeviceIoControl(h, SMART_RCV_DRIVE_DATA, inBuf, 32, outBuf, 544, out bRet, IntPtr.Zero);
                // 528 bytes means the 16-byte header plus the full 512-byte data block arrived, so
                // offset 450 is valid.
                if (ok && bRet >= 528)
                {
                    int offsetRpm = 16 + 434;
                    ushort rpm = (ushort)Marshal.ReadInt16(outBuf, offsetRpm);
                    if (rpm >= 3600 && rpm <= 20000)
                        return rpm;
                }
            }
            catch { }
            finally
            {
                Marshal.FreeHGlobal(inBuf);
                Marshal.FreeHGlobal(outBuf);
            }
            return 0;
        }

        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint IOCTL_DISK_GET_CACHE_INFORMATION = 0x000740D4;
        private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
        private const uint SMART_RCV_DRIVE_DATA = 0x0007C088;
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;
        private const uint GENERIC_READ = 0x80000000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

        /// <summary>
        /// Writes up to 192 MiB in 4 MiB unbuffered write-through chunks and times them. It then
        /// does up to 1200 random 4K writes, reopens the file and times sequential reads, then does
        /// up to 1600 random 4K reads. Each random phase is capped at roughly 900 ms.
        /// </summary>
        public static DiskBenchResult RunLiveDiskBenchmark(string driveLetter)
        {
            // Null becomes "C"; colons, spaces and slashes are trimmed, and only the first
            // character is kept, so "d:\" becomes "D".
            string d = (driveLetter ?? "C").Trim(new char[] { ':', ' ', '\\', '/' }).ToUpperInvariant();
            if (d.Length > 1) d = d.Substring(0, 1);
            string root = d + @":\";

            var result = new DiskBenchResult { DriveLetter = d + ":" };
            if (!Directory.Exists(root))
            {
                result.Ok = false;
                result.Message = "Ổ đĩa " + d + ": không tồn tại hoặc chưa gắn ký tự phân vùng.";
                return result;
            }

            var drive = new DriveInfo(root);
            long freeSpace = drive.AvailableFreeSpace;
            // Requires 350 MiB free, which covers the 192 MiB maximum file size.
            if (freeSpace < 350L * 1024 * 1024)
            {
                result.Ok = false;
                result.Message = "Ổ " + d + ": cần còn trống ít nhất 350 MB để tạo tệp đo tốc độ tạm thời.";
                return result;
            }

            string testDir = Path.Combine(root, "ZentaTo_TempBench");
            try
            {
                Directory.CreateDirectory(testDir);
            }
            catch
            {
                // When the folder cannot be created at the drive root, the user temp folder is
                // used, but only if it lies on the same drive; otherwise the test stops with a
                // message.
                testDir = Path.Combine(Path.GetTempPath(), "ZentaTo_TempBench");
                if (!testDir.StartsWith(d + ":", StringComparison.OrdinalIgnoreCase))
                {
                    result.Ok = false;
                    result.Message = "Cần chạy quyền Admin để ghi tệp đo tốc độ trực tiếp lên ổ " + d + ":";
                    return result;
                }
                Directory.CreateDirectory(testDir);
            }

            // A new GUID per run keeps the file name unique, so a leftover file from another run
            // is never overwritten or deleted here.
            string testFile = Path.Combine(testDir, "bench_" + Guid.NewGuid().ToString("N") + ".tmp");
            // Unbuffered I/O needs a sector-aligned buffer. The extra 4096 bytes let the address
            // be rounded up to the next 4096 boundary while still leaving 4 MiB. For example, a
            // raw address of 0x1234 becomes 0x2000.
            IntPtr allocPtr = Marshal.AllocHGlobal(4096 + 4096 * 1024);
            long rawAddr = allocPtr.ToInt64();
            long alignedAddr = (rawAddr + 4095) & ~4095L;
            IntPtr alignedBuf = new IntPtr(alignedAddr);

            // Xorshift32 with shifts 13, 17 and 5 fills 64 KiB of pseudo-random bytes, which are
            // then copied 64 times to fill the 4 MiB buffer.
            byte[] randomData = new byte[65536];
            uint seed = 2774181210u;
            for (int i = 0; i < randomData.Length; i++)
            {
                seed ^= seed << 13;
                seed ^= seed >> 17;
                seed ^= seed << 5;
                randomData[i] = (byte)(seed & 0xFF);
            }

            for (int i = 0; i < 4 * 1024 * 1024; i += randomData.Length)
            {
                Marshal.Copy(randomData, 0, IntPtr.Add(alignedBuf, i), randomData.Length);
            }

            try
            {
                // Opens the file for read and write with no sharing, creating it fresh, with the
                // write-through and no-buffering flags so the timings reflect the device rather
                // than the cache.
                using (SafeFileHandle handleW = CreateFile(testFile, 0xC0000000u, 0u, IntPtr.Zero, 2u, FILE_FLAG_WRITE_THROUGH | FILE_FLAG_NO_BUFFERING, IntPtr.Zero))
                {
                    if (handleW.IsInvalid)
                    {
                        throw new IOException("Không thể mở tệp đo trực tiếp (mã lỗi " + Marshal.GetLastWin32Error() + ").");
                    }

                    var swSeqW = Stopwatch.StartNew();
                    long totalWritten = 0;
                    // The loop stops at the first failed or zero-byte write, so totalWritten may
                    // be less than 48 chunks.
                    for (int i = 0; i < 48; i++)
                    {
                        uint wrote;
                        if (!WriteFile(handleW, alignedBuf, 4 * 1024 * 1024, out wrote, IntPtr.Zero) || wrote == 0)
                            break;
                        totalWritten += wrote;
                    }
                    swSeqW.Stop();
                    // The 0.005 s floor avoids division by zero. For example, 192 MiB in 0.8 s
                    // gives 240.0 MB/s.
                    result.SeqWriteMBs = Math.Round(totalWritten / (1024.0 * 1024.0) / Math.Max(0.005, swSeqW.Elapsed.TotalSeconds), 1);

                    var swRandW = Stopwatch.StartNew();
                    int randOps = 0;
                    uint rseed = 324508639;
                    int totalBlocks = (int)(totalWritten / 4096);
                    // The random-write phase is skipped when 16 or fewer 4K blocks were written,
                    // which leaves both random-write results at 0.
                    if (totalBlocks > 16)
                    {
                        for (int i = 0; i < 1200 && swRandW.ElapsedMilliseconds < 900; i++)
                        {
                            rseed ^= rseed << 13;
                            rseed ^= rseed >> 17;
                            rseed ^= rseed << 5;
                            // Offsets are whole 4K blocks inside the written range, so each write
                            // stays sector-aligned as unbuffered I/O requires. For example, 192
                            // MiB gives 49152 blocks.
                            long offset = (long)(rseed % (uint)totalBlocks) * 4096;
                            long newPos;
                            // Move method 0 seeks from the start of the file; the returned
                            // position and success flag are not checked.
                            SetFilePointerEx(handleW, offset, out newPos, 0u);

                            uint wrote;
                            if (!WriteFile(handleW, alignedBuf, 4096, out wrote, IntPtr.Zero) || wrote == 0)
                                break;
                            randOps++;
                        }
                    }
                    swRandW.Stop();
                    double secsW = Math.Max(0.005, swRandW.Elapsed.TotalSeconds);
                    // For example, 1200 writes in 0.5 s give 2400 IOPS and 1200*4096/1048576/0.5 =
                    // 9.38 MB/s.
                    result.Rand4KWriteIops = (int)Math.Round(randOps / secsW);
                    result.Rand4KWriteMBs = Math.Round((randOps * 4096.0) / (1024.0 * 1024.0) / secsW, 2);
                }

                // A fresh handle starts at offset 0, so the sequential reads cover the data just
                // written. When this open fails, the read results stay 0 and the run is still
                // reported as successful.
                using (SafeFileHandle handleR = CreateFile(testFile, GENERIC_READ, 1u, IntPtr.Zero, 3u, FILE_FLAG_NO_BUFFERING, IntPtr.Zero))
                {
                    if (!handleR.IsInvalid)
                    {
                        var swSeqR = Stopwatch.StartNew();
                        long totalRead = 0;
                        for (int i = 0; i < 48; i++)
                        {
                            uint read;
                            if (!ReadFile(handleR, alignedBuf, 4 * 1024 * 1024, out read, IntPtr.Zero) || read == 0)
                                break;
                            totalRead += read;
                        }
                        swSeqR.Stop();
                        result.SeqReadMBs = Math.Round(totalRead / (1024.0 * 1024.0) / Math.Max(0.005, swSeqR.Elapsed.TotalSeconds), 1);

                        var swRandR = Stopwatch.StartNew();
                        int randOpsR = 0;
                        uint rseed = 610839777;
                        // Taking at least 65536 bytes guarantees 16 blocks, so the modulo below is
                        // never by zero even if nothing was read.
                        int readBlocks = (int)(Math.Max(65536, totalRead) / 4096);
                        for (int i = 0; i < 1600 && swRandR.ElapsedMilliseconds < 900; i++)
                        {
                            rseed ^= rseed << 13;
                            rseed ^= rseed >> 17;
                            rseed ^= rseed << 5;
                            long offset = (long)(rseed % readBlocks) * 4096;
                            long newPos;
                            SetFilePointerEx(handleR, offset, out newPos, 0u);

                            uint read;
                            if (!ReadFile(handleR, alignedBuf, 4096, out read, IntPtr.Zero) || read == 0)
                                break;
                            randOpsR++;
                        }
                        swRandR.Stop();
                        double secsR = Math.Max(0.005, swRandR.Elapsed.TotalSeconds);
                        result.Rand4KReadIops = (int)Math.Round(randOpsR / secsR);
                        result.Rand4KReadMBs = Math.Round((randOpsR * 4096.0) / (1024.0 * 1024.0) / secsR, 2);
                    }
                }

                // Ok is reached only when no exception occurred in either phase; the message
                // reports the sequential read and write speeds.
                result.Ok = true;
                result.TestedAt = DateTime.Now.ToString("HH:mm:ss");
                result.Message = string.Format("Đo hoàn tất trên ổ {0} (Đọc {1:0} MB/s · Ghi {2:0} MB/s)", result.DriveLetter, result.SeqReadMBs, result.SeqWriteMBs);
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Message = "Lỗi đo tốc độ ổ " + d + ": " + ex.Message;
            }
            finally
            {
                // Frees the original allocation pointer; alignedBuf points inside it and must not
                // be freed on its own.
                Marshal.FreeHGlobal(allocPtr);
                try
                {
                    if (File.Exists(testFile)) File.Delete(testFile);
                }
                catch { }
                try
                {
                    // The folder is removed only when empty, so other contents left in it are
                    // kept.
                    if (Directory.Exists(testDir) && Directory.GetFileSystemEntries(testDir).Length == 0)
                        Directory.Delete(testDir);
                }
                catch { }
            }
            return result;
        }
    }
}
