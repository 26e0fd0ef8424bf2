/*
 * Downloads a file over HTTP on a background thread into a temporary path next to the target,
 * resuming from whatever bytes that temp file already holds. Start validates state and spawns a
 * DownloadWorker thread. The worker streams chunks, reports progress and speed through the
 * progress handler, and on failure either gives up or calls Start again. When a transfer
 * completes, FinishDownload checks the length and hands over to CacheManager. A static thread list
 * and ActiveCount are shared across all tasks. They decide when keep-awake is released.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace App.Maintenance
{
    internal class DownloadTask
    {
        /// <summary>
        /// Invoked with the task name and target path once a finished download passes the length
        /// check and CacheManager.ReplaceFileAtomic returns true.
        /// </summary>
        internal delegate void DownloadCompletedHandler(string taskName, string targetPath);

        /// <summary>
        /// Normal calls carry byte count, percent and speed. Negative values are status codes: -99
        /// on restart, -98 every tenth retry, -77 when stopped without deletion, -99 percent after
        /// UnauthorizedAccessException or a failed replace, and -100 percent on giving up.
        /// </summary>
        internal delegate void DownloadProgressHandler(string taskName, long bytesReceived, int percent, long speed);

        /// <summary>
        /// Runs one transfer attempt on its own thread and reads and writes the owning task's
        /// fields directly.
        /// </summary>
        private sealed class DownloadWorker
        {
            /// <summary>
            /// The task whose streams, counters and flags this attempt uses.
            /// </summary>
            public DownloadTask Owner;

            /// <summary>
            /// When false, the first failure ends the download instead of scheduling another
            /// attempt.
            /// </summary>
            public bool RetryOnFailure;

            internal void Run()
            {
                // Paired with the decrement in UnregisterThread, which the exit paths each call
                // once.
                DownloadTask.ActiveCount++;
                try
                {
                    // Only set when zero, so the speed window and chunkCount carry over across
                    // retries.
                    if (this.Owner.speedStartTicks == 0L)
                    {
                        this.Owner.speedStartTicks = DateTime.Now.Ticks;
                    }
                    // Append mode plus AddRange of the existing length resumes a partial download.
                    // With 400 bytes on disk, the request asks for bytes from offset 400 onward.
                    this.Owner.fileStream = new FileStream(this.Owner.tempPath, FileMode.Append, FileAccess.Write);
                    this.Owner.request = WebRequest.CreateHttp(this.Owner.url);
                    this.Owner.request.UserAgent = Resources.StringTable.GetString272();
                    this.Owner.request.Method = Resources.StringTable.GetString264();
                    this.Owner.request.AddRange(this.Owner.fileStream.Length);
                    // GetResponse gives up after one second, and the resulting exception goes to
                    // the retry path.
                    this.Owner.request.Timeout = 1000;
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString450());
                    this.Owner.response = this.Owner.request.GetResponse();
                    CacheManager.LogIfNotEmpty(Resources.StringTable.GetString451());
                    // From here on Cancel and StopAndDelete find no request to abort, so the
                    // loop's isRunning check is what ends the transfer.
                    this.Owner.request = null;
                    // A stop was requested while waiting for the response, so the worker quits
                    // without reporting progress.
                    if (!this.Owner.isRunning)
                    {
                        try
                        {
                            this.Owner.CloseStreams();
                        }
                        catch
                        {
                        }
                        if (this.Owner.deleteOnStop)
                        {
                            try
                            {
                                File.Delete(this.Owner.tempPath);
                            }
                            catch
                            {
                            }
                        }
                        this.Owner.UnregisterThread(this.Owner.TaskName);
                        return;
                    }
                    CacheManager.LogIfNotEmpty(string.Concat(Resources.StringTable.GetString452() + this.Owner.TaskName + Resources.StringTable.GetString453() + ((this.Owner.fileStream != null) ? this.Owner.fileStream.ToString() : null)));
                    // ContentLength covers only the requested range, so the bytes already on disk
                    // are added. For example, 600 remaining plus 400 existing gives 1000.
                    this.Owner.totalLength = this.Owner.response.ContentLength + this.Owner.fileStream.Length;
                    this.Owner.responseStream = this.Owner.response.GetResponseStream();
                    if (this.Owner.responseStream.CanTimeout)
                    {
                        // A stalled read throws after two seconds and is handled like any other
                        // failure.
                        this.Owner.responseStream.ReadTimeout = 2000;
                    }
                    byte[] buffer = new byte[1024];
                    int bytesRead = this.Owner.responseStream.Read(buffer, 0, buffer.Length);
                    // Reads stop at end of stream, or as soon as Cancel or StopAndDelete clears
                    // isRunning.
                    while (bytesRead > 0 && this.Owner.isRunning)
                    {
                        SystemHelper.SetKeepAwake(true);
                        this.Owner.chunkCount += 1L;
                        if (this.Owner.fileStream != null)
                        {
                            this.Owner.fileStream.Write(buffer, 0, bytesRead);
                        }
                        if (this.Owner.responseStream != null)
                        {
                            bytesRead = this.Owner.responseStream.Read(buffer, 0, buffer.Length);
                        }
                        if (this.Owner.isRunning)
                        {
                            // Computed after the write. For example, 512000 written of 1024000
                            // gives 50.
                            int percent = (int)(this.Owner.fileStream.Length * 100L / this.Owner.totalLength);
                            // Ticks are 100 ns, so 10000 ticks is one millisecond.
                            long elapsedTicks = DateTime.Now.Ticks - this.Owner.speedStartTicks;
                            // Speed is reads per second. For example, 500 reads in 20,000,000
                            // ticks (2 s) gives 500*10^7/(2*10^7) = 250. Speed is only computed
                            // after 10 reads and 1 ms.
                            if (this.Owner.chunkCount >= 10L && elapsedTicks >= 10000L)
                            {
                                this.Owner.speed = this.Owner.chunkCount * 10000L * 1000L / elapsedTicks;
                                // Restarting the window after 1000 reads keeps the figure close to
                                // the current rate.
                                if (this.Owner.chunkCount >= 1000L)
                                {
                                    this.Owner.chunkCount = 0L;
                                    this.Owner.speedStartTicks = DateTime.Now.Ticks;
                                }
                            }
                            this.Owner.ReportProgress(this.Owner.fileStream.Length, percent, this.Owner.speed);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Access failures end the download at once, with no retry and no temp file
                    // deletion.
                    if (ex is UnauthorizedAccessException)
                    {
                        try
                        {
                            this.Owner.CloseStreams();
                        }
                        catch
                        {
                        }
                        this.Owner.UnregisterThread(this.Owner.TaskName);
                        this.Owner.ReportProgress(-100L, -99, -100L);
                        return;
                    }
                    if (ex is WebException)
                    {
                        WebException webException = (WebException)ex;
                        // A 416 response means the stored offset no longer fits the remote file.
                        // Deleting the temp file makes the next attempt start from byte zero.
                        if (webException.Response != null && webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            try
                            {
                                this.Owner.CloseStreams();
                                File.Delete(this.Owner.tempPath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    try
                    {
                        CacheManager.LogIfNotEmpty(ex.Message);
                        this.Owner.CloseStreams();
                    }
                    catch
                    {
                    }
                    // The thread unregisters before any retry, so the count drops before Start
                    // spawns the replacement thread.
                    this.Owner.UnregisterThread(this.Owner.TaskName);
                    // Failures caused by Cancel or StopAndDelete end here and are never retried.
                    if (!this.Owner.isRunning)
                    {
                        if (this.Owner.deleteOnStop)
                        {
                            try
                            {
                                File.Delete(this.Owner.tempPath);
                            }
                            catch
                            {
                            }
                        }
                        return;
                    }
                    // retryCount is only reset by Start with restart true. Across one run it
                    // reaches 50 at most before giving up.
                    this.Owner.retryCount++;
                    if (this.Owner.retryCount == 50 || !this.RetryOnFailure)
                    {
                        CacheManager.LogIfNotEmpty(Resources.StringTable.GetString454() + this.Owner.TaskName);
                        this.Owner.ReportProgress(-100L, -100, -100L);
                    }
                    else
                    {
                        // Every tenth retry (10, 20, 30, 40) the -98 status tells listeners
                        // attempts are still going on.
                        if (this.Owner.retryCount % 10 == 0)
                        {
                            this.Owner.ReportProgress(-98L, -100, -100L);
                        }
                        Thread.Sleep(1000);
                        // Spawns a fresh worker thread that resumes from the current temp file
                        // length.
                        this.Owner.Start(false, true);
                    }
                    return;
                }
                this.Owner.CloseStreams();
                // isRunning still true means the stream reached its end without a stop request.
                if (this.Owner.isRunning)
                {
                    this.Owner.FinishDownload();
                }
                else if (!this.Owner.deleteOnStop)
                {
                    this.Owner.ReportProgress(-77L, -100, -100L);
                }
                if (this.Owner.deleteOnStop)
                {
                    try
                    {
                        File.Delete(this.Owner.tempPath);
                    }
                    catch (Exception ex)
                    {
                        CacheManager.LogIfNotEmpty(ex.Message);
                    }
                }
                this.Owner.UnregisterThread(this.Owner.TaskName);
            }
        }

        /// <summary>
        /// Number of live worker threads across all tasks. When it reaches zero, keep-awake is
        /// switched off.
        /// </summary>
        internal static int ActiveCount = 0;

        internal readonly string TaskName;

        /// <summary>
        /// May be null; it is invoked with the null-conditional operator.
        /// </summary>
        private readonly DownloadCompletedHandler completedHandler;

        private readonly DownloadProgressHandler progressHandler;

        private string targetPath;

        private string tempPath;

        private HttpWebRequest request;

        private WebResponse response;

        private Stream responseStream;

        /// <summary>
        /// Opened by the worker and closed by CloseStreams; it is also null-checked during the read
        /// loop.
        /// </summary>
        private Stream fileStream;

        /// <summary>
        /// Set only by StopAndDelete and cleared by Start with restart true. It decides whether
        /// stopping removes the temp file.
        /// </summary>
        private bool deleteOnStop;

        /// <summary>
        /// Starts true so the first Start call proceeds without needing restart.
        /// </summary>
        private bool isRunning = true;

        private long totalLength;

        /// <summary>
        /// Zero means no check. HasExpectedLength compares the finished temp file against this
        /// value.
        /// </summary>
        private long expectedLength;

        private string url;

        private int retryCount;

        private long speedStartTicks;

        private long chunkCount;

        private long speed;

        /// <summary>
        /// Last percent sent to the progress handler, used to suppress repeated reports.
        /// </summary>
        private int lastPercent;

        /// <summary>
        /// Worker threads are named after their task. UnregisterThread finds them by that name and
        /// AbortAll aborts them.
        /// </summary>
        private static List<Thread> threads = new List<Thread>();

        /// <summary>
        /// Only changes where the next attempt reads from and writes to. The temp path keeps the
        /// same suffix scheme as the constructor.
        /// </summary>
        internal void SetPaths(string url, string targetPath)
        {
            this.url = url;
            this.targetPath = targetPath;
            this.tempPath = targetPath + Resources.StringTable.GetString100();
        }

        internal DownloadTask(string taskName, string url, string targetPath, DownloadCompletedHandler onCompleted, DownloadProgressHandler onProgress)
        {
            this.TaskName = taskName;
            this.url = url;
            this.targetPath = targetPath;
            this.tempPath = targetPath + Resources.StringTable.GetString100();
            this.completedHandler = onCompleted;
            this.progressHandler = onProgress;
        }

        /// <summary>
        /// A zero argument queries the server via QueryContentLength, which itself yields 0 on
        /// failure. The return value is the argument, not the stored length.
        /// </summary>
        internal long SetExpectedLength(long length)
        {
            if (length == 0L)
            {
                this.expectedLength = DownloadTask.QueryContentLength(this.url);
            }
            else
            {
                this.expectedLength = length;
            }
            return length;
        }

        internal string GetTaskName()
        {
            return this.TaskName;
        }

        /// <summary>
        /// Each stream is nulled even if closing throws, so later calls and the worker's null
        /// checks see it as gone.
        /// </summary>
        private void CloseStreams()
        {
            if (this.responseStream != null)
            {
                try
                {
                    this.responseStream.Close();
                }
                catch
                {
                }
                this.responseStream = null;
            }
            if (this.fileStream != null)
            {
                try
                {
                    this.fileStream.Close();
                    this.fileStream.Dispose();
                }
                catch
                {
                }
                this.fileStream = null;
            }
            if (this.response != null)
            {
                try
                {
                    this.response.Close();
                    this.response.Dispose();
                }
                catch
                {
                }
                this.response = null;
            }
        }

        /// <summary>
        /// Follows redirects and returns the text after the last '.' of the final URI, so a URI
        /// ending in "name.ext" yields "ext". A URI without a dot yields the whole URI. Any
        /// exception yields null.
        /// </summary>
        internal static string GetRedirectExtension(string url)
        {
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp(url);
                httpWebRequest.Method = Resources.StringTable.GetString264();
                httpWebRequest.Timeout = 2000;
                WebResponse response = httpWebRequest.GetResponse();
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString265());
                if (response != null && !string.IsNullOrEmpty(response.ResponseUri.AbsoluteUri))
                {
                    string[] parts = response.ResponseUri.AbsoluteUri.Split(new char[]
                    {
                        '.'
                    });
                    httpWebRequest.Abort();
                    response.Close();
                    return parts[parts.Length - 1];
                }
            }
            catch (Exception ex)
            {
                CacheManager.LogIfNotEmpty(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the absolute URI reached after redirects. On failure it waits two seconds before
        /// returning null, which delays callers that retry in a loop.
        /// </summary>
        internal static string ResolveFinalUrl(string url)
        {
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp(url);
                httpWebRequest.Method = Resources.StringTable.GetString264();
                httpWebRequest.Timeout = 2000;
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString266());
                WebResponse response = httpWebRequest.GetResponse();
                CacheManager.LogIfNotEmpty(Resources.StringTable.GetString267());
                if (response != null && !string.IsNullOrEmpty(response.ResponseUri.AbsoluteUri))
                {
                    httpWebRequest.Abort();
                    response.Close();
                    return response.ResponseUri.AbsoluteUri;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Thread.Sleep(2000);
                }
                catch
                {
                }
                CacheManager.LogIfNotEmpty(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// With restart true, the stop flags and retry counter are reset first. Otherwise a task
        /// already stopped by Cancel or StopAndDelete stays stopped, and its temp file is deleted
        /// when deleteOnStop is set.
        /// </summary>
        internal void Start(bool restart, bool retryOnFailure = true)
        {
            DownloadWorker worker = new DownloadWorker();
            worker.Owner = this;
            worker.RetryOnFailure = retryOnFailure;
            if (restart)
            {
                this.deleteOnStop = false;
                this.isRunning = true;
                this.retryCount = 0;
            }
            if (!this.isRunning)
            {
                if (this.deleteOnStop)
                {
                    try
                    {
                        File.Delete(this.tempPath);
                    }
                    catch
                    {
                    }
                }
                return;
            }
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString268() + this.url);
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString269() + this.tempPath);
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString270() + this.TaskName + DateTime.Now.ToString());
            if (restart)
            {
                this.ReportProgress(-99L, 0, -100L);
            }
            // The temp file's folder must exist before the worker opens it in append mode.
            CacheManager.TryCreateDirectory(Directory.GetParent(this.tempPath).FullName);
            Thread thread = new Thread(new ThreadStart(worker.Run));
            // Background threads do not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Name = this.TaskName;
            DownloadTask.threads.Add(thread);
            thread.Start();
        }

        /// <summary>
        /// Removes only the first thread whose name matches. Breaking right after Remove avoids
        /// advancing an enumerator over the modified list. Always returns true; errors are only
        /// logged.
        /// </summary>
        private bool UnregisterThread(string taskName)
        {
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString271() + taskName);
            try
            {
                DownloadTask.ActiveCount--;
                using (List<Thread>.Enumerator enumerator = DownloadTask.threads.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Thread current = enumerator.Current;
                        if (current != null && current.Name != null && current.Name.Equals(taskName))
                        {
                            DownloadTask.threads.Remove(current);
                            break;
                        }
                    }
                }
                if (DownloadTask.ActiveCount <= 0)
                {
                    SystemHelper.SetKeepAwake(false);
                }
            }
            catch (Exception ex)
            {
                CacheManager.LogIfNotEmpty(ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Aborting the pending request makes GetResponse throw, and the cleared flag sends the
        /// worker down the no-retry path. Set both flags before aborting so the worker sees them.
        /// </summary>
        internal void Cancel()
        {
            this.isRunning = false;
            if (this.request != null)
            {
                try
                {
                    this.request.Abort();
                }
                catch (Exception ex)
                {
                    CacheManager.LogIfNotEmpty(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Like Cancel, but the worker also deletes the temp file on its way out, so the next
        /// attempt starts from zero.
        /// </summary>
        internal void StopAndDelete()
        {
            this.isRunning = false;
            this.deleteOnStop = true;
            if (this.request != null)
            {
                try
                {
                    this.request.Abort();
                }
                catch (Exception ex)
                {
                    CacheManager.LogIfNotEmpty(ex.ToString());
                }
            }
        }

        internal static bool AreAllDownloadsFinished()
        {
            return DownloadTask.ActiveCount <= 0;
        }

        /// <summary>
        /// Iterates over a copy because aborted threads unregister themselves and modify the shared
        /// list.
        /// </summary>
        internal static void AbortAll()
        {
            foreach (Thread thread in new List<Thread>(DownloadTask.threads))
            {
                try
                {
                    if (thread != null)
                    {
                        thread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    CacheManager.LogIfNotEmpty(ex.ToString());
                }
            }
        }

        /// <summary>
        /// True when no expected length is set, when the lengths match, or when the temp file
        /// cannot be opened. On a mismatch the expected length is reset to 0, so the following
        /// attempt passes whatever its length.
        /// </summary>
        private bool HasExpectedLength()
        {
            try
            {
                FileStream fileStream = new FileStream(this.tempPath, FileMode.Open, FileAccess.Read);
                bool lengthMatches = this.expectedLength == 0L || fileStream.Length == this.expectedLength;
                fileStream.Close();
                if (!lengthMatches)
                {
                    this.expectedLength = 0L;
                }
                return lengthMatches;
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// A length mismatch discards the temp file and starts over without resetting retryCount.
        /// Otherwise the completion handler runs only if ReplaceFileAtomic succeeds.
        /// </summary>
        private void FinishDownload()
        {
            if (!this.HasExpectedLength())
            {
                try
                {
                    File.Delete(this.tempPath);
                }
                catch
                {
                }
                this.Start(false, true);
                return;
            }
            if (CacheManager.ReplaceFileAtomic(this.targetPath))
            {
                this.completedHandler?.Invoke(this.TaskName, this.targetPath);
                return;
            }
            this.ReportProgress(-100L, -99, -100L);
        }

        private void ReportProgress(long bytesReceived, int percent, long speed)
        {
            // Repeated percents with positive byte counts are skipped. Negative status values
            // always pass, because they fail the byteCount or percent tests.
            if (this.lastPercent == percent && bytesReceived > 0L && percent >= 0)
            {
                return;
            }
            this.lastPercent = percent;
            this.progressHandler?.Invoke(this.TaskName, bytesReceived, percent, speed);
        }

        internal bool IsActive()
        {
            return this.isRunning;
        }

        /// <summary>
        /// Returns the server's ContentLength, or 0 if the request throws.
        /// </summary>
        internal static long QueryContentLength(string url)
        {
            try
            {
                WebRequest.CreateHttp(url);
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp(url);
                httpWebRequest.UserAgent = Resources.StringTable.GetString272();
                httpWebRequest.Method = Resources.StringTable.GetString264();
                httpWebRequest.Timeout = 2000;
                WebResponse response = httpWebRequest.GetResponse();
                httpWebRequest.Abort();
                long contentLength = response.ContentLength;
                response.Close();
                return contentLength;
            }
            catch
            {
            }
            return 0L;
        }
    }
}
