/*
 * Manages a fixed catalog of Windows applications: it reports which ones are installed, cached or
 * recommended for this machine, and it runs a background queue that downloads installers and can
 * also install them. Installed status comes from registry uninstall entries, per-user package
 * folders and portable extraction folders, while specs from the hardware service drive brand
 * recommendations. StartQueue resets the shared progress under a lock and starts one worker
 * thread. For each app the worker tries a cached file, then a direct HTTP download, then a winget
 * download or install, and finally runs the local file. Progress, item states and a capped log
 * live in one progress object guarded by one lock, which callers poll through GetProgressSnapshot,
 * and StopQueue or Dispose set a volatile flag and interrupt the active request or child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ZentaTo
{
    /// <summary>
    /// The setting and queue methods report failure through a dictionary with ok and message keys
    /// instead of throwing; the status methods return plain data dictionaries.
    /// </summary>
    public class AppInstallerService : IDisposable
    {
        /// <summary>
        /// Guards _saveDir and every field of _prog; the worker thread and the UI callers both take
        /// it for each read or write.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One progress record shared by the worker and the pollers; StartQueue resets its fields
        /// for each run and never replaces the object.
        /// </summary>
        private readonly AppQueueProgress _prog = new AppQueueProgress();
        private readonly HardwareService _hw;
        private readonly List<AppCatalogItem> _catalog;
        /// <summary>
        /// A plain-text file next to the executable; its whole trimmed content is the saved
        /// installer folder.
        /// </summary>
        private readonly string _settingsFile;
        private string _saveDir;
        /// <summary>
        /// The worker, the download loop and the process polling loop read this without the lock;
        /// volatile makes a write from StopQueue or Dispose visible at their next check.
        /// </summary>
        private volatile bool _cancelFlag = false;
        /// <summary>
        /// Set only while a download or child process is running, so StopQueue and Dispose can
        /// interrupt it; finally blocks clear it.
        /// </summary>
        private HttpWebRequest? _activeWebReq = null;
        private Process? _activeProc = null;
        private Thread? _workerThread = null;
        /// <summary>
        /// Computed once in the constructor, so installing or removing winget later is not noticed
        /// by this instance.
        /// </summary>
        private bool _hasWinget = false;

        /// <summary>
        /// Read under the lock because SetSaveDirectory may replace the value from another thread.
        /// </summary>
        public string SaveDirectory
        {
            get { lock (_lock) { return _saveDir; } }
        }

        /// <summary>
        /// Runs the winget check and builds the catalog synchronously, so construction can wait up
        /// to about two seconds on where.exe.
        /// </summary>
        public AppInstallerService(HardwareService hw)
        {
            _hw = hw;
            // This replaces the process-wide protocol setting, so every later HttpWebRequest in
            // the process is limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The settings path must be set before LoadSavedDirectory runs, because that method
            // reads it.
            _settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zentato_apps.ini");
            _saveDir = LoadSavedDirectory();
            _hasWinget = CheckWingetExists();
            _catalog = BuildCatalog();
        }

        /// <summary>
        /// Returns the folder stored in the settings file. It falls back to an "apps" folder under
        /// the executable's directory when the file is missing, empty, whitespace-only or
        /// unreadable, and it swallows any read error.
        /// </summary>
        private string LoadSavedDirectory()
        {
            string def = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apps");
            try
            {
                if (File.Exists(_settingsFile))
                {
                    string saved = File.ReadAllText(_settingsFile, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(saved)) return saved;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Resolves the path and creates the folder to prove it is usable, then switches to it and
        /// tries to persist it. On success the result holds ok, saveDir and message.
        /// </summary>
        public Dictionary<string, object?> SetSaveDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Đường dẫn thư mục không hợp lệ." };
            try
            {
                // Relative input resolves against the process working directory, so "installers"
                // becomes a full path under that directory.
                string full = Path.GetFullPath(dir.Trim());
                Directory.CreateDirectory(full);
                lock (_lock) { _saveDir = full; }
                // A failure to persist is ignored: the new folder applies for this session, but
                // the old one comes back on the next start.
                try { File.WriteAllText(_settingsFile, full, Encoding.UTF8); } catch { }
                return new Dictionary<string, object?> { ["ok"] = true, ["saveDir"] = full, ["message"] = "Đã đặt thư mục lưu bộ cài: " + full };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Không thể sử dụng thư mục này: " + ex.Message };
            }
        }

        public Dictionary<string, object?> OpenSaveDirectory()
        {
            try
            {
                string dir = SaveDirectory;
                // Created first so Explorer is handed an existing folder even before anything has
                // been downloaded.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                return new Dictionary<string, object?> { ["ok"] = true, ["message"] = "Đã mở thư mục lưu bộ cài." };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object?> { ["ok"] = false, ["message"] = ex.Message };
            }
        }

        /// <summary>
        /// Looks first for the per-user winget execution alias, then asks where.exe; any exception
        /// yields false.
        /// </summary>
        private static bool CheckWingetExists()
        {
            try
            {
                string win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe");
                if (File.Exists(win)) return true;

                ProcessStartInfo psi = new ProcessStartInfo("where.exe", "winget") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process? p = Process.Start(psi))
                {
                    // If where.exe is still running after two seconds, reading ExitCode throws,
                    // which lands in the catch and reports false.
                    if (p != null) { p.WaitForExit(2000); return p.ExitCode == 0; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Each instance builds its own catalog. DirectUrl feeds the HTTP download and FileName
        /// names the downloaded or cached file. SilentArgs replaces the default installer switches,
        /// WingetId and WingetSource drive winget, and DetectKeywords and AppxPrefixes decide the
        /// installed flag. IsZipPortable with ZipExeName selects zip extraction, BrandMatch drives
        /// recommendations, PortalUrl opens a download page, and DefaultOfficePack counts toward
        /// missingOfficeCount.
        /// </summary>
        private static List<AppCatalogItem> BuildCatalog()
        {
            List<AppCatalogItem> list = new List<AppCatalogItem>();

            list.Add(new AppCatalogItem {
                Id = "chrome", Name = "Google Chrome", Category = "office", DefaultOfficePack = true,
                Description = "Trình duyệt web phổ biến nhất, ổn định cho công việc & học tập.",
                DirectUrl = "https://dl.google.com/dl/chrome/install/googlechromestandaloneenterprise64.msi",
                FileName = "GoogleChromeStandaloneEnterprise64.msi", SilentArgs = "/qn /norestart",
                WingetId = "Google.Chrome", DetectKeywords = new[] { "Google Chrome" }
            });

            // An entry without DirectUrl can only come from the cache folder or from winget; its
            // FileName is also the name FindCachedInstaller looks for.
            list.Add(new AppCatalogItem {
                Id = "coccoc", Name = "Trình duyệt Cốc Cốc", Category = "office", DefaultOfficePack = false,
                Description = "Trình duyệt Việt Nam hỗ trợ bắt link tải video & tra từ điển.",
                FileName = "CocCocSetup.exe", WingetId = "CocCoc.CocCoc",
                DetectKeywords = new[] { "Cốc Cốc", "CocCoc", "Coc Coc" }
            });

            // InstallLocalFile extracts zip entries instead of running them, and CheckAppInstalled
            // looks for ZipExeName inside the extraction folders.
            list.Add(new AppCatalogItem {
                Id = "evkey", Name = "EVKey (Gõ tiếng Việt)", Category = "office", DefaultOfficePack = true,
                Description = "Bộ gõ tiếng Việt ổn định nhất trên Windows 10/11, sửa lỗi gõ trên Chrome/Excel.",
                DirectUrl = "https://github.com/lamquangminh/EVKey/releases/download/Release/EVKey.zip",
                FileName = "EVKey.zip", IsZipPortable = true, ZipExeName = "EVKey64.exe",
                DetectKeywords = new[] { "EVKey" }
            });

            list.Add(new AppCatalogItem {
                Id = "unikey", Name = "UniKey 4.6 RC2 (64-bit)", Category = "office", DefaultOfficePack = false,
                Description = "Bộ gõ tiếng Việt truyền thống siêu nhẹ, chuẩn chính chủ unikey.org.",
                DirectUrl = "https://www.unikey.org/assets/release/unikey46RC2-230919-win64.zip",
                FileName = "UniKey46RC2-x64.zip", IsZipPortable = true, ZipExeName = "UniKeyNT.exe",
                DetectKeywords = new[] { "UniKey" }
            });

            list.Add(new AppCatalogItem {
                Id = "7zip", Name = "7-Zip (Giải nén miễn phí)", Category = "office", DefaultOfficePack = true,
                Description = "Giải nén file .zip, .rar, .7z, .iso tốc độ cao, hoàn toàn miễn phí không quảng cáo.",
                DirectUrl = "https://www.7-zip.org/a/7z2409-x64.exe", FileName = "7z2409-x64.exe", SilentArgs = "/S",
                WingetId = "7zip.7zip", DetectKeywords = new[] { "7-Zip" }
            });

            list.Add(new AppCatalogItem {
                Id = "winrar", Name = "WinRAR 64-bit", Category = "office", DefaultOfficePack = true,
                Description = "Công cụ nén & giải nén .RAR quen thuộc cho văn phòng.",
                DirectUrl = "https://www.win-rar.com/fileadmin/winrar-versions/winrar/winrar-x64-710.exe",
                FileName = "winrar-x64.exe", SilentArgs = "/S", WingetId = "RARLab.WinRAR",
                DetectKeywords = new[] { "WinRAR" }
            });

            list.Add(new AppCatalogItem {
                Id = "zalo", Name = "Zalo PC", Category = "office", DefaultOfficePack = true,
                Description = "Ứng dụng nhắn tin, gửi file công việc thiết yếu tại Việt Nam.",
                FileName = "ZaloSetup.exe", WingetId = "VNGCorp.Zalo",
                DetectKeywords = new[] { "Zalo" }
            });

            list.Add(new AppCatalogItem {
                Id = "foxit", Name = "Foxit PDF Reader", Category = "office", DefaultOfficePack = true,
                Description = "Đọc, ghi chú và ký file PDF nhẹ và nhanh hơn Adobe Reader.",
                FileName = "FoxitPDFReader.exe", WingetId = "Foxit.FoxitReader",
                DetectKeywords = new[] { "Foxit PDF", "Foxit Reader" }
            });

            list.Add(new AppCatalogItem {
                Id = "vlc", Name = "VLC Media Player", Category = "office", DefaultOfficePack = false,
                Description = "Trình phát video & âm thanh đọc được mọi định dạng (.mkv, .mp4, .flac...).",
                FileName = "vlc-x64.exe", WingetId = "VideoLAN.VLC",
                DetectKeywords = new[] { "VLC media player" }
            });

            list.Add(new AppCatalogItem {
                Id = "ultraviewer", Name = "UltraViewer (Hỗ trợ từ xa)", Category = "office", DefaultOfficePack = true,
                Description = "Điều khiển máy tính từ xa hỗ trợ khách hàng kỹ thuật nhanh chóng.",
                DirectUrl = "https://www.ultraviewer.net/vi/UltraViewer_setup_6.6_vi.exe", FileName = "UltraViewer_setup.exe",
                SilentArgs = "/VERYSILENT /NORESTART", WingetId = "DucFabulous.UltraViewer",
                DetectKeywords = new[] { "UltraViewer" }
            });

            // These switches go verbatim to the downloaded executable, including a quoted install
            // folder.
            list.Add(new AppCatalogItem {
                Id = "anydesk", Name = "AnyDesk", Category = "office", DefaultOfficePack = false,
                Description = "Phần mềm điều khiển từ xa tốc độ cao, nhẹ, không lag.",
                DirectUrl = "https://download.anydesk.com/AnyDesk.exe", FileName = "AnyDesk.exe",
                SilentArgs = "--install \"C:\\Program Files (x86)\\AnyDesk\" --start-with-win --silent",
                WingetId = "AnyDesk.AnyDesk", DetectKeywords = new[] { "AnyDesk" }
            });

            list.Add(new AppCatalogItem {
                Id = "libreoffice", Name = "LibreOffice (Bộ Office miễn phí)", Category = "office", DefaultOfficePack = false,
                Description = "Bộ soạn thảo văn bản, bảng tính, trình chiếu tương thích Word/Excel/PowerPoint.",
                FileName = "LibreOffice.msi", WingetId = "TheDocumentFoundation.LibreOffice",
                DetectKeywords = new[] { "LibreOffice", "Microsoft Office", "Microsoft 365" }
            });

            // Both keywords are substring-matched against registry display names, so either
            // wording marks the runtime as installed.
            list.Add(new AppCatalogItem {
                Id = "vcredist64", Name = "Visual C++ 2015–2022 (x64)", Category = "runtime", DefaultOfficePack = true,
                Description = "Thư viện nền bắt buộc của Microsoft để chạy game, phần mềm đồ họa & không bị lỗi thiếu MSVCP140.dll.",
                DirectUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe", FileName = "vc_redist.x64.exe",
                SilentArgs = "/install /quiet /norestart", WingetId = "Microsoft.VCRedist.2015+.x64",
                DetectKeywords = new[] { "Visual C++ 2015-2022 Redistributable (x64)", "Visual C++ 2022 X64" }
            });

            list.Add(new AppCatalogItem {
                Id = "vcredist86", Name = "Visual C++ 2015–2022 (x86)", Category = "runtime", DefaultOfficePack = true,
                Description = "Thư viện nền 32-bit đi kèm để các ứng dụng/game 32-bit chạy ổn định.",
                DirectUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe", FileName = "vc_redist.x86.exe",
                SilentArgs = "/install /quiet /norestart", WingetId = "Microsoft.VCRedist.2015+.x86",
                DetectKeywords = new[] { "Visual C++ 2015-2022 Redistributable (x86)", "Visual C++ 2022 X86" }
            });

            list.Add(new AppCatalogItem {
                Id = "directx", Name = "DirectX End-User Runtime", Category = "runtime", DefaultOfficePack = false,
                Description = "Bổ sung các thư viện DirectX 9/10/11 cũ chống lỗi thiếu d3dx9_43.dll khi chơi game.",
                DirectUrl = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
                FileName = "dxwebsetup.exe", SilentArgs = "/Q", DetectKeywords = new[] { "DirectX" }
            });

            list.Add(new AppCatalogItem {
                Id = "dotnet8", Name = ".NET Desktop Runtime 8.0", Category = "runtime", DefaultOfficePack = false,
                Description = "Môi trường chạy cho các phần mềm Windows hiện đại.",
                FileName = "windowsdesktop-runtime-8.exe", WingetId = "Microsoft.DotNet.DesktopRuntime.8",
                DetectKeywords = new[] { "Microsoft Windows Desktop Runtime - 8." }
            });

            list.Add(new AppCatalogItem {
                Id = "pawnio", Name = "PawnIO (Driver Cảm Biến +12V & Nhiệt CPU)", Category = "runtime", DefaultOfficePack = false,
                Description = "Driver có chữ ký số Microsoft WHQL giúp đọc +12V/+5V/+3.3V, VCore và nhiệt độ CPU trên Windows 11 24H2/25H2.",
                FileName = "PawnIO_setup.exe", WingetId = "namazso.PawnIO", SilentArgs = "-install -silent",
                DetectKeywords = new[] { "PawnIO" }
            });

            // InstallLocalFile special-cases this Id: it launches the extracted executable as an
            // installer instead of making a Desktop shortcut.
            list.Add(new AppCatalogItem {
                Id = "armoury", Name = "ASUS Armoury Crate", Category = "oem", BrandMatch = "ASUS",
                Description = "Điều khiển quạt, hiệu năng Turbo/Performance, LED RGB & MUX Switch cho ASUS ROG / TUF.",
                DirectUrl = "https://dlcdnets.asus.com/pub/ASUS/mb/14Utilities/ArmouryCrateInstallTool.zip",
                FileName = "ArmouryCrateInstallTool.zip", IsZipPortable = true, ZipExeName = "ArmouryCrateInstaller.exe",
                DetectKeywords = new[] { "Armoury Crate", "ARMOURY CRATE" }, AppxPrefixes = new[] { "B9ECED6F.ArmouryCrate" }
            });

            list.Add(new AppCatalogItem {
                Id = "ghelper", Name = "G-Helper (Tối ưu ASUS siêu nhẹ)", Category = "oem", BrandMatch = "ASUS",
                Description = "Thay thế Armoury Crate cực nhẹ (~5 MB): chỉnh quạt, giới hạn sạc pin 80%, MUX Switch cho ROG/TUF/Zenbook.",
                DirectUrl = "https://github.com/seerge/g-helper/releases/latest/download/GHelper.zip",
                FileName = "GHelper.zip", IsZipPortable = true, ZipExeName = "GHelper.exe",
                DetectKeywords = new[] { "G-Helper", "GHelper" }
            });

            // Store entries have no FileName, so FindCachedInstaller never finds a file for them.
            // The worker skips the winget download for them and goes straight to winget install
            // with the msstore source.
            list.Add(new AppCatalogItem {
                Id = "myasus", Name = "MyASUS", Category = "oem", BrandMatch = "ASUS",
                Description = "Cập nhật BIOS/Driver, giới hạn sạc bảo vệ pin 80% và chẩn đoán cho Laptop ASUS.",
                WingetId = "9N7R5S6B0ZZH", WingetSource = "msstore", DetectKeywords = new[] { "MyASUS" },
                AppxPrefixes = new[] { "B9ECED6F.ASUSPCAssistant" }
            });

            // With no DirectUrl or WingetId, this entry installs only from a cached FileName;
            // otherwise the worker opens PortalUrl in the browser and marks the item "portal".
            list.Add(new AppCatalogItem {
                Id = "nitrosense", Name = "Acer NitroSense", Category = "oem", BrandMatch = "ACER",
                Description = "Điều chỉnh tốc độ quạt CoolBoost, chế độ hiệu năng & đèn bàn phím cho Acer Nitro 5 / V15 (hoặc tự cài nếu có file trong apps\\).",
                FileName = "NitroSense_Setup.exe", PortalUrl = "https://www.acer.com/vn-vi/support/drivers-and-manuals",
                DetectKeywords = new[] { "NitroSense", "Nitro Sense" }, AppxPrefixes = new[] { "AcerIncorporated.NitroSense" }
            });

            list.Add(new AppCatalogItem {
                Id = "predatorsense", Name = "Acer PredatorSense", Category = "oem", BrandMatch = "ACER",
                Description = "Trung tâm điều khiển quạt, ép xung GPU & LED RGB cho Acer Predator Helios / Triton.",
                FileName = "PredatorSense_Setup.exe", PortalUrl = "https://www.acer.com/vn-vi/support/drivers-and-manuals",
                DetectKeywords = new[] { "PredatorSense", "Predator Sense" }, AppxPrefixes = new[] { "AcerIncorporated.PredatorSense" }
            });

            list.Add(new AppCatalogItem {
                Id = "vantage", Name = "Lenovo Vantage", Category = "oem", BrandMatch = "LENOVO",
                Description = "Cập nhật Driver, chế độ bảo vệ pin Conservation Mode & chỉnh hiệu năng cho ThinkPad/IdeaPad/Legion.",
                WingetId = "9WZDNCRFJ4MV", WingetSource = "msstore", DetectKeywords = new[] { "Lenovo Vantage" }, AppxPrefixes = new[] { "E046963F.LenovoCompanion" }
            });

            list.Add(new AppCatalogItem {
                Id = "legiontoolkit", Name = "Lenovo Legion Toolkit", Category = "oem", BrandMatch = "LENOVO",
                Description = "Công cụ mã nguồn mở siêu nhẹ thay Lenovo Vantage cho dòng Lenovo Legion / LOQ.",
                FileName = "LenovoLegionToolkitSetup.exe", WingetId = "BartoszCichecki.LenovoLegionToolkit",
                DetectKeywords = new[] { "Lenovo Legion Toolkit" }
            });

            list.Add(new AppCatalogItem {
                Id = "msicenter", Name = "MSI Center", Category = "oem", BrandMatch = "MSI",
                Description = "Điều chỉnh quạt Cooler Boost, MUX Switch, Mystic Light & giới hạn pin cho Laptop / Mainboard MSI.",
                WingetId = "9NVMNJCR03XV", WingetSource = "msstore", DetectKeywords = new[] { "MSI Center" }, AppxPrefixes = new[] { "9426MICRO-STARINTERNATION.MSICenter" }
            });

            list.Add(new AppCatalogItem {
                Id = "omenhub", Name = "HP OMEN Gaming Hub", Category = "oem", BrandMatch = "HP",
                Description = "Quản lý hiệu năng, quạt tản nhiệt và dưới áp cho Laptop HP Victus / OMEN.",
                WingetId = "9NQDW009T0T5", WingetSource = "msstore", DetectKeywords = new[] { "OMEN Gaming Hub", "HP System Event" }, AppxPrefixes = new[] { "AD2F1837.OMENCommandCenter" }
            });

            list.Add(new AppCatalogItem {
                Id = "dellupdate", Name = "Dell Command | Update", Category = "oem", BrandMatch = "DELL",
                Description = "Tự động tải và cài đặt đầy đủ Driver & BIOS chính hãng cho Laptop Dell.",
                FileName = "DellCommandUpdate.exe", WingetId = "Dell.CommandUpdate", DetectKeywords = new[] { "Dell Command | Update", "Dell SupportAssist" }
            });

            list.Add(new AppCatalogItem {
                Id = "nvidiaapp", Name = "NVIDIA App (Driver & Game Ready)", Category = "oem", BrandMatch = "NVIDIA",
                Description = "Cập nhật Driver NVIDIA GeForce chính chủ, tối ưu game và quay màn hình cho máy có card rời NVIDIA.",
                FileName = "NVIDIA_App.exe", WingetId = "Nvidia.NvidiaApp", DetectKeywords = new[] { "NVIDIA App", "NVIDIA GeForce Experience" }
            });

            // Entries without BrandMatch are never flagged as recommended, and entries without
            // DefaultOfficePack never add to missingOfficeCount.
            list.Add(new AppCatalogItem {
                Id = "cpuz", Name = "CPU-Z", Category = "util", Description = "Xem thông số sâu CPU, Mainboard, timing RAM (CL-tRCD-tRP).",
                FileName = "cpu-z.exe", WingetId = "CPUID.CPU-Z", DetectKeywords = new[] { "CPU-Z" }
            });

            list.Add(new AppCatalogItem {
                Id = "gpuz", Name = "GPU-Z", Category = "util", Description = "Kiểm tra thông số chi tiết VBIOS, VRAM hãng Samsung/Hynix/Micron cho VGA.",
                FileName = "GPU-Z.exe", WingetId = "TechPowerUp.GPU-Z", DetectKeywords = new[] { "GPU-Z" }
            });

            list.Add(new AppCatalogItem {
                Id = "cdi", Name = "CrystalDiskInfo", Category = "util", Description = "Phần mềm kiểm tra SMART ổ cứng SSD/HDD phổ biến.",
                FileName = "CrystalDiskInfo.exe", WingetId = "CrystalDewWorld.CrystalDiskInfo", DetectKeywords = new[] { "CrystalDiskInfo" }
            });

            list.Add(new AppCatalogItem {
                Id = "everything", Name = "Everything Search", Category = "util", Description = "Tìm kiếm mọi file trên ổ cứng tức thì trong 0,1 giây.",
                FileName = "Everything-Setup.exe", WingetId = "voidtools.Everything", DetectKeywords = new[] { "Everything" }
            });

            list.Add(new AppCatalogItem {
                Id = "revo", Name = "Revo Uninstaller Free", Category = "util", Description = "Gỡ sạch tận gốc ứng dụng rác và khóa Registry còn sót lại.",
                FileName = "RevoUninstaller.exe", WingetId = "RevoUninstaller.RevoUninstaller", DetectKeywords = new[] { "Revo Uninstaller" }
            });

            return list;
        }

        /// <summary>
        /// Builds the UI status list. For each catalog entry it computes the installed flag, cached
        /// file and size, recommendation, auto-download ability and current queue state, then adds
        /// totals and a progress snapshot.
        /// </summary>
        public Dictionary<string, object?> GetCatalogAndStatus()
        {
            // The registry and package-folder lists are read once here and reused for every entry.
            HashSet<string> installed = ReadInstalledDisplayNames();
            List<string> appxFolders = ReadInstalledAppxPackageFolders();
            string saveDir = SaveDirectory;
            string machineInfo = "";

            try
            {
                // Skipped while the specs report "loading". A missing key in the indexers below
                // throws and is swallowed, which keeps whatever text was gathered up to that
                // point.
                Dictionary<string, object?> specs = _hw.GetSpecsSnapshot(false);
                if (specs != null && !specs.ContainsKey("loading"))
                {
                    machineInfo = Convert.ToString(specs["machine"] ?? "") + " ";
                    Dictionary<string, object?>? mobo = specs["board"] as Dictionary<string, object?>;
                    if (mobo != null) machineInfo += Convert.ToString(mobo["maker"] ?? "") + " " + Convert.ToString(mobo["model"] ?? "") + " ";
                    // Each GPU name is appended too, so a graphics card's brand can recommend
                    // entries whose BrandMatch names that brand.
                    List<Dictionary<string, object?>>? gpus = specs["gpus"] as List<Dictionary<string, object?>>;
                    if (gpus != null) foreach (Dictionary<string, object?> g in gpus) machineInfo += Convert.ToString(g["name"] ?? "") + " ";
                }
            }
            catch { }
            // Upper-cased so the BrandMatch values, which are written in upper case, match by a
            // plain Contains.
            machineInfo = machineInfo.ToUpperInvariant();

            List<Dictionary<string, object?>> items = new List<Dictionary<string, object?>>();
            int installedCount = 0;
            int missingOfficeCount = 0;

            foreach (AppCatalogItem app in _catalog)
            {
                bool isInstalled = CheckAppInstalled(app, installed, appxFolders);
                string? cachedPath = FindCachedInstaller(saveDir, app);
                bool isCached = !string.IsNullOrEmpty(cachedPath);
                double cachedMb = 0;
                if (isCached)
                {
                    // Converts bytes to MiB at one decimal, e.g. 5,767,168 / 1,048,576 = 5.5.
                    try { cachedMb = Math.Round(new FileInfo(cachedPath!).Length / 1048576.0, 1); } catch { }
                }

                bool isRecommended = false;
                if (!string.IsNullOrEmpty(app.BrandMatch))
                {
                    // One brand value also accepts a second, longer token; every other brand needs
                    // its BrandMatch text somewhere in the machine, board or GPU names.
                    if (app.BrandMatch == "MSI") isRecommended = machineInfo.Contains("MSI") || machineInfo.Contains("MICRO-STAR");
                    else isRecommended = machineInfo.Contains(app.BrandMatch);
                }

                if (isInstalled) installedCount++;
                if (app.DefaultOfficePack && !isInstalled) missingOfficeCount++;

                string qState = "";
                // TryGetValue leaves qState null for items outside the current or last queue; the
                // ?? below turns that into an empty string.
                lock (_lock) { _prog.ItemStates.TryGetValue(app.Id, out qState); }

                // canAutoDownload is true with a direct URL, or with a winget id when winget was
                // found at startup; it ignores the cache.
                items.Add(new Dictionary<string, object?>
                {
                    ["id"] = app.Id, ["name"] = app.Name, ["cat"] = app.Category, ["desc"] = app.Description,
                    ["officePack"] = app.DefaultOfficePack, ["brandMatch"] = app.BrandMatch ?? "",
                    ["recommended"] = isRecommended, ["installed"] = isInstalled,
                    ["cached"] = isCached, ["cachedMb"] = cachedMb, ["cachedName"] = isCached ? Path.GetFileName(cachedPath!) : "",
                    ["canAutoDownload"] = !string.IsNullOrEmpty(app.DirectUrl) || (!string.IsNullOrEmpty(app.WingetId) && _hasWinget),
                    ["portalUrl"] = app.PortalUrl ?? "", ["qState"] = qState ?? ""
                });
            }

            return new Dictionary<string, object?>
            {
                ["saveDir"] = saveDir, ["hasWinget"] = _hasWinget, ["installedCount"] = installedCount,
                ["missingOfficeCount"] = missingOfficeCount, ["items"] = items,
                ["progress"] = GetProgressSnapshot()
            };
        }

        /// <summary>
        /// Copies the dictionary and the list under the lock, so the caller gets a snapshot the
        /// worker cannot change later; sizes and speed are rounded to one decimal.
        /// </summary>
        public Dictionary<string, object?> GetProgressSnapshot()
        {
            lock (_lock)
            {
                return new Dictionary<string, object?>
                {
                    ["running"] = _prog.Running, ["downloadOnly"] = _prog.DownloadOnly, ["cancelRequested"] = _prog.CancelRequested,
                    ["total"] = _prog.TotalCount, ["done"] = _prog.CompletedCount,
                    ["curId"] = _prog.CurrentAppId, ["curName"] = _prog.CurrentAppName,
                    ["phase"] = _prog.Phase, ["pct"] = _prog.CurrentPct,
                    ["dlMb"] = Math.Round(_prog.DownloadedMb, 1), ["totMb"] = Math.Round(_prog.TotalMb, 1), ["speed"] = Math.Round(_prog.SpeedMBs, 1),
                    ["itemStates"] = new Dictionary<string, string>(_prog.ItemStates),
                    ["logs"] = new List<string>(_prog.Logs)
                };
            }
        }

        /// <summary>
        /// Collects DisplayName values from both the native and the WOW6432Node uninstall keys, in
        /// both HKLM and HKCU. The set ignores case, so a name found in several places appears
        /// once.
        /// </summary>
        private static HashSet<string> ReadInstalledDisplayNames()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] paths = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (string p in paths)
            {
                ReadUninstallHive(Registry.LocalMachine, p, set);
                ReadUninstallHive(Registry.CurrentUser, p, set);
            }
            return set;
        }

        /// <summary>
        /// A missing key returns early, and an access error ends the scan of that hive silently
        /// while keeping the names already added.
        /// </summary>
        private static void ReadUninstallHive(RegistryKey hive, string path, HashSet<string> set)
        {
            try
            {
                using (RegistryKey? key = hive.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (string sub in key.GetSubKeyNames())
                    {
                        using (RegistryKey? subKey = key.OpenSubKey(sub))
                        {
                            if (subKey == null) continue;
                            string name = Convert.ToString(subKey.GetValue("DisplayName") ?? "").Trim();
                            if (!string.IsNullOrEmpty(name)) set.Add(name);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns folder names only, not full paths, under the per-user Packages folder; the list
        /// is empty when that folder is missing or unreadable.
        /// </summary>
        private static List<string> ReadInstalledAppxPackageFolders()
        {
            List<string> list = new List<string>();
            try
            {
                string packagesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                if (Directory.Exists(packagesPath))
                {
                    foreach (string dir in Directory.GetDirectories(packagesPath))
                    {
                        list.Add(Path.GetFileName(dir));
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// An app counts as installed on the first hit, in this order: a keyword contained in any
        /// display name, a package folder starting with a listed prefix, or, for zip entries, the
        /// extracted executable or a known folder or shortcut.
        /// </summary>
        private static bool CheckAppInstalled(AppCatalogItem app, HashSet<string> installedNames, List<string> appxFolders)
        {
            if (app.DetectKeywords != null)
            {
                foreach (string k in app.DetectKeywords)
                {
                    foreach (string n in installedNames)
                    {
                        // The test is a case-insensitive substring check, so the keyword "Foo"
                        // matches the display name "FOO Tools (x64)".
                        if (n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }
            }
            if (app.AppxPrefixes != null)
            {
                foreach (string p in app.AppxPrefixes)
                {
                    foreach (string f in appxFolders)
                    {
                        if (f.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            if (app.IsZipPortable && !string.IsNullOrEmpty(app.ZipExeName))
            {
                // These two folders mirror the admin and non-admin extraction targets in
                // InstallLocalFile, so a portable app extracted either way is detected.
                string portablePath = Path.Combine("C:\\Program Files\\ZentaToApps", app.Id, app.ZipExeName);
                string userPortablePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaToApps", app.Id, app.ZipExeName);
                if (File.Exists(portablePath) || File.Exists(userPortablePath)) return true;
                // Two ids also count as installed when their usual Program Files folder, or a
                // Desktop shortcut with their name, exists.
                if (app.Id == "unikey" && (Directory.Exists("C:\\Program Files\\UniKey") || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "UniKey.lnk")))) return true;
                if (app.Id == "evkey" && (Directory.Exists("C:\\Program Files\\EVKey") || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVKey.lnk")))) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns "" when the folder is missing or the entry has no FileName. Otherwise it returns
        /// the exact FileName in the folder, or else the first .exe, .msi or .zip in the id-named
        /// subfolder. In both places, files of 102,400 bytes (100 KiB) or less are ignored.
        /// </summary>
        private static string FindCachedInstaller(string saveDir, AppCatalogItem app)
        {
            if (string.IsNullOrEmpty(saveDir) || !Directory.Exists(saveDir)) return "";
            if (!string.IsNullOrEmpty(app.FileName))
            {
                string exact = Path.Combine(saveDir, app.FileName);
                if (File.Exists(exact) && new FileInfo(exact).Length > 102400) return exact;

                // Winget download writes into this id-named subfolder, so this branch is how the
                // worker finds those files afterwards.
                string subDir = Path.Combine(saveDir, app.Id);
                if (Directory.Exists(subDir))
                {
                    foreach (string f in Directory.GetFiles(subDir))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Returns the first qualifying file in the order Directory.GetFiles lists
                        // them.
                        if ((ext == ".exe" || ext == ".msi" || ext == ".zip") && new FileInfo(f).Length > 102400) return f;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Parses the ids and keeps the known ones. Under the lock it refuses if a run is active;
        /// otherwise it resets the progress and marks each selected item "queued" before starting
        /// the worker thread.
        /// </summary>
        public Dictionary<string, object?> StartQueue(string idsCsv, bool downloadOnly)
        {
            // Splits on comma, semicolon and double quote, drops blanks, and removes duplicates
            // case-insensitively, keeping the first; "a, b;A" gives a and b. Unknown ids are
            // dropped below, and the input order is kept.
            List<string> ids = (idsCsv ?? "").Split(new[] { ',', ';', '"' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<AppCatalogItem> selected = new List<AppCatalogItem>();
            foreach (string id in ids)
            {
                AppCatalogItem? c = _catalog.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
                if (c != null) selected.Add(c);
            }
            if (selected.Count == 0) return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Vui lòng tích chọn ít nhất 1 ứng dụng." };

            // The Running check and the reset share one lock, so two concurrent calls cannot both
            // start a worker.
            lock (_lock)
            {
                if (_prog.Running) return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Đang có tiến trình tải/cài đặt đang chạy. Hãy đợi xong hoặc bấm Dừng." };

                // Cleared inside the same lock as Running, so a Stop from the previous run does
                // not cancel the new one.
                _cancelFlag = false;
                _prog.Running = true;
                _prog.DownloadOnly = downloadOnly;
                _prog.CancelRequested = false;
                _prog.TotalCount = selected.Count;
                _prog.CompletedCount = 0;
                _prog.CurrentAppId = "";
                _prog.CurrentAppName = "";
                _prog.Phase = "Đang chuẩn bị danh sách…";
                _prog.CurrentPct = 0;
                _prog.DownloadedMb = 0;
                _prog.TotalMb = 0;
                _prog.SpeedMBs = 0;
                _prog.ItemStates.Clear();
                _prog.Logs.Clear();
                foreach (AppCatalogItem s in selected) _prog.ItemStates[s.Id] = "queued";
            }

            // A background thread does not keep the process alive at exit; this method hands over
            // the selected list and does not touch it again.
            _workerThread = new Thread(() => RunQueueWorker(selected, downloadOnly)) { IsBackground = true, Name = "ZentaTo_AppInstaller" };
            _workerThread.Start();
            return new Dictionary<string, object?> { ["ok"] = true, ["message"] = "Bắt đầu tải " + (downloadOnly ? "" : "& tự động cài đặt ") + selected.Count + " ứng dụng…" };
        }

        /// <summary>
        /// Sets the flag first so every polling loop sees it, then interrupts the current HTTP
        /// request or child process; the worker marks the remaining items "stopped".
        /// </summary>
        public Dictionary<string, object?> StopQueue()
        {
            _cancelFlag = true;
            lock (_lock) { _prog.CancelRequested = true; _prog.Phase = "Đang dừng tiến trình theo yêu cầu…"; }
            // Abort makes the pending read in DownloadFileWithProgress throw, and that method
            // turns the exception into a false return.
            try { if (_activeWebReq != null) _activeWebReq.Abort(); } catch { }
            try { if (_activeProc != null && !_activeProc.HasExited) _activeProc.Kill(); } catch { }
            AddLog("■ Người dùng đã bấm Dừng tiến trình.");
            return new Dictionary<string, object?> { ["ok"] = true, ["message"] = "Đã gửi lệnh dừng ngay lập tức." };
        }

        /// <summary>
        /// Processes apps one at a time in queue order. Each app draws from the first available
        /// source: cached file, portal page when nothing can be downloaded, direct URL, winget
        /// download for non-store entries, winget install when there is still no file and the run
        /// is not download-only, and finally the local file. Item states pass through downloading
        /// and installing and end as done, downloaded, portal, error or stopped.
        /// </summary>
        private void RunQueueWorker(List<AppCatalogItem> queue, bool downloadOnly)
        {
            string saveDir = SaveDirectory;
            try { Directory.CreateDirectory(saveDir); } catch { }
            AddLog("Thư mục lưu bộ cài: " + saveDir);

            foreach (AppCatalogItem app in queue)
            {
                // After a cancel, each remaining item is marked "stopped" and skipped; like every
                // cancel path in this loop, it is not added to CompletedCount.
                if (_cancelFlag) { SetItemState(app.Id, "stopped"); continue; }
                // Resets the per-item counters so the UI does not show the previous app's bytes or
                // speed.
                lock (_lock) { _prog.CurrentAppId = app.Id; _prog.CurrentAppName = app.Name; _prog.CurrentPct = 0; _prog.DownloadedMb = 0; _prog.TotalMb = 0; _prog.SpeedMBs = 0; }

                try
                {
                    string cached = FindCachedInstaller(saveDir, app);
                    // Portal case: nothing is cached and there is no URL or winget id. The page is
                    // opened, and the item counts as completed without any file.
                    if (string.IsNullOrEmpty(cached) && string.IsNullOrEmpty(app.DirectUrl) && string.IsNullOrEmpty(app.WingetId) && !string.IsNullOrEmpty(app.PortalUrl))
                    {
                        AddLog("ℹ " + app.Name + " yêu cầu chọn đúng mã máy trên trang hãng — đang mở trang tải chính chủ…");
                        try { Process.Start(new ProcessStartInfo(app.PortalUrl) { UseShellExecute = true }); } catch { }
                        SetItemState(app.Id, "portal");
                        IncrementDone();
                        continue;
                    }

                    // targetPath starts as the cached file, and each later step fills it only
                    // while it is still empty.
                    string targetPath = cached;
                    bool wingetInstalledDirectly = false;

                    if (string.IsNullOrEmpty(targetPath))
                    {
                        if (!string.IsNullOrEmpty(app.DirectUrl))
                        {
                            SetItemState(app.Id, "downloading");
                            SetPhase("Đang tải " + app.Name + "…");
                            AddLog("⬇ Đang tải " + app.Name + " từ nguồn chính chủ…");
                            // Downloads land directly in the folder under FileName, which is
                            // exactly where FindCachedInstaller looks on a later run.
                            string destPath = Path.Combine(saveDir, app.FileName);
                            string errMsg;
                            if (DownloadFileWithProgress(app.DirectUrl, destPath, out errMsg))
                            {
                                targetPath = destPath;
                                AddLog("✔ Đã lưu " + app.FileName + " vào thư mục lưu.");
                            }
                            else
                            {
                                // A read that failed because of StopQueue arrives here with the
                                // flag set, so it is reported as stopped rather than as a failure.
                                if (_cancelFlag) { SetItemState(app.Id, "stopped"); continue; }
                                // When the download fails without a cancel, targetPath stays empty
                                // and control falls through to the winget step below when winget
                                // is available.
                                AddLog("⚠ Tải trực tiếp " + app.Name + " thất bại (" + errMsg + ")" + (_hasWinget && !string.IsNullOrEmpty(app.WingetId) ? " — tự chuyển sang Winget…" : ""));
                            }
                        }

                        if (string.IsNullOrEmpty(targetPath) && _hasWinget && !string.IsNullOrEmpty(app.WingetId))
                        {
                            // Store packages are never downloaded into the folder; they only go
                            // through the install branch.
                            bool isStore = string.Equals(app.WingetSource, "msstore", StringComparison.OrdinalIgnoreCase);
                            if (!isStore)
                            {
                                SetItemState(app.Id, "downloading");
                                SetPhase("Đang tải bộ cài " + app.Name + " vào thư mục lưu…");
                                AddLog("⬇ Đang tải bộ cài " + app.Name + " (" + app.WingetId + ") về thư mục lưu…");
                                // Fixed percentages are used because winget output is not parsed
                                // for progress.
                                lock (_lock) { _prog.CurrentPct = 30; }

                                string downloadDir = Path.Combine(saveDir, app.Id);
                                Directory.CreateDirectory(downloadDir);
                                string args = "download --id \"" + app.WingetId + "\" --exact -d \"" + downloadDir + "\" --accept-package-agreements --accept-source-agreements --disable-interactivity";
                                
                                string capOut;
                                // Blocks until winget exits, or until a cancel kills it and
                                // returns -2.
                                int code = RunTrackedProcess("winget.exe", args, out capOut);
                                if (_cancelFlag) { SetItemState(app.Id, "stopped"); continue; }

                                // Success needs both exit code 0 and a file found in the id
                                // subfolder; a zero code with no file found counts as failure.
                                targetPath = FindCachedInstaller(saveDir, app);
                                if (code == 0 && !string.IsNullOrEmpty(targetPath))
                                {
                                    lock (_lock) { _prog.CurrentPct = 100; }
                                    AddLog("✔ Đã tải & lưu thành công: " + Path.GetFileName(targetPath));
                                }
                                else if (downloadOnly)
                                {
                                    // In download-only mode a failed winget download ends the item
                                    // as error; in install mode it falls through to winget
                                    // install.
                                    AddLog("✖ Không tải được " + app.Name + ": " + ExtractLastLine(capOut, code));
                                    SetItemState(app.Id, "error");
                                    IncrementDone();
                                    continue;
                                }
                            }

                            // Reached without a file after a failed download, or for store
                            // entries. Download-only store entries skip this block and end as
                            // "error" at the download-only check below.
                            if (string.IsNullOrEmpty(targetPath) && !downloadOnly)
                            {
                                SetItemState(app.Id, "installing");
                                SetPhase("Đang tải & tự động cài đặt " + app.Name + " qua Winget…");
                                AddLog("⚙ Đang cài đặt " + app.Name + " (" + app.WingetId + ")…");
                                lock (_lock) { _prog.CurrentPct = 50; }

                                string instArgs = "install --id \"" + app.WingetId + "\" --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity";
                                // Only entries with WingetSource set, the store ones, pass
                                // --source; the others use winget's default sources.
                                if (!string.IsNullOrEmpty(app.WingetSource)) instArgs += " --source " + app.WingetSource;

                                string capOut;
                                int code = RunTrackedProcess("winget.exe", instArgs, out capOut);
                                if (_cancelFlag) { SetItemState(app.Id, "stopped"); continue; }

                                // These two negative codes are accepted as success alongside 0.
                                if (code == 0 || code == -1978335189 || code == -1978335188)
                                {
                                    wingetInstalledDirectly = true;
                                    lock (_lock) { _prog.CurrentPct = 100; }
                                    AddLog("✔ Đã cài đặt thành công " + app.Name + "!");
                                    SetItemState(app.Id, "done");
                                }
                                else
                                {
                                    AddLog("✖ Cài " + app.Name + " gặp lỗi: " + ExtractLastLine(capOut, code));
                                    SetItemState(app.Id, "error");
                                }
                                // This branch counts the item itself and then continues, so the
                                // IncrementDone at the bottom is not reached for it.
                                IncrementDone();
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // A cached file skips every download step; in download-only mode it then
                        // counts as downloaded.
                        AddLog("💾 Dùng bộ cài đã lưu sẵn trong thư mục: " + Path.GetFileName(targetPath));
                    }

                    // In download-only mode the item is "downloaded" when any file was obtained,
                    // whether cached, direct or from winget, and "error" otherwise.
                    if (downloadOnly)
                    {
                        SetItemState(app.Id, !string.IsNullOrEmpty(targetPath) ? "downloaded" : "error");
                        IncrementDone();
                        continue;
                    }

                    // Also requires the file to still exist; a file that disappeared after it was
                    // found ends as error through the branch below.
                    if (!wingetInstalledDirectly && !string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
                    {
                        SetItemState(app.Id, "installing");
                        SetPhase("Đang tự động cài đặt " + app.Name + "…");
                        AddLog("⚙ Đang tự động cài đặt " + app.Name + "…");
                        
                        bool installed = InstallLocalFile(app, targetPath);
                        if (_cancelFlag) { SetItemState(app.Id, "stopped"); continue; }
                        
                        if (installed)
                        {
                            AddLog("✔ Cài đặt hoàn tất: " + app.Name + "!");
                            SetItemState(app.Id, "done");
                        }
                        else
                        {
                            AddLog("✖ Cài đặt " + app.Name + " không thành công.");
                            SetItemState(app.Id, "error");
                        }
                    }
                    else if (!wingetInstalledDirectly)
                    {
                        SetItemState(app.Id, "error");
                    }
                }
                catch (Exception ex)
                {
                    // An exception caused by a StopQueue abort or kill is reported as stopped and
                    // not logged.
                    if (!_cancelFlag)
                    {
                        AddLog("✖ Lỗi khi xử lý " + app.Name + ": " + ex.Message);
                        SetItemState(app.Id, "error");
                    }
                    else SetItemState(app.Id, "stopped");
                }
                // Counts the items that ended in this pass, whether normally or through the catch.
                IncrementDone();
            }

            // Running is cleared under the lock so a new StartQueue can begin; after a cancel the
            // last percentage is kept instead of being forced to 100.
            lock (_lock)
            {
                _prog.Running = false;
                _prog.CurrentPct = _cancelFlag ? _prog.CurrentPct : 100;
                _prog.Phase = _cancelFlag ? "Đã dừng tiến trình." : (downloadOnly ? "Đã hoàn tất tải về thư mục lưu!" : "Đã hoàn tất tải & cài đặt tất cả ứng dụng đã chọn!");
            }
            AddLog(_cancelFlag ? "■ Tiến trình đã dừng." : "★ Toàn bộ hàng đợi đã hoàn tất!");
        }

        /// <summary>
        /// Streams the URL into destPath plus ".part" in 64 KiB chunks, updates progress after each
        /// chunk, then renames the file to destPath. It returns false with the exception message on
        /// failure, or with an empty message when cancelled.
        /// </summary>
        private bool DownloadFileWithProgress(string url, string destPath, out string err)
        {
            err = "";
            string partialPath = destPath + ".part";
            try
            {
                // A partial file left by an earlier attempt is removed so the new download starts
                // from zero.
                if (File.Exists(partialPath)) File.Delete(partialPath);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ZentaTo/1.0";
                req.AllowAutoRedirect = true;
                // Allows 20 s to get the response and 30 s for each read or write on the stream.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 30000;
                // Published so StopQueue can abort it; the finally block clears it.
                _activeWebReq = req;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = File.Create(partialPath))
                {
                    long total = resp.ContentLength;
                    byte[] buffer = new byte[65536];
                    long readTotal = 0;
                    int read;
                    Stopwatch sw = Stopwatch.StartNew();

                    while ((read = rs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Returning inside the using blocks closes both streams. The partial file
                        // stays on disk until the next attempt deletes it.
                        if (_cancelFlag) { try { req.Abort(); } catch { } return false; }
                        fs.Write(buffer, 0, read);
                        readTotal += read;

                        // The 0.1 s floor prevents an absurd speed from a near-zero elapsed time
                        // on the first chunk.
                        double elapsed = Math.Max(0.1, sw.Elapsed.TotalSeconds);
                        lock (_lock)
                        {
                            _prog.DownloadedMb = readTotal / 1048576.0;
                            _prog.TotalMb = total > 0 ? total / 1048576.0 : 0;
                            _prog.SpeedMBs = (readTotal / 1048576.0) / elapsed;
                            // For example, 5 MiB of 10 MiB gives 50. The value is capped at 99
                            // until the rename sets 100, and an unknown length (ContentLength -1)
                            // shows a fixed 50 with a total of 0.
                            _prog.CurrentPct = total > 0 ? Math.Min(99, (int)(readTotal * 100 / total)) : 50;
                        }
                    }
                }

                // Deletes a file with the same name first, because File.Move fails when the target
                // exists.
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(partialPath, destPath);
                lock (_lock) { _prog.CurrentPct = 100; }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                // A cleanup failure is ignored so the original error message is kept.
                try { if (File.Exists(partialPath)) File.Delete(partialPath); } catch { }
                return false;
            }
            finally { _activeWebReq = null; }
        }

        /// <summary>
        /// Chooses the method by extension. An .msi goes through msiexec, a .zip is extracted into
        /// a per-app folder and gets a shortcut, and anything else is run directly with the entry's
        /// silent switches. The return value says whether the step counts as success.
        /// </summary>
        private bool InstallLocalFile(AppCatalogItem app, string filePath)
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".msi")
            {
                // For example, "/i \"C:\\apps\\x.msi\" /qn /norestart" when the entry has no
                // SilentArgs.
                string args = "/i \"" + filePath + "\" " + (string.IsNullOrEmpty(app.SilentArgs) ? "/qn /norestart" : app.SilentArgs);
                string capOut;
                int code = RunTrackedProcess("msiexec.exe", args, out capOut);
                // Exit code 3010 is accepted as success alongside 0.
                return code == 0 || code == 3010;
            }
            else if (ext == ".zip")
            {
                // Admin rights select the machine-wide Program Files folder, otherwise a per-user
                // folder is used; CheckAppInstalled checks both.
                string extractDir = _hw.IsAdmin ? Path.Combine("C:\\Program Files\\ZentaToApps", app.Id) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaToApps", app.Id);
                try
                {
                    Directory.CreateDirectory(extractDir);
                    // The trailing separator makes the prefix test below reject sibling folders
                    // whose names only start with the same text.
                    string extractRoot = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
                    using (ZipArchive archive = ZipFile.OpenRead(filePath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Entries with an empty Name are folder entries; their folders are
                            // created when the files inside them are written.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            // An entry whose stored path climbs out of the folder stops the extraction.
                            string targetEntryPath = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
                            if (!targetEntryPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Tệp nén chứa đường dẫn ra ngoài thư mục giải nén: " + entry.FullName);
                            string? dirName = Path.GetDirectoryName(targetEntryPath);
                            if (!string.IsNullOrEmpty(dirName)) Directory.CreateDirectory(dirName);
                            // Existing files are overwritten, so extracting again replaces an
                            // earlier copy.
                            entry.ExtractToFile(targetEntryPath, true);
                        }
                    }

                    string? exePath = null;
                    if (!string.IsNullOrEmpty(app.ZipExeName))
                    {
                        // Prefers ZipExeName anywhere in the extracted tree, and falls back to the
                        // first *.exe found.
                        string[] foundExes = Directory.GetFiles(extractDir, app.ZipExeName, SearchOption.AllDirectories);
                        if (foundExes.Length > 0) exePath = foundExes[0];
                    }
                    if (string.IsNullOrEmpty(exePath))
                    {
                        string[] allExes = Directory.GetFiles(extractDir, "*.exe", SearchOption.AllDirectories);
                        if (allExes.Length > 0) exePath = allExes[0];
                    }

                    if (!string.IsNullOrEmpty(exePath))
                    {
                        if (app.Id == "armoury")
                        {
                            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                            AddLog("ℹ Đã giải nén & khởi chạy trình cài đặt ASUS Armoury Crate.");
                            return true;
                        }
                        else
                        {
                            CreateDesktopShortcut(app.Name, exePath);
                            AddLog("✔ Đã giải nén vào " + extractDir + " & tạo lối tắt ngoài Desktop.");
                            return true;
                        }
                    }
                    // An archive with no executable at all still counts as installed.
                    return true;
                }
                catch (Exception ex)
                {
                    AddLog("✖ Lỗi giải nén " + app.Name + ": " + ex.Message);
                    return false;
                }
            }
            else
            {
                // Files that are neither MSI nor zip get "/S" when the entry has no switches of
                // its own.
                string args = string.IsNullOrEmpty(app.SilentArgs) ? "/S" : app.SilentArgs;
                string capOut;
                int code = RunTrackedProcess(filePath, args, out capOut);
                // Codes 3010 and 1638 are accepted besides 0.
                return code == 0 || code == 3010 || code == 1638;
            }
        }

        /// <summary>
        /// Writes a .lnk file on the Desktop through the WScript.Shell COM object, run via
        /// PowerShell; every failure is swallowed.
        /// </summary>
        private static void CreateDesktopShortcut(string name, string exePath)
        {
            try
            {
                string cleanName = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
                // Drops the text from the first "(" on, so "Tool X (Portable)" becomes "Tool
                // X.lnk".
                if (cleanName.Contains("(")) cleanName = cleanName.Substring(0, cleanName.IndexOf('(')).Trim();
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), cleanName + ".lnk");
                // Single quotes are doubled because each path sits inside a PowerShell
                // single-quoted string.
                string psScript = string.Format("$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{0}'); $s.TargetPath = '{1}'; $s.WorkingDirectory = '{2}'; $s.Save()", shortcutPath.Replace("'", "''"), exePath.Replace("'", "''"), (Path.GetDirectoryName(exePath) ?? "").Replace("'", "''"));
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + psScript + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (Process? p = Process.Start(psi))
                {
                    // Waits at most four seconds, so the shortcut may not exist yet when the
                    // method returns.
                    if (p != null) p.WaitForExit(4000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a hidden child process, gathers its stdout and stderr lines into one buffer, and
        /// checks for a cancel every 250 ms. It returns the exit code, -1 when no process started,
        /// or -2 when cancelled.
        /// </summary>
        private int RunTrackedProcess(string exe, string args, out string capturedOutput)
        {
            StringBuilder sb = new StringBuilder();
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe, Arguments = args, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process? p = Process.Start(psi))
            {
                if (p == null) { capturedOutput = ""; return -1; }
                // Published for StopQueue and Dispose; the finally block clears it.
                _activeProc = p;
                // The two handlers can run on different pool threads, so the shared builder is
                // locked; blank lines are dropped.
                p.OutputDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (sb) sb.AppendLine(e.Data); };
                try
                {
                    // Reading both streams asynchronously keeps the child from blocking on a full
                    // pipe while this thread waits.
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    while (!p.WaitForExit(250)) { if (_cancelFlag) { try { p.Kill(); } catch { } capturedOutput = sb.ToString(); return -2; } }
                    // Gives the asynchronous readers up to one more second before the buffered
                    // text is taken.
                    p.WaitForExit(1000);
                    capturedOutput = sb.ToString();
                    return p.ExitCode;
                }
                finally { _activeProc = null; }
            }
        }

        /// <summary>
        /// Picks the last meaningful line of tool output for the log. It scans upward and skips
        /// lines of three characters or fewer and those starting with -, \, / or |. If no line
        /// qualifies, it formats the exit code instead.
        /// </summary>
        private static string ExtractLastLine(string text, int code)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string l = lines[i].Trim();
                    if (l.Length > 3 && !l.StartsWith("-") && !l.StartsWith("\\") && !l.StartsWith("/") && !l.StartsWith("|")) return l;
                }
            }
            // Masking to 32 bits shows negative codes as unsigned hex, so -2 becomes FFFFFFFE.
            return "mã thoát 0x" + (code & 0xFFFFFFFFL).ToString("X8");
        }

        private void SetItemState(string id, string state) { lock (_lock) { _prog.ItemStates[id] = state; } }
        private void SetPhase(string text) { lock (_lock) { _prog.Phase = text; } }
        private void IncrementDone() { lock (_lock) { _prog.CompletedCount++; } }
        /// <summary>
        /// Prefixes the local time as HH:mm:ss and keeps only the newest 120 entries by dropping
        /// the oldest.
        /// </summary>
        private void AddLog(string msg) { lock (_lock) { _prog.Logs.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg); if (_prog.Logs.Count > 120) _prog.Logs.RemoveAt(0); } }

        /// <summary>
        /// Sets the cancel flag and interrupts any active download or child process, then returns
        /// without waiting for the worker thread.
        /// </summary>
        public void Dispose()
        {
            _cancelFlag = true;
            try { if (_activeWebReq != null) _activeWebReq.Abort(); } catch { }
            try { if (_activeProc != null && !_activeProc.HasExited) _activeProc.Kill(); } catch { }
        }
    }
}
