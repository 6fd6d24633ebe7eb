/*
 * Packages the application's log files into one zip and submits it, as the work step of an
 * AsyncTask. It flushes trace output, deletes zips left in the data folder, zips every .log file
 * under that folder and its subfolders, and hands the archive to
 * DataCollectorHelper.SubmitLogFile. The bool result says whether a non-empty archive was
 * submitted.
 */
namespace DataCollector
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using ZALRELIN.Common;
    using ZALRELIN.Configuration;
    using ZALRELIN.Device;
    using ZALRELIN.UI;
    using ZALRELIN.UI.DataCollectUtil;

    public class UploadLogFileTask : AsyncTask
    {
        #region AsyncTask overrides

        protected override bool OnWork(object workUserState)            //多线程执行具体任务
        {
            // Each listener is flushed first so buffered trace text reaches the log files before
            // they are zipped.
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.Flush();
            }

            string appdataFolder = BaseConfig.MyAppDataPath;

            try
            {
                string[] existingLogZipFiles = Directory.GetFiles(appdataFolder, "*.zip", SearchOption.TopDirectoryOnly);
                // Only zips directly in the data folder are removed; zips in subfolders stay.
                foreach (var existingLogZipFile in existingLogZipFiles)
                {
                    File.Delete(existingLogZipFile);
                }

                // The name is the local time with underscores in place of colons, then the tick
                // count, then .zip, separated by spaces; the tick count keeps two runs in the same
                // second apart.
                string zippedFileName = string.Format("{0} {1} {2}", DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss"), Environment.TickCount, ".zip");
                string zippedFilePath = Path.Combine(appdataFolder, zippedFileName);

                string[] logPaths = Directory.GetFiles(appdataFolder, "*.log", SearchOption.AllDirectories);
                if (logPaths.Length <= 0)
                {
                    return false;
                }

                ZipHelper.ZipFileList(logPaths, zippedFilePath);
                if (!File.Exists(zippedFilePath))
                {
                    return false;
                }
                FileInfo zippedFileInfo = new FileInfo(zippedFilePath);
                if (zippedFileInfo.Length <= 0)
                {
                    return false;
                }

                DataCollectorHelper.SubmitLogFile(zippedFilePath);
                return true;
            }
            catch
            {
                // A failure while deleting, zipping or submitting becomes false rather than an
                // exception.
                return false;
            }
        }

        #endregion
    }
}
