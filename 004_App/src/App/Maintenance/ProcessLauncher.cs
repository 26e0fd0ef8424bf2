/*
 * Starts, opens and uninstalls applications by several routes: a session user token with
 * CreateProcessAsUser, plain Process.Start, and shell execution. FindInstalledApp and OpenPath
 * resolve names or commands through AppCatalog, and OpenPath can also fall back to
 * AppNameTable.AppEntries. RunUninstallerAsync prepares an uninstall command on a background
 * thread. It either hands the command to a callback, or starts it and polls the process list and
 * the registry scan until the program disappears or ten minutes pass. Its outcome reaches the
 * caller only through the result and operationCallback delegates.
 */
using ObdeLin;
using ObdeLin.Plugs;
using ObdeLin.Plugs.Delegate;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Maintenance {
    internal class ProcessLauncher {
        /// <summary>
        /// Managed mirror of the Win32 STARTUPINFO structure, passed by reference to
        /// CreateProcessAsUser; field order and types are the native layout, so fields must not be
        /// reordered.
        /// </summary>
        internal struct StartupInfo {
            internal int Size;
            internal string Reserved;
            internal string Desktop;
            internal string Title;
            internal int X;
            internal int Y;
            internal int Width;
            internal int Height;
            internal int XChars;
            internal int YChars;
            internal int FillAttribute;
            internal int Flags;
            internal short ShowWindow;
            internal short Reserved2;
            internal nint StdInput;
            internal nint StdOutput;
            internal nint StdError;
            internal nint ReservedHandle;
        }

        /// <summary>
        /// Mirror of PROCESS_INFORMATION, filled by CreateProcessAsUser with the handles and ids of
        /// the new process and its first thread.
        /// </summary>
        internal struct ProcessInfo {
            internal nint ProcessHandle;
            internal nint ThreadHandle;
            internal int ProcessId;
            internal int ThreadId;
        }

        /// <summary>
        /// Creation flags OR'd together for CreateProcessAsUser: normal scheduling priority and a
        /// new console for the child.
        /// </summary>
        private const uint NormalPriorityClass = 0x00000020;
        private const uint CreateNewConsole = 0x00000010;
        private const short SwShow = 5;

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool QueryUserToken(int pId, out nint token);
        /// <summary>
        /// SetLastError lets StartAsUser read the native error code with Marshal.GetLastWin32Error
        /// after a failed call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CreateProcessAsUser(nint userToken, string appName, string cmdLine, nint pSec, nint tSec, bool inherit, uint flags, nint env, string curDir, [In] ref StartupInfo lpsi, out ProcessInfo lppi);
        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        public static extern nint ShellExecute(nint hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommand nShowCmd);

        /// <summary>
        /// Launches command under the token of a logged-on user session, so the child runs in that
        /// user's context. It returns false after logging the Win32 error if the token query or the
        /// process creation fails, and on success logs the new process id.
        /// </summary>
        private static bool StartAsUser(string command) {
            if (!QueryUserToken(-1, out nint userToken)) {
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString400() + Marshal.GetLastWin32Error());
                return false;
            }
            StartupInfo si = new StartupInfo();
            // Size must hold the marshalled struct size before the call, because the native side
            // reads it to know the structure it was given.
            si.Size = Marshal.SizeOf(si);
            si.Desktop = Resources.StringTable.GetString401();
            si.ShowWindow = SwShow;
            si.Flags = 1;
            ProcessInfo pi;
            // command is passed as the application name with a command line from the string table;
            // handles are not inherited, and a zero environment and null directory leave both to
            // CreateProcessAsUser's defaults.
            bool success = CreateProcessAsUser(userToken, command, Resources.StringTable.GetString12(), IntPtr.Zero, IntPtr.Zero, false, NormalPriorityClass | CreateNewConsole, IntPtr.Zero, null, ref si, out pi);
            if (!success) {
                int err = Marshal.GetLastWin32Error();
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString402() + err);
                return success;
            }
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString403() + pi.ProcessId + Resources.StringTable.GetString404());
            return success;
        }

        /// <summary>
        /// Values for ShellExecute's nShowCmd; several names are aliases of one value, such as
        /// Normal and ShowNormal, both 1.
        /// </summary>
        public enum ShowCommand {
            Hide = 0,
            Normal = 0x01,
            ShowNormal = 0x01,
            ShowMinimized = 0x02,
            Maximize = 0x03,
            ShowMaximized = 0x03,
            ShowNoActivate = 0x04,
            Show = 0x05,
            Minimize = 0x06,
            MinimizeNoActivate = 0x07,
            ShowNaNoActivate = 0x08,
            Restore = 0x09,
            ShowDefault = 0x0A,
            ForceMinimize = 0x0B,
            ShowMinimizedAlias = 0x0B
        }



        /// <summary>
        /// Reports only whether Process.Start threw: any exception, whatever its cause, gives
        /// false, and the started process is not waited on.
        /// </summary>
        private static bool TryStartProcess(string cmdLine) {
            try {
                Console.WriteLine(Resources.StringTable.GetString405() + cmdLine);
                Process.Start(cmdLine);
            } catch {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps an app command to an entry of list by install directory. Only commands ending with
        /// the string-table suffix and resolving to a non-empty path are handled; all others give
        /// null. The first installed program whose StartUp directory equals the command's directory
        /// decides: the list item whose appName equals its PackageName, or null.
        /// </summary>
        internal static AppInfo FindInstalledApp(string appCmd, List<AppInfo> list) {
            Console.WriteLine(Resources.StringTable.GetString406() + appCmd);
            List<InstalledAppInfo> installedPrograms = AppCatalog.GetInstalledPrograms(false);
            if (appCmd.EndsWith(Resources.StringTable.GetString52())) {
                string path = AppCatalog.QueryWmiValue(appCmd);
                string appDir = Path.GetDirectoryName(path);
                Console.WriteLine(Resources.StringTable.GetString407() + path);
                if (string.IsNullOrEmpty(path)) {
                    return null;
                }
                foreach (InstalledAppInfo key in installedPrograms) {
                    if (string.IsNullOrEmpty(key.StartUp) || string.IsNullOrEmpty(key.PackageName)) {
                        continue;
                    }
                    // A resolved StartUp is written back into the InstalledAppInfo object; an
                    // empty lookup result leaves the original value.
                    if (key.StartUp.EndsWith(Resources.StringTable.GetString52())) {
                        string resolvedPath = AppCatalog.QueryWmiValue(key.StartUp);
                        Console.WriteLine(Resources.StringTable.GetString408() + resolvedPath);
                        if (!string.IsNullOrEmpty(resolvedPath)) {
                            key.StartUp = resolvedPath;
                        }
                    }
                    string dir = Path.GetDirectoryName(key.StartUp);
                    Console.WriteLine(Resources.StringTable.GetString409() + key.StartUp);
                    Console.WriteLine(Resources.StringTable.GetString410() + dir);
                    // The search ends at the first directory match, so later installed programs in
                    // the same directory are never tried.
                    if (dir.Equals(appDir)) {
                        foreach (AppInfo item in list) {
                            if (string.IsNullOrEmpty(item.appName)) {
                                continue;
                            }
                            if (item.appName.Equals(key.PackageName)) {
                                return item;
                            }
                        }
                        return null;
                    }
                }
                return null;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Returns null once a target is opened, or an error message when none resolves. Lookup
        /// tries the name as given, then the name trimmed by AppCatalog.TrimProgramName, then
        /// AppEntries, where a LocalName match resolves the PackageName and a PackageName match
        /// resolves the LocalName.
        /// </summary>
        public static string OpenPath(string appName) {
            string errorMessage = Resources.StringTable.GetString12();
            bool found = true;
            string targetPath = AppCatalog.ResolveTargetPath(appName);
            Console.WriteLine(Resources.StringTable.GetString411() + targetPath);
            if (string.IsNullOrEmpty(targetPath)) {
                appName = AppCatalog.TrimProgramName(appName, Resources.StringTable.GetString12());
                targetPath = AppCatalog.ResolveTargetPath(appName);
            }
            if (string.IsNullOrEmpty(targetPath) && AppNameTable.AppEntries != null) {
                Console.WriteLine(Resources.StringTable.GetString412());
                // Only the first entry matching by either name is tried; if its counterpart also
                // resolves empty, later entries are not consulted.
                foreach (PackageMenuInfo item in AppNameTable.AppEntries) {
                    if (item.LocalName.Equals(appName)) {
                        targetPath = AppCatalog.ResolveTargetPath(item.PackageName);
                        break;
                    }
                    if (item.PackageName.Equals(appName)) {
                        targetPath = AppCatalog.ResolveTargetPath(item.LocalName);
                        break;
                    }
                }
            }
            // Targets ending with the string-table suffix are opened through the shell; others are
            // passed as the argument to a fixed program from the string table.
            if (string.IsNullOrEmpty(targetPath)) {
                errorMessage = Resources.StringTable.GetString413();
                found = false;
            } else if (targetPath.EndsWith(Resources.StringTable.GetString52())) {
                Process.Start(new ProcessStartInfo(targetPath) { UseShellExecute = true });
            } else {
                Process.Start(Resources.StringTable.GetString414(), targetPath);
            }
            // errorMessage is returned only when found is false, and that branch has already
            // replaced it, so the second fallback applies only if that replacement is empty.
            if (!found) {
                if (!string.IsNullOrEmpty(errorMessage)) {
                    return errorMessage;
                }
                return Resources.StringTable.GetString415();
            }
            return null;
        }

        /// <summary>
        /// Rescans the registry program list on every call and matches PackageName exactly against
        /// the given text; each poll in RunUninstallerAsync pays for a full scan.
        /// </summary>
        private static bool IsAppInstalled(string appName) {
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString416() + appName);
            foreach (InstalledAppInfo item in AppCatalog.ScanRegistryPrograms()) {
                if (item.PackageName.Equals(appName)) {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Runs on a new background thread and returns at once. When isFor64Bits is true, nothing
        /// is started and operationCallback must be non-null. result is called in every catch block
        /// even on that path, so it should be non-null as well.
        /// </summary>
        public static void RunUninstallerAsync(string cmd, int model, UninstallAppResult result, bool isFor64Bits = false, OperationCallback operationCallback = null) {
            Thread thread = new Thread(delegate () {
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString455() + cmd);
                var startTime = System.DateTime.Now;
                // cmdArr[0] is used as the program and cmdArr[1] as its arguments, and either may
                // come back null.
                string[] cmdArr = AppCatalog.SplitLaunchCommand(cmd.Trim());
                // Any exception inside, including from Process.Start or the waits, lands in a
                // catch block below that reports failure through result with the exception
                // message.
                try {
                    ProcessStartInfo info = new ProcessStartInfo {
                        Verb = Resources.StringTable.GetString456(),
                        UseShellExecute = true
                    };
                    // An unsplittable command is a failure: the 64-bit path gets string-table
                    // values for file and arguments, the other path a message.
                    if (cmdArr is null || cmdArr[0] is null) {
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString457() + cmd);
                        if (isFor64Bits) {
                            operationCallback(false, Resources.StringTable.GetString12(), Resources.StringTable.GetString12(), cmd);
                        } else {
                            result(false, Resources.StringTable.GetString458(), cmd);
                        }
                        return;
                    }
                    // A program part that starts with the string-table prefix after lowercasing is
                    // swapped for a fixed program, with the lowercased argument part after a
                    // replacement as its arguments; an empty argument part is a failure.
                    if (cmdArr[0].ToLower().StartsWith(Resources.StringTable.GetString459())) {
                        info.FileName = Resources.StringTable.GetString460();
                        if (string.IsNullOrEmpty(cmdArr[1])) {
                            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString457() + cmd);
                            if (isFor64Bits) {
                                operationCallback(false, Resources.StringTable.GetString12(), Resources.StringTable.GetString12(), cmd);
                            } else {
                                result(false, Resources.StringTable.GetString458(), cmd);
                            }
                            return;
                        }
                        info.Arguments = cmdArr[1].ToLower().Replace(Resources.StringTable.GetString461(), Resources.StringTable.GetString462());
                    } else {
                        if (cmdArr[1] is null) {
                            info.FileName = cmdArr[0];
                        } else {
                            if (!string.IsNullOrEmpty(cmdArr[1])) {
                                // The four string-table suffixes are tested in turn, and Replace
                                // removes every occurrence of a matched suffix, not only the
                                // trailing one. The first suffix is the token that model 1 below
                                // adds back once at the front.
                                if (cmdArr[1].EndsWith(Resources.StringTable.GetString202())) {
                                    cmdArr[1] = cmdArr[1].Replace(Resources.StringTable.GetString202(), Resources.StringTable.GetString12());
                                }
                                if (cmdArr[1].EndsWith(Resources.StringTable.GetString463())) {
                                    cmdArr[1] = cmdArr[1].Replace(Resources.StringTable.GetString463(), Resources.StringTable.GetString12());
                                }
                                if (cmdArr[1].EndsWith(Resources.StringTable.GetString464())) {
                                    cmdArr[1] = cmdArr[1].Replace(Resources.StringTable.GetString464(), Resources.StringTable.GetString12());
                                }
                                if (cmdArr[1].EndsWith(Resources.StringTable.GetString465())) {
                                    cmdArr[1] = cmdArr[1].Replace(Resources.StringTable.GetString465(), Resources.StringTable.GetString12());
                                }
                            }
                            info.FileName = cmdArr[0];
                            info.Arguments = cmdArr[1];
                        }
                    }
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString466() + info.FileName + Resources.StringTable.GetString467() + model);
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString468() + info.Arguments + Resources.StringTable.GetString467() + model);
                    // With arguments A, model 1 yields the token, the separator and A; with no
                    // arguments, just the token.
                    if (model == 1) {
                        string arguments = Resources.StringTable.GetString202();
                        if (!string.IsNullOrEmpty(info.Arguments)) {
                            arguments = arguments + Resources.StringTable.GetString193() + info.Arguments;
                        }
                        info.Arguments = arguments;
                        System.Console.WriteLine(Resources.StringTable.GetString469()+arguments);
                    }
                    if (isFor64Bits) {
                        operationCallback(true, info.FileName, info.Arguments, cmd);
                    } else {
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString468() + info.Arguments + Resources.StringTable.GetString467() + model);
                        // The process list is captured before starting so FindRelatedProcesses can
                        // compare against it after the uninstaller exits.
                        var oldProcessList = Process.GetProcesses().ToList();
                        System.Console.WriteLine(Resources.StringTable.GetString470() + oldProcessList.Count);
                        var process = Process.Start(info);
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString471() + process.Id);
                        process.WaitForExit();
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString472() + cmd);
                        var relatedProcesses = ProcessFinder.FindRelatedProcesses(process, oldProcessList);
                        System.Console.WriteLine(Resources.StringTable.GetString473() + (relatedProcesses != null));
                        Thread.Sleep(1000);
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString474());
                        // If the program is already gone from the scan one second after the
                        // uninstaller exits, success is reported without looking at related
                        // processes.
                        if (IsAppInstalled(cmd)) {
                            // Each pass waits up to 60 seconds on the first related process,
                            // checks registration twice one second apart, then refreshes the list.
                            // Every break reports its own result and leaves the list non-null, so
                            // the block after the loop runs only when the list becomes null.
                            while (relatedProcesses != null) {
                                foreach (var p in relatedProcesses) {
                                    System.Console.WriteLine(Resources.StringTable.GetString475() + p.ProcessName);
                                }
                                // 判断前后之间相隔10分钟退出死循环
                                if (startTime.AddMinutes(10) < System.DateTime.Now) {
                                    // Past the limit the outcome rests only on whether the program
                                    // is still registered. The limit is checked only at the top of
                                    // a pass, and a pass can take about 62 seconds, so the report
                                    // can come about a minute late.
                                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString476());
                                    if (IsAppInstalled(cmd)) {
                                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString477() + cmd);
                                        result(false, Resources.StringTable.GetString478(), cmd);
                                        break;
                                    } else {
                                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                                        result(true, Resources.StringTable.GetString480(), cmd);
                                        break;
                                    }
                                }
                                try {
                                    // An exception from waiting is swallowed and the pass carries
                                    // on as if the process had exited.
                                    var exited = relatedProcesses[0].WaitForExit(60 * 1000);
                                    System.Console.WriteLine(Resources.StringTable.GetString481() + exited);
                                    if (!exited) {
                                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString482());
                                        // Still registered after a timed-out wait: continue skips
                                        // the sleeps and the refresh, so the same process is
                                        // waited on again after the time check.
                                        if (IsAppInstalled(cmd)) {
                                            continue;
                                        } else {
                                            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                                            result(true, Resources.StringTable.GetString480(), cmd);
                                            break;
                                        }
                                    }
                                } catch { }
                                Thread.Sleep(1000);
                                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString483());
                                if (!IsAppInstalled(cmd)) {
                                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                                    result(true, Resources.StringTable.GetString480(), cmd);
                                    break;
                                }
                                Thread.Sleep(1000);
                                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString484());
                                if (!IsAppInstalled(cmd)) {
                                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                                    result(true, Resources.StringTable.GetString480(), cmd);
                                    break;
                                }
                                relatedProcesses = ProcessFinder.FindRelatedProcesses(process, oldProcessList);
                            }
                            // Reached only when related processes ran out: still registered is
                            // reported as failure, otherwise as success.
                            if (relatedProcesses == null) {
                                if (IsAppInstalled(cmd)) {
                                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString485() + cmd);
                                    result(false, Resources.StringTable.GetString486(), cmd);
                                    return;
                                }
                                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                                result(true, Resources.StringTable.GetString480(), cmd);
                            }
                        } else {
                            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                            result(true, Resources.StringTable.GetString480(), cmd);
                        }
                    }
                } catch (ThreadAbortException exception) {
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString455() + exception.Message);
                    Console.WriteLine(exception.Message);
                    result(false, exception.Message, cmd);
                } catch (Win32Exception exception) {
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString455() + exception.Message);
                    _ = exception.NativeErrorCode;
                    result(false, exception.Message, cmd);
                } catch (SystemException exception) {
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString455() + exception.Message);
                    result(false, exception.Message, cmd);
                } catch (Exception exception) {
                    // Only exceptions outside SystemException reach here, since the earlier
                    // handlers catch that whole hierarchy. result is told failure, then success as
                    // well if a rescan one second later no longer finds the program, so it can be
                    // called twice.
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString455() + exception.Message);
                    result(false, exception.Message, cmd);
                    try {
                        Thread.Sleep(1000);
                    } catch { }
                    if (!IsAppInstalled(cmd)) {
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString479() + cmd);
                        result(true, Resources.StringTable.GetString480(), cmd);
                    }
                }
            }) {
                // The thread name carries the command, and IsBackground lets the process exit
                // without waiting for a long polling loop.
                Name = Resources.StringTable.GetString417() + cmd,
                IsBackground = true
            };
            thread.Start();
        }
    }
}
