/*
 * Hosts the add-in inside Outlook. Start stores the Outlook application and the UI synchronization
 * context, builds the ClassFactory that the commands read their services from, and starts
 * background initialization and a one-minute timer for automatic syncs; Stop tears these down.
 * Command methods read the explorer's current folder and selection, and run syncs on the thread
 * pool, with at most one task per folder type tracked in runningSyncs. Panes are shown in forms
 * kept in settingsForm and progressForms. Work that finishes off the UI thread is posted back
 * through RunOnUi, and RibbonInvalidated tells the host to re-query enabled states after start-up,
 * syncs and logout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.EmailLinking;
using TelraLin.OutlookPlugin.Properties;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// The add-in's start. The host calls Start with the running Outlook, one method per command,
    /// and Stop; the panes are shown in forms this module owns.
    /// </summary>
    public class AddinModule
    {
        /// <summary>
        /// The folder types that automatic syncs and the delete watch walk over, in this order; a
        /// folder type missing here is never auto-synced or watched.
        /// </summary>
        private static readonly FolderType[] SyncedFolderTypes = { FolderType.Contacts, FolderType.Calendar };

        /// <summary>
        /// Created in Start; the members other than Stop use it without a null check, so they
        /// require Start to have run.
        /// </summary>
        private ClassFactory factory;
        /// <summary>
        /// Captured in Start so RunOnUi can post back to the thread that called Start; when Start
        /// ran without a context it stays null and actions run inline.
        /// </summary>
        private SynchronizationContext uiContext;
        private System.Windows.Forms.Timer autoSyncTimer;
        private Form settingsForm;
        private ConfigurationTaskPane settingsPane;
        /// <summary>
        /// One progress form per folder type; ShowProgressPane disposes and replaces an existing
        /// entry, and ClosePane removes it.
        /// </summary>
        private readonly Dictionary<FolderType, Form> progressForms = new Dictionary<FolderType, Form>();
        /// <summary>
        /// Guarded by locking the dictionary itself, because StartSync runs on the UI thread while
        /// the sync continuations remove entries on thread-pool threads.
        /// </summary>
        private readonly Dictionary<FolderType, Task> runningSyncs = new Dictionary<FolderType, Task>();
        /// <summary>
        /// Each entry detaches one BeforeItemMove handler attached by HookActiveWindow;
        /// UnhookFolders runs and clears them all.
        /// </summary>
        private readonly List<Action> folderUnhooks = new List<Action>();

        public static AddinModule CurrentInstance { get; private set; }

        public string AddinName => Resources.PluginCaption;

        public NotifyIcon NotifyIcon { get; private set; }

        internal Outlook.Application OutlookApp { get; private set; }

        /// <summary>Start-up work that runs in the background: settings, session and descriptors.</summary>
        internal Task Initialization { get; private set; }

        /// <summary>Raised when the commands' enabled state may have changed.</summary>
        public event EventHandler RibbonInvalidated;

        public void Start(Outlook.Application application)
        {
            CurrentInstance = this;
            OutlookApp = application;
            // Start must run on the UI thread, because the context captured here is where RunOnUi
            // later posts its work.
            uiContext = SynchronizationContext.Current;
            factory = ClassFactory.Create();
            NotifyIcon = new NotifyIcon { Icon = Resources.cs, Text = AddinName, Visible = true };

            var mainLogic = factory.MainLogic;
            // The Outlook APIs are initialized synchronously, before the background start-up is
            // launched.
            mainLogic.InitializeOutlookApis();
            // The continuation runs whether start-up succeeded or failed, so folder hooks and the
            // ribbon refresh happen in both cases; reading t.Exception here observes a failure,
            // which is only logged.
            Initialization = mainLogic.StartInitializationAsync().ContinueWith(t =>
            {
                // GetBaseException unwraps the AggregateException, so the type test below sees the
                // exception that start-up threw.
                var error = t.Exception?.GetBaseException();
                if (error is System.Security.Authentication.InvalidCredentialException)
                {
                    // Signed out: the descriptors are fetched at the next sign-in.
                    factory.Logger.WriteDebugLog("Start-up: " + error.Message);
                }
                else if (error != null)
                {
                    factory.Logger.Log("Start-up failed", error);
                }
                // The continuation runs on a pool thread, while hooking folder events and raising
                // the ribbon event are done on the UI thread.
                RunOnUi(() =>
                {
                    HookActiveWindow();
                    RefreshRibbon();
                });
            });

            // A WinForms timer ticks on the UI thread every 60 000 ms; each tick only asks
            // MainLogic which folder types are due, so the effective interval per folder is
            // decided there.
            autoSyncTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            autoSyncTimer.Tick += (s, e) => RunDueSyncs();
            autoSyncTimer.Start();
        }

        public void Stop()
        {
            // The timer goes first so no new sync starts during teardown; sync tasks that are
            // already running are not awaited.
            autoSyncTimer?.Dispose();
            // A sign-in still waiting for the browser would keep its listener open.
            factory?.MainLogic.CancelLogin();
            UnhookFolders();
            settingsForm?.Dispose();
            // Iterates a copy of the values, so the loop does not depend on progressForms while
            // forms are disposed.
            foreach (var form in new List<Form>(progressForms.Values))
            {
                form.Dispose();
            }
            NotifyIcon?.Dispose();
            // The factory is disposed after the handlers and forms that use it.
            factory?.Dispose();
            CurrentInstance = null;
        }

        public bool IsLoggedIn => factory.MainLogic.IsLoggedIn;

        public bool CanSync(FolderType folderType) => factory.MainLogic.IsSyncEnabled(folderType);

        /// <summary>
        /// True only for a signed-in user, with the delete button setting on, and with a current
        /// folder that IsActiveFolder maps to a folder type (a non-null result).
        /// </summary>
        public bool CanDeleteInTelraLin => IsLoggedIn && factory.MainLogic.DeleteInCsButtonVisible
            && factory.MainLogic.IsActiveFolder(OutlookApp.ActiveExplorer().CurrentFolder?.EntryID) != null;

        public void ShowSettings()
        {
            // A modeless form closed by the user is disposed, so IsDisposed sends that case back
            // to building a new pane; otherwise the existing pane is reused.
            if (settingsForm == null || settingsForm.IsDisposed)
            {
                settingsPane = new ConfigurationTaskPane();
                settingsForm = CreatePaneForm(settingsPane, new Size(460, 760));
            }
            else
            {
                // A reused pane reloads its content through ReinitializeIfChanged instead of being
                // rebuilt.
                settingsPane.ReinitializeIfChanged();
            }
            settingsForm.Show();
            settingsForm.Activate();
        }

        public void SyncContacts() => StartSync(FolderType.Contacts, true);

        public void SyncCalendar() => StartSync(FolderType.Calendar, true);

        /// <summary>
        /// Starts a background sync of the folder type unless one runs already; from the UI the
        /// progress pane shows it.
        /// </summary>
        internal Task StartSync(FolderType folderType, bool fromUi)
        {
            lock (runningSyncs)
            {
                // A second request for the same folder type gets the running task back instead of
                // starting another, so timer ticks and button clicks share one run.
                if (runningSyncs.TryGetValue(folderType, out var running))
                {
                    return running;
                }
                // The attempt is created inside the lock, so two callers cannot both register an
                // attempt for one folder type.
                var attempt = factory.SyncAttemptTracker.StartNewAttempt(folderType, fromUi);
                if (fromUi)
                {
                    ShowProgressPane(attempt);
                }
                // RunSync runs on the thread pool; the continuation runs after it whether it threw
                // or not, then removes the entry and asks for a ribbon refresh.
                var task = Task.Run(() => factory.MainLogic.RunSync(attempt)).ContinueWith(t =>
                {
                    lock (runningSyncs)
                    {
                        runningSyncs.Remove(folderType);
                    }
                    // An automatic run has no pane, so its failure is told once, here.
                    if (!fromUi && attempt.Error != null)
                    {
                        factory.NotificationService.NotifyError(new InvalidOperationException(attempt.Error));
                    }
                    RefreshRibbon();
                });
                // Because the continuation takes the same lock, its Remove cannot run before this
                // entry is stored, even when RunSync finishes at once. The stored task is the
                // continuation, so awaiting it also waits for the cleanup.
                runningSyncs[folderType] = task;
                return task;
            }
        }

        /// <summary>The automatic sync timer's work: every folder type that is due is synced.</summary>
        internal void RunDueSyncs()
        {
            foreach (var folderType in SyncedFolderTypes)
            {
                if (factory.MainLogic.CanAutoSyncNow(folderType))
                {
                    // A folder type that is still syncing gets its running task back from
                    // StartSync, so a slow sync is not started twice by later ticks.
                    StartSync(folderType, false);
                }
            }
        }

        private void ShowProgressPane(SyncServices.SyncAttemptDataElement attempt)
        {
            // Any earlier progress form for the same folder type is disposed first, so each folder
            // type shows at most one.
            ClosePane(attempt.ItemsType);
            var panel = new SyncProgressContentPanel();
            var form = CreatePaneForm(panel, new Size(460, 560));
            progressForms[attempt.ItemsType] = form;
            panel.ShowProgressSummary(attempt);
            form.Show();
        }

        public void ClosePane(FolderType folderType)
        {
            if (progressForms.TryGetValue(folderType, out var form))
            {
                progressForms.Remove(folderType);
                form.Dispose();
            }
        }

        private Form CreatePaneForm(Control pane, Size size)
        {
            // Dock Fill makes the pane follow the form's client area, which is set here, for
            // example 460 by 760 for the settings pane.
            pane.Dock = DockStyle.Fill;
            var form = new Form { Text = AddinName, ClientSize = size, StartPosition = FormStartPosition.CenterScreen };
            form.Controls.Add(pane);
            return form;
        }

        public void AddEmailToTelraLin()
        {
            // Only a single selected mail item is accepted; no selection, several items or a
            // non-mail item give the warning.
            if (!(SelectedItem() is Outlook.MailItem mail))
            {
                factory.NotificationService.NotifyWarning(Resources.AddEmailSelectOneEmail);
                return;
            }
            var snapshot = OutlookEmailReader.Read(mail);
            // The finally removes the snapshot's temporary files after the dialog closes, and also
            // when building the labels or the dialog throws.
            try
            {
                // Labels are keyed by API name, ignoring case; a repeated name keeps the last
                // descriptor's label, and with no descriptors the map is empty.
                var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var descriptor in factory.UserSettingsLoader.Settings.RemoteDescriptors ?? new CirrusData.ObjectDescriptor[0])
                {
                    labels[descriptor.ApiName] = descriptor.Label;
                }
                using (var form = new frmAddEmailToRecord(new EmailLinkService(factory.ApiClient), snapshot, labels))
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                snapshot.DeleteTempFiles();
            }
        }

        /// <summary>Queues the selected synced item for deletion in TelraLin and deletes it in Outlook.</summary>
        public void DeleteInTelraLin()
        {
            // IsActiveFolder maps the current folder's EntryID to a folder type, or to null when
            // it is not a synced folder, in which case nothing happens.
            var folderType = factory.MainLogic.IsActiveFolder(OutlookApp.ActiveExplorer().CurrentFolder?.EntryID);
            var item = SelectedItem();
            if (folderType.HasValue && item != null)
            {
                // The deletion is recorded before the Outlook item is deleted, because
                // RecordDeleted reads the item's EntryID and name.
                RecordDeleted(folderType.Value, item);
                DeleteItem(item);
            }
        }

        private object SelectedItem()
        {
            var selection = OutlookApp.ActiveExplorer().Selection;
            // Outlook collections are 1-based, so selection[1] is the only selected item; zero or
            // several selected items give null.
            return selection.Count == 1 ? selection[1] : null;
        }

        private void RecordDeleted(FolderType folderType, object item)
        {
            string entryId, name;
            // Only contacts and appointments are recorded; any other item type returns without
            // queuing anything.
            switch (item)
            {
                case Outlook.ContactItem contact:
                    entryId = contact.EntryID;
                    name = contact.FullName;
                    break;
                case Outlook.AppointmentItem appointment:
                    entryId = appointment.EntryID;
                    name = appointment.Subject;
                    break;
                default:
                    return;
            }
            // Only items synced before are known in TelraLin; the queue is keyed by their TelraLin id.
            var remoteId = factory.DbRemoteId.ByEntryId(entryId).ApiEntity?.Id;
            if (!string.IsNullOrEmpty(remoteId))
            {
                factory.GetDeletedQueue(folderType).RecordDeleted(remoteId, name);
            }
        }

        /// <summary>
        /// At most one of the two casts succeeds; other item types are left untouched.
        /// </summary>
        private static void DeleteItem(object item)
        {
            (item as Outlook.ContactItem)?.Delete();
            (item as Outlook.AppointmentItem)?.Delete();
        }

        /// <summary>
        /// Watches the synced folders for deleted items, anew after the settings are saved, when
        /// the delete watch is on.
        /// </summary>
        public void HookActiveWindow()
        {
            // Existing handlers are detached first, so calling this again after a settings change
            // does not attach a second handler per folder.
            UnhookFolders();
            var settings = factory.UserSettingsLoader.Settings;
            // With the watch off or no settings loaded, the method returns with every handler
            // detached.
            if (!factory.MainLogic.DeleteWatchHandlerEnabled || settings == null)
            {
                return;
            }
            var session = OutlookApp.Session;
            // The Deleted Items EntryID is read once here, and every handler compares move targets
            // against it.
            string deletedItemsId = session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems).EntryID;
            foreach (var folderType in SyncedFolderTypes)
            {
                var parameters = settings[folderType];
                if (parameters == null || !parameters.SyncEnabled)
                {
                    continue;
                }
                // A folder type with no chosen folder falls back to the folder selector's default
                // path.
                var folderId = parameters.Settings.OutlookFolderId.FolderId
                    ?? factory.FolderSelectorFactory.CreateFolderSelector(folderType, null).DefaultFolderPath().FolderId;
                var folder = session.GetFolderFromID(folderId);
                // A null target, where the item is removed outright, or a move into Deleted Items
                // counts as a deletion and is recorded; moves to other folders are not. cancel is
                // left alone, so the move always proceeds.
                Outlook.MAPIFolderEvents_12_BeforeItemMoveEventHandler handler = (object item, Outlook.MAPIFolder moveTo, ref bool cancel) =>
                {
                    if (moveTo == null || moveTo.EntryID == deletedItemsId)
                    {
                        RecordDeleted(folderType, item);
                    }
                };
                folder.BeforeItemMove += handler;
                // The closure captures this folder object and this handler, so the unhook detaches
                // exactly what was attached and keeps the folder object referenced while the hook
                // is live.
                folderUnhooks.Add(() => folder.BeforeItemMove -= handler);
            }
        }

        private void UnhookFolders()
        {
            foreach (var unhook in folderUnhooks)
            {
                unhook();
            }
            folderUnhooks.Clear();
        }

        public void OnLogout()
        {
            // The pane goes back to its login view only if it exists; the ribbon refresh then lets
            // commands that need a signed-in user turn off.
            RunOnUi(() => settingsPane?.GoToLogin());
            RefreshRibbon();
        }

        public void RefreshRibbon()
        {
            RunOnUi(() => RibbonInvalidated?.Invoke(this, EventArgs.Empty));
        }

        private void RunOnUi(Action action)
        {
            // Posts when a UI context was captured and the caller is on a different context; the
            // post is asynchronous, so the action runs later on the UI thread. Otherwise,
            // including before Start, the action runs at once on the calling thread.
            if (uiContext != null && SynchronizationContext.Current != uiContext)
            {
                uiContext.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }
    }
}
