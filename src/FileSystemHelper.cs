/*
 * Keeps the plug-in's files under the user's application data folders: per-user and shared
 * settings and remote-info XML files in the roaming folder, and export files, trace logs and
 * numbered debug dumps in the local one. Settings, RemoteInfo and CreateExport hand out file
 * operations. Their reads fall back to a .backup.xml copy, and their writes first copy a non-empty
 * file there. Initialize must run before any log or debug output. It creates the folders,
 * registers size-capped trace listeners for the error log and the optional verbose log, and
 * prepares the debug folder. Dispose takes those listeners out of Trace and closes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TelraLin.OutlookPlugin
{
    [ComVisible(false)]
    public sealed class FileSystemHelper : IFileSystemHelper, IDisposable
    {
        /// <summary>
        /// Its flags are read in Initialize and decide which logs and folders are set up.
        /// </summary>
        private readonly IPreferenceStorage preferenceStorage;
        /// <summary>
        /// Points to the roaming ...\TelraLin\CSOutlookPlugin folder, which holds the settings and
        /// remote-info files. Initialize creates it; constructing this object does not.
        /// </summary>
        private readonly DirectoryInfo rootFolder = new DirectoryInfo(GetFolderPath(isRoaming: true));
        /// <summary>
        /// Points to the local-data Logs folder. It stays null until Initialize has run, and once
        /// set it keeps later Initialize calls from rebuilding the logs.
        /// </summary>
        private DirectoryInfo logFolder;
        /// <summary>
        /// Set only when debug logs are enabled; while it is null, WriteDebugLog does nothing.
        /// </summary>
        private DirectoryInfo debugFolder;
        /// <summary>
        /// Holds the last number used for a debug file name. Initialize deletes the folder's old
        /// .log files, so numbering from 0001 starts clean.
        /// </summary>
        private int debugCounter = 0;

        /// <summary>
        /// The History subfolder for time-stamped log copies, or null when historical logs are off,
        /// in which case no historic listeners are created.
        /// </summary>
        private DirectoryInfo historicLogs;
        private TextWriterTraceListener errorLog;
        private TextWriterTraceListener verboseLog;
        private TextWriterTraceListener errorHistoricLog;
        private TextWriterTraceListener verboseHistoricLog;
        /// <summary>
        /// Caches one file operation per user suffix, with suffixes compared case-insensitively;
        /// the empty suffix stands for the shared file.
        /// </summary>
        private ConcurrentDictionary<string, IFileOperation> settings = new ConcurrentDictionary<string, IFileOperation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same kind of cache, for remote-info files.
        /// </summary>
        private ConcurrentDictionary<string, IFileOperation> remoteInfos = new ConcurrentDictionary<string, IFileOperation>(StringComparer.OrdinalIgnoreCase);

        public FileSystemHelper(IPreferenceStorage preferenceStorage)
        {
            this.preferenceStorage = preferenceStorage;
        }

        /// <summary>
        /// Roaming selects ApplicationData, otherwise LocalApplicationData. DoNotVerify returns the
        /// path even when the folder does not exist yet, so callers create it themselves.
        /// </summary>
        private static string GetFolderPath(bool isRoaming)
        {
            return Path.Combine(
                Environment.GetFolderPath(isRoaming ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
                "TelraLin",
                "CSOutlookPlugin"
            );            
        }

        public void WriteDebugLog(string header, string data)
        {
            if (debugFolder != null)
            {
                try
                {
                    // The counter is raised first, so the first dump is 0001.log, then 0002.log.
                    // The file holds the header, a blank line and the data, and any write error is
                    // swallowed so a failed dump does not reach the caller.
                    File.WriteAllLines(Path.Combine(debugFolder.FullName, string.Format(CultureInfo.InvariantCulture, "{0:0000}.log", ++debugCounter)), new[] { header, "", data });
                }
                catch { }
            }
        }

        /// <summary>
        /// Truncates any earlier content of fileName in logFolder, wraps it in a size-capped writer
        /// and registers the listener with Trace, filtered to sourceLevels. Returns null when
        /// logFolder is null, as happens when history is off.
        /// </summary>
        static TextWriterTraceListener CreateLogFile(DirectoryInfo logFolder, string fileName, SourceLevels sourceLevels)
        {
            if (logFolder != null)
            {
                FileInfo file = new FileInfo(Path.Combine(logFolder.FullName, fileName));
                // FileShare.Read lets the log be opened for viewing while it is being written.
                FileStream fileStream = file.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                try
                {
                    if (fileStream.Length > 0)
                    {
                        fileStream.SetLength(0);
                    }
                    var result = new TextWriterTraceListener(new ControlledStreamWriter(fileStream));
                    Trace.Listeners.Add(result);
                    result.Filter = new EventTypeFilter(sourceLevels);
                    // The listener now owns the stream. Clearing the local keeps the finally block
                    // from closing it, while an exception before this line leaves it set so it is
                    // closed.
                    fileStream = null;
                    return result;
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// A writer that keeps a log near MaxSize by cutting out the middle of the file when it
        /// flushes.
        /// </summary>
        class ControlledStreamWriter : StreamWriter
        {
            /// <summary>
            /// Static, so the flushes of all instances go through one lock.
            /// </summary>
            static object streamLock = new object();

            public int MaxSize = 15 * 1024 * 1024;
            public int PreserveFirst = 1 * 1024 * 1024;
            public int PreserveLast = 32 * 1024;
            public ControlledStreamWriter(Stream stream) : base(stream) { }

            public override void Flush()
            {
                lock (streamLock)
                {
                    base.Flush();
                    // Example: once a flush leaves the position above 15 MiB (15,728,640 bytes),
                    // the last 32 KiB before it are saved and the position moves to 1 MiB. A blank
                    // line and a dashed separator are written there, the saved tail follows, and
                    // the file is cut off after it. That leaves about 1 MiB + separator + 32 KiB,
                    // and later writes continue after the tail.
                    if (BaseStream.Position > MaxSize)
                    {
                        byte[] last = new byte[PreserveLast];
                        BaseStream.Position = BaseStream.Position - PreserveLast;
                        var read = BaseStream.Read(last, 0, last.Length);
                        BaseStream.Position = PreserveFirst;
                        WriteLine();
                        WriteLine("-------");
                        // Pushes the separator out through the writer before the raw tail bytes go
                        // to the stream, so the two land in the right order.
                        base.Flush();
                        BaseStream.Write(last, 0, read);
                        BaseStream.Flush();
                        BaseStream.SetLength(BaseStream.Position);
                    }
                }
            }
        }

        public void Dispose()
        {
            DisposeLogs();
        }

        /// <summary>
        /// The listeners leave Trace and are disposed; the historic ones keep their fields.
        /// </summary>
        void DisposeLogs()
        {
            // Listeners are taken out of Trace before they are disposed, so no trace call reaches
            // a closed writer.
            foreach (var log in new TraceListener[] { errorLog, verboseLog, errorHistoricLog, verboseHistoricLog })
            {
                if (log != null)
                {
                    Trace.Listeners.Remove(log);
                }
            }
            errorLog?.Dispose();
            verboseLog?.Dispose();
            errorHistoricLog?.Dispose();
            verboseHistoricLog?.Dispose();
            errorLog = null;
            verboseLog = null;
        }


        static string ToFileName(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return "";
            }

            string fileName = WebUtility.UrlEncode(Regex.Replace(userId, @"\s+", ""));
            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            // Removes invalid characters one at a time until none are left.
            while (true)
            {
                int index = fileName.IndexOfAny(invalidFileChars);
                if (index < 0)
                {
                    break;
                }

                fileName = fileName.Remove(index, 1);
            }
            return fileName.ToLowerInvariant();
        }
        /// <summary>
        /// Adds a leading dash only to a non-empty name, so the null user maps to the plain shared
        /// file name.
        /// </summary>
        static string ToFileSuffix(string userId)
        {
            string result = ToFileName(userId);
            if (!string.IsNullOrEmpty(result))
            {
                result = "-" + result;
            }
            return result;
        }

        /// <summary>
        /// For the suffix "-ab%40c.d" this gives csoutlookpluginsettings-ab%40c.d.xml in the
        /// roaming root.
        /// </summary>
        FileInfo FileSettingsBySuffix(string userSuffix) => new FileInfo(Path.Combine(rootFolder.FullName, "csoutlookpluginsettings" + userSuffix + ".xml"));
        FileInfo FileRemoteInfoBySuffix(string userSuffix) => new FileInfo(Path.Combine(rootFolder.FullName, "remoteinfo" + userSuffix + ".xml"));

        public IFileOperation Settings(string userId)
        {
            // GetOrAdd returns one cached operation per suffix; if two calls race, the factory may
            // run twice, but only one result is kept.
            return settings.GetOrAdd(ToFileSuffix(userId), s => new FileOperation(FileSettingsBySuffix(s)));
        }
        /// <summary>
        /// A null user id gives the empty suffix, so this is the shared
        /// csoutlookpluginsettings.xml.
        /// </summary>
        public IFileOperation SharedSettings => Settings(null);
        public IFileOperation RemoteInfo(string userId)
        {
            return remoteInfos.GetOrAdd(ToFileSuffix(userId), s => new FileOperation(FileRemoteInfoBySuffix(s)));
        }
        class FileOperation : IFileOperation
        {
            readonly FileInfo _file;
            public FileOperation(FileInfo file)
            {
                _file = file;
            }
            /// <summary>
            /// Returns null when neither the file nor its backup has content; the caller owns and
            /// disposes the returned stream.
            /// </summary>
            public Stream Read()
            {
                return OpenFileWithBackup(_file);
            }

            public Stream Create()
            {
                return CreateFileWithBackup(_file);
            }

            public string GetFilePath()
            {
                return _file.FullName;
            }
        }

        public IFileOperation CreateExport(string exportFileName)
        {
            // Exports go to the local, non-roaming folder, and the file itself is created only
            // when Create is called.
            DirectoryInfo exportDir = new DirectoryInfo(Path.Combine(GetFolderPath(isRoaming: false), "Export"));
            if (!exportDir.Exists)
            {
                exportDir.Create();
            }

            return new FileOperation(new FileInfo(Path.Combine(exportDir.FullName, exportFileName)));
        }

        static FileInfo GetBackupFile(FileInfo file)
        {
            // ChangeExtension turns settings.xml into settings.backup.xml.
            return new FileInfo(Path.ChangeExtension(file.FullName, "backup.xml"));
        }

        static bool IsValidSettingsFile(FileInfo file)
        {
            return file.Exists && file.Length > 0;
        }
        static Stream ReadSettings(FileInfo file)
        {
            if (IsValidSettingsFile(file))
            {
                var fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Length is checked again on the opened stream, since the file may have changed
                // after the FileInfo check. An empty stream is closed and null is returned.
                if (fileStream.Length > 0)
                {
                    return fileStream;
                }

                fileStream.Close();
            }
            return null;
        }

        static Stream OpenFileWithBackup(FileInfo file)
        {
            var currentFile = file;
            // Makes two passes, first over the file itself and then over its backup. An
            // IOException on either pass is swallowed and leads to the next one, while other
            // exceptions propagate.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    var stream = ReadSettings(currentFile);
                    if (stream != null)
                    {
                        return stream;
                    }
                }
                catch (IOException)
                {
                }
                currentFile = GetBackupFile(currentFile);
            }
            return null;
        }

        static Stream CreateFileWithBackup(FileInfo file)
        {
            // Only a non-empty file is copied over the backup, so an empty file never replaces a
            // good backup.
            if (IsValidSettingsFile(file))
            {
                var backupFileInfo = GetBackupFile(file);
                file.CopyTo(backupFileInfo.FullName, true);
            }
            // FileMode.Create truncates an existing file before writing starts.
            return file.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        }

        public void Initialize()
        {
            rootFolder.Refresh();
            if (!rootFolder.Exists)
            {
                rootFolder.Create();
            }

            // Logs are set up only on the first call; later calls just make sure the root folder
            // exists.
            if (logFolder == null)
            {
                // Clears any earlier listeners so none is registered twice.
                DisposeLogs();

                logFolder = new DirectoryInfo(Path.Combine(GetFolderPath(isRoaming: false), "Logs"));
                if (!logFolder.Exists)
                {
                    logFolder.Create();
                }

                if (preferenceStorage.HistoricalLogsEnabled)
                {
                    historicLogs = new DirectoryInfo(Path.Combine(logFolder.FullName, "History"));
                    if (!historicLogs.Exists)
                    {
                        historicLogs.Create();
                    }
                }
                else
                {
                    historicLogs = null;
                }

                // HH is the 24-hour clock, so morning and evening runs get names of their own.
                var timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
                errorLog = CreateLogFile(logFolder, "errors.log", SourceLevels.Error);
                // With history off, historicLogs is null and this returns null.
                errorHistoricLog = CreateLogFile(historicLogs, "errors_" + timeStamp + ".log", SourceLevels.Error);

                // Verbose logs are created only when enabled; otherwise their fields stay null.
                if (preferenceStorage.VerboseLogsEnabled)
                {
                    verboseLog = CreateLogFile(logFolder, "verbose.log", SourceLevels.Verbose);
                    verboseHistoricLog = CreateLogFile(historicLogs, "verbose_" + timeStamp + ".log", SourceLevels.Verbose);
                }

                // Errors while preparing the debug folder are swallowed so they do not stop
                // initialisation.
                try
                {
                    DirectoryInfo debugLogs = new DirectoryInfo(Path.Combine(logFolder.FullName, "Debug"));
                    if (preferenceStorage.DebugLogsEnabled)
                    {
                        debugFolder = debugLogs;
                        if (!debugFolder.Exists)
                        {
                            debugFolder.Create();
                        }
                    }
                    // Old dumps are deleted whether or not debug logs are enabled, and a locked
                    // file is skipped.
                    if (debugLogs.Exists)
                    {
                        foreach (var f in debugLogs.EnumerateFiles("*.log"))
                        {
                            try
                            {
                                f.Delete();
                            }
                            catch (IOException)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        void CleanupLogs()
        {
            CleanupLogs(logFolder, 3);
            CleanupLogs(historicLogs, 100);
        }

        /// <summary>
        /// Walks the .log files from newest to oldest against a 50 MiB budget. Once the running
        /// total uses up the budget, that file and every older one are deleted. Example: files of
        /// 30, 15 and 10 MiB leave 20, 5 and -5 MiB, so only the 10 MiB file is removed.
        /// </summary>
        static void CleanupLogs(DirectoryInfo logFolder, int deleteCountThreshold)
        {
            const long MaxSize = 50 * 1024 * 1024;
            if (logFolder != null && logFolder.Exists)
            {
                long remainingSize = MaxSize;
                foreach (var f in logFolder.GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    remainingSize -= f.Length;
                    --deleteCountThreshold;
                    if (remainingSize <= 0)
                    {
                        try
                        {
                            f.Delete();
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }
    }
}
