/*
 * Keeps the folder and file paths the app stores its data under as static state that every method
 * reads at call time, and offers helpers that create, check, clean and delete those folders, write
 * log lines, and load or save small state files. Paths start as environment variables joined with
 * string table entries, and field initializers run in textual order, so LogDirectory and the file
 * paths pick up BaseDirectory's initial value. InitializePaths, SetExternalDirectory and
 * SetLogDirectory replace paths and must run before EnsureDirectories or the log and save calls
 * for those calls to use the new values. The history list passes through CryptoHelper.EncryptDes
 * and DecryptDes around its JSON, while the pending item and the user path are written as plain
 * text. CacheEntry is the serialized record for one cached file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Management;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Windows.Interop;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Directory = System.IO.Directory;
using FileStream = System.IO.FileStream;
using Point = System.Windows.Point;
using Process = System.Diagnostics.Process;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;
using System.Linq;
using System.Runtime.CompilerServices;
using Resources;

namespace App.Maintenance
{
    /// <summary>
    /// 类名: CacheManager
    /// 说明: 提供一系列基础的操作
    /// </summary>
    class CacheManager
    {
        /// <summary>System32文件夹</summary>
        private static readonly string system_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
        /// <summary>Program Files文件夹</summary>
        public static readonly string ProgramFilesDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
        /// <summary>Windows文件夹</summary>
        private static readonly string windows_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        /// <summary>Program Files (x86)文件夹</summary>
        public static readonly string ProgramFilesX86Directory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);

        /// <summary>应用数据根路径</summary>
        internal static string AppDataRoot = Environment.GetEnvironmentVariable(StringTable.GetString103());
        /// <summary>临时根路径</summary>
        internal static string TempRoot = Environment.GetEnvironmentVariable(StringTable.GetString104());
        /// <summary>缓存文件夹</summary>
        private static string safe_drive = System.Environment.GetEnvironmentVariable(StringTable.GetString105()) + StringTable.GetString106();
        /// <summary>  
        ///应用商店文件夹
        ///</summary>  
        internal static string BaseDirectory = System.Environment.GetEnvironmentVariable(StringTable.GetString103()) + StringTable.GetString106();
        /// <summary>日志文件夹</summary>
        internal static string LogDirectory = BaseDirectory + StringTable.GetString83();

        /// <summary>清理数据保存文件</summary>
        private static string clear_file = BaseDirectory + StringTable.GetString107();
        /// <summary>待处理数据保存文件</summary>
        private static string clear_icon_file = BaseDirectory + StringTable.GetString109();
        /// <summary>  
        ///用户数据选项
        ///</summary>  
        private static string userprefs_file = BaseDirectory + StringTable.GetString108();

        /// <summary>外部文件夹</summary>
        internal static string ExternalDirectory = BaseDirectory + StringTable.GetString110();

        /// <summary>当前数据存放文件夹</summary>
        internal static string CurrentDirectory;

        /// <summary>是否允许生成日志</summary>
        internal static bool LoggingEnabled = false;

        /// <summary>
        /// 以给定根目录重新设置各文件路径
        /// </summary>
        /// <param name="root">根目录</param>
        internal static void InitializePaths(string root)
        {
            // Every derived path is rebuilt from root with Path.Combine, so a root without a
            // trailing separator still gives root\name. ExternalDirectory and CurrentDirectory are
            // not touched, so ExternalDirectory keeps the value built from the initial
            // BaseDirectory. Because safe_drive now lies inside root, DeleteCacheDirectories
            // removes it along with BaseDirectory.
            BaseDirectory = root;
            // safe_drive is the folder that PurgeExpiredLogs and DeleteCacheDirectories remove
            // entirely, and IsDiskSpaceLow measures the drive it is on.
            safe_drive = Path.Combine(root, StringTable.GetString78());
            LogDirectory = Path.Combine(root, StringTable.GetString79());
            clear_file = Path.Combine(root, StringTable.GetString80());
            userprefs_file = Path.Combine(root, StringTable.GetString81());
            clear_icon_file = Path.Combine(root, StringTable.GetString82());
        }

        /// <summary>
        /// 设置外部文件夹
        /// </summary>
        internal static void SetExternalDirectory(string folder)
        {
            // Only the field changes; no folder is created or checked, and GetExternalDirectory
            // returns whatever was set last.
            ExternalDirectory = folder;
        }

        /// <summary>
        /// 设置日志文件夹
        /// </summary>
        internal static void SetLogDirectory(string folder)
        {
            // The log writers and the log clean-up read LogDirectory at call time, so lines
            // written before this call stay in the old folder. If this folder cannot be created,
            // EnsureDirectories falls back to the default folder under BaseDirectory.
            LogDirectory = folder;
        }

        /// <summary>
        /// 检测磁盘是否存在可用空间不足200MB，可用过低会导致应用保存不了配置文件，下载文件
        /// true为不足200MB
        /// false为可用空间大于200MB
        /// </summary>
        /// <date>2019-1-30 12:31:31</date>
        internal static bool IsDiskSpaceLow()
        {
            // Only the root of safe_drive is used, so the folder itself need not exist; a path on
            // D: measures D:\.
            DriveInfo drvInfo = new DriveInfo(Directory.GetDirectoryRoot(safe_drive));
            // Integer division truncates. For example, 209,715,200 bytes is exactly 200 and
            // 210,763,775 bytes also gives 200, so both report low. Only 201 whole MB or more
            // counts as enough.
            long MB = drvInfo.AvailableFreeSpace / 1024 / 1024;
            if (MB <= 200)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取外部文件夹
        /// </summary>
        /// <date>2018-12-27 17:34:06</date>
        internal static string GetExternalDirectory()
        {
            return ExternalDirectory;
        }

        /// <summary>
        /// 创建所需的文件夹
        /// </summary>
        /// <date>2019-01-27 12:15:37</date>
        internal static void EnsureDirectories()
        {
            // This runs first, so the whole safe_drive tree and logs older than five days are
            // removed before the folders are recreated below. As a result, safe_drive starts empty
            // after each call.
            PurgeExpiredLogs();
            // Any failure inside this try, including a failure in the fallback creation, is
            // swallowed, so the caller gets no sign that a folder is missing.
            try
            {
                if (!Directory.Exists(safe_drive))
                {
                    Directory.CreateDirectory(safe_drive);
                }

                if (!Directory.Exists(BaseDirectory))
                {
                    Directory.CreateDirectory(BaseDirectory);
                }
                if (!Directory.Exists(LogDirectory))
                {
                    // A folder set through SetLogDirectory may be unreachable. In that case
                    // LogDirectory is reset to the default folder under BaseDirectory, and later
                    // log writes go there.
                    try
                    {
                        Directory.CreateDirectory(LogDirectory);
                    }
                    catch
                    {
                        LogDirectory = BaseDirectory + StringTable.GetString83();
                        Directory.CreateDirectory(LogDirectory);
                    }
                }


            }
            catch (Exception)
            {

            }
            // This call sits outside the try. If LogDirectory still does not exist here,
            // Directory.GetFiles throws and the exception reaches the caller.
            clear_cache();
        }


        /// <summary>
        /// 设置当前存储目录
        /// </summary>
        /// <date>2019-01-22 14:49:39</date>
        internal static bool TrySetCacheDirectory(string folder)
        {


            // The field is assigned before the existence check, so it keeps the new folder even
            // when creation fails and false is returned.
            CurrentDirectory = folder;
            if (!Directory.Exists(CurrentDirectory))
            {
                try
                {
                    Directory.CreateDirectory(CurrentDirectory);
                }
                catch
                {
                    return false;
                }

            }


            // True means the folder existed or was created. No write test is made here;
            // CheckDirectoryWritable does that.
            return true;
        }


        /// <summary>
        /// 检测给定路径是否可写
        /// </summary>
        /// <param name="dir"></param>
        /// <date>2019-12-09 16:18:28</date>
        internal static string CheckDirectoryWritable(string dir)
        {
            // Returns null when the folder may be used, otherwise a message from the string table.
            // A drive root such as C:\ is refused first, because GetPathRoot returns the same
            // string for it.
            if (Path.GetPathRoot(dir).Equals(dir))
            {
                return StringTable.GetString84();
            }
            // The prefix test ignores case, so C:\windows\temp and C:\program files\x are both
            // refused, as is anything under the System32 or Program Files (x86) folders.
            if (dir.StartsWith(system_path, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(ProgramFilesDirectory, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(windows_path, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(ProgramFilesX86Directory, StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.GetString84();
            }
            try
            {
                // The probe file name comes from the current tick count, which makes a clash with
                // an existing file unlikely. Creating and then deleting it proves both write and
                // delete access.
                var file = dir + StringTable.GetString85() + DateTime.Now.Ticks.ToString();
                File.Create(file).Close();
                File.Delete(file);
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial becomes the message. Other IO errors, such as
                // DirectoryNotFoundException for a missing folder, propagate to the caller.
                return StringTable.GetString84();
            }
            return null;
        }
        /// <summary>
        /// 输出调试信息
        /// </summary>
        /// <param name="message">信息</param>
        /// <date>2019-9-3 13:52:10</date>
        internal static void WriteLog(string message)
        {
            try
            {
                // The message always goes to the console; the file write below happens only while
                // LoggingEnabled is true.
                Console.WriteLine(message);
                if (!LoggingEnabled) return;
                // The file name is LogDirectory + prefix + formatted current time + suffix, so
                // lines whose formatted time is equal share one file. Each line starts with
                // ObdeLin.PlugCSharp.instanceCount and a second formatted time. Errors such as a
                // missing LogDirectory are swallowed.
                File.AppendAllText(
                            LogDirectory
                            + StringTable.GetString86() + DateTime.Now.ToString(StringTable.GetString87()) + StringTable.GetString88(),
                            (ObdeLin.PlugCSharp.instanceCount.ToString()) + DateTime.Now.ToString(StringTable.GetString89()) + message + StringTable.GetString90());


            }
            catch { }
        }
        /// <summary>
        /// 输出调试信息
        /// </summary>
        /// <param name="message">信息</param>
        /// <date>2019-9-3 13:52:10</date>
        internal static void WriteSessionLog(string message)
        {
            try
            {
                Console.WriteLine(message);
                if (!LoggingEnabled) return;
                // This matches WriteLog except for the file name prefix, and GetLogPathFor uses
                // that same prefix.
                File.AppendAllText(
                            LogDirectory
                            + StringTable.GetString91() + DateTime.Now.ToString(StringTable.GetString87()) + StringTable.GetString88(),
                            (ObdeLin.PlugCSharp.instanceCount.ToString()) + DateTime.Now.ToString(StringTable.GetString89()) + message + StringTable.GetString90());


            }
            catch { }
        }


        /// <summary>
        /// 输出调试信息，空信息不输出
        /// </summary>
        /// <param name="message">信息</param>
        /// <date>2019-9-3 13:52:10</date>
        internal static void LogIfNotEmpty(string message)
        {
            // Null or empty messages are dropped before they reach the console or the file, and
            // any error from the write is swallowed.
            if (string.IsNullOrEmpty(message)) return;
            try
            {
                CacheManager.WriteSessionLog(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 输出机器信息
        /// </summary>
        /// <date>2025-03-03 13:52:10</date>
        internal static void LogSystemInfo()
        {
            var info = new Microsoft.VisualBasic.Devices.Computer();

            String os = info.Info.OSFullName;

            String start_time = DateTime.Now.ToString(StringTable.GetString21());

            // Writes a five-line block framed by the same line at top and bottom. It reaches the
            // file only if LoggingEnabled is already true when this runs.
            WriteSessionLog(StringTable.GetString92());
            // ApiClient.IsProduction selects which of two string table labels follows
            // AppConstants.ValueSeven on this line.
            WriteSessionLog(StringTable.GetString93() + AppConstants.ValueSeven + (ApiClient.IsProduction ? StringTable.GetString95() : StringTable.GetString94()) + StringTable.GetString96());
            WriteSessionLog(StringTable.GetString97() + start_time + StringTable.GetString98());
            WriteSessionLog(StringTable.GetString97() + os + StringTable.GetString98());
            WriteSessionLog(StringTable.GetString92());
        }

        /// <summary>
        /// 移除过期的日志文件
        /// </summary>
        /// <date>2019-01-26 18:15:00</date>
        private static void clear_cache()
        {
            // Deletes files in LogDirectory whose creation time is more than five days old. For
            // example, a file created six days ago gives creation+5 = yesterday, which is before
            // now, so it is deleted; one created four days ago is kept. A file that cannot be
            // deleted is skipped.
            string[] logfiles = Directory.GetFiles(LogDirectory);
            if (logfiles != null && logfiles.Length > 0)
            {

                foreach (var file in logfiles)
                {
                    if (File.GetCreationTime(file).AddDays(5) < DateTime.Now)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                        }
                    }
                }
            }


        }

        /// <summary>
        /// 移除缓存文件夹
        /// </summary>
        /// <date>2019-01-26 18:15:00</date>
        internal static void DeleteCacheDirectories()
        {
            // Both trees are removed recursively, files included. A failure on one is printed to
            // the console and does not stop the other.
            if (Directory.Exists(safe_drive))
            {
                try
                {
                    Directory.Delete(safe_drive, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

            }
            if (Directory.Exists(BaseDirectory))
            {
                try
                {
                    Directory.Delete(BaseDirectory, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

            }

        }

        /// <summary>
        /// 移除缓存文件
        /// </summary>
        /// <date>2019-01-26 18:15:00</date>
        internal static void PurgeExpiredLogs()
        {
            // The whole safe_drive tree is removed first, recursively, and failures are printed to
            // the console. EnsureDirectories relies on this running before it recreates that
            // folder.
            if (Directory.Exists(safe_drive))
            {
                try
                {
                    Directory.Delete(safe_drive, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            // Log files more than five days old by creation time are then deleted one by one. A
            // file that cannot be deleted is skipped, and a failure to list the folder is printed
            // and ignored.
            if (Directory.Exists(LogDirectory))
            {
                try
                {
                    string[] files = Directory.GetFiles(LogDirectory);
                    foreach (var file in files)
                    {
                        if (File.GetCreationTime(file).AddDays(5) < DateTime.Now)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                            }
                        }
                    }


                }
                catch (Exception te)
                {
                    Console.WriteLine(te);
                }
            }
        }



        /// <summary>
        /// 剔除过期的临时数据
        /// </summary>
        /// <date>2019-12-26 16:38:00</date>
        internal static List<CacheEntry> FilterExpiredEntries(List<CacheEntry> save_datas)
        {
            // Builds a new list holding only entries whose file was written within the last seven
            // days; the input list is not changed. For example, a file last written 8 days ago
            // gives +7 = yesterday < now, so the file is deleted and its entry dropped. An entry
            // with an empty Path, or one whose check throws, is dropped without being kept. A
            // missing file reports the 1601 default time, so it is dropped too.
            var actual_datas = new List<CacheEntry>();
            foreach (CacheEntry save_data in save_datas)
            {

                try
                {
                    if (string.IsNullOrEmpty(save_data.Path))
                    {
                        continue;
                    }
                    if (File.GetLastWriteTime(save_data.Path).AddDays(7) < DateTime.Now)
                    {
                        File.Delete(save_data.Path);
                    }
                    else
                    {
                        actual_datas.Add(save_data);
                    }

                }
                catch
                {

                }

            }
            return actual_datas;
        }


        /// <summary>
        /// 从URL地址获取文件名，例如URL=http://www.baidu.com/abc.exe
        /// GetFileName方法返回abc.exe
        /// </summary>
        /// <param name="url">网址</param>
        /// <date>2019-01-07 13:12:45</date>
        internal static string GetFileName(string url)
        {
            if (url == null)
            {
                return string.Empty;
            }
            char[] sp = new[] { '\\', '/' };
            var split = url.Split(sp);
            return split[split.Length - 1];
        }

        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <param name="sFullFileName">文件名路径</param>
        /// <date>2019-01-07 13:12:45</date>
        internal static bool FileExists(string sFullFileName)
        {
            return File.Exists(sFullFileName);
        }

        /// <summary>
        /// 文件名是否包含关键字
        /// </summary>
        /// <param name="file">文件名路径</param>
        /// <date>2019-01-07 13:12:45</date>
        internal static bool ContainsKeyword(string file)
        {
            // This is a case-sensitive substring test against a string table entry; a null file
            // throws NullReferenceException.
            return file.Contains(StringTable.GetString99());
        }

        /// <summary>
        /// 转化为文件路径
        /// </summary>
        /// <param name="url"></param>
        /// <date>2019-02-07 13:12:45</date>

        internal static string GetLogPathFor(string url)
        {
            // Only '/' splits, so a/b/c.txt gives BaseDirectory + the session log prefix + c.txt,
            // while a backslash path stays whole. The folder used is BaseDirectory, not
            // LogDirectory.
            var split = url.Split(new[] { '/' });
            return CacheManager.BaseDirectory + StringTable.GetString91() + split[split.Length - 1];
        }

        /// <summary>
        /// 将Canvas控件转化为Bitmap图片，并保存
        /// </summary>
        /// <param name="canvas">控件</param>
        /// <param name="saveFileName">图片文件保存路径</param>
        /// <date>2019-02-10 10:18:07</date>
        internal static bool SaveCanvasAsPng(Canvas canvas, string saveFileName)
        {
            // Returns false if any step fails. The file is opened with FileMode.Create before
            // rendering, so a render failure still leaves an empty file at saveFileName.
            bool b_result = true;
            FileStream fs = null;
            BitmapEncoder encoder = null;
            try
            {
                //存储图片文件的路径  
                fs = new FileStream(saveFileName, FileMode.Create);
                //渲染文件  
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)canvas.ActualWidth, (int)canvas.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                // Renders at 96 DPI with the size truncated to whole pixels; for example, an
                // ActualWidth of 300.7 gives 300.
                renderBitmap.Render(canvas);
                //编码器设置  
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            }
            catch
            {
                b_result = false;
            }
            finally
            {
                try
                {
                    if (encoder != null)
                    {
                        // Saving happens in finally and only if the encoder was created. The
                        // stream is closed afterwards, and an error in either step also returns
                        // false.
                        encoder.Save(fs);
                    }
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }

                }
                catch
                {
                    b_result = false;
                }
            }
            return b_result;
        }

        /// <summary>
        /// 用临时文件替换目标文件
        /// 规则为删除目标文件，再将带后缀的临时文件改名为目标文件名
        /// </summary>
        /// <param name="save_path"></param>
        /// date 2019-01-15 17:05:45
        internal static bool ReplaceFileAtomic(string save_path)
        {
            // Deletes save_path, then renames save_path plus a string table suffix to the bare
            // file name of save_path. RenameFile takes a name, not a path, so GetFileName strips
            // the folder and the file stays beside its old location. If the delete succeeds but
            // the rename fails, false is returned and save_path no longer exists.
            Computer computer = new Computer();
            if (File.Exists(save_path))
            {
                try
                {
                    File.Delete(save_path);
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                computer.FileSystem.RenameFile(
                    save_path + StringTable.GetString100(),
                    CacheManager.GetFileName(save_path));
            }
            catch
            {
                return false;

            }

            return true;
        }

        /// <summary>
        /// 获取安装临时数据
        /// </summary>
        /// <date>2019-12-27 16:48:30</date>
        internal static List<CacheEntry> LoadHistory()
        {
            // Never returns null: a missing file, a failed decrypt or parse, or a null result all
            // yield an empty list. The text is decrypted first and then parsed, the reverse of the
            // order SaveHistory uses.
            var data = new List<CacheEntry>();
            try
            {
                if (!File.Exists(clear_file))
                {
                    return data;
                }
                data = (List<CacheEntry>)ApiClient.DeserializeJson(CryptoHelper.DecryptDes(File.ReadAllText(clear_file)), data);
            }
            catch
            {

            }
            if (data == null)
            {
                data = new List<CacheEntry>();
            }
            return data;
        }
        /// <summary>
        /// 保存安装临时文件
        /// </summary>
        /// <param name="save_datas"></param>
        /// <date>2019-12-27 16:48:44</date>
        internal static void SaveHistory(List<CacheEntry> save_datas)
        {
            // A null list writes nothing and leaves the old file in place.
            if (save_datas == null)
            {
                return;
            }
            if (!Directory.Exists(BaseDirectory))
            {
                Directory.CreateDirectory(BaseDirectory);
            }
            // The list is serialized and then encrypted, so LoadHistory must decrypt before
            // parsing. Errors here propagate to the caller, unlike in the load path.
            string json = CryptoHelper.EncryptDes(ApiClient.SerializeJson(save_datas));
            File.WriteAllText(clear_file, json);
        }
        /// <summary>
        /// 生成临时数据
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="ver"></param>
        /// <date>2019-12-24 12:35:16</date>
        internal static CacheEntry CreateEntry(string filePath, string ver)
        {

            // size is declared outside the try so the fallback entry can still carry the length
            // when only hashing fails; it stays 0 if the file cannot be opened.
            long size = 0;
            try
            {
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                size = fs.Length;
                // BitConverter.ToString formats the 20-byte SHA-1 digest as uppercase hex pairs
                // joined by hyphens, such as 0A-1B-..., 59 characters in all.
                string hash = BitConverter.ToString(SHA1.Create().ComputeHash(fs));
                fs.Close();
                // AppId is not set and stays 0.
                return new CacheEntry
                {
                    Path = filePath,
                    Hash = hash,
                    Size = size,
                    Version = ver
                };
            }
            catch (Exception e)
            {

                // On failure the error is logged, and an entry carrying the string table fallback
                // hash is returned instead of an exception.
                LogIfNotEmpty(StringTable.GetString101() + e.Message);
            }

            return new CacheEntry
            {
                Path = filePath,
                Hash = StringTable.GetString102(),
                Size = size,
                Version = ver
            };

        }
        /// <summary>
        /// 新创建文件夹
        /// </summary>
        /// <param name="selectPath"></param>
        /// <date>2019-01-22 14:46:35</date>
        internal static string TryCreateDirectory(string selectPath)
        {
            try
            {
                // Returns null on success or when the folder already exists, otherwise the
                // exception message for the caller to show.
                if (!Directory.Exists(selectPath))
                {
                    Directory.CreateDirectory(selectPath);
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
        /// <summary>
        /// 读取用户自定义的安装路径
        /// </summary>
        /// <date>2019-12-20 21:57:00</date>
        internal static string ReadState()
        {
            try
            {
                // Any read failure, including a missing file, gives null. The file holds the path
                // as plain text.
                return System.IO.File.ReadAllText(userprefs_file);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 设置用户自定义的安装路径
        /// </summary>
        /// <date>2019-12-19 20:57:40</date>
        internal static void WriteState(string whfile)
        {
            try
            {
                // The whole file is replaced with the text, and write errors are swallowed.
                File.WriteAllText(userprefs_file, whfile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 读取待处理数据
        /// </summary>
        /// <date>2020-1-20 14:26:25</date>
        internal static PendingItem LoadDatabase()
        {
            try
            {
                // Unlike the history file, this file is read as plain JSON with no decryption. An
                // empty file or any error gives null.
                String json = File.ReadAllText(clear_icon_file);
                if (String.IsNullOrEmpty(json))
                {
                    return null;
                }
                return (PendingItem)ApiClient.DeserializeJson(json, new PendingItem());

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 保存待处理数据
        /// </summary>
        /// <date>2020-1-20 14:27:29</date>
        internal static void SaveDatabase(PendingItem userprefs)
        {
            try
            {
                // Serializes the item as plain JSON and overwrites the file. Failures, including a
                // missing BaseDirectory, are ignored.
                string json = ApiClient.SerializeJson(userprefs);
                File.WriteAllText(clear_icon_file, json);
            }
            catch
            {
            }
        }

    }


    //==============================================================================================
    //======================================静态结构与类定义分割线====================================
    //==============================================================================================

    #region class CacheEntry 临时数据将结构体

    /// <summary>
    /// 存储临时数据的实体类
    /// </summary>
    [DataContract]
    class CacheEntry
    {

        /// <summary>
        /// These are the backing fields for the properties below; only the properties carry
        /// DataMember.
        /// </summary>
        private int appId;//应用的ID
        private string path;//路径
        private Int64 size;//大小
        private string hash;//hash值
        private string version;//版本


        /// <summary>
        /// The DataMember names fix the serialized keys. appId starts lower-case while the other
        /// keys match their property names, so renaming a property leaves stored files readable but
        /// changing a Name does not.
        /// </summary>
        [DataMember(Name = "appId")]
        internal int AppId { get => appId; set => appId = value; }


        [DataMember(Name = "Path")]
        internal string Path { get => path; set => path = value; }


        [DataMember(Name = "Size")]
        internal Int64 Size { get => size; set => size = value; }


        [DataMember(Name = "Hash")]
        internal string Hash { get => hash; set => hash = value; }


        [DataMember(Name = "Version")]
        internal string Version { get => version; set => version = value; }
    }
    #endregion
    //=================================静态结构与类定义分割线============================================
    //==============================================================================================
}
