/*
 * Logs errors, warnings and information and shows them to the user, either as a modal message box
 * owned by a control or as a tray balloon tip. Each public method picks an owner, preferring the
 * passed control and falling back to the active configuration task pane. ShowMessageBox then moves
 * the call onto that control's UI thread, and ShowMessageBoxInner decides how to show the message.
 * The static isInMessageBox flag is shared by every instance and marks an open message box, so
 * notifications that arrive meanwhile go to the balloon.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TelraLin.OutlookPlugin
{
    class NotificationService : INotificationService
    {
        private readonly ILogger logger;
        /// <summary>
        /// Volatile because it is read and written from whichever thread shows a message.
        /// </summary>
        private static volatile bool isInMessageBox = false;

        public NotificationService(ILogger logger)
        {
            this.logger = logger;
        }

        static bool IsValidControl(Control control)
        {
            // A control qualifies only if it is not disposed, has a window handle and has a
            // non-empty client area, so a hidden or collapsed pane is never used as an owner.
            return control != null && !control.IsDisposed && control.IsHandleCreated && !control.ClientRectangle.IsEmpty;
        }

        static UserControl GetActiveUserControl()
        {
            ConfigurationTaskPane activeConfigurationTaskPane = ConfigurationTaskPane.ActiveConfigurationTaskPane;
            if (IsValidControl(activeConfigurationTaskPane))
            {
                return activeConfigurationTaskPane;
            }
            return null;
        }

        public void NotifyError(Control control, Exception ex)
        {
            logger.Log(ex);
            NotifyErrorNoTrace(control, ex.Message);
        }

        public void NotifyError(Exception ex)
        {
            NotifyError((Control)null, ex);
        }

        /// <summary>
        /// Shows the caller's text rather than the exception message, with the active task pane as
        /// owner.
        /// </summary>
        public void NotifyError(string errorMessage, Exception ex)
        {
            logger.Log(errorMessage, ex);
            NotifyErrorNoTrace(null, errorMessage);
        }

        void NotifyErrorNoTrace(Control control, string errorMessage)
        {
            ShowMessageBox(FixControl(control), errorMessage, MessageBoxIcon.Error, preferNotifyOnly: false);
        }

        public void NotifyInformation(string message)
        {
            Trace.TraceInformation(Utils.FormatLogMessage(message));
            // Information prefers a balloon tip even when a control is available.
            ShowMessageBox(GetActiveUserControl(), message, MessageBoxIcon.Information, preferNotifyOnly: true);
        }

        public void NotifyWarning(string message)
        {
            NotifyWarning(null, message);
        }

        static Control FixControl(Control control)
        {
            return IsValidControl(control) ? control : GetActiveUserControl();
        }

        public void NotifyWarning(Control control, string message)
        {
            Trace.TraceInformation(Utils.FormatLogMessage(message));
            ShowMessageBox(FixControl(control), message, MessageBoxIcon.Warning, false);
        }

        static void ShowMessageBox(Control control, string message, MessageBoxIcon icon, bool preferNotifyOnly)
        {
            // Invoke is synchronous, so the caller waits until the message has been shown, and in
            // the case of a message box until it is closed.
            if (control != null && control.InvokeRequired)
            {
                control.Invoke(new Action<Control, string, MessageBoxIcon, bool>(ShowMessageBoxInner), control, message, icon, preferNotifyOnly);
            }
            else
            {
                ShowMessageBoxInner(control, message, icon, preferNotifyOnly);
            }
        }

        static ToolTipIcon GetToolTipIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Warning:
                    return ToolTipIcon.Warning;
                case MessageBoxIcon.Information:
                    return ToolTipIcon.Info;
                case MessageBoxIcon.Error:
                    return ToolTipIcon.Error;
                default:
                    return ToolTipIcon.None;
            }
        }

        static void ShowMessageBoxInner(Control control, string message, MessageBoxIcon icon, bool preferNotifyOnly)
        {
            if (control != null)
            {
                // The control may have been disposed since it was chosen, or this may still be the
                // wrong thread; in either case the message is shown without an owner.
                if (control.IsDisposed || control.InvokeRequired)
                {
                    control = null;
                }
            }
            AddinModule.CurrentInstance?.RefreshRibbon();
            // Remembers whether an outer box is already open, so only the outermost call clears
            // the flag in the finally block.
            bool nested = isInMessageBox;
            try
            {
                // Uses a balloon when a box is already open, when there is no owner, or when the
                // caller prefers it. Without a tray icon it falls back to a message box with no
                // owner.
                if ((isInMessageBox || control == null) || preferNotifyOnly)
                {
                    var notifyIcon = AddinModule.CurrentInstance?.NotifyIcon;
                    if (notifyIcon != null)
                    {
                        notifyIcon.ShowBalloonTip(0, Resources.PluginCaption, message, GetToolTipIcon(icon));
                    }
                    else
                    {
                        isInMessageBox = true;
                        MessageBox.Show(message, Resources.PluginCaption, MessageBoxButtons.OK, icon);
                    }
                }
                else
                {
                    isInMessageBox = true;
                    MessageBox.Show(control, message, Resources.PluginCaption, MessageBoxButtons.OK, icon);
                }
            }
            finally
            {
                if (!nested)
                {
                    isInMessageBox = false;
                }
            }
        }
    }
}
