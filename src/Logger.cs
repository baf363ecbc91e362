using System;
using System.Diagnostics;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// Writes to the Trace listeners FileSystemHelper sets up: errors reach errors.log, the rest
    /// only the verbose log; debug files go through FileSystemHelper.
    /// </summary>
    internal sealed class TraceLogger : ILogger
    {
        private readonly FileSystemHelper fileSystemHelper;

        public TraceLogger(FileSystemHelper fileSystemHelper)
        {
            this.fileSystemHelper = fileSystemHelper;
        }

        public void Initialize()
        {
            Trace.AutoFlush = true;
        }

        public void WriteDebugLog(string message)
        {
            Trace.TraceInformation(Utils.FormatLogMessage(message));
        }

        public void WriteDebugLog(string header, string data)
        {
            WriteDebugLog(header);
            fileSystemHelper.WriteDebugLog(header, data);
        }

        public void Log(Exception ex)
        {
            Trace.TraceError(Utils.FormatLogMessage(ex.ToString()));
        }

        public void Log(string message, Exception ex)
        {
            Trace.TraceError(Utils.FormatLogMessage(message + ": " + ex));
        }
    }
}
