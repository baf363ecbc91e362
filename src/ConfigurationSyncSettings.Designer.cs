using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
    partial class ConfigurationSyncSettings
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationSyncSettings));
            tableLayoutPanelMain = new TableLayoutPanel();
            lblSyncDirection = new Label();
            cmbMapObject = new ComboBox();
            lblSyncSettings = new Label();
            cmbSyncDirection = new ComboBox();
            lblConflictBehavior = new Label();
            cmbConflictBehavior = new ComboBox();
            lblOutlookFolder = new Label();
            splitter1 = new Splitter();
            lblStartMapping = new Label();
            lblMapObject = new Label();
            lblSyncAutomatically = new Label();
            cmbSyncPeriod = new ComboBox();
            lblFieldMatchCriteria = new Label();
            lblMatchOutlookUnique01 = new Label();
            lblMatchCSUnique01 = new Label();
            cmbMatchOutlookUnique03 = new ComboBox();
            cmbMatchCSUnique03 = new ComboBox();
            cmbMatchOutlookUnique02 = new ComboBox();
            cmbMatchCSUnique02 = new ComboBox();
            lblMatchOutlookUnique02 = new Label();
            lblMatchOutlookUnique03 = new Label();
            lblMatchCSUnique02 = new Label();
            lblMatchCSUnique03 = new Label();
            lblMapFields = new Label();
            lblMatchOutlookField01 = new Label();
            lblMatchCSField01 = new Label();
            cmbMatchOutlookField01 = new ComboBox();
            cmbMatchCSField01 = new ComboBox();
            lblMatchCSField02 = new Label();
            lblMatchOutlookField02 = new Label();
            cmbMatchOutlookField02 = new ComboBox();
            cmbMatchCSField02 = new ComboBox();
            lblMatchCSField03 = new Label();
            lblMatchOutlookField03 = new Label();
            cmbMatchOutlookField03 = new ComboBox();
            cmbMatchCSField03 = new ComboBox();
            lblMatchOutlookField04 = new Label();
            lblMatchCSField04 = new Label();
            cmbMatchOutlookField04 = new ComboBox();
            cmbMatchCSField04 = new ComboBox();
            lblMatchOutlookField05 = new Label();
            lblMatchCSField05 = new Label();
            cmbMatchCSField05 = new ComboBox();
            cmbMatchOutlookField05 = new ComboBox();
            lblMapCompanyField = new Label();
            lblMapCompanyObject = new Label();
            lblMapCompanyName = new Label();
            cmbMapCompanyObject = new ComboBox();
            cmbMapCompanyName = new ComboBox();
            cmbMatchOutlookUnique01 = new ComboBox();
            cmbMatchCSUnique01 = new ComboBox();
            lblUniqueKeyWarning = new Label();
            chkIncludePrivate = new CheckBox();
            txtFolderPath = new TextBox();
            chkSyncToCategory = new CheckBox();
            btnBrowse = new Button();
            lblCompanyNameWarning = new Label();
            cmbDownloadOwnership = new ComboBox();
            lblSyncWindow = new Label();
            cmbSyncWindowStart = new ComboBox();
            cmbSyncWindowEnd = new ComboBox();
            lblMatchOutlookField06 = new Label();
            lblMatchCSField06 = new Label();
            cmbMatchOutlookField06 = new ComboBox();
            cmbMatchCSField06 = new ComboBox();
            lblMatchOutlookField07 = new Label();
            lblMatchCSField07 = new Label();
            cmbMatchCSField07 = new ComboBox();
            cmbMatchOutlookField07 = new ComboBox();
            lblMatchOutlookField08 = new Label();
            lblMatchOutlookField09 = new Label();
            lblMatchOutlookField10 = new Label();
            lblMatchCSField08 = new Label();
            lblMatchCSField09 = new Label();
            lblMatchCSField10 = new Label();
            cmbMatchCSField08 = new ComboBox();
            cmbMatchOutlookField08 = new ComboBox();
            cmbMatchOutlookField09 = new ComboBox();
            cmbMatchCSField09 = new ComboBox();
            cmbMatchCSField10 = new ComboBox();
            cmbMatchOutlookField10 = new ComboBox();
            lblMapPictureGroup = new Label();
            lblPictureInOutlook = new Label();
            cmbMatchCSPicture = new ComboBox();
            lblMapContactGroup = new Label();
            lblMatchCSPicture = new Label();
            lblMapOutlookAddressStreet = new Label();
            lblMapOutlookAddressCity = new Label();
            lblMapOutlookAddressState = new Label();
            lblMapOutlookAddressPostalCode = new Label();
            lblMapOutlookAddressCountry = new Label();
            cmbMapOutlookAddressStreet = new ComboBox();
            cmbMapOutlookAddressCity = new ComboBox();
            cmbMapOutlookAddressState = new ComboBox();
            cmbMapOutlookAddressPostalCode = new ComboBox();
            cmbMapOutlookAddressCountry = new ComboBox();
            lblMapOutlookAddressPOBox = new Label();
            cmbMapOutlookAddressPOBox = new ComboBox();
            lblSyncWindowBack = new Label();
            lblSyncWindowForward = new Label();
            lblMatchOutlookGroupAddress = new Label();
            cmbMapOutlookAddressGroup = new ComboBox();
            lblMatchCSOutlookGroupAddress = new Label();
            lblRecordsSyncFromCS = new Label();
            cmdResetDefaults = new Button();
            cmdSave = new Button();
            pnlBottom = new Panel();
            tableLayoutPanelBottom = new TableLayoutPanel();
            panelDock = new Panel();
            tableLayoutPanelMain.SuspendLayout();
            pnlBottom.SuspendLayout();
            tableLayoutPanelBottom.SuspendLayout();
            panelDock.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanelMain
            // 
            resources.ApplyResources(tableLayoutPanelMain, "tableLayoutPanelMain");
            tableLayoutPanelMain.Controls.Add(lblSyncDirection, 1, 1);
            tableLayoutPanelMain.Controls.Add(cmbMapObject, 2, 19);
            tableLayoutPanelMain.Controls.Add(lblSyncSettings, 0, 0);
            tableLayoutPanelMain.Controls.Add(cmbSyncDirection, 2, 2);
            tableLayoutPanelMain.Controls.Add(lblConflictBehavior, 1, 3);
            tableLayoutPanelMain.Controls.Add(cmbConflictBehavior, 2, 4);
            tableLayoutPanelMain.Controls.Add(lblOutlookFolder, 1, 5);
            tableLayoutPanelMain.Controls.Add(splitter1, 0, 16);
            tableLayoutPanelMain.Controls.Add(lblStartMapping, 0, 17);
            tableLayoutPanelMain.Controls.Add(lblMapObject, 1, 18);
            tableLayoutPanelMain.Controls.Add(lblSyncAutomatically, 1, 11);
            tableLayoutPanelMain.Controls.Add(cmbSyncPeriod, 2, 12);
            tableLayoutPanelMain.Controls.Add(lblFieldMatchCriteria, 1, 20);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookUnique01, 2, 21);
            tableLayoutPanelMain.Controls.Add(lblMatchCSUnique01, 4, 21);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookUnique03, 2, 27);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSUnique03, 4, 27);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookUnique02, 2, 25);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSUnique02, 4, 25);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookUnique02, 2, 24);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookUnique03, 2, 26);
            tableLayoutPanelMain.Controls.Add(lblMatchCSUnique02, 4, 24);
            tableLayoutPanelMain.Controls.Add(lblMatchCSUnique03, 4, 26);
            tableLayoutPanelMain.Controls.Add(lblMapFields, 1, 28);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField01, 2, 29);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField01, 4, 29);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField01, 2, 30);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField01, 4, 30);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField02, 4, 31);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField02, 2, 31);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField02, 2, 32);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField02, 4, 32);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField03, 4, 33);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField03, 2, 33);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField03, 2, 34);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField03, 4, 34);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField04, 2, 35);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField04, 4, 35);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField04, 2, 36);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField04, 4, 36);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField05, 2, 37);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField05, 4, 37);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField05, 4, 38);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField05, 2, 38);
            tableLayoutPanelMain.Controls.Add(lblMapCompanyField, 1, 61);
            tableLayoutPanelMain.Controls.Add(lblMapCompanyObject, 2, 62);
            tableLayoutPanelMain.Controls.Add(lblMapCompanyName, 4, 62);
            tableLayoutPanelMain.Controls.Add(cmbMapCompanyObject, 2, 63);
            tableLayoutPanelMain.Controls.Add(cmbMapCompanyName, 4, 63);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookUnique01, 2, 22);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSUnique01, 4, 22);
            tableLayoutPanelMain.Controls.Add(lblUniqueKeyWarning, 4, 23);
            tableLayoutPanelMain.Controls.Add(chkIncludePrivate, 2, 7);
            tableLayoutPanelMain.Controls.Add(txtFolderPath, 2, 6);
            tableLayoutPanelMain.Controls.Add(chkSyncToCategory, 2, 8);
            tableLayoutPanelMain.Controls.Add(btnBrowse, 5, 6);
            tableLayoutPanelMain.Controls.Add(lblCompanyNameWarning, 4, 64);
            tableLayoutPanelMain.Controls.Add(cmbDownloadOwnership, 2, 10);
            tableLayoutPanelMain.Controls.Add(lblSyncWindow, 1, 13);
            tableLayoutPanelMain.Controls.Add(cmbSyncWindowStart, 2, 15);
            tableLayoutPanelMain.Controls.Add(cmbSyncWindowEnd, 4, 15);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField06, 2, 39);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField06, 4, 39);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField06, 2, 40);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField06, 4, 40);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField07, 2, 41);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField07, 4, 41);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField07, 4, 42);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField07, 2, 42);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField08, 2, 43);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField09, 2, 45);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookField10, 2, 47);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField08, 4, 43);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField09, 4, 45);
            tableLayoutPanelMain.Controls.Add(lblMatchCSField10, 4, 47);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField08, 4, 44);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField08, 2, 44);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField09, 2, 46);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField09, 4, 46);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSField10, 4, 48);
            tableLayoutPanelMain.Controls.Add(cmbMatchOutlookField10, 2, 48);
            tableLayoutPanelMain.Controls.Add(lblMapPictureGroup, 1, 49);
            tableLayoutPanelMain.Controls.Add(lblPictureInOutlook, 2, 50);
            tableLayoutPanelMain.Controls.Add(cmbMatchCSPicture, 4, 50);
            tableLayoutPanelMain.Controls.Add(lblMapContactGroup, 1, 51);
            tableLayoutPanelMain.Controls.Add(lblMatchCSPicture, 4, 49);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressStreet, 2, 54);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressCity, 2, 55);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressState, 2, 56);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressPostalCode, 2, 57);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressCountry, 2, 58);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressStreet, 4, 54);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressCity, 4, 55);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressState, 4, 56);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressPostalCode, 4, 57);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressCountry, 4, 58);
            tableLayoutPanelMain.Controls.Add(lblMapOutlookAddressPOBox, 2, 59);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressPOBox, 4, 59);
            tableLayoutPanelMain.Controls.Add(lblSyncWindowBack, 2, 14);
            tableLayoutPanelMain.Controls.Add(lblSyncWindowForward, 4, 14);
            tableLayoutPanelMain.Controls.Add(lblMatchOutlookGroupAddress, 2, 53);
            tableLayoutPanelMain.Controls.Add(cmbMapOutlookAddressGroup, 2, 52);
            tableLayoutPanelMain.Controls.Add(lblMatchCSOutlookGroupAddress, 4, 53);
            tableLayoutPanelMain.Controls.Add(lblRecordsSyncFromCS, 1, 9);
            tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            // 
            // lblSyncDirection
            // 
            resources.ApplyResources(lblSyncDirection, "lblSyncDirection");
            tableLayoutPanelMain.SetColumnSpan(lblSyncDirection, 5);
            lblSyncDirection.Name = "lblSyncDirection";
            // 
            // cmbMapObject
            // 
            resources.ApplyResources(cmbMapObject, "cmbMapObject");
            tableLayoutPanelMain.SetColumnSpan(cmbMapObject, 3);
            cmbMapObject.DropDownHeight = 300;
            cmbMapObject.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapObject.FormattingEnabled = true;
            cmbMapObject.Items.AddRange(new object[] { resources.GetString("cmbMapObject.Items"), resources.GetString("cmbMapObject.Items1") });
            cmbMapObject.Name = "cmbMapObject";
            cmbMapObject.SelectedValueChanged += new System.EventHandler(cmbMapObject_SelectedValueChanged);
            // 
            // lblSyncSettings
            // 
            resources.ApplyResources(lblSyncSettings, "lblSyncSettings");
            tableLayoutPanelMain.SetColumnSpan(lblSyncSettings, 6);
            lblSyncSettings.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            lblSyncSettings.Name = "lblSyncSettings";
            // 
            // cmbSyncDirection
            // 
            resources.ApplyResources(cmbSyncDirection, "cmbSyncDirection");
            cmbSyncDirection.BackColor = System.Drawing.SystemColors.Menu;
            tableLayoutPanelMain.SetColumnSpan(cmbSyncDirection, 3);
            cmbSyncDirection.DropDownHeight = 300;
            cmbSyncDirection.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSyncDirection.FormattingEnabled = true;
            cmbSyncDirection.Items.AddRange(new object[] { resources.GetString("cmbSyncDirection.Items"), resources.GetString("cmbSyncDirection.Items1"), resources.GetString("cmbSyncDirection.Items2") });
            cmbSyncDirection.Name = "cmbSyncDirection";
            cmbSyncDirection.SelectedIndexChanged += new System.EventHandler(cmbSyncDirection_SelectedIndexChanged);
            // 
            // lblConflictBehavior
            // 
            resources.ApplyResources(lblConflictBehavior, "lblConflictBehavior");
            tableLayoutPanelMain.SetColumnSpan(lblConflictBehavior, 5);
            lblConflictBehavior.Name = "lblConflictBehavior";
            // 
            // cmbConflictBehavior
            // 
            resources.ApplyResources(cmbConflictBehavior, "cmbConflictBehavior");
            cmbConflictBehavior.BackColor = System.Drawing.SystemColors.Menu;
            tableLayoutPanelMain.SetColumnSpan(cmbConflictBehavior, 3);
            cmbConflictBehavior.DropDownHeight = 300;
            cmbConflictBehavior.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbConflictBehavior.FormattingEnabled = true;
            cmbConflictBehavior.Items.AddRange(new object[] { resources.GetString("cmbConflictBehavior.Items"), resources.GetString("cmbConflictBehavior.Items1") });
            cmbConflictBehavior.Name = "cmbConflictBehavior";
            cmbConflictBehavior.SelectedIndexChanged += new System.EventHandler(cmbConflictBehavior_SelectedIndexChanged);
            // 
            // lblOutlookFolder
            // 
            resources.ApplyResources(lblOutlookFolder, "lblOutlookFolder");
            tableLayoutPanelMain.SetColumnSpan(lblOutlookFolder, 5);
            lblOutlookFolder.Name = "lblOutlookFolder";
            // 
            // splitter1
            // 
            resources.ApplyResources(splitter1, "splitter1");
            splitter1.BorderStyle = BorderStyle.FixedSingle;
            tableLayoutPanelMain.SetColumnSpan(splitter1, 6);
            splitter1.Name = "splitter1";
            splitter1.TabStop = false;
            // 
            // lblStartMapping
            // 
            resources.ApplyResources(lblStartMapping, "lblStartMapping");
            tableLayoutPanelMain.SetColumnSpan(lblStartMapping, 6);
            lblStartMapping.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            lblStartMapping.Name = "lblStartMapping";
            // 
            // lblMapObject
            // 
            resources.ApplyResources(lblMapObject, "lblMapObject");
            tableLayoutPanelMain.SetColumnSpan(lblMapObject, 5);
            lblMapObject.Name = "lblMapObject";
            // 
            // lblSyncAutomatically
            // 
            resources.ApplyResources(lblSyncAutomatically, "lblSyncAutomatically");
            tableLayoutPanelMain.SetColumnSpan(lblSyncAutomatically, 5);
            lblSyncAutomatically.Name = "lblSyncAutomatically";
            // 
            // cmbSyncPeriod
            // 
            resources.ApplyResources(cmbSyncPeriod, "cmbSyncPeriod");
            tableLayoutPanelMain.SetColumnSpan(cmbSyncPeriod, 3);
            cmbSyncPeriod.DropDownHeight = 300;
            cmbSyncPeriod.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSyncPeriod.FormattingEnabled = true;
            cmbSyncPeriod.Items.AddRange(new object[] { resources.GetString("cmbSyncPeriod.Items"), resources.GetString("cmbSyncPeriod.Items1"), resources.GetString("cmbSyncPeriod.Items2") });
            cmbSyncPeriod.Name = "cmbSyncPeriod";
            // 
            // lblFieldMatchCriteria
            // 
            resources.ApplyResources(lblFieldMatchCriteria, "lblFieldMatchCriteria");
            tableLayoutPanelMain.SetColumnSpan(lblFieldMatchCriteria, 4);
            lblFieldMatchCriteria.Name = "lblFieldMatchCriteria";
            // 
            // lblMatchOutlookUnique01
            // 
            resources.ApplyResources(lblMatchOutlookUnique01, "lblMatchOutlookUnique01");
            lblMatchOutlookUnique01.Name = "lblMatchOutlookUnique01";
            // 
            // lblMatchCSUnique01
            // 
            resources.ApplyResources(lblMatchCSUnique01, "lblMatchCSUnique01");
            lblMatchCSUnique01.Name = "lblMatchCSUnique01";
            // 
            // cmbMatchOutlookUnique03
            // 
            resources.ApplyResources(cmbMatchOutlookUnique03, "cmbMatchOutlookUnique03");
            cmbMatchOutlookUnique03.DropDownHeight = 300;
            cmbMatchOutlookUnique03.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookUnique03.FormattingEnabled = true;
            cmbMatchOutlookUnique03.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookUnique03.Items"), resources.GetString("cmbMatchOutlookUnique03.Items1") });
            cmbMatchOutlookUnique03.Name = "cmbMatchOutlookUnique03";
            // 
            // cmbMatchCSUnique03
            // 
            resources.ApplyResources(cmbMatchCSUnique03, "cmbMatchCSUnique03");
            cmbMatchCSUnique03.DropDownHeight = 300;
            cmbMatchCSUnique03.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSUnique03.FormattingEnabled = true;
            cmbMatchCSUnique03.Items.AddRange(new object[] { resources.GetString("cmbMatchCSUnique03.Items"), resources.GetString("cmbMatchCSUnique03.Items1") });
            cmbMatchCSUnique03.Name = "cmbMatchCSUnique03";
            // 
            // cmbMatchOutlookUnique02
            // 
            resources.ApplyResources(cmbMatchOutlookUnique02, "cmbMatchOutlookUnique02");
            cmbMatchOutlookUnique02.DropDownHeight = 300;
            cmbMatchOutlookUnique02.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookUnique02.FormattingEnabled = true;
            cmbMatchOutlookUnique02.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookUnique02.Items"), resources.GetString("cmbMatchOutlookUnique02.Items1") });
            cmbMatchOutlookUnique02.Name = "cmbMatchOutlookUnique02";
            // 
            // cmbMatchCSUnique02
            // 
            resources.ApplyResources(cmbMatchCSUnique02, "cmbMatchCSUnique02");
            cmbMatchCSUnique02.DropDownHeight = 300;
            cmbMatchCSUnique02.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSUnique02.FormattingEnabled = true;
            cmbMatchCSUnique02.Items.AddRange(new object[] { resources.GetString("cmbMatchCSUnique02.Items"), resources.GetString("cmbMatchCSUnique02.Items1") });
            cmbMatchCSUnique02.Name = "cmbMatchCSUnique02";
            // 
            // lblMatchOutlookUnique02
            // 
            resources.ApplyResources(lblMatchOutlookUnique02, "lblMatchOutlookUnique02");
            lblMatchOutlookUnique02.Name = "lblMatchOutlookUnique02";
            // 
            // lblMatchOutlookUnique03
            // 
            resources.ApplyResources(lblMatchOutlookUnique03, "lblMatchOutlookUnique03");
            lblMatchOutlookUnique03.Name = "lblMatchOutlookUnique03";
            // 
            // lblMatchCSUnique02
            // 
            resources.ApplyResources(lblMatchCSUnique02, "lblMatchCSUnique02");
            lblMatchCSUnique02.Name = "lblMatchCSUnique02";
            // 
            // lblMatchCSUnique03
            // 
            resources.ApplyResources(lblMatchCSUnique03, "lblMatchCSUnique03");
            lblMatchCSUnique03.Name = "lblMatchCSUnique03";
            // 
            // lblMapFields
            // 
            resources.ApplyResources(lblMapFields, "lblMapFields");
            tableLayoutPanelMain.SetColumnSpan(lblMapFields, 4);
            lblMapFields.Name = "lblMapFields";
            // 
            // lblMatchOutlookField01
            // 
            resources.ApplyResources(lblMatchOutlookField01, "lblMatchOutlookField01");
            lblMatchOutlookField01.Name = "lblMatchOutlookField01";
            // 
            // lblMatchCSField01
            // 
            resources.ApplyResources(lblMatchCSField01, "lblMatchCSField01");
            lblMatchCSField01.Name = "lblMatchCSField01";
            // 
            // cmbMatchOutlookField01
            // 
            resources.ApplyResources(cmbMatchOutlookField01, "cmbMatchOutlookField01");
            cmbMatchOutlookField01.DropDownHeight = 300;
            cmbMatchOutlookField01.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField01.FormattingEnabled = true;
            cmbMatchOutlookField01.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField01.Items"), resources.GetString("cmbMatchOutlookField01.Items1") });
            cmbMatchOutlookField01.Name = "cmbMatchOutlookField01";
            // 
            // cmbMatchCSField01
            // 
            resources.ApplyResources(cmbMatchCSField01, "cmbMatchCSField01");
            cmbMatchCSField01.DropDownHeight = 300;
            cmbMatchCSField01.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField01.FormattingEnabled = true;
            cmbMatchCSField01.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField01.Items"), resources.GetString("cmbMatchCSField01.Items1") });
            cmbMatchCSField01.Name = "cmbMatchCSField01";
            // 
            // lblMatchCSField02
            // 
            resources.ApplyResources(lblMatchCSField02, "lblMatchCSField02");
            lblMatchCSField02.Name = "lblMatchCSField02";
            // 
            // lblMatchOutlookField02
            // 
            resources.ApplyResources(lblMatchOutlookField02, "lblMatchOutlookField02");
            lblMatchOutlookField02.Name = "lblMatchOutlookField02";
            // 
            // cmbMatchOutlookField02
            // 
            resources.ApplyResources(cmbMatchOutlookField02, "cmbMatchOutlookField02");
            cmbMatchOutlookField02.DropDownHeight = 300;
            cmbMatchOutlookField02.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField02.FormattingEnabled = true;
            cmbMatchOutlookField02.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField02.Items"), resources.GetString("cmbMatchOutlookField02.Items1") });
            cmbMatchOutlookField02.Name = "cmbMatchOutlookField02";
            // 
            // cmbMatchCSField02
            // 
            resources.ApplyResources(cmbMatchCSField02, "cmbMatchCSField02");
            cmbMatchCSField02.DropDownHeight = 300;
            cmbMatchCSField02.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField02.FormattingEnabled = true;
            cmbMatchCSField02.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField02.Items"), resources.GetString("cmbMatchCSField02.Items1") });
            cmbMatchCSField02.Name = "cmbMatchCSField02";
            // 
            // lblMatchCSField03
            // 
            resources.ApplyResources(lblMatchCSField03, "lblMatchCSField03");
            lblMatchCSField03.Name = "lblMatchCSField03";
            // 
            // lblMatchOutlookField03
            // 
            resources.ApplyResources(lblMatchOutlookField03, "lblMatchOutlookField03");
            lblMatchOutlookField03.Name = "lblMatchOutlookField03";
            // 
            // cmbMatchOutlookField03
            // 
            resources.ApplyResources(cmbMatchOutlookField03, "cmbMatchOutlookField03");
            cmbMatchOutlookField03.DropDownHeight = 300;
            cmbMatchOutlookField03.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField03.FormattingEnabled = true;
            cmbMatchOutlookField03.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField03.Items"), resources.GetString("cmbMatchOutlookField03.Items1") });
            cmbMatchOutlookField03.Name = "cmbMatchOutlookField03";
            // 
            // cmbMatchCSField03
            // 
            resources.ApplyResources(cmbMatchCSField03, "cmbMatchCSField03");
            cmbMatchCSField03.DropDownHeight = 300;
            cmbMatchCSField03.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField03.FormattingEnabled = true;
            cmbMatchCSField03.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField03.Items"), resources.GetString("cmbMatchCSField03.Items1") });
            cmbMatchCSField03.Name = "cmbMatchCSField03";
            // 
            // lblMatchOutlookField04
            // 
            resources.ApplyResources(lblMatchOutlookField04, "lblMatchOutlookField04");
            lblMatchOutlookField04.Name = "lblMatchOutlookField04";
            // 
            // lblMatchCSField04
            // 
            resources.ApplyResources(lblMatchCSField04, "lblMatchCSField04");
            lblMatchCSField04.Name = "lblMatchCSField04";
            // 
            // cmbMatchOutlookField04
            // 
            resources.ApplyResources(cmbMatchOutlookField04, "cmbMatchOutlookField04");
            cmbMatchOutlookField04.DropDownHeight = 300;
            cmbMatchOutlookField04.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField04.FormattingEnabled = true;
            cmbMatchOutlookField04.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField04.Items"), resources.GetString("cmbMatchOutlookField04.Items1") });
            cmbMatchOutlookField04.Name = "cmbMatchOutlookField04";
            // 
            // cmbMatchCSField04
            // 
            resources.ApplyResources(cmbMatchCSField04, "cmbMatchCSField04");
            cmbMatchCSField04.DropDownHeight = 300;
            cmbMatchCSField04.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField04.FormattingEnabled = true;
            cmbMatchCSField04.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField04.Items"), resources.GetString("cmbMatchCSField04.Items1") });
            cmbMatchCSField04.Name = "cmbMatchCSField04";
            // 
            // lblMatchOutlookField05
            // 
            resources.ApplyResources(lblMatchOutlookField05, "lblMatchOutlookField05");
            lblMatchOutlookField05.Name = "lblMatchOutlookField05";
            // 
            // lblMatchCSField05
            // 
            resources.ApplyResources(lblMatchCSField05, "lblMatchCSField05");
            lblMatchCSField05.Name = "lblMatchCSField05";
            // 
            // cmbMatchCSField05
            // 
            resources.ApplyResources(cmbMatchCSField05, "cmbMatchCSField05");
            cmbMatchCSField05.DropDownHeight = 300;
            cmbMatchCSField05.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField05.FormattingEnabled = true;
            cmbMatchCSField05.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField05.Items"), resources.GetString("cmbMatchCSField05.Items1") });
            cmbMatchCSField05.Name = "cmbMatchCSField05";
            // 
            // cmbMatchOutlookField05
            // 
            resources.ApplyResources(cmbMatchOutlookField05, "cmbMatchOutlookField05");
            cmbMatchOutlookField05.DropDownHeight = 300;
            cmbMatchOutlookField05.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField05.FormattingEnabled = true;
            cmbMatchOutlookField05.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField05.Items"), resources.GetString("cmbMatchOutlookField05.Items1") });
            cmbMatchOutlookField05.Name = "cmbMatchOutlookField05";
            // 
            // lblMapCompanyField
            // 
            resources.ApplyResources(lblMapCompanyField, "lblMapCompanyField");
            tableLayoutPanelMain.SetColumnSpan(lblMapCompanyField, 4);
            lblMapCompanyField.Name = "lblMapCompanyField";
            // 
            // lblMapCompanyObject
            // 
            resources.ApplyResources(lblMapCompanyObject, "lblMapCompanyObject");
            lblMapCompanyObject.Name = "lblMapCompanyObject";
            // 
            // lblMapCompanyName
            // 
            resources.ApplyResources(lblMapCompanyName, "lblMapCompanyName");
            lblMapCompanyName.Name = "lblMapCompanyName";
            // 
            // cmbMapCompanyObject
            // 
            resources.ApplyResources(cmbMapCompanyObject, "cmbMapCompanyObject");
            cmbMapCompanyObject.DropDownHeight = 300;
            cmbMapCompanyObject.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapCompanyObject.FormattingEnabled = true;
            cmbMapCompanyObject.Items.AddRange(new object[] { resources.GetString("cmbMapCompanyObject.Items"), resources.GetString("cmbMapCompanyObject.Items1") });
            cmbMapCompanyObject.Name = "cmbMapCompanyObject";
            cmbMapCompanyObject.SelectedIndexChanged += new System.EventHandler(cmbMapCompanyObject_SelectedIndexChanged);
            // 
            // cmbMapCompanyName
            // 
            resources.ApplyResources(cmbMapCompanyName, "cmbMapCompanyName");
            cmbMapCompanyName.DropDownHeight = 300;
            cmbMapCompanyName.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapCompanyName.FormattingEnabled = true;
            cmbMapCompanyName.Name = "cmbMapCompanyName";
            // 
            // cmbMatchOutlookUnique01
            // 
            resources.ApplyResources(cmbMatchOutlookUnique01, "cmbMatchOutlookUnique01");
            cmbMatchOutlookUnique01.DropDownHeight = 300;
            cmbMatchOutlookUnique01.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookUnique01.FormattingEnabled = true;
            cmbMatchOutlookUnique01.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookUnique01.Items"), resources.GetString("cmbMatchOutlookUnique01.Items1") });
            cmbMatchOutlookUnique01.Name = "cmbMatchOutlookUnique01";
            // 
            // cmbMatchCSUnique01
            // 
            resources.ApplyResources(cmbMatchCSUnique01, "cmbMatchCSUnique01");
            cmbMatchCSUnique01.DropDownHeight = 300;
            cmbMatchCSUnique01.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSUnique01.FormattingEnabled = true;
            cmbMatchCSUnique01.Items.AddRange(new object[] { resources.GetString("cmbMatchCSUnique01.Items"), resources.GetString("cmbMatchCSUnique01.Items1") });
            cmbMatchCSUnique01.Name = "cmbMatchCSUnique01";
            // 
            // lblUniqueKeyWarning
            // 
            resources.ApplyResources(lblUniqueKeyWarning, "lblUniqueKeyWarning");
            lblUniqueKeyWarning.Name = "lblUniqueKeyWarning";
            // 
            // chkIncludePrivate
            // 
            resources.ApplyResources(chkIncludePrivate, "chkIncludePrivate");
            tableLayoutPanelMain.SetColumnSpan(chkIncludePrivate, 4);
            chkIncludePrivate.Name = "chkIncludePrivate";
            chkIncludePrivate.UseVisualStyleBackColor = true;
            // 
            // txtFolderPath
            // 
            resources.ApplyResources(txtFolderPath, "txtFolderPath");
            txtFolderPath.BorderStyle = BorderStyle.FixedSingle;
            tableLayoutPanelMain.SetColumnSpan(txtFolderPath, 3);
            txtFolderPath.Name = "txtFolderPath";
            txtFolderPath.ReadOnly = true;
            // 
            // chkSyncToCategory
            // 
            resources.ApplyResources(chkSyncToCategory, "chkSyncToCategory");
            tableLayoutPanelMain.SetColumnSpan(chkSyncToCategory, 4);
            chkSyncToCategory.Name = "chkSyncToCategory";
            chkSyncToCategory.UseVisualStyleBackColor = true;
            // 
            // btnBrowse
            // 
            resources.ApplyResources(btnBrowse, "btnBrowse");
            btnBrowse.FlatAppearance.BorderSize = 0;
            btnBrowse.Name = "btnBrowse";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += new System.EventHandler(btnBrowse_Click);
            // 
            // lblCompanyNameWarning
            // 
            resources.ApplyResources(lblCompanyNameWarning, "lblCompanyNameWarning");
            lblCompanyNameWarning.Name = "lblCompanyNameWarning";
            // 
            // cmbDownloadOwnership
            // 
            resources.ApplyResources(cmbDownloadOwnership, "cmbDownloadOwnership");
            cmbDownloadOwnership.BackColor = System.Drawing.SystemColors.Menu;
            tableLayoutPanelMain.SetColumnSpan(cmbDownloadOwnership, 3);
            cmbDownloadOwnership.DropDownHeight = 300;
            cmbDownloadOwnership.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDownloadOwnership.FormattingEnabled = true;
            cmbDownloadOwnership.Items.AddRange(new object[] { resources.GetString("cmbDownloadOwnership.Items"), resources.GetString("cmbDownloadOwnership.Items1") });
            cmbDownloadOwnership.Name = "cmbDownloadOwnership";
            // 
            // lblSyncWindow
            // 
            resources.ApplyResources(lblSyncWindow, "lblSyncWindow");
            tableLayoutPanelMain.SetColumnSpan(lblSyncWindow, 4);
            lblSyncWindow.Name = "lblSyncWindow";
            // 
            // cmbSyncWindowStart
            // 
            resources.ApplyResources(cmbSyncWindowStart, "cmbSyncWindowStart");
            cmbSyncWindowStart.BackColor = System.Drawing.SystemColors.Menu;
            cmbSyncWindowStart.DropDownHeight = 300;
            cmbSyncWindowStart.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSyncWindowStart.FormattingEnabled = true;
            cmbSyncWindowStart.Items.AddRange(new object[] { resources.GetString("cmbSyncWindowStart.Items"), resources.GetString("cmbSyncWindowStart.Items1"), resources.GetString("cmbSyncWindowStart.Items2") });
            cmbSyncWindowStart.Name = "cmbSyncWindowStart";
            // 
            // cmbSyncWindowEnd
            // 
            resources.ApplyResources(cmbSyncWindowEnd, "cmbSyncWindowEnd");
            cmbSyncWindowEnd.BackColor = System.Drawing.SystemColors.Menu;
            cmbSyncWindowEnd.DropDownHeight = 300;
            cmbSyncWindowEnd.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSyncWindowEnd.FormattingEnabled = true;
            cmbSyncWindowEnd.Items.AddRange(new object[] { resources.GetString("cmbSyncWindowEnd.Items"), resources.GetString("cmbSyncWindowEnd.Items1"), resources.GetString("cmbSyncWindowEnd.Items2"), resources.GetString("cmbSyncWindowEnd.Items3") });
            cmbSyncWindowEnd.Name = "cmbSyncWindowEnd";
            // 
            // lblMatchOutlookField06
            // 
            resources.ApplyResources(lblMatchOutlookField06, "lblMatchOutlookField06");
            lblMatchOutlookField06.Name = "lblMatchOutlookField06";
            // 
            // lblMatchCSField06
            // 
            resources.ApplyResources(lblMatchCSField06, "lblMatchCSField06");
            lblMatchCSField06.Name = "lblMatchCSField06";
            // 
            // cmbMatchOutlookField06
            // 
            resources.ApplyResources(cmbMatchOutlookField06, "cmbMatchOutlookField06");
            cmbMatchOutlookField06.DropDownHeight = 300;
            cmbMatchOutlookField06.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField06.FormattingEnabled = true;
            cmbMatchOutlookField06.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField06.Items"), resources.GetString("cmbMatchOutlookField06.Items1") });
            cmbMatchOutlookField06.Name = "cmbMatchOutlookField06";
            // 
            // cmbMatchCSField06
            // 
            resources.ApplyResources(cmbMatchCSField06, "cmbMatchCSField06");
            cmbMatchCSField06.DropDownHeight = 300;
            cmbMatchCSField06.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField06.FormattingEnabled = true;
            cmbMatchCSField06.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField06.Items"), resources.GetString("cmbMatchCSField06.Items1") });
            cmbMatchCSField06.Name = "cmbMatchCSField06";
            // 
            // lblMatchOutlookField07
            // 
            resources.ApplyResources(lblMatchOutlookField07, "lblMatchOutlookField07");
            lblMatchOutlookField07.Name = "lblMatchOutlookField07";
            // 
            // lblMatchCSField07
            // 
            resources.ApplyResources(lblMatchCSField07, "lblMatchCSField07");
            lblMatchCSField07.Name = "lblMatchCSField07";
            // 
            // cmbMatchCSField07
            // 
            resources.ApplyResources(cmbMatchCSField07, "cmbMatchCSField07");
            cmbMatchCSField07.DropDownHeight = 300;
            cmbMatchCSField07.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField07.FormattingEnabled = true;
            cmbMatchCSField07.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField07.Items"), resources.GetString("cmbMatchCSField07.Items1") });
            cmbMatchCSField07.Name = "cmbMatchCSField07";
            // 
            // cmbMatchOutlookField07
            // 
            resources.ApplyResources(cmbMatchOutlookField07, "cmbMatchOutlookField07");
            cmbMatchOutlookField07.DropDownHeight = 300;
            cmbMatchOutlookField07.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField07.FormattingEnabled = true;
            cmbMatchOutlookField07.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField07.Items"), resources.GetString("cmbMatchOutlookField07.Items1") });
            cmbMatchOutlookField07.Name = "cmbMatchOutlookField07";
            // 
            // lblMatchOutlookField08
            // 
            resources.ApplyResources(lblMatchOutlookField08, "lblMatchOutlookField08");
            lblMatchOutlookField08.Name = "lblMatchOutlookField08";
            // 
            // lblMatchOutlookField09
            // 
            resources.ApplyResources(lblMatchOutlookField09, "lblMatchOutlookField09");
            lblMatchOutlookField09.Name = "lblMatchOutlookField09";
            // 
            // lblMatchOutlookField10
            // 
            resources.ApplyResources(lblMatchOutlookField10, "lblMatchOutlookField10");
            lblMatchOutlookField10.Name = "lblMatchOutlookField10";
            // 
            // lblMatchCSField08
            // 
            resources.ApplyResources(lblMatchCSField08, "lblMatchCSField08");
            lblMatchCSField08.Name = "lblMatchCSField08";
            // 
            // lblMatchCSField09
            // 
            resources.ApplyResources(lblMatchCSField09, "lblMatchCSField09");
            lblMatchCSField09.Name = "lblMatchCSField09";
            // 
            // lblMatchCSField10
            // 
            resources.ApplyResources(lblMatchCSField10, "lblMatchCSField10");
            lblMatchCSField10.Name = "lblMatchCSField10";
            // 
            // cmbMatchCSField08
            // 
            resources.ApplyResources(cmbMatchCSField08, "cmbMatchCSField08");
            cmbMatchCSField08.DropDownHeight = 300;
            cmbMatchCSField08.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField08.FormattingEnabled = true;
            cmbMatchCSField08.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField08.Items"), resources.GetString("cmbMatchCSField08.Items1") });
            cmbMatchCSField08.Name = "cmbMatchCSField08";
            // 
            // cmbMatchOutlookField08
            // 
            resources.ApplyResources(cmbMatchOutlookField08, "cmbMatchOutlookField08");
            cmbMatchOutlookField08.DropDownHeight = 300;
            cmbMatchOutlookField08.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField08.FormattingEnabled = true;
            cmbMatchOutlookField08.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField08.Items"), resources.GetString("cmbMatchOutlookField08.Items1") });
            cmbMatchOutlookField08.Name = "cmbMatchOutlookField08";
            // 
            // cmbMatchOutlookField09
            // 
            resources.ApplyResources(cmbMatchOutlookField09, "cmbMatchOutlookField09");
            cmbMatchOutlookField09.DropDownHeight = 300;
            cmbMatchOutlookField09.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField09.FormattingEnabled = true;
            cmbMatchOutlookField09.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField09.Items"), resources.GetString("cmbMatchOutlookField09.Items1") });
            cmbMatchOutlookField09.Name = "cmbMatchOutlookField09";
            // 
            // cmbMatchCSField09
            // 
            resources.ApplyResources(cmbMatchCSField09, "cmbMatchCSField09");
            cmbMatchCSField09.DropDownHeight = 300;
            cmbMatchCSField09.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField09.FormattingEnabled = true;
            cmbMatchCSField09.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField09.Items"), resources.GetString("cmbMatchCSField09.Items1") });
            cmbMatchCSField09.Name = "cmbMatchCSField09";
            // 
            // cmbMatchCSField10
            // 
            resources.ApplyResources(cmbMatchCSField10, "cmbMatchCSField10");
            cmbMatchCSField10.DropDownHeight = 300;
            cmbMatchCSField10.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSField10.FormattingEnabled = true;
            cmbMatchCSField10.Items.AddRange(new object[] { resources.GetString("cmbMatchCSField10.Items"), resources.GetString("cmbMatchCSField10.Items1") });
            cmbMatchCSField10.Name = "cmbMatchCSField10";
            // 
            // cmbMatchOutlookField10
            // 
            resources.ApplyResources(cmbMatchOutlookField10, "cmbMatchOutlookField10");
            cmbMatchOutlookField10.DropDownHeight = 300;
            cmbMatchOutlookField10.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchOutlookField10.FormattingEnabled = true;
            cmbMatchOutlookField10.Items.AddRange(new object[] { resources.GetString("cmbMatchOutlookField10.Items"), resources.GetString("cmbMatchOutlookField10.Items1") });
            cmbMatchOutlookField10.Name = "cmbMatchOutlookField10";
            // 
            // lblMapPictureGroup
            // 
            resources.ApplyResources(lblMapPictureGroup, "lblMapPictureGroup");
            tableLayoutPanelMain.SetColumnSpan(lblMapPictureGroup, 3);
            lblMapPictureGroup.Name = "lblMapPictureGroup";
            // 
            // lblPictureInOutlook
            // 
            resources.ApplyResources(lblPictureInOutlook, "lblPictureInOutlook");
            lblPictureInOutlook.Name = "lblPictureInOutlook";
            // 
            // cmbMatchCSPicture
            // 
            resources.ApplyResources(cmbMatchCSPicture, "cmbMatchCSPicture");
            cmbMatchCSPicture.DropDownHeight = 300;
            cmbMatchCSPicture.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMatchCSPicture.FormattingEnabled = true;
            cmbMatchCSPicture.Items.AddRange(new object[] { resources.GetString("cmbMatchCSPicture.Items"), resources.GetString("cmbMatchCSPicture.Items1") });
            cmbMatchCSPicture.Name = "cmbMatchCSPicture";
            // 
            // lblMapContactGroup
            // 
            resources.ApplyResources(lblMapContactGroup, "lblMapContactGroup");
            tableLayoutPanelMain.SetColumnSpan(lblMapContactGroup, 4);
            lblMapContactGroup.Name = "lblMapContactGroup";
            // 
            // lblMatchCSPicture
            // 
            resources.ApplyResources(lblMatchCSPicture, "lblMatchCSPicture");
            lblMatchCSPicture.Name = "lblMatchCSPicture";
            // 
            // lblMapOutlookAddressStreet
            // 
            resources.ApplyResources(lblMapOutlookAddressStreet, "lblMapOutlookAddressStreet");
            lblMapOutlookAddressStreet.Name = "lblMapOutlookAddressStreet";
            // 
            // lblMapOutlookAddressCity
            // 
            resources.ApplyResources(lblMapOutlookAddressCity, "lblMapOutlookAddressCity");
            lblMapOutlookAddressCity.Name = "lblMapOutlookAddressCity";
            // 
            // lblMapOutlookAddressState
            // 
            resources.ApplyResources(lblMapOutlookAddressState, "lblMapOutlookAddressState");
            lblMapOutlookAddressState.Name = "lblMapOutlookAddressState";
            // 
            // lblMapOutlookAddressPostalCode
            // 
            resources.ApplyResources(lblMapOutlookAddressPostalCode, "lblMapOutlookAddressPostalCode");
            lblMapOutlookAddressPostalCode.Name = "lblMapOutlookAddressPostalCode";
            // 
            // lblMapOutlookAddressCountry
            // 
            resources.ApplyResources(lblMapOutlookAddressCountry, "lblMapOutlookAddressCountry");
            lblMapOutlookAddressCountry.Name = "lblMapOutlookAddressCountry";
            // 
            // cmbMapOutlookAddressStreet
            // 
            resources.ApplyResources(cmbMapOutlookAddressStreet, "cmbMapOutlookAddressStreet");
            cmbMapOutlookAddressStreet.DropDownHeight = 300;
            cmbMapOutlookAddressStreet.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressStreet.FormattingEnabled = true;
            cmbMapOutlookAddressStreet.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressStreet.Items"), resources.GetString("cmbMapOutlookAddressStreet.Items1") });
            cmbMapOutlookAddressStreet.Name = "cmbMapOutlookAddressStreet";
            // 
            // cmbMapOutlookAddressCity
            // 
            resources.ApplyResources(cmbMapOutlookAddressCity, "cmbMapOutlookAddressCity");
            cmbMapOutlookAddressCity.DropDownHeight = 300;
            cmbMapOutlookAddressCity.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressCity.FormattingEnabled = true;
            cmbMapOutlookAddressCity.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressCity.Items"), resources.GetString("cmbMapOutlookAddressCity.Items1") });
            cmbMapOutlookAddressCity.Name = "cmbMapOutlookAddressCity";
            // 
            // cmbMapOutlookAddressState
            // 
            resources.ApplyResources(cmbMapOutlookAddressState, "cmbMapOutlookAddressState");
            cmbMapOutlookAddressState.DropDownHeight = 300;
            cmbMapOutlookAddressState.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressState.FormattingEnabled = true;
            cmbMapOutlookAddressState.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressState.Items"), resources.GetString("cmbMapOutlookAddressState.Items1") });
            cmbMapOutlookAddressState.Name = "cmbMapOutlookAddressState";
            // 
            // cmbMapOutlookAddressPostalCode
            // 
            resources.ApplyResources(cmbMapOutlookAddressPostalCode, "cmbMapOutlookAddressPostalCode");
            cmbMapOutlookAddressPostalCode.DropDownHeight = 300;
            cmbMapOutlookAddressPostalCode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressPostalCode.FormattingEnabled = true;
            cmbMapOutlookAddressPostalCode.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressPostalCode.Items"), resources.GetString("cmbMapOutlookAddressPostalCode.Items1") });
            cmbMapOutlookAddressPostalCode.Name = "cmbMapOutlookAddressPostalCode";
            // 
            // cmbMapOutlookAddressCountry
            // 
            resources.ApplyResources(cmbMapOutlookAddressCountry, "cmbMapOutlookAddressCountry");
            cmbMapOutlookAddressCountry.DropDownHeight = 300;
            cmbMapOutlookAddressCountry.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressCountry.FormattingEnabled = true;
            cmbMapOutlookAddressCountry.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressCountry.Items"), resources.GetString("cmbMapOutlookAddressCountry.Items1") });
            cmbMapOutlookAddressCountry.Name = "cmbMapOutlookAddressCountry";
            // 
            // lblMapOutlookAddressPOBox
            // 
            resources.ApplyResources(lblMapOutlookAddressPOBox, "lblMapOutlookAddressPOBox");
            lblMapOutlookAddressPOBox.Name = "lblMapOutlookAddressPOBox";
            // 
            // cmbMapOutlookAddressPOBox
            // 
            resources.ApplyResources(cmbMapOutlookAddressPOBox, "cmbMapOutlookAddressPOBox");
            cmbMapOutlookAddressPOBox.DropDownHeight = 300;
            cmbMapOutlookAddressPOBox.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressPOBox.FormattingEnabled = true;
            cmbMapOutlookAddressPOBox.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressPOBox.Items"), resources.GetString("cmbMapOutlookAddressPOBox.Items1") });
            cmbMapOutlookAddressPOBox.Name = "cmbMapOutlookAddressPOBox";
            // 
            // lblSyncWindowBack
            // 
            resources.ApplyResources(lblSyncWindowBack, "lblSyncWindowBack");
            lblSyncWindowBack.Name = "lblSyncWindowBack";
            // 
            // lblSyncWindowForward
            // 
            resources.ApplyResources(lblSyncWindowForward, "lblSyncWindowForward");
            lblSyncWindowForward.Name = "lblSyncWindowForward";
            // 
            // lblMatchOutlookGroupAddress
            // 
            resources.ApplyResources(lblMatchOutlookGroupAddress, "lblMatchOutlookGroupAddress");
            lblMatchOutlookGroupAddress.Name = "lblMatchOutlookGroupAddress";
            // 
            // cmbMapOutlookAddressGroup
            // 
            resources.ApplyResources(cmbMapOutlookAddressGroup, "cmbMapOutlookAddressGroup");
            cmbMapOutlookAddressGroup.DropDownHeight = 300;
            cmbMapOutlookAddressGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMapOutlookAddressGroup.FormattingEnabled = true;
            cmbMapOutlookAddressGroup.Items.AddRange(new object[] { resources.GetString("cmbMapOutlookAddressGroup.Items"), resources.GetString("cmbMapOutlookAddressGroup.Items1") });
            cmbMapOutlookAddressGroup.Name = "cmbMapOutlookAddressGroup";
            cmbMapOutlookAddressGroup.SelectedIndexChanged += new System.EventHandler(cmbMapOutlookAddressGroup_SelectedIndexChanged);
            // 
            // lblMatchCSOutlookGroupAddress
            // 
            resources.ApplyResources(lblMatchCSOutlookGroupAddress, "lblMatchCSOutlookGroupAddress");
            lblMatchCSOutlookGroupAddress.Name = "lblMatchCSOutlookGroupAddress";
            // 
            // lblRecordsSyncFromCS
            // 
            resources.ApplyResources(lblRecordsSyncFromCS, "lblRecordsSyncFromCS");
            tableLayoutPanelMain.SetColumnSpan(lblRecordsSyncFromCS, 5);
            lblRecordsSyncFromCS.Name = "lblRecordsSyncFromCS";
            // 
            // cmdResetDefaults
            // 
            resources.ApplyResources(cmdResetDefaults, "cmdResetDefaults");
            cmdResetDefaults.BackColor = System.Drawing.SystemColors.Highlight;
            cmdResetDefaults.FlatAppearance.BorderSize = 0;
            cmdResetDefaults.ForeColor = System.Drawing.SystemColors.HighlightText;
            cmdResetDefaults.Name = "cmdResetDefaults";
            cmdResetDefaults.UseVisualStyleBackColor = false;
            cmdResetDefaults.Click += new System.EventHandler(cmdResetDefaults_Click);
            // 
            // cmdSave
            // 
            resources.ApplyResources(cmdSave, "cmdSave");
            cmdSave.BackColor = System.Drawing.SystemColors.Highlight;
            cmdSave.FlatAppearance.BorderSize = 0;
            cmdSave.ForeColor = System.Drawing.SystemColors.HighlightText;
            cmdSave.Name = "cmdSave";
            cmdSave.UseVisualStyleBackColor = false;
            cmdSave.Click += new System.EventHandler(cmdSave_Click);
            // 
            // pnlBottom
            // 
            resources.ApplyResources(pnlBottom, "pnlBottom");
            pnlBottom.Controls.Add(tableLayoutPanelBottom);
            pnlBottom.Name = "pnlBottom";
            // 
            // tableLayoutPanelBottom
            // 
            resources.ApplyResources(tableLayoutPanelBottom, "tableLayoutPanelBottom");
            tableLayoutPanelBottom.Controls.Add(cmdResetDefaults, 4, 0);
            tableLayoutPanelBottom.Controls.Add(cmdSave, 2, 0);
            tableLayoutPanelBottom.Name = "tableLayoutPanelBottom";
            // 
            // panelDock
            // 
            resources.ApplyResources(panelDock, "panelDock");
            panelDock.Controls.Add(tableLayoutPanelMain);
            panelDock.Name = "panelDock";
            // 
            // ConfigurationSyncSettings
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.SystemColors.Window;
            Controls.Add(panelDock);
            Controls.Add(pnlBottom);
            Name = "ConfigurationSyncSettings";
            Load += new System.EventHandler(ConfigurationSyncSettings_Load);
            tableLayoutPanelMain.ResumeLayout(false);
            tableLayoutPanelMain.PerformLayout();
            pnlBottom.ResumeLayout(false);
            tableLayoutPanelBottom.ResumeLayout(false);
            panelDock.ResumeLayout(false);
            panelDock.PerformLayout();
            ResumeLayout(false);
        }

        private TableLayoutPanel tableLayoutPanelMain;
        private Label lblSyncDirection;
        private Label lblSyncSettings;
        private ComboBox cmbSyncDirection;
        private Label lblConflictBehavior;
        private ComboBox cmbConflictBehavior;
        private Label lblOutlookFolder;
        private TextBox txtFolderPath;
        private Label lblSyncAutomatically;
        private ComboBox cmbSyncPeriod;
        private Button btnBrowse;
        private Splitter splitter1;
        private Label lblStartMapping;
        private ComboBox cmbMapObject;
        private Label lblMapObject;
        private Label lblFieldMatchCriteria;
        private Label lblMatchOutlookUnique01;
        private Label lblMatchCSUnique01;
        private ComboBox cmbMatchOutlookUnique03;
        private ComboBox cmbMatchCSUnique03;
        private ComboBox cmbMatchOutlookUnique02;
        private ComboBox cmbMatchCSUnique02;
        private Label lblMatchOutlookUnique02;
        private Label lblMatchOutlookUnique03;
        private Label lblMatchCSUnique02;
        private Label lblMatchCSUnique03;
        private Label lblMapFields;
        private Label lblMatchOutlookField01;
        private Label lblMatchCSField01;
        private ComboBox cmbMatchOutlookField01;
        private ComboBox cmbMatchCSField01;
        private Label lblMatchCSField02;
        private Label lblMatchOutlookField02;
        private ComboBox cmbMatchOutlookField02;
        private ComboBox cmbMatchCSField02;
        private Label lblMatchCSField03;
        private Label lblMatchOutlookField03;
        private ComboBox cmbMatchOutlookField03;
        private ComboBox cmbMatchCSField03;
        private Label lblMatchOutlookField04;
        private Label lblMatchCSField04;
        private ComboBox cmbMatchOutlookField04;
        private ComboBox cmbMatchCSField04;
        private Label lblMatchOutlookField05;
        private Label lblMatchCSField05;
        private ComboBox cmbMatchCSField05;
        private ComboBox cmbMatchOutlookField05;
        private Label lblMapCompanyField;
        private Label lblMapCompanyObject;
        private Label lblMapCompanyName;
        private ComboBox cmbMapCompanyObject;
        private ComboBox cmbMapCompanyName;
        private ComboBox cmbMatchOutlookUnique01;
        private ComboBox cmbMatchCSUnique01;
        private Label lblUniqueKeyWarning;
        private Button cmdSave;
        private Button cmdResetDefaults;
        private CheckBox chkIncludePrivate;
        private CheckBox chkSyncToCategory;
        private Label lblCompanyNameWarning;
        private Panel pnlBottom;
        private TableLayoutPanel tableLayoutPanelBottom;
        private ComboBox cmbDownloadOwnership;
        private Label lblSyncWindow;
        private ComboBox cmbSyncWindowStart;
        private ComboBox cmbSyncWindowEnd;
        private Label lblMatchOutlookField06;
        private Label lblMatchCSField06;
        private ComboBox cmbMatchOutlookField06;
        private ComboBox cmbMatchCSField06;
        private Label lblMatchOutlookField07;
        private Label lblMatchCSField07;
        private ComboBox cmbMatchCSField07;
        private ComboBox cmbMatchOutlookField07;
        private Label lblMatchOutlookField08;
        private Label lblMatchOutlookField09;
        private Label lblMatchOutlookField10;
        private Label lblMatchCSField08;
        private Label lblMatchCSField09;
        private Label lblMatchCSField10;
        private ComboBox cmbMatchCSField08;
        private ComboBox cmbMatchOutlookField08;
        private ComboBox cmbMatchOutlookField09;
        private ComboBox cmbMatchCSField09;
        private ComboBox cmbMatchCSField10;
        private ComboBox cmbMatchOutlookField10;
        private Label lblMapPictureGroup;
        private Label lblPictureInOutlook;
        private ComboBox cmbMatchCSPicture;
        private Label lblMapContactGroup;
        private Label lblMatchCSPicture;
        private Label lblMatchOutlookGroupAddress;
        private ComboBox cmbMapOutlookAddressGroup;
        private Label lblMapOutlookAddressStreet;
        private Label lblMapOutlookAddressCity;
        private Label lblMapOutlookAddressState;
        private Label lblMapOutlookAddressPostalCode;
        private Label lblMapOutlookAddressCountry;
        private ComboBox cmbMapOutlookAddressStreet;
        private ComboBox cmbMapOutlookAddressCity;
        private ComboBox cmbMapOutlookAddressState;
        private ComboBox cmbMapOutlookAddressPostalCode;
        private ComboBox cmbMapOutlookAddressCountry;
        private Label lblMatchCSOutlookGroupAddress;
        private Label lblMapOutlookAddressPOBox;
        private ComboBox cmbMapOutlookAddressPOBox;
        private Panel panelDock;
        private Label lblSyncWindowBack;
        private Label lblSyncWindowForward;
        private Label lblRecordsSyncFromCS;
    }
}
