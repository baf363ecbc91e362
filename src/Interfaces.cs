/*
 * Contracts through which the add-in's services are reached: preferences, logging, notifications,
 * file access, user settings, Outlook folder picking and small UI helpers. ClassFactory hands its
 * concrete services out through these interfaces.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
    /// <summary>The Outlook folder kinds the add-in syncs; Undefined and Unknown stand for neither.</summary>
    public enum FolderType
    {
        /// <summary>
        /// Unknown is listed first, so a default FolderType value is Unknown.
        /// </summary>
        Unknown,
        Undefined,
        Contacts,
        Calendar
    }

    public interface IPreferenceStorage
    {
        Uri ApiUrl { get; }
        string AuthenticationToken { get; set; }
        string RefreshToken { get; set; }
        DateTime? AccessTokenExpiresUtc { get; set; }
        bool PreserveAuthentication { get; set; }
        string UserEmail { get; set; }
        string UserPrivateId { get; set; }
        bool HistoricalLogsEnabled { get; }
        bool VerboseLogsEnabled { get; }
        bool DebugLogsEnabled { get; }
        bool? DeleteInCsButtonVisible { get; }
        bool DeleteWatchHandlerEnabled { get; }
        TimeSpan VerifyHashThreshold { get; }
        TimeSpan? UseComparisonThresholdOutlook { get; }
        TimeSpan? UseComparisonThresholdServer { get; }
        /// <summary>
        /// Kept per folder type, so contacts and calendar have separate last-sync values.
        /// </summary>
        DateTime? GetLastSync(FolderType folderType);
        void SetLastSync(FolderType folderType, DateTime? value);
    }

    public interface ILogger
    {
        void Initialize();
        void WriteDebugLog(string message);
        /// <summary>
        /// TraceLogger traces only the header and passes both the header and the data to
        /// FileSystemHelper's debug log.
        /// </summary>
        void WriteDebugLog(string header, string data);
        void Log(Exception ex);
        void Log(string message, Exception ex);
    }

    public interface INotificationService
    {
        void NotifyInformation(string message);
        void NotifyWarning(string message);
        void NotifyWarning(Control control, string message);
        void NotifyError(Exception ex);
        void NotifyError(Control control, Exception ex);
        void NotifyError(string errorMessage, Exception ex);
    }

    public interface IFileSystemHelper
    {
        IFileOperation SharedSettings { get; }
        /// <summary>
        /// Settings and RemoteInfo are keyed by user id, unlike SharedSettings.
        /// </summary>
        IFileOperation Settings(string userId);
        IFileOperation RemoteInfo(string userId);
        IFileOperation CreateExport(string exportFileName);
        void Initialize();
    }

    public interface IFileOperation
    {
        Stream Read();
        Stream Create();
        string GetFilePath();
    }

    public interface IUserSettingsLoader
    {
        UserConfigurableSettings Settings { get; set; }
        Task SaveAsync(bool notifySaved);
        void PreloadSettings();
    }

    public interface IFolderSelectorFactory
    {
        IFolderSelector CreateFolderSelector(FolderType folderType, Control parent);
        void Initialize();
    }

    /// <summary>
    /// OutlookFolderSelectorFactory implements this over the running Outlook session. Both methods
    /// throw InvalidOperationException when no Outlook application is available.
    /// </summary>
    public interface IFolderSelector
    {
        OutlookFolderId DefaultFolderPath();
        OutlookFolderId PickFolderPath();
    }

    public interface ISummaryElement
    {
        int DataCount { set; }
        event EventHandler ViewRequested;
    }

    public interface IConfigurationPage
    {
        IButtonControl GetSaveButton();
        IButtonControl GetRevertButton();
    }

    public interface IValueAccessor<T>
    {
        T Value { get; set; }
    }

    public interface IComboBoxProxy
    {
        ComboBox ComboBox { get; }
        Label Label { get; }
    }
}
