/*
 * Loads and saves small settings objects as indented JSON files. A load returns a status instead
 * of throwing, so callers can tell a missing file from a corrupted or unreadable one. Saves write
 * to a uniquely named temp file beside the target and then swap it in, retrying briefly when the
 * swap fails. The temp names match the pattern used by CleanupOrphanedTempFiles, which stores call
 * at construction to remove leftovers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenroRix;

namespace RenroRix.Settings
{
    /// <summary>
    /// In the shown code, Value is non-null only when Status is Ok.
    /// </summary>
    internal readonly record struct FileLoadResult<T>(FileLoadStatus Status, T? Value) where T : class;

    internal static class SafeJsonFileStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// A JSON null or a failed validate is thrown as JsonException, so it is reported as
        /// Corrupted, the same as malformed JSON. If the file is deleted between the Exists check
        /// and the open, the FileNotFoundException is an IOException and gives ReadFailed. Other
        /// exception types are not caught here.
        /// </summary>
        public static FileLoadResult<T> Load<T>(string configPath, Func<T, bool>? validate = null) where T : class
        {
            if (!File.Exists(configPath))
            {
                return new FileLoadResult<T>(FileLoadStatus.Missing, null);
            }

            try
            {
                using FileStream stream = File.OpenRead(configPath);
                T? value = JsonSerializer.Deserialize<T>(stream, JsonOptions);
                if (value == null || (validate != null && !validate(value)))
                {
                    throw new JsonException("deserialized value is null or failed validation");
                }

                return new FileLoadResult<T>(FileLoadStatus.Ok, value);
            }
            catch (JsonException ex)
            {
                AppLog.Warn($"[SafeJsonFileStore] parse failed: {AppLog.MaskPath(configPath)}, {AppLog.MaskMessage(ex.Message)}");
                return new FileLoadResult<T>(FileLoadStatus.Corrupted, null);
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLog.Warn($"[SafeJsonFileStore] read denied: {AppLog.MaskPath(configPath)}, {AppLog.MaskMessage(ex.Message)}");
                return new FileLoadResult<T>(FileLoadStatus.ReadFailed, null);
            }
            catch (IOException ex)
            {
                AppLog.Warn($"[SafeJsonFileStore] read failed: {AppLog.MaskPath(configPath)}, {AppLog.MaskMessage(ex.Message)}");
                return new FileLoadResult<T>(FileLoadStatus.ReadFailed, null);
            }
        }

        /// <summary>
        /// Never throws. Overwrites the file with defaultValue and returns false if that write
        /// fails.
        /// </summary>
        public static bool Repair<T>(string configPath, T defaultValue) where T : class
        {
            try
            {
                Save(configPath, defaultValue);
                AppLog.Warn($"[SafeJsonFileStore] repaired with default: {AppLog.MaskPath(configPath)}");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[SafeJsonFileStore] repair failed: {AppLog.MaskPath(configPath)}, {AppLog.MaskMessage(ex.Message)}");
                return false;
            }
        }

        /// <summary>
        /// The token is checked only before the work is queued. Once Save starts, it runs to
        /// completion.
        /// </summary>
        public static Task SaveAsync<T>(string configPath, T value, CancellationToken cancellationToken = default) where T : class
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.Run(() =>
            {
                Save(configPath, value);
            }, cancellationToken);
        }

        public static Task DeleteAsync(string configPath, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.Run(() =>
            {
                File.Delete(configPath);
            }, cancellationToken);
        }

        public static void Save<T>(string configPath, T value) where T : class
        {
            string? directory = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = configPath + $".{Guid.NewGuid():N}.tmp";
            using (FileStream stream = File.Create(tempPath))
            {
                JsonSerializer.Serialize(stream, value, JsonOptions);
            }

            try
            {
                ReplaceAtomically(tempPath, configPath);
            }
            catch
            {
                try { File.Delete(tempPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Replace needs an existing target, and Move needs no target. If the file appears between
        /// the check and Move, the IOException is retried and the next attempt uses Replace.
        /// Attempts 1 to 3 sleep 20, 40 and 60 ms after a failure. A fourth failure passes the when
        /// filter and propagates.
        /// </summary>
        private static void ReplaceAtomically(string tempPath, string configPath)
        {
            const int maxAttempts = 4;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(configPath))
                    {
                        File.Replace(tempPath, configPath, null);
                    }
                    else
                    {
                        File.Move(tempPath, configPath);
                    }

                    return;
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    Thread.Sleep(attempt * 20);
                }
                catch (UnauthorizedAccessException) when (attempt < maxAttempts)
                {
                    Thread.Sleep(attempt * 20);
                }
            }
        }

        /// <summary>
        /// Never throws. It does nothing when configPath has no directory part, and each delete
        /// failure is skipped separately.
        /// </summary>
        public static void CleanupOrphanedTempFiles(string configPath)
        {
            try
            {
                string? directory = Path.GetDirectoryName(configPath);
                if (string.IsNullOrEmpty(directory))
                {
                    return;
                }

                string pattern = Path.GetFileName(configPath) + ".*.tmp";
                foreach (string path in Directory.GetFiles(directory, pattern))
                {
                    try { File.Delete(path); } catch { }
                }
            }
            catch
            {
            }
        }
    }
}
