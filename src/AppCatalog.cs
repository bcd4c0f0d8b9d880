/*
 * Two field-only classes: AppCatalogItem holds one app's download, silent-install, package-manager
 * and detection data, while AppQueueProgress holds mutable state for one batch, with counters, the
 * current item, megabyte totals and per-item states.
 */
using System;
using System.Collections.Generic;

namespace ZentaTo
{
    public class AppCatalogItem
    {
        public string Id;
        public string Name;
        public string Category;
        public string Description;
        public bool DefaultOfficePack;
        public string BrandMatch;
        public string DirectUrl;
        public string FileName;
        public string SilentArgs;
        public string WingetId;
        public string WingetSource;
        public string PortalUrl;
        public string[] DetectKeywords;
        public string[] AppxPrefixes;
        public bool IsZipPortable;
        public string ZipExeName;
    }

    public class AppQueueProgress
    {
        public bool Running;
        public bool DownloadOnly;
        public bool CancelRequested;
        public int TotalCount;
        public int CompletedCount;
        public string CurrentAppId = "";
        public string CurrentAppName = "";
        /// <summary>
        /// Phase starts with a fixed text, before any item is processed.
        /// </summary>
        public string Phase = "Sẵn sàng";
        public int CurrentPct;
        public double DownloadedMb;
        public double TotalMb;
        public double SpeedMBs;
        /// <summary>
        /// Keys compare case-insensitively by ordinal rules, so "Chrome" and "chrome" address the
        /// same entry.
        /// </summary>
        public Dictionary<string, string> ItemStates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Logs = new List<string>();
    }
}
