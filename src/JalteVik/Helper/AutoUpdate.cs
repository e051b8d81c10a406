/*
 * Downloads an update archive into the update folder on a background thread and reports progress
 * and completion through caller-supplied callbacks. It can also start a separate updater
 * executable with the paths that updater needs. PerformDownloadUpdate stores the callbacks in
 * static fields, and the WebClient event handlers read them from there, so every instance shares
 * them and the last call wins. The completion path disposes and clears the client, so
 * CancelDownloadUpdate only has an effect while that client exists.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace JalteVik.Helper
{
    public class AutoUpdate
    {
        public delegate void DownloadProgressFunc(int progress, string downloaded, string totalDownloaded, string speedDownload);
        public delegate void DownloadCompleteFunc(Object sender, Object e);

        /// <summary>
        /// Static, so one pair of callbacks is shared across all AutoUpdate instances, and each
        /// download call overwrites them.
        /// </summary>
        private static DownloadProgressFunc downloadProgressFunc = null;
        private static DownloadCompleteFunc downloadCompleteFunc = null;

        /// <summary>
        /// Set on the worker thread and cleared in WebClient_DownloadFileCompleted;
        /// CancelDownloadUpdate reads it with a null check.
        /// </summary>
        private WebClient webClient;

        public void PerformDownloadUpdate(string url, DownloadProgressFunc downloadProgress = null, DownloadCompleteFunc downloadComplete = null)
        {
            string slash = @"\";

            // Separator used to join the update folder and file name: backslash unless running on
            // Linux.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                slash = @"/";
            }


            // The file name comes from the URL path, so a URL whose path ends in /files/pkg.zip is
            // saved in the update folder as pkg.zip.
            string savePath = BravoLin.ChatM.PathUpdate 
                + slash 
                + Path.GetFileName(new System.Uri(url).LocalPath);

            // An archive already on disk counts as downloaded. The completion callback runs at
            // once on the caller's thread, with no error and not cancelled, and no progress
            // callback is set or raised.
            if (File.Exists(savePath))
            {
                if (downloadComplete != null)
                {
                    downloadCompleteFunc = downloadComplete;
                }
                else
                {
                    downloadCompleteFunc = DownloadComplete;
                }

                downloadCompleteFunc(null, new AsyncCompletedEventArgs(null, false, false));

                return;
            }

            // The client is created and started on a new thread, and PerformDownloadUpdate returns
            // right after tr.Start.
            Thread tr = new Thread(() =>
            {
                webClient = new WebClient();

                Stopwatch stopwatch = new Stopwatch();

                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    Console.WriteLine($"Downloaded: {e.BytesReceived} bytes / {e.TotalBytesToReceive} bytes");
                    string downloaded = FormatFileSize(e.BytesReceived);
                    string totalDownloaded = FormatFileSize(e.TotalBytesToReceive);
                    // Average speed since the stopwatch started: 5,242,880 bytes after 2 s gives
                    // 2,621,440 B/s, shown as 2.50 MB/s.
                    double speedBytesPerSecond = e.BytesReceived / stopwatch.Elapsed.TotalSeconds;
                    string downloadSpeed = FormatFileSize(speedBytesPerSecond) + "/s";
                    WebClient_DownloadProgressChanged(e.ProgressPercentage, downloaded, totalDownloaded, downloadSpeed);
                };

                stopwatch.Start();

                webClient.DownloadFileCompleted += (sender, e) =>
                {
                    if (e.Error != null)
                    {
                        MessageBox.Show("Download Update Error: " + e.Error.Message);
                        // A failed download removes the partial file, so the next
                        // PerformDownloadUpdate call doesn't find it and skip the download as
                        // already done.
                        if (File.Exists(savePath))
                        {
                            File.Delete(savePath);
                        }
                    }
                    WebClient_DownloadFileCompleted(sender, e);
                };

                // Callbacks are stored before DownloadFileAsync starts, so the handlers find them
                // set; when none is passed, the empty defaults are used.
                if (downloadProgress != null)
                {
                    downloadProgressFunc = downloadProgress;
                }
                else
                {
                    downloadProgressFunc = DownloadProgress;
                }

                if (downloadComplete != null)
                {
                    downloadCompleteFunc = downloadComplete;
                }
                else
                {
                    downloadCompleteFunc = DownloadComplete;
                }



                try
                {
                    webClient.DownloadFileAsync(new System.Uri(url), savePath);
                }
                catch (System.Exception err)
                {
                    MessageBox.Show("Error: " + err.Message);
                    WebClient_DownloadFileCompleted(webClient, new AsyncCompletedEventArgs(err, false, null));
                }
            });
            tr.Start();
        }

        public void CancelDownloadUpdate() {
            webClient?.CancelAsync();
        }

        /// <summary>
        /// Picks B, KB or MB in steps of 1024, with two decimals: 512 gives "512 B", 1536 gives
        /// "1.50 KB", 3,145,728 gives "3.00 MB"; larger sizes stay in MB.
        /// </summary>
        static string FormatFileSize(double bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }
            else if (bytes < 1024 * 1024)
            {
                double kilobytes = bytes / 1024;
                return $"{kilobytes:N2} KB";
            }
            else
            {
                double megabytes = bytes / (1024 * 1024);
                return $"{megabytes:N2} MB";
            }
        }

        /// <summary>
        /// Looks for any file in the update folder whose name contains the fixed prefix, the
        /// version and .zip; if none is found, the callback is not invoked. A false first argument
        /// means success; if the callback itself throws, it is called again with true and the
        /// exception message.
        /// </summary>
        public void ApplyUpdate(string obsalinVersion, Action<bool, String> onSuccess)
        {
            string searchString = "ObsalinHostv"+ obsalinVersion + ".zip";

            string[] results = SearchFilesByPartialName(BravoLin.ChatM.PathUpdate, searchString);


            if (results.Length > 0)
            { 
                try
                {
                    onSuccess(false, "Extraction complete.");
                }
                catch (Exception ex)
                {
                    onSuccess(true, ex.Message);
                }
            }
        }

        private string GetDllVersion(string dllFilePath)
        {
            try
            {
                if (File.Exists(dllFilePath))
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(dllFilePath);
                    return fileVersionInfo.FileVersion;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Starts the updater through the shell without waiting for it. Its arguments are, in
        /// order: the executable path under PathBin named after the entry assembly, the archive
        /// named assembly name + "v" + Version + ".zip" (for example Foov1.2.zip), and PathRoot
        /// with a trailing separator.
        /// </summary>
        public void PerformUpdate()
        {
            string slash = @"\";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                slash = @"/";
            }

            string updaterExePath = Path.Combine(BravoLin.ChatM.PathUpdate
                , "ObsalinUpdater.exe");

            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            string assemblyNameString = assemblyName.Name;

            string zipFilePath = Path.Combine(BravoLin.ChatM.PathUpdate
                , assemblyNameString 
                + "v" + BravoLin.ChatM.Version + ".zip");

            string updaterExeExtractPath = Path.Combine(BravoLin.ChatM.PathBin
                , assemblyNameString + ".exe");

            string extractDirectory = BravoLin.ChatM.PathRoot 
                + slash;

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = updaterExePath,
                UseShellExecute = true,
                RedirectStandardOutput = false,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal,
                // The last quote is left open on Windows, where a closing quote after the trailing
                // backslash would be read as part of the folder; Linux rejects an open quote.
                Arguments = $"\"{updaterExeExtractPath}\" \"{zipFilePath}" +
                $"\" \"{extractDirectory}" + (slash == "/" ? "\"" : "")
            };

            Process process = new Process { StartInfo = startInfo };

            process.Start();
        }

        /// <summary>
        /// The wildcards let the name appear anywhere in a file name; only the folder itself is
        /// searched, not its subfolders.
        /// </summary>
        static string[] SearchFilesByPartialName(string folderPath, string partialName)
        {
            string[] files = Directory.GetFiles(folderPath, $"*{partialName}*");
            return files;
        }

        /// <summary>
        /// No-op default used when no progress callback is passed.
        /// </summary>
        public static void DownloadProgress(int progress, string downloaded, string totalDownloaded, string speedDownload)
        {

        }

        private void WebClient_DownloadProgressChanged(int progress, string downloaded, string totalDownloaded, string speedDownload)
        {
            if (downloadProgressFunc != null)
            {
                downloadProgressFunc(progress, downloaded, totalDownloaded, speedDownload);
            }
        }

        public static void DownloadComplete(Object sender, Object e)
        {
        }
        /// <summary>
        /// Disposes and clears the client before calling back, so a later CancelDownloadUpdate does
        /// nothing and the next download creates a fresh client.
        /// </summary>
        private void WebClient_DownloadFileCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            webClient.Dispose();
            webClient = null;

            if (downloadCompleteFunc != null)
            {
                downloadCompleteFunc(sender, e);
            }
        }
    }
}
