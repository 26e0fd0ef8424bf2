using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace App.Maintenance
{
    /// <summary>
    /// 本机目录：已安装程序、开始菜单快捷方式、商店识别出的应用与保存的下载队列
    /// </summary>
    internal class AppCatalog
    {
        internal class CatalogState
        {
            /// <summary>商店识别出的本机应用</summary>
            internal List<StoreAppInfo> Recognized = new List<StoreAppInfo>();

            internal List<InstalledAppInfo> Installed = new List<InstalledAppInfo>();

            internal List<NamedItem> Shortcuts = new List<NamedItem>();
        }

        internal static CatalogState State;

        private static List<StoreAppInfo> savedEntries;

        private static readonly object stateLock = new object();

        private static readonly string[] uninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// 读取已安装程序与快捷方式
        /// </summary>
        internal static void LoadState(bool force)
        {
            lock (stateLock)
            {
                if (State != null && !force)
                {
                    return;
                }
                CatalogState state = new CatalogState();
                if (State != null)
                {
                    state.Recognized = State.Recognized;
                    state.Shortcuts = State.Shortcuts;
                }
                state.Installed = ScanRegistryPrograms();
                State = state;
            }
            RescanShortcuts(null, false);
        }

        /// <summary>
        /// 从注册表的卸载信息读取已安装程序
        /// </summary>
        internal static List<InstalledAppInfo> ScanRegistryPrograms()
        {
            List<InstalledAppInfo> list = new List<InstalledAppInfo>();
            try
            {
                foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    foreach (string path in uninstallKeys)
                    {
                        using (RegistryKey key = hive.OpenSubKey(path))
                        {
                            if (key == null)
                            {
                                continue;
                            }
                            foreach (string name in key.GetSubKeyNames())
                            {
                                using (RegistryKey sub = key.OpenSubKey(name))
                                {
                                    InstalledAppInfo info = ReadProgram(sub);
                                    if (info != null && !list.Exists(p => p.PackageName.Equals(info.PackageName, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        list.Add(info);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CacheManager.LogIfNotEmpty("Scan installed programs failed: " + ex.Message);
            }
            return list;
        }

        private static InstalledAppInfo ReadProgram(RegistryKey key)
        {
            string name = key?.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(name) || Equals(key.GetValue("SystemComponent"), 1))
            {
                return null;
            }
            string icon = key.GetValue("DisplayIcon") as string;
            string startUp = string.IsNullOrEmpty(icon) ? null : icon.Split(',')[0].Trim('"', ' ');
            string quiet = key.GetValue("QuietUninstallString") as string;
            return new InstalledAppInfo
            {
                PackageName = name.Trim(),
                VersionNo = key.GetValue("DisplayVersion") as string,
                StartUp = startUp != null && startUp.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !CacheManager.ContainsKeyword(Path.GetFileName(startUp).ToLowerInvariant()) ? startUp : null,
                UnstallPath = key.GetValue("UninstallString") as string,
                IconPath = icon,
                InstallDate = key.GetValue("InstallDate") as string,
                Publisher = key.GetValue("Publisher") as string,
                IsSilentUninstall = !string.IsNullOrEmpty(quiet),
                SilentUninstallParams = quiet
            };
        }

        private static InstalledAppInfo FindProgram(List<InstalledAppInfo> programs, string appName)
        {
            if (programs == null || string.IsNullOrEmpty(appName))
            {
                return null;
            }
            string name = appName.Trim();
            return programs.FirstOrDefault(p => p.PackageName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? programs.FirstOrDefault(p => p.PackageName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 已安装程序，refresh 时重新读取注册表
        /// </summary>
        internal static List<InstalledAppInfo> GetInstalledPrograms(bool refresh)
        {
            if (State == null)
            {
                LoadState(true);
            }
            else if (refresh)
            {
                State.Installed = ScanRegistryPrograms();
            }
            return State.Installed;
        }

        internal static bool IsInstalled(string appName)
        {
            return FindProgram(GetInstalledPrograms(false), appName) != null;
        }

        /// <summary>
        /// 商店已识别出该应用（更新而非新装）
        /// </summary>
        internal static bool ContainsEntry(string appName)
        {
            List<StoreAppInfo> entries = State?.Recognized;
            return entries != null && entries.Exists(e => appName.Equals(e.AppName));
        }

        /// <summary>
        /// 本地版本不低于所需版本；任一版本未知时视为满足
        /// </summary>
        internal static bool IsVersionAtLeast(string version, string required)
        {
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(required))
            {
                return true;
            }
            string[] have = version.Split('.');
            string[] want = required.Split('.');
            for (int i = 0; i < Math.Max(have.Length, want.Length); i++)
            {
                long a = i < have.Length ? ParsePart(have[i]) : 0;
                long b = i < want.Length ? ParsePart(want[i]) : 0;
                if (a != b)
                {
                    return a > b;
                }
            }
            return true;
        }

        private static long ParsePart(string part)
        {
            string digits = new string(part.TakeWhile(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0 : long.Parse(digits.Length > 18 ? digits.Substring(0, 18) : digits);
        }

        /// <summary>
        /// 本机已安装且商店识别出的应用；showAll 时也列出商店未识别的程序
        /// </summary>
        internal static List<StoreAppInfo> BuildEntryList(bool showAll)
        {
            List<InstalledAppInfo> installed = GetInstalledPrograms(false);
            List<StoreAppInfo> entries = new List<StoreAppInfo>();
            InstalledAppsResult result = installed.Count == 0 ? null : AppQueryService.GetPackageUpdates(installed);
            if (result != null && result.DeviceApps != null)
            {
                foreach (StoreAppInfo app in result.DeviceApps)
                {
                    InstalledAppInfo local = FindProgram(installed, app.AppName);
                    if (local != null)
                    {
                        app.VersionLocalNo = local.VersionNo;
                        app.StartUp = local.StartUp ?? FindShortcutPath(app.AppName);
                        app.InstallDateStr = local.InstallDate;
                        app.IsSilentUninstall = app.IsSilentUninstall || local.IsSilentUninstall;
                        app.SilentUninstallParams = app.SilentUninstallParams ?? local.SilentUninstallParams;
                    }
                    entries.Add(app);
                }
            }
            State.Recognized = new List<StoreAppInfo>(entries);
            if (showAll)
            {
                foreach (InstalledAppInfo program in installed)
                {
                    if (!entries.Exists(e => program.PackageName.Equals(e.AppName)))
                    {
                        entries.Add(new StoreAppInfo
                        {
                            AppName = program.PackageName,
                            VersionLocalNo = program.VersionNo,
                            StartUp = program.StartUp,
                            PublishStr = program.Publisher,
                            InstallDateStr = program.InstallDate,
                            IsSilentUninstall = program.IsSilentUninstall,
                            SilentUninstallParams = program.SilentUninstallParams
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// 有新版本的已安装应用，refresh 时重新读取已安装程序
        /// </summary>
        internal static List<StoreAppInfo> GetVisibleEntries(bool refresh)
        {
            GetInstalledPrograms(refresh);
            return BuildEntryList(false).FindAll(e => !IsVersionAtLeast(e.VersionLocalNo, e.VersionNo));
        }

        /// <summary>
        /// 读取上次保存的下载队列，未完成的任务恢复为暂停
        /// </summary>
        internal static List<StoreAppInfo> LoadSavedEntries()
        {
            List<StoreAppInfo> list = ApiClient.DeserializeJson(CacheManager.ReadState() ?? string.Empty, new List<StoreAppInfo>()) as List<StoreAppInfo> ?? new List<StoreAppInfo>();
            foreach (StoreAppInfo app in list)
            {
                if (app.State == 1 || app.State > 10)
                {
                    app.State = 2;
                }
            }
            savedEntries = list;
            return list;
        }

        internal static void SetSavedEntries(List<StoreAppInfo> entries)
        {
            savedEntries = entries;
        }

        internal static void SaveSavedEntries()
        {
            if (savedEntries != null)
            {
                CacheManager.WriteState(ApiClient.SerializeJson(new List<StoreAppInfo>(savedEntries)));
            }
        }

        /// <summary>
        /// 重新收集开始菜单与桌面的快捷方式；给定应用时记下其快捷方式为启动路径
        /// </summary>
        internal static void RescanShortcuts(StoreAppInfo app, bool full)
        {
            List<NamedItem> known = full || State == null ? new List<NamedItem>() : State.Shortcuts;
            List<NamedItem> shortcuts = new List<NamedItem>();
            Environment.SpecialFolder[] folders =
            {
                Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu,
                Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory
            };
            foreach (Environment.SpecialFolder folder in folders)
            {
                string dir = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }
                try
                {
                    foreach (string lnk in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories))
                    {
                        shortcuts.Add(known.Find(s => s.Id.Equals(lnk)) ?? ResolveShortcut(lnk));
                    }
                }
                catch (Exception ex)
                {
                    CacheManager.LogIfNotEmpty("Scan shortcuts failed: " + ex.Message);
                }
            }
            lock (stateLock)
            {
                if (State == null)
                {
                    State = new CatalogState();
                }
                State.Shortcuts = shortcuts;
            }
            if (app != null)
            {
                string path = FindShortcutPath(app.AppName);
                if (!string.IsNullOrEmpty(path))
                {
                    app.StartUp = path;
                }
            }
        }

        private static NamedItem ResolveShortcut(string lnk)
        {
            string target = null;
            try
            {
                target = ShortcutResolver.GetShortcutTarget(lnk);
            }
            catch (Exception ex)
            {
                CacheManager.LogIfNotEmpty("Resolve shortcut failed: " + ex.Message);
            }
            return new NamedItem { Id = lnk, Name = Path.GetFileNameWithoutExtension(lnk), Path = target };
        }

        /// <summary>
        /// 快捷方式及其目标
        /// </summary>
        internal static NamedItem FindShortcut(string lnk)
        {
            return State?.Shortcuts.Find(s => s.Id.Equals(lnk, StringComparison.OrdinalIgnoreCase)) ?? ResolveShortcut(lnk);
        }

        /// <summary>
        /// 应用名称对应的快捷方式路径
        /// </summary>
        internal static string FindShortcutPath(string appName)
        {
            List<NamedItem> shortcuts = State?.Shortcuts;
            if (shortcuts == null || string.IsNullOrEmpty(appName))
            {
                return null;
            }
            string name = TrimProgramName(appName, string.Empty);
            NamedItem item = shortcuts.Find(s => s.Name.Equals(appName, StringComparison.OrdinalIgnoreCase))
                ?? shortcuts.Find(s => name.Length > 0 && s.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return item?.Id;
        }

        /// <summary>
        /// 应用的启动路径：程序本身，否则其快捷方式
        /// </summary>
        internal static string ResolveTargetPath(string appName)
        {
            InstalledAppInfo program = FindProgram(GetInstalledPrograms(false), appName);
            if (program != null && !string.IsNullOrEmpty(program.StartUp) && File.Exists(program.StartUp))
            {
                return program.StartUp;
            }
            return FindShortcutPath(appName);
        }

        /// <summary>
        /// 去掉名称中的括号说明与末尾版本号
        /// </summary>
        internal static string TrimProgramName(string appName, string replacement)
        {
            if (string.IsNullOrEmpty(appName))
            {
                return appName;
            }
            string name = Regex.Replace(appName, @"\s*[\(（\[][^\)）\]]*[\)）\]]", replacement);
            name = Regex.Replace(name, @"\s*v?\d+(\.\d+)+\s*$", replacement, RegexOptions.IgnoreCase);
            return name.Trim();
        }

        /// <summary>
        /// 通过 WMI 读取快捷方式的目标
        /// </summary>
        internal static string QueryWmiValue(string lnk)
        {
            try
            {
                string name = lnk.Replace(@"\", @"\\").Replace("'", @"\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Target FROM Win32_ShortcutFile WHERE Name = '" + name + "'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        return mo["Target"]?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Query shortcut target failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 应用（名称须完全一致）的卸载命令，拆为程序与参数；找不到应用时返回 null
        /// </summary>
        internal static string[] SplitLaunchCommand(string appName)
        {
            string name = appName.Trim();
            string command = GetInstalledPrograms(false).Find(p => p.PackageName.Equals(name, StringComparison.OrdinalIgnoreCase))?.UnstallPath?.Trim();
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }
            int end;
            string file;
            if (command.StartsWith("\""))
            {
                end = command.IndexOf('"', 1);
                file = end < 0 ? command.Trim('"') : command.Substring(1, end - 1);
                end = end < 0 ? command.Length : end + 1;
            }
            else
            {
                end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                end = end < 0 ? command.Length : end + 4;
                file = command.Substring(0, end);
            }
            string args = command.Substring(end).Trim();
            return new[] { file, args.Length == 0 ? null : args };
        }

        /// <summary>
        /// 免安装应用：其程序文件夹存在即为已安装，并加入已安装程序
        /// </summary>
        internal static bool AddProgramFolder(string appName)
        {
            foreach (string root in new[] { CacheManager.ProgramFilesDirectory, CacheManager.ProgramFilesX86Directory })
            {
                string dir = string.IsNullOrEmpty(root) ? null : Path.Combine(root, appName);
                if (dir == null || !Directory.Exists(dir))
                {
                    continue;
                }
                List<InstalledAppInfo> installed = GetInstalledPrograms(false);
                if (FindProgram(installed, appName) == null)
                {
                    string exe = Directory.EnumerateFiles(dir, "*.exe").FirstOrDefault();
                    installed.Add(new InstalledAppInfo
                    {
                        PackageName = appName,
                        StartUp = exe,
                        VersionNo = exe == null ? null : FileVersionInfo.GetVersionInfo(exe).FileVersion
                    });
                }
                return true;
            }
            return false;
        }
    }
}
