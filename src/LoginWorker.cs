using System;
using System.ComponentModel;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// Runs a sign-in or sign-out requested on the sign-in page on the pane's BackgroundWorker,
    /// so the browser sign-in never blocks the UI thread. One request runs at a time.
    /// </summary>
    internal class LoginWorker
    {
        private readonly BackgroundWorker worker;
        private readonly Action<RunWorkerCompletedEventArgs> completed;

        public LoginWorker(BackgroundWorker worker, Action<RunWorkerCompletedEventArgs> completed)
        {
            this.worker = worker;
            this.completed = completed;
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// False while a request runs; the pane keeps the sign-in page disabled meanwhile.
        /// </summary>
        public bool CanRun => !worker.IsBusy;

        public void Run(LoginRequestedEventArgs e)
        {
            // A request while another one runs is ignored.
            if (!CanRun)
            {
                return;
            }
            worker.RunWorkerAsync(e);
        }

        private static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread; an exception ends up in RunWorkerCompletedEventArgs.Error.
            var request = (LoginRequestedEventArgs)e.Argument;
            var mainLogic = ClassFactory.Instance.MainLogic;
            if (request.Logout)
            {
                mainLogic.Logout();
            }
            else
            {
                mainLogic.AttemptLogin(request.SaveToken);
            }
            e.Result = request;
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised on the thread that started the worker, the UI thread. The pane is brought
            // up to date first, so it is usable behind an error message.
            completed?.Invoke(e);
            // The refresh timer only sees the login state; the user name and the sync pages
            // with the new descriptors come from ReinitializeIfChanged.
            ConfigurationTaskPane.ActiveConfigurationTaskPane?.ReinitializeIfChanged();

            if (e.Error is OperationCanceledException)
            {
                ClassFactory.Instance.Logger?.WriteDebugLog("Sign-in cancelled: " + e.Error.Message);
            }
            else if (e.Error != null)
            {
                ClassFactory.Instance.NotificationService.NotifyError(e.Error);
            }
        }
    }
}
