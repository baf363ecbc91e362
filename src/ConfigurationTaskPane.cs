/*
 * Hosts a settings pane with three tabs: sign-in, contacts sync and calendar sync. Each tab is a
 * page control inside pnlDock, switched by the nested TabSwitcher. While the pane is visible it
 * registers itself as ActiveConfigurationTaskPane, and a one-second timer polls MainLogicService
 * for login changes; the sync tabs are enabled only after login. Sync pages are filled from a
 * UserConfigurableSettings cache that is loaded lazily from the settings loader. A page's save
 * request writes into that cache, pushes it to the loader and persists it on a background task.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
    [ComVisible(true)]
    [ProgId("TelraLin_OutlookPlugin.ConfigurationTaskPane")]
    public class ConfigurationTaskPane : UserControl
    {
        private readonly LoginWorker loginWorker;
        private UserConfigurableSettings settings;
        private readonly ConfigurationSyncSettings syncContacts;
        private readonly ConfigurationSyncSettings syncEvents;
        private readonly ConfigurationPageLogin pageLogin;
        private readonly TabSwitcher tabSwitcher;
        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private Button btnEvents;
        private Button btnSignIn;
        private Button btnContacts;
        private Panel pnlDock;
        private BackgroundWorker bgLogin;
        private Timer tmrRefresh;

        /// <summary>
        /// Holds the visible pane, or the pane that last claimed it through ShowLogin. Only the
        /// pane it points at clears it when hidden.
        /// </summary>
        internal static ConfigurationTaskPane ActiveConfigurationTaskPane { get; private set; }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                ActiveConfigurationTaskPane = this;
                InitializeLogin(true);
                tmrRefresh.Enabled = true;
            }
            else
            {
                if (ActiveConfigurationTaskPane == this)
                {
                    ActiveConfigurationTaskPane = null;
                }
                tmrRefresh.Enabled = false;
            }
        }

        private readonly IUserSettingsLoader userSettingsLoader = ClassFactory.Instance.UserSettingsLoader;
        private readonly MainLogicService mainLogic = ClassFactory.Instance.MainLogic;

        public ConfigurationTaskPane()
        {
            InitializeComponent();
            tabSwitcher = new TabSwitcher(pnlDock);

            // The pages are built after tabSwitcher because CreatePanel adds each one to its
            // ParentPanel, pnlDock. Both sync pages stay disabled until InitSyncSettings finds
            // remote descriptors.
            SuspendLayout();
            pageLogin = AddTabSwitcher<ConfigurationPageLogin>(btnSignIn);

            syncContacts = AddTabSwitcher<ConfigurationSyncSettings>(btnContacts, c =>
            {
                c.ItemType = FolderType.Contacts;
            });

            syncEvents = AddTabSwitcher<ConfigurationSyncSettings>(btnEvents, c =>
            {
                c.ItemType = FolderType.Calendar;
            });
            syncContacts.Enabled = false;
            syncEvents.Enabled = false;
            ResumeLayout(false);

            pageLogin.LoginRequested += PageLogin_LoginRequested;
            syncContacts.SaveRequested += SyncContacts_SaveRequested;
            syncEvents.SaveRequested += SyncEvents_SaveRequested;

            // The completion callback re-enables the buttons. EnableSwitchButtons still checks
            // CanRun and the login state itself.
            loginWorker = new LoginWorker(bgLogin, s => EnableSwitchButtons(true));
        }

        private void SyncEvents_SaveRequested(object sender, SaveRequestedEventArgs e)
        {
            var settings = Settings;
            settings.Events = e.SyncParameters;
            SaveSettings(settings);
        }

        private void SyncContacts_SaveRequested(object sender, SaveRequestedEventArgs e)
        {
            var settings = Settings;
            settings.Contacts = e.SyncParameters;
            // Saving contacts also clears the contacts anchor kept by DbRemoteId before the
            // settings are stored. Saving events does not do this.
            ClassFactory.Instance.DbRemoteId.SetLastAnchor(FolderType.Contacts, null);
            SaveSettings(settings);
        }

        /// <summary>
        /// The cache and the loader are updated at once, so later Settings reads see the change.
        /// The save then runs on the thread pool without being awaited, so this method returns
        /// before the save finishes.
        /// </summary>
        private void SaveSettings(UserConfigurableSettings userSettings)
        {
            this.settings = userSettings;
            userSettingsLoader.Settings = userSettings;
            AddinModule.CurrentInstance?.HookActiveWindow();
            Task.Run(() => userSettingsLoader.SaveAsync(true));
        }

        private void PageLogin_LoginRequested(object sender, LoginRequestedEventArgs e)
        {
            // A request made while a login is running is ignored. The cached settings are dropped
            // so that the next Settings read reloads them from the loader for the new login.
            if (loginWorker.CanRun)
            {
                using (this.SuspendRedraw())
                {
                    EnableSwitchButtons(false);
                }
                settings = null;
                loginWorker.Run(e);
            }
        }

        private void EnableSwitchButtons(bool enable)
        {
            // Buttons are enabled only when asked and no login is running, and the contacts and
            // events tabs also need an active login. For example, enable=true during a running
            // login leaves all four controls disabled.
            var enabled = enable && loginWorker.CanRun;
            pageLogin.Enabled = enabled;
            btnSignIn.Enabled = enabled;
            btnEvents.Enabled = enabled && mainLogic.IsLoggedIn;
            btnContacts.Enabled = enabled && mainLogic.IsLoggedIn;
        }

        /// <summary>
        /// Fills the cache from the loader on first use. The cache is kept until SaveSettings
        /// replaces it or a login request clears it.
        /// </summary>
        private UserConfigurableSettings Settings => this.settings = this.settings ?? userSettingsLoader.Settings;

        private void InitializeLogin(bool suspendWhenEnableButtons)
        {
            var isLoggedIn = mainLogic.IsLoggedIn;
            // Acts only when the page's login flag disagrees with MainLogicService, so the timer
            // ticks do nothing when no change has happened. A logout also sends the pane back to
            // the sign-in tab.
            if (isLoggedIn != pageLogin.IsLoggedIn)
            {
                pageLogin.IsLoggedIn = isLoggedIn;
                if (!isLoggedIn)
                {
                    GoToLogin();
                }
                // A using on a null resource is legal in C# and disposes nothing. Redraw is
                // therefore suspended only when the caller asks; ReinitializePages passes false
                // because it has already suspended redraw.
                using (suspendWhenEnableButtons ? this.SuspendRedraw() : null)
                    EnableSwitchButtons(true);
            }
        }

        public void ReinitializeIfChanged()
        {
            if (pageLogin.UserId != mainLogic.LoginUserId || pageLogin.IsLoggedIn != mainLogic.IsLoggedIn)
            {
                ReinitializePages();
            }
        }

        public string CurrentUserId => pageLogin.UserId;

        private void ReinitializePages()
        {
            using (this.SuspendRedraw())
            {
                pageLogin.UserId = mainLogic.LoginUserId;
                pageLogin.SaveToken = mainLogic.SaveLoginToken;
                // The buttons are refreshed before InitializeLogin because that method returns
                // early when the login flag already matches.
                EnableSwitchButtons(true);
                InitializeLogin(false);
                InitSyncSettings(syncEvents);
                InitSyncSettings(syncContacts);
            }
        }

        private void InitSyncSettings(ConfigurationSyncSettings page)
        {
            var settings = Settings;
            // Without RemoteDescriptors the page cannot be filled, so it is disabled instead. The
            // settings indexer picks the per-type parameters by the page's ItemType.
            if (settings.RemoteDescriptors != null)
            {
                page.Init(settings[page.ItemType], settings.RemoteDescriptors);
                page.Enabled = true;
            }
            else
            {
                page.Enabled = false;
            }
        }

        public void GoToLogin()
        {
            tabSwitcher.SetActive(btnSignIn);
        }

        public void GoToContacts()
        {
            // Switches only when the tab button is enabled, which needs a login and no running
            // login worker. Otherwise the current tab stays.
            if (btnContacts.Enabled)
            {
                tabSwitcher.SetActive(btnContacts);
            }
        }

        public void GoToEvents()
        {
            if (btnEvents.Enabled)
            {
                tabSwitcher.SetActive(btnEvents);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            tabSwitcher.SetActive(btnSignIn);
            if (mainLogic.IsLoggedIn)
            {
                ReinitializePages();
            }
        }

        private T AddTabSwitcher<T>(Button button, Action<T> initializer = null) where T : UserControl, new()
        {
            var panel = CreatePanel(initializer);
            tabSwitcher.Add(button, panel);
            return panel;
        }

        private T CreatePanel<T>(Action<T> initializer = null) where T : UserControl, new()
        {
            var panel = new T
            {
                Visible = false
            };
            // The initializer runs before the page joins pnlDock, so ItemType is set before the
            // control is parented.
            initializer?.Invoke(panel);
            panel.Dock = DockStyle.Fill;
            tabSwitcher.ParentPanel.Controls.Add(panel);
            return panel;
        }

        private void btnTabButton_Click(object sender, EventArgs e)
        {
            tabSwitcher.SetActive((Button)sender);
        }

        public void ShowLogin()
        {
            tabSwitcher.SetActive(btnSignIn);

            // Claims the active slot only when no pane holds it, so a visible pane is not
            // replaced.
            if (ActiveConfigurationTaskPane == null)
            {
                ActiveConfigurationTaskPane = this;
            }
        }

        /// <summary>
        /// For each item type whose saved settings are missing or not enabled, this takes the
        /// page's current values and stores them with SyncEnabled forced off. The choices are kept
        /// without turning sync on. One SaveSettings call covers both types, and a null from
        /// CollectValue leaves that type untouched.
        /// </summary>
        private void AutoSave()
        {
            var doSaveSettings = false;

            var settings = Settings;
            if (settings.Contacts?.SyncEnabled != true)
            {
                var contactsSettings = syncContacts.CollectValue(false);
                if (contactsSettings != null)
                {
                    contactsSettings.SyncEnabled = false;
                    settings.Contacts = contactsSettings;
                    doSaveSettings = true;
                }
            }
            if (settings.Events?.SyncEnabled != true)
            {
                var eventsSettings = syncEvents.CollectValue(false);
                if (eventsSettings != null)
                {
                    eventsSettings.SyncEnabled = false;
                    settings.Events = eventsSettings;
                    doSaveSettings = true;
                }
            }
            if (doSaveSettings)
            {
                SaveSettings(settings);
            }
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            InitializeLogin(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All three tab buttons share btnTabButton_Click. btnSignIn starts with the ControlDark
        /// colour that TabSwitcher gives the active tab.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(ConfigurationTaskPane));
            tableLayoutPanel1 = new TableLayoutPanel();
            btnEvents = new Button();
            btnSignIn = new Button();
            btnContacts = new Button();
            pnlDock = new Panel();
            bgLogin = new BackgroundWorker();
            tmrRefresh = new Timer(components);
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(btnEvents, 2, 0);
            tableLayoutPanel1.Controls.Add(btnSignIn, 0, 0);
            tableLayoutPanel1.Controls.Add(btnContacts, 1, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // btnEvents
            // 
            resources.ApplyResources(btnEvents, "btnEvents");
            btnEvents.FlatAppearance.BorderSize = 0;
            btnEvents.Name = "btnEvents";
            btnEvents.UseVisualStyleBackColor = false;
            btnEvents.Click += btnTabButton_Click;
            // 
            // btnSignIn
            // 
            resources.ApplyResources(btnSignIn, "btnSignIn");
            btnSignIn.BackColor = System.Drawing.SystemColors.ControlDark;
            btnSignIn.FlatAppearance.BorderSize = 0;
            btnSignIn.Name = "btnSignIn";
            btnSignIn.UseVisualStyleBackColor = false;
            btnSignIn.Click += btnTabButton_Click;
            // 
            // btnContacts
            // 
            resources.ApplyResources(btnContacts, "btnContacts");
            btnContacts.FlatAppearance.BorderSize = 0;
            btnContacts.Name = "btnContacts";
            btnContacts.UseVisualStyleBackColor = false;
            btnContacts.Click += btnTabButton_Click;
            // 
            // pnlDock
            // 
            resources.ApplyResources(pnlDock, "pnlDock");
            pnlDock.Name = "pnlDock";
            // 
            // tmrRefresh
            // 
            tmrRefresh.Interval = 1000;
            tmrRefresh.Tick += tmrRefresh_Tick;
            // 
            // ConfigurationTaskPane
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.SystemColors.Window;
            Controls.Add(pnlDock);
            Controls.Add(tableLayoutPanel1);
            Name = "ConfigurationTaskPane";
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Maps each tab button to its page. Adding the same button twice replaces the earlier
        /// page.
        /// </summary>
        private class TabSwitcher
        {
            private readonly Panel _parentPanel;
            public Panel ParentPanel => _parentPanel;
            private readonly System.Collections.Generic.Dictionary<Button, Control> panels = new System.Collections.Generic.Dictionary<Button, Control>();

            public TabSwitcher(Panel parentPanel)
            {
                _parentPanel = parentPanel;
            }

            public void Add(Button button, Control panel)
            {
                panel.Visible = false;
                panels[button] = panel;
                panel.Dock = DockStyle.Fill;
            }

            /// <summary>
            /// Highlights the chosen button and shows its page while hiding every other page, all
            /// under one suspended redraw. A button not in the map hides all pages. When the page
            /// is an IConfigurationPage on a form, its save and revert buttons become the form's
            /// accept and cancel buttons, so Enter and Escape act on the visible page.
            /// </summary>
            public void SetActive(Button button)
            {
                using (_parentPanel.SuspendRedraw())
                {
                    foreach (var pair in panels)
                    {
                        var tabButton = pair.Key;
                        if (ReferenceEquals(button, tabButton))
                        {
                            tabButton.BackColor = System.Drawing.SystemColors.ControlDark;
                            pair.Value.Visible = true;
                            var form = tabButton.FindForm();
                            if (form != null && pair.Value is IConfigurationPage page)
                            {
                                form.AcceptButton = page.GetSaveButton();
                                form.CancelButton = page.GetRevertButton();
                            }
                        }
                        else
                        {
                            tabButton.BackColor = System.Drawing.Color.Transparent;
                            pair.Value.Visible = false;
                        }
                    }
                }
            }
        }
    }
}
