/*
 * Backs the tools tab and the older hardware-test path. The tools state tells whether the app
 * has admin rights, whether the hardware reader is ready, and the BitLocker protection of each
 * volume read from WMI. Actions switch a display's resolution and refresh rate through user32
 * (rebuilding the static specs afterwards so the refresh-rate alert clears) and reopen the
 * sensor reader. A hardware-test query hands back the state of one stress job.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace ZentaTo
{
    /// <summary>
    /// Answers the tools tab's requests with ok/message maps. It reads job state through
    /// StressService and talks to the hardware through HardwareService.
    /// </summary>
    public class ToolsService
    {
        private readonly HardwareService _hw;
        private readonly StressService _stress;

        /// <summary>
        /// EnumDisplaySettings takes this value in place of a mode number to read the mode in use
        /// now.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int CDS_UPDATEREGISTRY = 0x01;
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        /// <summary>
        /// The DM_ flags tell ChangeDisplaySettingsEx which DEVMODE fields to apply.
        /// </summary>
        private const int DM_PELSWIDTH = 0x80000;
        private const int DM_PELSHEIGHT = 0x100000;
        private const int DM_DISPLAYFREQUENCY = 0x400000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string lpszDeviceName, ref LowLevelHardware.DEVMODE lpDevMode, IntPtr hwnd, int dwflags, IntPtr lParam);

        public ToolsService(HardwareService hw, StressService stress)
        {
            _hw = hw;
            _stress = stress;
        }

        /// <summary>
        /// The map's ok is always true. A BitLocker error shows only in bitlockerMessage.
        /// </summary>
        public Dictionary<string, object> GetToolsState()
        {
            var volumes = new List<Dictionary<string, object>>();
            string message = "";
            // The query runs only with admin rights. Without them, the list stays empty and the
            // message says why.
            if (!_hw.IsAdmin)
            {
                message = "Cần quyền Admin để đọc trạng thái BitLocker.";
            }
            else
            {
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"))
                    {
                        foreach (ManagementObject o in s.Get())
                        {
                            // ProtectionStatus: 0 off, 1 on, 2 unknown (e.g. a locked volume).
                            int status = o["ProtectionStatus"] != null ? Convert.ToInt32(o["ProtectionStatus"]) : 2;
                            string protection = status == 1 ? "Đang bật" : status == 0 ? "Đang tắt" : "Không xác định";
                            // A volume with no drive letter is listed with an empty drive.
                            volumes.Add(new Dictionary<string, object> { { "drive", Convert.ToString(o["DriveLetter"] ?? "") }, { "protection", protection }, { "status", status } });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Volumes read before the exception stay in the list.
                    message = "Không đọc được trạng thái BitLocker: " + ex.Message;
                }
            }

            return new Dictionary<string, object> {
                { "ok", true }, { "isAdmin", _hw.IsAdmin }, { "hwReady", _hw.IsReady },
                { "bitlocker", volumes }, { "bitlockerMessage", message }
            };
        }

        /// <summary>
        /// Any action besides the two known ones returns ok false with the action's name.
        /// </summary>
        public Dictionary<string, object> ExecuteAction(string action, Dictionary<string, string> pars)
        {
            if (action == "set-display-mode") { return SetDisplayMode(pars); }
            if (action == "reinit-sensors")
            {
                _hw.ReinitSensors();
                return Result(true, "Đã khởi động lại bộ đọc cảm biến.");
            }
            return Result(false, "Không rõ thao tác: " + action);
        }

        /// <summary>
        /// Builds the state of all three jobs, then keeps only the one that was asked for.
        /// </summary>
        public Dictionary<string, object> QueryHardwareTest(string name)
        {
            if (name != "cpu" && name != "ram" && name != "gpu")
            {
                return Result(false, "Không rõ bài kiểm tra phần cứng: " + name);
            }
            return new Dictionary<string, object> { { "ok", true }, { "name", name }, { "state", _stress.GetAllState()[name] } };
        }

        private Dictionary<string, object> SetDisplayMode(Dictionary<string, string> pars)
        {
            // A missing device gives an empty name, which is passed on as it is.
            string device = pars.ContainsKey("device") ? pars["device"] : "";
            int width, height, hz;
            // All three numbers must parse and be above zero before anything touches the display.
            if (!int.TryParse(pars.ContainsKey("width") ? pars["width"] : "", out width) || width <= 0 ||
                !int.TryParse(pars.ContainsKey("height") ? pars["height"] : "", out height) || height <= 0 ||
                !int.TryParse(pars.ContainsKey("hz") ? pars["hz"] : "", out hz) || hz <= 0)
            {
                return Result(false, "Độ phân giải hoặc tần số quét không hợp lệ.");
            }

            try
            {
                var dm = new LowLevelHardware.DEVMODE();
                // dmSize must be set before the call, so the API knows how large a structure it is
                // filling.
                dm.dmSize = (short)Marshal.SizeOf(typeof(LowLevelHardware.DEVMODE));
                // Starts from the current mode, so the fields not changed here keep their values.
                if (!LowLevelHardware.EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref dm))
                {
                    return Result(false, "Không tìm thấy màn hình " + device);
                }
                dm.dmPelsWidth = width;
                dm.dmPelsHeight = height;
                dm.dmDisplayFrequency = hz;
                // Only width, height and frequency are marked, so only these three are changed.
                dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
                // CDS_UPDATEREGISTRY applies the mode now and also stores it in the registry.
                int code = ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
                if (code != DISP_CHANGE_SUCCESSFUL)
                {
                    return Result(false, "Không đổi được chế độ màn hình (mã " + code + ").");
                }
            }
            catch (Exception ex)
            {
                return Result(false, "Không đổi được chế độ màn hình: " + ex.Message);
            }

            // Runs only after a successful change, so the static specs are rebuilt with the new
            // mode.
            _hw.BuildStaticSpecs(false);
            return Result(true, "Đã chuyển " + device + " sang " + width + "×" + height + " @ " + hz + " Hz");
        }

        private static Dictionary<string, object> Result(bool ok, string message)
        {
            return new Dictionary<string, object> { { "ok", ok }, { "message", message } };
        }
    }
}
