/*
 * Fetches a file over HTTP into a download folder and, for updates, unpacks it as a ZIP into the
 * new-installation folder. BeginZipDownload clears the folder and starts an asynchronous request.
 * Its callback saves, extracts and deletes the archive, then reports the result through
 * DownloadStopped. DownloadFile does the fetch synchronously and returns the saved path, while a
 * one-minute timer sends restart alerts after ten minutes. Static helpers extract archives and
 * check that the listed installation files exist.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    public class Downloader
    {
        /// <summary>
        /// ErrorCode holds an InstallationErrorCode value as an int. ZipFileName is the local
        /// archive path and is empty when no path was built.
        /// </summary>
        public class DownloadStoppedEventArgs : EventArgs
        {
            public int ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
            public string ZipFileName { get; set; }
        }

        /// <summary>
        /// OK is also what BeginZipDownload returns once the request has started.
        /// </summary>
        public enum InstallationErrorCode
        {
            OK = 0,
            ExceptionDuringDownload = 3,
            CouldNotReadHttpRequest = 4,
            CouldNotSaveFile = 5,
            ErrorDuringExtracting = 6,
            ErrorDuringFileVerification = 7
        }

        public delegate void DownloadStoppedHandler(object sender, DownloadStoppedEventArgs e);
        public event DownloadStoppedHandler DownloadStopped;

        /// <summary>
        /// With no handler attached, the result is dropped. A handler that throws inside
        /// DownloadSoftware's try is caught there and reported again as ExceptionDuringDownload.
        /// </summary>
        void OnDownloadStopped(int errorCode, string errorMessage, string fileName)
        {
            if (DownloadStopped != null)
                DownloadStopped(this, new DownloadStoppedEventArgs { ErrorCode = errorCode, ErrorMessage = errorMessage, ZipFileName = fileName });
        }

        string _url = "";
        string _downloadDir = "";
        Timer _downloadTimer = null;
        bool _downloadFinished = false;
        Stopwatch _downloadWatch = new Stopwatch();        
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public Downloader(string url, string downloadDir)
        {
            _url = url;
            _downloadDir = downloadDir;
        }

        /// <summary>
        /// Returns OK once the request is started, not when the file arrives; the real result comes
        /// later through DownloadStopped.
        /// </summary>
        public int BeginZipDownload()
        {
            WebRequest req = null;

            _downloadTimer = new Timer(new TimerCallback(DownloadTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);

            try
            {
                _log.Info("BeginZipDownload for " + _url);                 

                if (Directory.Exists(_downloadDir))
                    Utils.DeleteRecursively(_downloadDir);

                Directory.CreateDirectory(_downloadDir);

                req = WebRequest.Create(_url);
                req.Credentials = CredentialCache.DefaultCredentials;
                // The request is passed as state so that DownloadSoftware can end it. The callback
                // runs on a pool thread and may begin before the state below is written.
                req.BeginGetResponse(new AsyncCallback(DownloadSoftware), req);

                StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.Downloading;
                StationState.Current.SwInstallation.StartedLocalTime = DateTime.Now;
                StationState.Current.WriteToFile(_log);

                Zenvibex.ObraNia.ChargingStation.Common.Dal.MonitoringHelper.SendEvent(EventType.ApplicationUpdateDownloading, "");
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // Any exception while preparing returns 2. If it happens after BeginGetResponse,
                // the callback may still report through DownloadStopped.
                return 2;
            }

            return (int)InstallationErrorCode.OK;
        }

        /// <summary>
        /// Ends the request, saves the body, and unpacks it with no password into the fixed
        /// new-installation folder. It then reports CouldNotReadHttpRequest, CouldNotSaveFile,
        /// ErrorDuringExtracting, ExceptionDuringDownload or OK.
        /// </summary>
        void DownloadSoftware(IAsyncResult asyncResult)
        {
            Stream responseStream = null;
            WebResponse response = null;

            try
            {
                HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;

                if (request == null)
                {
                    OnDownloadStopped((int)InstallationErrorCode.CouldNotReadHttpRequest, "Ne morem prebrati HttpWebRequest-a", "");
                    return;
                }

                response = request.EndGetResponse(asyncResult);
                string responseStatusDescription = ((HttpWebResponse)response).StatusDescription;
                _log.Info("Response status: {0}", responseStatusDescription);
                long responseLength = response.ContentLength;
                responseStream = response.GetResponseStream();

                // The local name is the text after the last slash, so a URL ending in
                // /pkg/update.zip gives update.zip, and a URL ending in a slash gives an empty
                // name.
                string fileName = _url.Substring(_url.LastIndexOf('/') + 1);
                string filePath = System.IO.Path.Combine(_downloadDir, fileName);

                if (SaveStreamToFile(responseStream, filePath))
                {
                    Utils.Info(_log, "File saved: " + filePath);

                    if (ExtractZipFile(filePath, "", "NANDFlash\\Zenvibex\\NovaInstalacija\\"))
                    {
                        Utils.Info(_log, "ZIP extracted");
                        // The archive is deleted only after a successful extraction. On failure it
                        // stays in the folder and its path goes to the handler.
                        File.Delete(filePath);
                    }
                    else
                    {
                        OnDownloadStopped((int)InstallationErrorCode.ErrorDuringExtracting, "Napaka pri odpakiranju ZIP datoteke.", filePath);
                        return;
                    }
                }
                else
                {
                    OnDownloadStopped((int)InstallationErrorCode.CouldNotSaveFile, "Ni bilo mogoče shraniti datoteke.", filePath);
                    return;
                }

                OnDownloadStopped((int)InstallationErrorCode.OK, "", filePath);
            }
            catch (Exception ex)
            {
                // WebExceptions add a description from Utils to the log. The event carries the
                // full exception text and the path the file would have had.
                WebException webEx = ex as WebException;
                string logMessage = "";
                if (webEx != null)
                    logMessage = Utils.GetWebExceptionDescription(webEx);

                _log.ErrorException(logMessage, ex);
                OnDownloadStopped((int)InstallationErrorCode.ExceptionDuringDownload, ex.ToString(), System.IO.Path.Combine(_downloadDir, _url.Substring(_url.LastIndexOf('/') + 1)));
            }
            finally
            {
                if (responseStream != null)
                    responseStream.Close();
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Copies the stream in 4 KB chunks until Read returns zero, overwriting any existing file.
        /// Any exception returns false and leaves the partly written file.
        /// </summary>
        static bool SaveStreamToFile(Stream dataStream, string fileName)
        {
            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(fileName, FileMode.Create);
                byte[] buffer = new byte[4096];
                int bytesRead;
                while (true)
                {
                    bytesRead = dataStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                        return true;
                    fileStream.Write(buffer, 0, bytesRead);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// Writes each file entry below outFolder and creates subfolders as needed. The first
        /// exception returns false, and files already written stay on disk. A null or empty
        /// password is not applied.
        /// </summary>
        public static bool ExtractZipFile(string zipFilename, string password, string outFolder)
        {
            ICSharpCode.SharpZipLib.Zip.ZipFile zf = null;
            FileStream fs = null;
            Stream s = null;
            try
            {                
                fs = File.OpenRead(zipFilename);
                zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    zf.Password = password;
                }
                double totalFiles = zf.Count;
                long fileCounter = 0;
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zf)
                {
                    // The counter includes directory entries, so progress is measured against all
                    // entries, not only files.
                    fileCounter++;

                    if (!zipEntry.IsFile)
                        continue;           // Ignore directories
                    string entryFileName = zipEntry.Name.Replace('/', '\\');
                    // Names are turned into backslash form first; a rejected name throws, and the
                    // catch aborts the whole extraction.
                    if (!IsRelativeEntryName(entryFileName))
                        throw new IOException("Zip entry is outside of the output folder: " + zipEntry.Name);

                    byte[] buffer = new byte[4096];     // 4K is optimum
                    s = zf.GetInputStream(zipEntry);
                    string fullZipToPath = Path.Combine(outFolder, entryFileName);
                    // An entry at the archive root yields outFolder itself, which is created if it
                    // is missing.
                    string directoryName = Path.GetDirectoryName(fullZipToPath.Replace('\\', '/'));
                    if (directoryName.Length > 0 && !Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);

                    // Example: entry 150 of 600 gives 0.25, which is logged as 25.0% done.
                    _log.Debug("{1:##.0%} done: extracting to {0}", fullZipToPath, fileCounter / totalFiles);
                    // Memory is reported every 300 entries, but only when that entry is a file,
                    // since directories skip past this step.
                    if (fileCounter % 300 == 0)
                    {
                        Utils.MemoryReport(_log);
                    }

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream fsx = File.Create(fullZipToPath))
                    {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(s, fsx, buffer);
                    }
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally {
                if (zf != null) {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); 
                }
                if (fs != null)
                    fs.Close();
                if (s != null)
                    s.Close();
            }

            return true;
        }

        /// <summary>
        /// Rejects names that could land outside the output folder. For example, \tools\a.exe is
        /// rooted, C:a.exe has a colon, and lib\ .. \x has a segment that trims to "..", so all
        /// three return false.
        /// </summary>
        private static bool IsRelativeEntryName(string entryFileName)
        {
            if (Path.IsPathRooted(entryFileName) || entryFileName.IndexOf(':') >= 0)
                return false;
            foreach (string part in entryFileName.Split('\\'))
            {
                if (part.Trim() == "..")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the expected tree from Utils.GetInstallationFilesData and checks its top folders
        /// in order, stopping at the first failure. A load exception also returns false.
        /// </summary>
        public static bool VerifyFilesExist()
        {
            try
            {
                InstFolder inData = Utils.GetInstallationFilesData();
                for (int i = 0; i < inData.Folders.Count; i++)
                {
                    bool res = VerifyFolder(inData.Folders[i]);
                    if (!res)
                        return false;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Exception while verifying installation files list: ", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that a folder's files exist, then checks each subfolder depth first, stopping at
        /// the first missing item.
        /// </summary>
        private static bool VerifyFolder(InstFolder sourceFolder)
        {
            try
            {
                Utils.Info(_log, "Verifying folder: " + sourceFolder.FullName);
                // A missing folder fails only when it lists files directly. With no files it
                // passes this check, and its subfolders are still checked.
                if (!Directory.Exists(sourceFolder.FullName) && sourceFolder.Files.Count!=0)
                {
                    _log.Error("Folder " + sourceFolder.FullName + " doesn't exist");
                    return false;
                }

                foreach (Zenvibex.ObraNia.ChargingStation.Common.BE.InstFile fileToWrite in sourceFolder.Files)
                {
                    if (!File.Exists(fileToWrite.FullName))
                    {
                        _log.Error("File " + fileToWrite.FullName + " doesn't exist");
                        return false;
                    }
                }
                foreach (InstFolder folder in sourceFolder.Folders)
                {
                    bool res = VerifyFolder(folder);
                    if (!res)
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("VerifyFolder(sourceFolder = " + sourceFolder.FullName + "): ", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs on a timer thread every minute while DownloadFile waits. Once the stopwatch passes
        /// ten minutes, each tick sends a restart alert until the download finishes.
        /// </summary>
        void DownloadTimer_Tick(object notUsed)
        {
            if (_downloadFinished) return;

            _log.Debug("DownloadTimer_Tick");

            if (_downloadWatch.Elapsed.TotalMinutes > 10)
            {
                _log.Error("Download didn't finish within allotted time. Station will restart.");
                Alerter.Instance.SendAlert(Alerter.AlertEnum.RestartRequest, "Download didn't finish within allotted time.", _log);
            }            
        }

        /// <summary>
        /// Returns the saved path, or an empty string if the save fails or anything throws. Unlike
        /// BeginZipDownload, it neither clears nor creates the folder, so a missing folder makes
        /// the save fail.
        /// </summary>
        public string DownloadFile()
        {
            string downloadedFilePath = string.Empty;

            Stream responseStream = null;
            WebResponse response = null;
            try
            {
                _downloadTimer = new Timer(new TimerCallback(DownloadTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
                Utils.Info(_log, "Downloading File " + _url);              

                WebRequest req = WebRequest.Create(_url);
                req.Credentials = CredentialCache.DefaultCredentials;

                _downloadFinished = false;
                _downloadWatch.Start();
                // The first tick comes after one minute and then every minute after that. The
                // stopwatch started above measures the ten-minute limit.
                _downloadTimer.Change(1000 * 60, 1000 * 60);

                response = req.GetResponse();

                string responseStatusDescription = ((HttpWebResponse)response).StatusDescription;

                _log.Info("response status: {0}", responseStatusDescription);

                long responseLength = response.ContentLength;
                responseStream = response.GetResponseStream();

                string fileName = _url.Substring(_url.LastIndexOf('/') + 1);
                string filePath = System.IO.Path.Combine(_downloadDir, fileName);                

                if (SaveStreamToFile(responseStream, filePath))
                {
                    downloadedFilePath = filePath;
                    _log.Info("File downloaded to " + _downloadDir);
                }
                else
                {
                    _log.Error("File {0} could not be downloaded.", fileName);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
            finally
            {
                // The flag is set before the timer stops, so a tick that fires during teardown
                // returns without alerting. The timer is disposed, so each call creates a new one.
                _downloadFinished = true;
                _downloadTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _downloadTimer.Dispose();
                if (responseStream != null)
                    responseStream.Close();
                if (response != null)
                    response.Close();
            }

            return downloadedFilePath;
        }
    }
}
