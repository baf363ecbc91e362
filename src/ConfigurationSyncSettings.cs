/*
 * A WinForms user control edits one Outlook folder's sync settings: direction, conflict rule,
 * download scope, period, folder, calendar window, key and data field matches, and the contact
 * company, picture and address mappings. Init stores the SyncParameters and the CRM object
 * descriptors. InitWithDefaultValues then pushes the saved values into the combos through SetValue
 * and keeps the returned IValueAccessor objects in fields. SetOutlookMappings uses the nested
 * UiFieldsProcessor to fill the key and data rows from saved matches, then from defaults, then
 * from the remaining Outlook properties, and collects the combo pairs that CollectValue reads
 * later. RunSave calls CollectValue, which stops at the first failed check and returns null; on
 * success it raises SaveRequested with a new SyncParameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.Properties;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
    [ComVisible(false)]
    internal partial class ConfigurationSyncSettings : UserControl
    {
        /// <summary>
        /// Key for SaveRequested in the inherited Events list. One static object, shared by every
        /// instance, identifies the handler chain.
        /// </summary>
        private static readonly object SaveRequestedEventKey = new object();

        /// <summary>
        /// The factor last applied by SetMargins(double). It starts at 0, so the first call with a
        /// positive factor always passes the 0.01 change test and applies margins.
        /// </summary>
        private double lastScaleFactor;

        /// <summary>
        /// The parameters being edited. Reset replaces them with the defaults for the item type,
        /// and they are read for saved mappings, the stored conflict behavior and company fields.
        /// </summary>
        private SyncParameters _syncParameters;
        /// <summary>
        /// Sorted by ToString, with deleted fields removed, in Init, and looked up by ApiName
        /// everywhere else.
        /// </summary>
        private ObjectDescriptor[] _objectDescriptors;
        /// <summary>
        /// These accessors come from the SetValue calls and read or write their combo's current
        /// value. They stay null until InitWithDefaultValues or SetOutlookMappings assigns them,
        /// which is why the event handlers test for null first.
        /// </summary>
        private IValueAccessor<SyncDirection> syncDirection;
        private IValueAccessor<SyncingPeriod> syncPeriod;
        private IValueAccessor<SyncConflictResolution> syncConflictResolution;
        private IValueAccessor<SyncDownloadPolicy> syncDownloadOwnership;
        private IValueAccessor<string> mapObject;
        private IValueAccessor<string> companyObject;
        private IValueAccessor<string> companyFieldObject;
        private IValueAccessor<string> pictureFieldObject;
        private IValueAccessor<MapAddressType> addressTypeSelector;
        private IValueAccessor<string> addressStreet;
        private IValueAccessor<string> addressCity;
        private IValueAccessor<string> addressState;
        private IValueAccessor<string> addressPostalCode;
        private IValueAccessor<string> addressCountry;
        private IValueAccessor<string> addressPoBox;
        private IValueAccessor<SyncWindowStart> syncWindowStart;
        private IValueAccessor<SyncWindowEnd> syncWindowEnd;
        /// <summary>
        /// The rule the user last picked while syncing both ways. It lets EnableConflictResolution
        /// restore that pick when the direction comes back to both ways after a one-way setting.
        /// Each init clears it.
        /// </summary>
        private SyncConflictResolution? lastSelectedConflictResolution;
        /// <summary>
        /// Row pairs for key and data rows, stored by the first SetOutlookMappings call and read by
        /// CollectValue to build FieldMatch values.
        /// </summary>
        private ComboAccessorPair[] keyPairs;
        private ComboAccessorPair[] fieldPairs;
        /// <summary>
        /// Outlook descriptors come from the latest processor, and CRM descriptors of the mapped
        /// object are set in CollectValue. GetLabel uses both to name fields in duplicate-match
        /// messages.
        /// </summary>
        private IFieldDescriptor[] outlookFields;
        private IFieldDescriptor[] fieldData;

        /// <summary>
        /// Tooltips stay up for 20 seconds, open after 0.4 s and move between controls after 0.2 s.
        /// The ToolTip is not in the designer container, so SetHelpTexts ties its disposal to this
        /// control.
        /// </summary>
        private readonly ToolTip helpTips = new ToolTip
        {
            AutoPopDelay = 20_000,
            InitialDelay = 400,
            ReshowDelay = 200,
            ShowAlways = true,
        };

        /// <summary>
        /// The main table's combos, gathered once in the constructor so SetMargins can rescale
        /// their margins whenever the DPI factor changes.
        /// </summary>
        private readonly HashSet<ComboBox> capturedComboBoxes = new HashSet<ComboBox>();

        private readonly IFolderSelectorFactory folderSelectorFactory = ClassFactory.Instance.FolderSelectorFactory;

        private readonly IPreferenceStorage preferenceStorage = ClassFactory.Instance.PreferenceStorage;

        /// <summary>
        /// Builds the designer layout, then restyles each combo in the main table and orders tab
        /// stops by grid cell before margins and help texts are set.
        /// </summary>
        public ConfigurationSyncSettings()
        {
            InitializeComponent();

            foreach (var childControl in tableLayoutPanelMain.Controls.OfType<Control>())
            {
                if (childControl is ComboBox combo)
                {
                    combo.FlatStyle = FlatStyle.Popup;
                    combo.BackColor = SystemColors.MenuBar;
                    // Keeps the designer font family but fixes the size at 10 points.
                    combo.Font = new Font(combo.Font.FontFamily, 10f);
                    capturedComboBoxes.Add(combo);

                    // Selecting the first item keeps a designer-filled combo from opening blank
                    // before Init binds real values.
                    if (combo.Items.Count > 0) {
                        combo.SelectedItem = combo.Items[0];
                    }

                    combo.MouseWheel += new MouseEventHandler(DropDown_MouseWheel);
                }

                if (childControl.TabStop)
                {
                    // TabIndex = row * 100 + column, so tabbing runs row by row, then column by
                    // column. For example, row 22 column 4 gives 2204, which comes before row 23
                    // column 2 at 2302. This holds while the table has fewer than 100 columns.
                    var pos = tableLayoutPanelMain.GetCellPosition(childControl);
                    childControl.TabIndex = pos.Row * 100 + pos.Column;
                }
            }

            // The window handle does not exist yet here, so this call falls back to the desktop
            // factor. CreateHandle repeats it later with the window's own DPI.
            SetMargins();
            SetHelpTexts();
        }

        private void SetHelpTexts()
        {
            // The configured category name is put into both the checkbox text and its tooltip, so
            // the two always name the same category.
            string categoryName = Settings.Default.OutlookCategoryName;

            chkSyncToCategory.Text = string.Format(CultureInfo.CurrentCulture, Resources.SyncCategoryOption, categoryName);
            helpTips.SetToolTip(chkSyncToCategory, string.Format(CultureInfo.CurrentCulture, Resources.SyncCategoryHelp, categoryName));
            // Each help text goes on both the combo and its label, so hovering either one shows
            // it.
            helpTips.SetToolTip(cmbSyncDirection, Resources.SyncDirectionHelp);
            helpTips.SetToolTip(lblSyncDirection, Resources.SyncDirectionHelp);
            helpTips.SetToolTip(cmbConflictBehavior, Resources.SyncConflictHelp);
            helpTips.SetToolTip(lblConflictBehavior, Resources.SyncConflictHelp);
            helpTips.SetToolTip(lblFieldMatchCriteria, Resources.SyncKeyFieldsHelp);
            helpTips.SetToolTip(lblMapFields, Resources.SyncFieldMappingHelp);
            helpTips.SetToolTip(lblMapObject, Resources.SyncMapObjectHelp);
            // Disposes the ToolTip together with the control, since nothing else owns it.
            Disposed += (s, e) => { helpTips.Dispose(); };
        }

        void DropDown_MouseWheel(object sender, MouseEventArgs e)
        {
            // While the list is closed, the wheel event is marked handled. Scrolling the panel
            // then does not change a combo's selection.
            // Mono passes plain MouseEventArgs, which cannot be marked handled.
            if (!((ComboBox)sender).DroppedDown && e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        }

        /// <summary>
        /// GDI query for device metrics of a device context. The values come from the indices in
        /// DeviceCap.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Index values passed to GetDeviceCaps: logical vertical resolution and true desktop
        /// vertical resolution.
        /// </summary>
        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        /// <summary>
        /// Divides the physical desktop height by the logical height. For example, 2160 / 1440
        /// gives 1.5 on a desktop scaled to 150%. The device context is released before the using
        /// block disposes the Graphics.
        /// </summary>
        private float GetDefaultScalingFactor()
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = g.GetHdc();
                int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
                int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
                g.ReleaseHdc(desktop);
                return (float)PhysicalScreenHeight / (float)LogicalScreenHeight;
            }
        }

        /// <summary>
        /// Divides the window's vertical DPI by the 96-DPI baseline. For example, 144 DPI gives
        /// 1.5. This needs a created handle, because reading Handle creates one.
        /// </summary>
        private double GetMyScaleFactor()
        {
            using (var g = Graphics.FromHwnd(Handle))
            {
                return g.DpiY / 96.0;
            }
        }

        /// <summary>
        /// Once the real window exists, its DPI can differ from the desktop ratio used in the
        /// constructor, so margins are recomputed.
        /// </summary>
        protected override void CreateHandle()
        {
            base.CreateHandle();
            SetMargins();
        }

        /// <summary>
        /// Prefers the window DPI. If the handle is missing, or reading the DPI throws, the factor
        /// stays 0 and the desktop ratio is used instead. Margins are re-applied only when the
        /// factor moved by more than 0.01 from the last one applied.
        /// </summary>
        private void SetMargins()
        {
            double scaleFactor = 0;
            try
            {
                if (IsHandleCreated)
                {
                    scaleFactor = GetMyScaleFactor();
                }
            }
            catch
            {
                // ignored
            }

            // Zero means no usable window DPI, either because there is no handle or because the
            // call failed.
            if (scaleFactor <= 0)
            {
                scaleFactor = GetDefaultScalingFactor();
            }

            if (Math.Abs(lastScaleFactor - scaleFactor) > 0.01)
            {
                SetMargins(scaleFactor);
            }
        }

        /// <summary>
        /// Scales the fixed pixel margins. At a factor of 1.5, each combo gets top (int)4.5 = 4 and
        /// bottom 15, and the unique-key warning gets bottom (int)19.5 = 19. The factor is stored
        /// first so the next change test compares against it.
        /// </summary>
        private void SetMargins(double scaleFactor)
        {
            lastScaleFactor = scaleFactor;

            Padding comboBoxMargin = new Padding(0, (int)(3 * scaleFactor), 0, (int)(10 * scaleFactor));
            foreach (ComboBox combo in capturedComboBoxes)
            {
                combo.Margin = comboBoxMargin;
            }

            lblUniqueKeyWarning.Margin = new Padding(0, 0, 0, (int)(13 * scaleFactor));
        }

        /// <summary>
        /// Holds the default FolderType value until SetItemType assigns the parameters' type.
        /// </summary>
        private FolderType itemType;

        internal FolderType ItemType
        {
            get => itemType;
            set => SetItemType(value);
        }

        /// <summary>
        /// Only a real change drops the cached folder selector, so the next FolderSelector access
        /// builds one for the new type, and recomputes visibility. Setting the same value does
        /// nothing.
        /// </summary>
        private void SetItemType(FolderType value)
        {
            if (value != itemType)
            {
                folderSelector = null;
                itemType = value;
                RefreshVisibility();
            }
        }

        /// <summary>
        /// Shows the company, picture and address groups only for Contacts, the sync window only
        /// for Calendar, and the download-scope row unless the calendar scope check says otherwise.
        /// It then sets the per-type texts and decides how many key rows appear.
        /// </summary>
        public void RefreshVisibility()
        {
            const bool defaultState = true;

            bool visibleState = defaultState && IsCompanyVisible;
            lblMapCompanyField.Visible = visibleState;
            lblMapCompanyName.Visible = visibleState;
            lblMapCompanyObject.Visible = visibleState;
            cmbMapCompanyName.Visible = visibleState;
            cmbMapCompanyObject.Visible = visibleState;
            lblCompanyNameWarning.Visible = visibleState;

            cmbDownloadOwnership.Visible = IsDownloadScopeVisible;
            lblRecordsSyncFromCS.Visible = IsDownloadScopeVisible;

            visibleState = defaultState && IsSyncWindowVisible;
            lblSyncWindow.Visible = visibleState;
            lblSyncWindowBack.Visible = visibleState;
            lblSyncWindowForward.Visible = visibleState;
            cmbSyncWindowStart.Visible = visibleState;
            cmbSyncWindowEnd.Visible = visibleState;

            visibleState = defaultState && IsPictureVisible;
            lblPictureInOutlook.Visible = visibleState;
            lblMapPictureGroup.Visible = visibleState;
            lblMatchCSPicture.Visible = visibleState;
            cmbMatchCSPicture.Visible = visibleState;

            visibleState = defaultState && IsAddressVisible;
            lblMapContactGroup.Visible = visibleState;
            lblMatchOutlookGroupAddress.Visible = visibleState;
            lblMatchCSOutlookGroupAddress.Visible = visibleState;
            cmbMapOutlookAddressGroup.Visible = visibleState;
            lblMapOutlookAddressCity.Visible = visibleState;
            lblMapOutlookAddressCountry.Visible = visibleState;
            lblMapOutlookAddressPOBox.Visible = visibleState;
            lblMapOutlookAddressPostalCode.Visible = visibleState;
            lblMapOutlookAddressState.Visible = visibleState;
            lblMapOutlookAddressStreet.Visible = visibleState;
            cmbMapOutlookAddressCity.Visible = visibleState;
            cmbMapOutlookAddressCountry.Visible = visibleState;
            cmbMapOutlookAddressGroup.Visible = visibleState;
            cmbMapOutlookAddressPOBox.Visible = visibleState;
            cmbMapOutlookAddressPostalCode.Visible = visibleState;
            cmbMapOutlookAddressState.Visible = visibleState;
            cmbMapOutlookAddressStreet.Visible = visibleState;

            // Types other than Contacts and Calendar keep whatever texts the labels already have.
            switch (ItemType)
            {
                case FolderType.Contacts:
                    lblMapObject.Text = Resources.MapObjectContact;
                    chkIncludePrivate.Text = Resources.IncludePrivateContacts;
                    break;
                case FolderType.Calendar:
                    lblMapObject.Text = Resources.MapObjectEvent;
                    chkIncludePrivate.Text = Resources.IncludePrivateEvents;
                    break;
            }

            if (defaultState)
            {
                // Contacts match on one unique key. Rows 2 and 3 are hidden and the warning is
                // shown. Any other type shows all three key rows and hides the warning.
                bool showExtraKeyRows = !UniqueKeyField;
                lblUniqueKeyWarning.Visible = !showExtraKeyRows;

                foreach (var row in KeyFieldsCombos.Skip(1))
                {
                    row.SetVisible(showExtraKeyRows);
                }

                // The first key row always shows, with captions, because KeyFieldsCombos builds it
                // with showCaption set.
                var first = KeyFieldsCombos.First();

                first.SetVisible(defaultState);

                // Shows all ten data rows. AddFieldMappings later hides the ones left without a
                // mapping.
                foreach (var row in NormalFieldsCombos)
                {
                    row.SetVisible(defaultState);
                }
            }
            else
            {
                foreach (var row in NormalFieldsCombos.Union(KeyFieldsCombos))
                {
                    row.SetVisible(false);
                }

                lblUniqueKeyWarning.Visible = false;
            }

            cmbMapObject.Visible = defaultState;
            lblMapFields.Visible = defaultState;
            lblMapObject.Visible = defaultState;
            lblStartMapping.Visible = defaultState;
            lblFieldMatchCriteria.Visible = defaultState;
        }

        /// <summary>
        /// Contacts need a unique key. This narrows the mapped objects, the key field choices and
        /// the number of key rows.
        /// </summary>
        private bool UniqueKeyField => ItemType == FolderType.Contacts;

        /// <summary>
        /// An invalid saved folder id is replaced by the folder selector's default path for the
        /// current item type.
        /// </summary>
        private void SetFolderDataOrDefault(OutlookFolderId data)
        {
            if (!data.IsValid)
            {
                data = FolderSelector.DefaultFolderPath();
            }

            SetFolderData(data);
        }

        private bool IsCompanyVisible => ItemType == FolderType.Contacts;

        /// <summary>
        /// Always true for non-calendar folders. For calendars, true only when
        /// RestApiClient.GetEventsSnapshotScope, given AllObjects, returns AllObjects.
        /// </summary>
        private bool IsDownloadScopeVisible =>
            itemType != FolderType.Calendar
            || RestApiClient.GetEventsSnapshotScope(SnapshotScope.AllObjects) == SnapshotScope.AllObjects;

        private bool IsSyncWindowVisible => ItemType == FolderType.Calendar;

        private bool IsAddressVisible => ItemType == FolderType.Contacts;

        private bool IsPictureVisible => ItemType == FolderType.Contacts;

        /// <summary>
        /// Each enumeration builds new UiControlsMatch values, and their constructor rewrites the
        /// label texts each time. The order matches the screen, and the processor dequeues rows in
        /// that order.
        /// </summary>
        private IEnumerable<UiControlsMatch> KeyFieldsCombos
        {
            get
            {
                yield return new UiControlsMatch(cmbMatchOutlookUnique01, lblMatchOutlookUnique01, cmbMatchCSUnique01, lblMatchCSUnique01, true);
                yield return new UiControlsMatch(cmbMatchOutlookUnique02, lblMatchOutlookUnique02, cmbMatchCSUnique02, lblMatchCSUnique02);
                yield return new UiControlsMatch(cmbMatchOutlookUnique03, lblMatchOutlookUnique03, cmbMatchCSUnique03, lblMatchCSUnique03);
            }
        }

        /// <summary>
        /// The ten data rows in screen order. Only the first shows captions, like the key rows.
        /// </summary>
        private IEnumerable<UiControlsMatch> NormalFieldsCombos
        {
            get
            {
                yield return new UiControlsMatch(cmbMatchOutlookField01, lblMatchOutlookField01, cmbMatchCSField01, lblMatchCSField01, true);
                yield return new UiControlsMatch(cmbMatchOutlookField02, lblMatchOutlookField02, cmbMatchCSField02, lblMatchCSField02);
                yield return new UiControlsMatch(cmbMatchOutlookField03, lblMatchOutlookField03, cmbMatchCSField03, lblMatchCSField03);
                yield return new UiControlsMatch(cmbMatchOutlookField04, lblMatchOutlookField04, cmbMatchCSField04, lblMatchCSField04);
                yield return new UiControlsMatch(cmbMatchOutlookField05, lblMatchOutlookField05, cmbMatchCSField05, lblMatchCSField05);
                yield return new UiControlsMatch(cmbMatchOutlookField06, lblMatchOutlookField06, cmbMatchCSField06, lblMatchCSField06);
                yield return new UiControlsMatch(cmbMatchOutlookField07, lblMatchOutlookField07, cmbMatchCSField07, lblMatchCSField07);
                yield return new UiControlsMatch(cmbMatchOutlookField08, lblMatchOutlookField08, cmbMatchCSField08, lblMatchCSField08);
                yield return new UiControlsMatch(cmbMatchOutlookField09, lblMatchOutlookField09, cmbMatchCSField09, lblMatchCSField09);
                yield return new UiControlsMatch(cmbMatchOutlookField10, lblMatchOutlookField10, cmbMatchCSField10, lblMatchCSField10);
            }
        }

        /// <summary>
        /// objectDescriptors must not be null, but parameters is not checked. The caller's array is
        /// sorted and rewritten in place, so the caller sees the new order and the filtered fields.
        /// </summary>
        public void Init(SyncParameters parameters, ObjectDescriptor[] objectDescriptors)
        {
            if (objectDescriptors == null)
            {
                throw new ArgumentNullException(nameof(objectDescriptors));
            }

            _syncParameters = parameters;
            _objectDescriptors = objectDescriptors;
            // Case-insensitive order of each descriptor's ToString text, so the order does not
            // depend on letter case.
            Array.Sort(_objectDescriptors, (a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase));

            // Filtering out deleted fields
            for (int n = 0; n < _objectDescriptors.Length; n++)
            {
                var descriptor = _objectDescriptors[n];
                // Keeps only non-deleted fields. The descriptor is rewritten only when at least
                // one field was dropped.
                var filteredFields = descriptor.Fields.Where(f => !f.IsDeleted).ToArray();
                if (filteredFields.Length < descriptor.Fields.Length)
                {
                    // The changed descriptor is stored back into the array, so the filtering
                    // persists even when the loop variable holds a value copy.
                    descriptor.Fields = filteredFields;
                    _objectDescriptors[n] = descriptor;
                }
            }

            InitWithDefaultValues();
        }

        /// <summary>
        /// Objects with at least one field that CanBeSyncName. They feed the Contacts object list
        /// and the company object list.
        /// </summary>
        private IEnumerable<ObjectDescriptor> ObjectsWithUniqueEditableField() =>
            _objectDescriptors.Where(d => d.Fields.Any(f => f.CanBeSyncName));

        /// <summary>
        /// Shared by Init and reset. It loads every control from _syncParameters inside one redraw
        /// suspension.
        /// </summary>
        private void InitWithDefaultValues()
        {
            // Forgets an earlier both-ways pick, so EnableConflictResolution falls back to the
            // saved ConflictBehavior.
            lastSelectedConflictResolution = null;
            using (FormUtils.SuspendRedraw(tableLayoutPanelMain))
            {
                var syncParameters = _syncParameters;

                // The type must be set first, because UniqueKeyField, the visibility flags and the
                // folder selector all depend on it.
                SetItemType(syncParameters.FolderType);

                SetFolderDataOrDefault(syncParameters.Settings.OutlookFolderId);
                chkIncludePrivate.Checked = syncParameters.Settings.IncludePrivate;
                chkSyncToCategory.Checked = syncParameters.Settings.UseCustomCategory;

                // Each init replaces the accessors, and every later read of these settings goes
                // through them.
                syncDirection = cmbSyncDirection.SetValue(syncParameters.Settings.SyncDirection);
                syncPeriod = cmbSyncPeriod.SetValue(syncParameters.Settings.SyncingPeriod);
                syncConflictResolution = cmbConflictBehavior.SetValue(syncParameters.Settings.ConflictBehavior);
                syncDownloadOwnership = cmbDownloadOwnership.SetValue(syncParameters.Settings.DownloadPolicy);
                syncWindowStart = cmbSyncWindowStart.SetValue(syncParameters.Settings.SyncWindowStart);
                syncWindowEnd = cmbSyncWindowEnd.SetValue(syncParameters.Settings.SyncWindowEnd);

                string mapObjectId = syncParameters.MapObjectData.MapObjectId;

                var filteredDescriptors = UniqueKeyField ? ObjectsWithUniqueEditableField() : _objectDescriptors;

                // With no saved object id, Contacts and Calendar use their default ids from
                // settings. Any other type keeps the empty id.
                if (string.IsNullOrEmpty(mapObjectId))
                {
                    switch (ItemType)
                    {
                        case FolderType.Contacts:
                            mapObjectId = Settings.Default.DefaultMapObjectIdContacts;
                            break;
                        case FolderType.Calendar:
                            mapObjectId = Settings.Default.DefaultMapObjectIdEvents;
                            break;
                    }
                }

                // Lists the objects by Label and uses ApiName as the value. On the first init,
                // mapObject is still null, so cmbMapObject_SelectedValueChanged ignores any
                // selection change raised here.
                mapObject = cmbMapObject.SetValue(
                    mapObjectId,
                    filteredDescriptors.OrderBy(d => d.Label),
                    d => d.ApiName);

                // Runs before the mappings so the conflict combo and download controls already
                // match the loaded direction.
                EnableConflictResolution();

                // Reset mode rebinds the Outlook combos as well as the CRM combos, to the saved or
                // default matches.
                SetOutlookMappings(mapObject.Value, true);
            }
        }

        /// <summary>
        /// Fills the company-name combo for the selected company object. A null or empty object
        /// disables and clears the combo, and drops companyFieldObject so CollectValue saves null.
        /// </summary>
        private void SetCompanyFieldMapping(bool modeResetDefaults)
        {
            string objectId = companyObject?.Value;
            if (string.IsNullOrEmpty(objectId))
            {
                companyFieldObject = null;
                cmbMapCompanyName.Enabled = false;
                cmbMapCompanyName.Items.Clear();
                return;
            }

            // Offers only the chosen object's fields that CanBeSyncName.
            var apiFields = _objectDescriptors.FirstOrDefault(d => d.ApiName == objectId).Fields
                .Where(f => f.CanBeSyncName)
                .Select(f => new UiFieldDescriptor { Label = f.Label, Name = f.Name })
                .ToArray();

            // The field to select is chosen in order: the current selection (unless resetting),
            // then the saved MapCompanyField, then the settings default.
            string fieldNameCompany = null;
            if (!modeResetDefaults)
            {
                fieldNameCompany = companyFieldObject?.Value;
            }

            if (string.IsNullOrEmpty(fieldNameCompany))
            {
                fieldNameCompany = _syncParameters.MapCompanyField;
            }

            if (string.IsNullOrEmpty(fieldNameCompany))
            {
                fieldNameCompany = Settings.Default.DefaultMapObjectFieldCompanyName;
            }

            companyFieldObject = cmbMapCompanyName.SetValue(fieldNameCompany, apiFields, d => d.Name);
            cmbMapCompanyName.Enabled = true;
        }

        /// <summary>
        /// Rebinds the key and data rows, picture, address and company controls for the mapped
        /// object apiTableName. modeResetDefaults also rebinds the Outlook side of each row.
        /// </summary>
        private void SetOutlookMappings(string apiTableName, bool modeResetDefaults)
        {
            var matchedOption = from o in _objectDescriptors where o.ApiName == apiTableName select o;

            var objectDescriptor = matchedOption.FirstOrDefault();

            // The mapped object's fields serve both as the CRM choices for every row and as the
            // filter for related company objects.
            var sourceFields = objectDescriptor.Fields;

            // A new processor is built on each call from the Outlook property cache for the folder
            // type. KeyFieldsCombos and NormalFieldsCombos supply the rows in screen order.
            UiFieldsProcessor processor = new UiFieldsProcessor(OrderedPropertiesCache.GetDataCache(_syncParameters.FolderType), sourceFields, UniqueKeyField, KeyFieldsCombos, NormalFieldsCombos);
            // Kept so GetLabel can show Outlook field labels in duplicate-match messages.
            outlookFields = processor.OutlookFields;
            processor.ModeResetDefaults = modeResetDefaults;

            // Key rows go first. The processor's cache clone and matched-name set then keep
            // Outlook fields used by key rows out of the data-row defaults.
            processor.AddKeyMappings(_syncParameters.MapObjectData.KeyFields);
            // Only the first call stores the pairs. Later calls rebind the same combos but leave
            // keyPairs and fieldPairs as they are. Clearing the list makes the data-row call
            // collect only data rows.
            if (keyPairs == null)
            {
                keyPairs = processor.GetCollectedComboAccessors();
                processor.ClearCollectedComboAccessors();
            }

            processor.AddFieldMappings(_syncParameters.MapObjectData.DataFields);
            if (fieldPairs == null)
            {
                fieldPairs = processor.GetCollectedComboAccessors();
            }

            if (IsPictureVisible || IsAddressVisible)
            {
                if (IsPictureVisible)
                {
                    // The picture combo offers only File-type CRM fields.
                    pictureFieldObject = processor.SetComboFieldBinding(
                        cmbMatchCSPicture,
                        _syncParameters.MapPictureField,
                        processor.GetApiFields(FieldDataType.File),
                        lblPictureInOutlook);
                }

                if (IsAddressVisible)
                {
                    // Every address part is offered the same text-family CRM fields.
                    var apiFields = processor.GetApiFields(FieldDataType.Text).ToArray();

                    addressTypeSelector = cmbMapOutlookAddressGroup.SetValue(_syncParameters.MapAddressData.MapAddressType);
                    addressStreet = processor.SetComboFieldBinding(cmbMapOutlookAddressStreet, _syncParameters.MapAddressData.StreetField, apiFields, lblMapOutlookAddressStreet);
                    addressCity = processor.SetComboFieldBinding(cmbMapOutlookAddressCity, _syncParameters.MapAddressData.CityField, apiFields, lblMapOutlookAddressCity);
                    addressState = processor.SetComboFieldBinding(cmbMapOutlookAddressState, _syncParameters.MapAddressData.StateField, apiFields, lblMapOutlookAddressState);
                    addressPostalCode = processor.SetComboFieldBinding(cmbMapOutlookAddressPostalCode, _syncParameters.MapAddressData.PostalCodeField, apiFields, lblMapOutlookAddressPostalCode);
                    addressCountry = processor.SetComboFieldBinding(cmbMapOutlookAddressCountry, _syncParameters.MapAddressData.CountryField, apiFields, lblMapOutlookAddressCountry);
                    addressPoBox = processor.SetComboFieldBinding(cmbMapOutlookAddressPOBox, _syncParameters.MapAddressData.POBoxField, apiFields, lblMapOutlookAddressPOBox);

                    // Enables or disables the part combos to match the loaded address type.
                    EnableAddressMappings();
                }
            }

            // A company object already selected wins over the saved one, so changing the mapped
            // object keeps the user's company choice. The list holds only sync-name objects
            // related to some field of the mapped object, plus a default item whose ApiName is
            // empty.
            companyObject = IsCompanyVisible
                ? cmbMapCompanyObject.SetValue(
                    companyObject?.Value ?? _syncParameters.MapCompanyObjectId,
                    ObjectsWithUniqueEditableField().Where(o => sourceFields.Any(f => f.IsRelatedTo(o.ApiName))),
                    d => d.ApiName,
                    defaultItem: new ObjectDescriptor { Label = Resources.SelectUiFieldMapping, ApiName = "" })
                : null;

            if (companyObject != null)
            {
                // Passes true so the company field comes from the saved value or the default, not
                // the previous object's selection.
                SetCompanyFieldMapping(true);
            }
        }

        private IFolderSelector folderSelector;

        private IFolderSelector FolderSelector
        {
            // Built on first use for the current item type, with this control passed to the
            // factory. SetItemType drops it so the next use builds a new one. It stays null if
            // there is no factory.
            get => folderSelector = folderSelector ?? folderSelectorFactory?.CreateFolderSelector(ItemType, this);
        }

        private OutlookFolderId folderData;

        /// <summary>
        /// folderData is what CollectValue saves. The text box is read-only, so the path shown
        /// changes only through this method.
        /// </summary>
        private void SetFolderData(OutlookFolderId data)
        {
            folderData = data;
            txtFolderPath.Text = folderData.FolderPath;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // An invalid pick leaves the current folder unchanged.
            var data = FolderSelector.PickFolderPath();
            if (data.IsValid)
            {
                SetFolderData(data);
            }
        }

        /// <summary>
        /// Always writes the message to trace. The message box appears only when uiShowError is
        /// set.
        /// </summary>
        private void ShowUiError(bool uiShowError, string errorMessage)
        {
            Trace.TraceError(errorMessage);
            if (uiShowError)
            {
                ShowError(errorMessage);
            }
        }

        /// <summary>
        /// Modal error box owned by this control, using the plugin caption.
        /// </summary>
        private void ShowError(string errorMessage)
        {
            MessageBox.Show(this, errorMessage, Resources.PluginCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Lazily turns each row's CS and Outlook accessor values into a FieldMatch and yields only
        /// rows whose match HasData. A null pair list yields nothing. Full-match checks happen in
        /// the callers.
        /// </summary>
        private static IEnumerable<Tuple<ComboAccessorPair, FieldMatch>> CollectMatches(IEnumerable<ComboAccessorPair> pairs)
        {
            if (pairs != null)
            {
                foreach (var m in pairs)
                {
                    var match = new FieldMatch
                    {
                        FieldInTelraLin = m.CS.Accessor.Value,
                        FieldInOutlook = m.Outlook.Accessor.Value,
                    };
                    if (match.HasData)
                    {
                        yield return Tuple.Create(m, match);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the name case-insensitively. For example, "email" finds a descriptor named
        /// "Email" and returns its label. With no descriptor list, no match or an empty label, the
        /// raw name comes back.
        /// </summary>
        private string GetLabel(IEnumerable<IFieldDescriptor> fieldData, string fieldName) =>
            fieldData?.Where(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase)).Select(f => f.Label).FirstOrDefault() is string label && !string.IsNullOrEmpty(label) ? label : fieldName;

        /// <summary>
        /// Records key → value in trackMatches. Keys are Outlook fields when isOutlook, otherwise
        /// CRM fields. Repeating the same pair passes. For example, with isOutlook set, rows A→X
        /// then A→X pass, but A→X then A→Y fail, because Outlook field A would get two CRM sources.
        /// </summary>
        private bool EnsureUniqueMatch(IDictionary<string, string> trackMatches, Tuple<ComboAccessorPair, FieldMatch> fieldMatch, bool isOutlook, bool showUiError)
        {
            var fieldInOutlook = fieldMatch.Item2.FieldInOutlook;
            var fieldInTelraLin = fieldMatch.Item2.FieldInTelraLin;

            string key = isOutlook ? fieldInOutlook : fieldInTelraLin;
            string value = !isOutlook ? fieldInOutlook : fieldInTelraLin;

            if (trackMatches.ContainsKey(key))
            {
                string previousValue = trackMatches[key];
                if (previousValue != value)
                {
                    if (showUiError)
                    {
                        // Focuses the combo on the side that holds the conflicting value, not the
                        // shared key.
                        var control = isOutlook ? fieldMatch.Item1.CS : fieldMatch.Item1.Outlook;
                        control.Combo.Focus();
                        // The message names the key's side, the key field, the earlier partner and
                        // the new partner, all as labels where known.
                        ShowError(
                            string.Format(Resources.DuplicateMatch,
                                isOutlook ? Resources.MicrosoftOutlookField : Resources.TelraLinField,
                                this.GetLabel(isOutlook ? outlookFields : fieldData, key),
                                this.GetLabel(!isOutlook ? outlookFields : fieldData, previousValue),
                                this.GetLabel(!isOutlook ? outlookFields : fieldData, value)));
                    }

                    return false;
                }
            }
            else
            {
                trackMatches.Add(key, value);
            }

            return true;
        }

        /// <summary>
        /// CRM types that count as text when checking a string Outlook property.
        /// </summary>
        private static bool IsText(FieldDataType remoteDataType)
        {
            switch (remoteDataType)
            {
                case FieldDataType.Text:
                case FieldDataType.TextPhone:
                case FieldDataType.TextEmail:
                case FieldDataType.TextUrl:
                case FieldDataType.LookupRelationship:
                case FieldDataType.PickList:
                case FieldDataType.LookupMultiRelationships:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks each full match by Outlook property type. A string property needs a text-like CRM
        /// type, and a DateTime property needs Date. Other property types are not checked. Returns
        /// the first failing pair, or null if every match passes.
        /// </summary>
        private ComboAccessorPair? FindInconsistentDataTypes(
            IEnumerable<Tuple<ComboAccessorPair, FieldMatch>> source,
            OrderedPropertiesCache cachedInfo,
            FieldDescriptor[] remoteFields,
            bool showUiError)
        {
            foreach (var c in source)
            {
                var match = c.Item2;
                if (match.IsFullMatch)
                {
                    // Gets the Outlook property's CLR type from the cache by field name.
                    var sourceType = cachedInfo.GetPropertyInfo(c.Item2.FieldInOutlook).PropertyType;

                    // Finds the CRM field by exact name among the mapped object's fields.
                    var remote = remoteFields
                        .Where(f => f.Name == c.Item2.FieldInTelraLin)
                        .FirstOrDefault();

                    string compatibilityError = null;

                    // Text-like CRM types (text, phone, e-mail, URL, lookups and picklists) all count
                    // as text. For example, a string Outlook field mapped to a PickList field passes.
                    if (sourceType == typeof(string))
                    {
                        if (!IsText(remote.DataType))
                        {
                            compatibilityError = Resources.WrongMatchTypeText;
                        }
                    }
                    else if (sourceType == typeof(DateTime))
                    {
                        if (remote.DataType != FieldDataType.Date)
                        {
                            compatibilityError = Resources.WrongMatchTypeDate;
                        }
                    }

                    if (compatibilityError != null && showUiError)
                    {
                        // Names the Outlook field by the row's selected item text, then the
                        // expected kind, the CRM label and its original type text.
                        ShowError(
                            string.Format(
                                Resources.WrongMatchByType,
                                c.Item1.Outlook.Combo.SelectedItem.ToString(),
                                compatibilityError,
                                remote.Label,
                                remote.OriginalDataType));
                    }

                    if (compatibilityError != null)
                    {
                        return c.Item1;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Focuses the combo before any message. The second Focus call restores focus after the
        /// modal box closes, and opening the list invites a new choice. A null error only focuses
        /// and opens the list.
        /// </summary>
        private void ShowError(ComboBox outlookCombo, string error)
        {
            outlookCombo.Focus();
            if (error != null)
            {
                ShowError(error);
            }

            outlookCombo.Focus();
            outlookCombo.DroppedDown = true;
        }

        /// <summary>
        /// Checks one single-combo mapping, such as the picture or an address part, against the
        /// CRM-keyed matches. An empty selection passes. The key is the chosen CRM field and the
        /// value is the combo's caption label text. A CRM field already fed by a row therefore maps
        /// to a different value, and the check fails. The accessor must also be an IComboBoxProxy.
        /// </summary>
        private bool EnsureUniqueMatchByProxy(IDictionary<string, string> matches, IValueAccessor<string> accessor)
        {
            var fieldCS = accessor.Value;
            if (!string.IsNullOrEmpty(fieldCS))
            {
                var comboBoxProxy = (IComboBoxProxy)accessor;
                var combo = comboBoxProxy.ComboBox;
                if (
                    !EnsureUniqueMatch(
                        matches,
                        new Tuple<ComboAccessorPair, FieldMatch>(
                            new ComboAccessorPair
                            {
                                CS = new ComboWithAccessor
                                {
                                    Accessor = accessor
                                },
                                Outlook = new ComboWithAccessor
                                {
                                    Combo = combo
                                }
                            },
                            new FieldMatch
                            {
                                FieldInOutlook = comboBoxProxy.Label.Text,
                                FieldInTelraLin = fieldCS
                            }),
                        false,
                        true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// All stops at the first failure, so only one error box appears.
        /// </summary>
        private bool EnsureUniqueMatchByProxyForAll(IDictionary<string, string> matches, params IValueAccessor<string>[] accessors) =>
            accessors.All(a => EnsureUniqueMatchByProxy(matches, a));

        /// <summary>
        /// Validates the form and returns a new SyncParameters, or null at the first failed check.
        /// Checks run in order: key match, calendar dates, data types, uniqueness, picture and
        /// address, required fields, company relation. uiShowError controls most of the message
        /// boxes.
        /// </summary>
        public SyncParameters CollectValue(bool uiShowError)
        {
            // At least one key row must have both sides filled. Otherwise the first key row's CS
            // combo is focused and opened.
            var keyMatches = CollectMatches(keyPairs).ToArray();
            if (!keyMatches.Any(m => m.Item2.IsFullMatch))
            {
                if (uiShowError)
                {
                    var control = KeyFieldsCombos.First().CsCombo;
                    ShowError(control, Resources.AtLeastOneKeyFieldMustBeMatched);
                }

                return null;
            }

            if (ItemType == FolderType.Calendar)
            {
                // Calendar sync needs both StartDate and EndDate among the full key matches.
                if (!keyMatches.Any(m => m.Item2.FieldInOutlook == "StartDate" && m.Item2.IsFullMatch) ||
                    !keyMatches.Any(m => m.Item2.FieldInOutlook == "EndDate" && m.Item2.IsFullMatch))
                {
                    ShowError(Resources.MustMapStartAndEndFields);
                    return null;
                }
            }

            var syncDirectionValue = syncDirection.Value;

            var objectId = mapObject.Value;
            var matchedOption = from o in _objectDescriptors where o.ApiName == objectId select o;

            var objectDescriptor = matchedOption.FirstOrDefault();
            var fields = objectDescriptor.Fields;
            // fieldData is set here, before the uniqueness checks, because their messages use
            // GetLabel with it.
            fieldData = fields.Cast<IFieldDescriptor>().ToArray();

            // When data can flow to the CRM, that is, in any direction but CRM-to-Outlook, each
            // required, editable, non-formula field except the configured owner id field must be
            // mapped. For example, if Name and Email are required and only Name is mapped, Email
            // is left over and reported.
            var requiredFields = new HashSet<string>(syncDirectionValue != SyncDirection.TelraLinToOutlook
                ? fields.Where(f => f.IsRequired && f.IsEditable && !f.IsFormula && f.Name != Settings.Default.SyncFieldNameOwnerId)
                    .Select(f => f.Name)
                : new string[] { });

            var dataMatches = CollectMatches(fieldPairs).ToArray();
            // Key and data matches are type-checked together, using the cache for the current item
            // type.
            var invalidMatch = FindInconsistentDataTypes(keyMatches.Union(dataMatches), OrderedPropertiesCache.GetDataCache(ItemType), fields, uiShowError);
            if (invalidMatch.HasValue)
            {
                if (uiShowError)
                {
                    // FindInconsistentDataTypes has already shown the message, so passing null
                    // only focuses and opens the row's CS combo.
                    ShowError(invalidMatch.Value.CS.Combo, null);
                }

                return null;
            }

            // Outlook-keyed matches guard writes into Outlook. CRM-keyed matches guard writes into
            // the CRM.
            var matchesByOutlookField = new Dictionary<string, string>();
            var matchesByTelraLinField = new Dictionary<string, string>();
            foreach (var fieldMatch in keyMatches.Union(dataMatches).Where(c => c.Item2.IsFullMatch))
            {
                // When data flows into Outlook, each Outlook field may have only one CRM source.
                if (syncDirectionValue == SyncDirection.BothWays || syncDirectionValue == SyncDirection.TelraLinToOutlook)
                {
                    if (!EnsureUniqueMatch(matchesByOutlookField, fieldMatch, true, uiShowError))
                    {
                        return null;
                    }
                }

                // When data flows into the CRM, each CRM field may have only one Outlook source.
                if (syncDirectionValue == SyncDirection.BothWays || syncDirectionValue == SyncDirection.OutlookToTelraLin)
                {
                    if (!EnsureUniqueMatch(matchesByTelraLinField, fieldMatch, false, uiShowError))
                    {
                        return null;
                    }
                }

                // A mapped CRM field no longer counts as missing, whichever direction is set.
                requiredFields.Remove(fieldMatch.Item2.FieldInTelraLin);
            }

            if (IsPictureVisible)
            {
                if (syncDirectionValue == SyncDirection.BothWays || syncDirectionValue == SyncDirection.OutlookToTelraLin)
                {
                    // The picture and address checks share matchesByTelraLinField with the row checks.
                    // A CRM field already fed from a mapped row cannot also receive the picture or
                    // an address part.
                    if (!EnsureUniqueMatchByProxy(matchesByTelraLinField, pictureFieldObject))
                    {
                        return null;
                    }
                }
            }

            // Address parts are checked only when an address type is chosen and data flows to the
            // CRM.
            if (IsAddressVisible && addressTypeSelector.Value != MapAddressType.None)
            {
                if (syncDirectionValue == SyncDirection.BothWays || syncDirectionValue == SyncDirection.OutlookToTelraLin)
                {
                    if (
                        !EnsureUniqueMatchByProxyForAll(
                            matchesByTelraLinField,
                            addressStreet,
                            addressCity,
                            addressState,
                            addressPostalCode,
                            addressCountry,
                            addressPoBox))
                    {
                        return null;
                    }
                }
            }

            if (requiredFields.Any())
            {
                if (uiShowError)
                {
                    // Lists the missing fields by label, in the mapped object's field order.
                    string labels = string.Join(
                        ", ",
                        from f in fields where requiredFields.Contains(f.Name) select f.Label);
                    ShowError(string.Format(Resources.PopulateRequiredFields, labels));
                }

                return null;
            }

            if (IsCompanyVisible)
            {
                var companyTable = companyObject?.Value;
                if (!string.IsNullOrEmpty(companyTable))
                {
                    // The company object must be related to some field of the mapped object. If
                    // not, its combo is opened for a new choice.
                    bool isRelated = fields.Any(f => f.IsRelatedTo(companyTable));
                    if (!isRelated)
                    {
                        string error = Resources.TablesNotRelated;
                        var company = (from o in _objectDescriptors where o.ApiName == companyTable select o).FirstOrDefault();

                        ShowError(string.Format(error, company.Label, objectDescriptor.Label));

                        cmbMapCompanyObject.Focus();
                        cmbMapCompanyObject.DroppedDown = true;

                        return null;
                    }
                }
            }

            return new SyncParameters
            {
                FolderType = ItemType,
                Settings = new SyncSettings
                {
                    ConflictBehavior =
                        syncDirectionValue != SyncDirection.BothWays
                            ? _syncParameters.Settings.ConflictBehavior
                            : syncConflictResolution.Value,
                    DownloadPolicy = syncDownloadOwnership.Value,
                    SyncDirection = syncDirectionValue,
                    SyncingPeriod = syncPeriod.Value,
                    OutlookFolderId = folderData,
                    IncludePrivate = chkIncludePrivate.Checked,
                    UseCustomCategory = chkSyncToCategory.Checked,
                    SyncWindowStart = syncWindowStart.Value,
                    SyncWindowEnd = syncWindowEnd.Value
                },
                MapObjectData = new MapObjectData
                {
                    MapObjectId = objectId,
                    DataFields = dataMatches.Select(m => m.Item2).ToArray(),
                    KeyFields = keyMatches.Select(m => m.Item2).ToArray()
                },
                MapCompanyObjectId = IsCompanyVisible ? companyObject?.Value : null,
                MapCompanyField = IsCompanyVisible ? companyFieldObject?.Value : null,
                MapPictureField = IsPictureVisible ? pictureFieldObject?.Value : null,
                MapAddressData = new MapAddressData
                {
                    MapAddressType = addressTypeSelector == null ? MapAddressType.None : addressTypeSelector.Value,
                    StreetField = addressStreet?.Value,
                    CityField = addressCity?.Value,
                    StateField = addressState?.Value,
                    PostalCodeField = addressPostalCode?.Value,
                    POBoxField = addressPoBox?.Value,
                    CountryField = addressCountry?.Value
                }
            };
        }

        /// <summary>
        /// After confirmation, replaces the edited parameters with defaults for the current item
        /// type and reloads every control from them.
        /// </summary>
        private void cmdResetDefaults_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this,
                Resources.ResetValuesToDefault, Resources.PluginCaption,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                _syncParameters = SyncParameters.CreateDefault(ItemType);
                InitWithDefaultValues();
            }
        }

        private void ConfigurationSyncSettings_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A new mapped object first triggers a warning-only check for the Outlook id field. The
        /// rows are then rebound without reset mode, so Outlook-side selections stay and only CRM
        /// choices change.
        /// </summary>
        private void cmbMapObject_SelectedValueChanged(object sender, EventArgs e)
        {
            if (mapObject != null)
            {
                string newTable = mapObject.Value;
                ValidateOutlookField(newTable);
                using (FormUtils.SuspendRedraw(this))
                {
                    SetOutlookMappings(newTable, false);
                }
            }
        }

        /// <summary>
        /// Stored in the inherited Events list under the static key, rather than in a delegate
        /// field.
        /// </summary>
        public event EventHandler<SaveRequestedEventArgs> SaveRequested
        {
            add { Events.AddHandler(SaveRequestedEventKey, value); }
            remove { Events.RemoveHandler(SaveRequestedEventKey, value); }
        }

        /// <summary>
        /// Reads the current handler chain from Events and invokes it with this control as the
        /// sender. Nothing happens if there are no handlers.
        /// </summary>
        protected void RaiseSaveRequested(SaveRequestedEventArgs e) =>
            ((EventHandler<SaveRequestedEventArgs>)Events[SaveRequestedEventKey])?.Invoke(this, e);

        private void cmdSave_Click(object sender, EventArgs e)
        {
            RunSave();
        }

        /// <summary>
        /// Shows a warning only. Callers go on whether or not the table has the Outlook id field.
        /// </summary>
        private void ValidateOutlookField(string tableName)
        {
            if (!RestApiClient.HasOutlookIdField(tableName))
            {
                MessageBox.Show(this,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.TableLacksOutlookField,
                        tableName,
                        RestApiClient.FieldOutlookId),
                    Resources.PluginCaption,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns false when validation fails and a message has been shown. On success it marks
        /// sync enabled, hands the parameters to SaveRequested handlers and returns true.
        /// </summary>
        public bool RunSave()
        {
            var syncParameters = CollectValue(true);
            if (syncParameters != null)
            {
                ValidateOutlookField(syncParameters.MapObjectData.MapObjectId);

                syncParameters.SyncEnabled = true;

                var ev = new SaveRequestedEventArgs { SyncParameters = syncParameters };
                RaiseSaveRequested(ev);
                return true;
            }

            return false;
        }

        private void cmbMapCompanyObject_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetCompanyFieldMapping(false);
        }

        private void cmbSyncDirection_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableConflictResolution();
        }

        /// <summary>
        /// Outlook-to-CRM forces Outlook to win and disables the download controls. CRM-to-Outlook
        /// forces the CRM to win. Both ways re-enables the conflict combo and shows the last user
        /// pick, or else the saved behavior. Does nothing before the direction accessor exists.
        /// </summary>
        private void EnableConflictResolution()
        {
            if (syncDirection != null)
            {
                SyncConflictResolution conflictResolution;
                bool cmbConflictBehaviorEnabled = false;
                bool downloadMode = true;
                switch (syncDirection.Value)
                {
                    case SyncDirection.OutlookToTelraLin:
                        conflictResolution = SyncConflictResolution.OutlookAlwaysWins;
                        downloadMode = false;
                        break;
                    case SyncDirection.TelraLinToOutlook:
                        conflictResolution = SyncConflictResolution.TelraLinAlwaysWins;
                        break;
                    default:
                        conflictResolution = lastSelectedConflictResolution ?? _syncParameters.Settings.ConflictBehavior;
                        cmbConflictBehaviorEnabled = true;
                        break;
                }

                // Needs syncConflictResolution to be set. InitWithDefaultValues assigns it before
                // calling this method.
                syncConflictResolution.Value = conflictResolution;
                cmbConflictBehavior.Enabled = cmbConflictBehaviorEnabled;
                lblRecordsSyncFromCS.Enabled = downloadMode;
                cmbDownloadOwnership.Enabled = downloadMode;
            }
        }

        /// <summary>
        /// Remembers only picks made while the combo has focus and the sync runs both ways. Values
        /// set by EnableConflictResolution while the combo lacks focus are not recorded.
        /// </summary>
        private void cmbConflictBehavior_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (syncDirection != null && syncDirection.Value == SyncDirection.BothWays && cmbConflictBehavior.Focused)
            {
                lastSelectedConflictResolution = syncConflictResolution.Value;
            }
        }

        private void cmbMapOutlookAddressGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableAddressMappings();
        }

        /// <summary>
        /// Type None disables the six address part combos, though they keep their selections. The
        /// type combo itself stays enabled.
        /// </summary>
        private void EnableAddressMappings()
        {
            if (addressTypeSelector != null)
            {
                bool enabled = addressTypeSelector.Value != MapAddressType.None;
                cmbMapOutlookAddressCity.Enabled = enabled;
                cmbMapOutlookAddressCountry.Enabled = enabled;
                cmbMapOutlookAddressPOBox.Enabled = enabled;
                cmbMapOutlookAddressPostalCode.Enabled = enabled;
                cmbMapOutlookAddressState.Enabled = enabled;
                cmbMapOutlookAddressStreet.Enabled = enabled;
            }
        }

        /// <summary>
        /// One screen row: an Outlook combo and a CS combo, each with a caption label. Only a row
        /// built with showCaption shows its labels.
        /// </summary>
        private struct UiControlsMatch
        {
            private ComboBox _outlookCombo;
            private Label _outlookLabel;
            private ComboBox _csCombo;
            private Label _csLabel;
            private bool _showCaption;

            public ComboBox OutlookCombo { get => _outlookCombo; set => _outlookCombo = value; }

            public Label OutlookLabel { get => _outlookLabel; set => _outlookLabel = value; }

            public ComboBox CsCombo { get => _csCombo; set => _csCombo = value; }

            public Label CsLabel { get => _csLabel; set => _csLabel = value; }

            public void SetVisible(bool visible)
            {
                // Both combos follow visible. Labels show only when visible and the row has
                // captions.
                OutlookCombo.Visible = CsCombo.Visible = visible;
                OutlookLabel.Visible = CsLabel.Visible = visible && _showCaption;
            }

            /// <summary>
            /// Also overwrites both label texts with the shared resource captions each time a row
            /// is built.
            /// </summary>
            public UiControlsMatch(ComboBox outlookCombo, Label outlookLabel, ComboBox csCombo, Label csLabel, bool showCaption = false)
            {
                _outlookCombo = outlookCombo;
                _outlookLabel = outlookLabel;
                _csCombo = csCombo;
                _csLabel = csLabel;
                _showCaption = showCaption;

                _csLabel.Text = Resources.TelraLinField;
                _outlookLabel.Text = Resources.MicrosoftOutlookField;
            }
        }

        /// <summary>
        /// Item placed in field combos. ToString returns Label for lists that format items with
        /// ToString, and Name is the value SetValue reads.
        /// </summary>
        [Serializable]
        private struct UiFieldDescriptor : IFieldDescriptor
        {
            public string Name { get; set; }

            public string Label { get; set; }

            public FieldDataType FieldType { get; set; }

            public override string ToString() => Label;
        }

        /// <summary>
        /// A combo with the accessor that reads its value. Either part can be left unset, for
        /// example the Outlook half in non-reset binding or the proxy pairs built in
        /// EnsureUniqueMatchByProxy.
        /// </summary>
        private struct ComboWithAccessor
        {
            public ComboBox Combo { get; set; }

            public IValueAccessor<string> Accessor { get; set; }
        }

        /// <summary>
        /// One mapping row's two sides, read by CollectMatches to form a FieldMatch.
        /// </summary>
        private struct ComboAccessorPair
        {
            public ComboWithAccessor Outlook { get; set; }

            public ComboWithAccessor CS { get; set; }
        }

        /// <summary>
        /// Assigns Outlook properties and CRM fields to the queued key and data rows. It works on a
        /// clone of the Outlook property cache, so each assigned property leaves the pool for later
        /// rows. It collects the accessor pairs of the rows it binds.
        /// </summary>
        private class UiFieldsProcessor
        {
            readonly Queue<UiControlsMatch> _keyFields;
            readonly Queue<UiControlsMatch> _otherFields;
            readonly OrderedPropertiesCache _dataCache;
            readonly UiFieldDescriptor[] allOutlookFields;
            readonly UiFieldDescriptor[] allApiKeyFields;
            readonly UiFieldDescriptor[] allApiFields;
            private readonly bool _requireUniqueKey;

            /// <summary>
            /// All Outlook properties, including those already assigned, so every combo can list
            /// the full set.
            /// </summary>
            public IFieldDescriptor[] OutlookFields => allOutlookFields.Cast<IFieldDescriptor>().ToArray();

            /// <summary>
            /// CRM fields of the compatible types, skipping names excluded from sync. For example,
            /// File gives only File fields, while Text gives the text, lookup and picklist family.
            /// </summary>
            public IEnumerable<UiFieldDescriptor> GetApiFields(FieldDataType fieldDataType)
            {
                var compatibleTypes = Compatible(fieldDataType).ToArray();
                foreach (var f in allApiFields
                    .Where(f => !IsFieldNameExcludedFromSync(f.Name) && compatibleTypes.Contains(f.FieldType)))
                {
                    yield return f;
                }
            }

            /// <summary>
            /// Text, both lookup kinds and PickList accept each other. Any other type matches only
            /// itself.
            /// </summary>
            private static IEnumerable<FieldDataType> Compatible(FieldDataType source)
            {
                switch (source)
                {
                    case FieldDataType.Text:
                    case FieldDataType.LookupRelationship:
                    case FieldDataType.LookupMultiRelationships:
                    case FieldDataType.PickList:
                        yield return FieldDataType.Text;
                        yield return FieldDataType.LookupRelationship;
                        yield return FieldDataType.LookupMultiRelationships;
                        yield return FieldDataType.PickList;
                        break;
                    default:
                        yield return source;
                        break;
                }
            }

            /// <summary>
            /// When true, binding also sets the Outlook side of each row. When false, Outlook
            /// combos keep their selections.
            /// </summary>
            public bool ModeResetDefaults { get; set; }

            private static bool IsFieldNameExcludedFromSync(string fieldName) => Utils.IsFieldNameExcludedFromSync(fieldName);

            /// <summary>
            /// comboAccessorPairs collects one pair per bound row. matchedOutlookFields holds every
            /// Outlook property already assigned, shared by the key and data passes.
            /// </summary>
            readonly IList<ComboAccessorPair> comboAccessorPairs = new List<ComboAccessorPair>();
            readonly HashSet<string> matchedOutlookFields = new HashSet<string>();

            /// <summary>
            /// requireUniqueKey limits the key queue to the first row and builds a separate list of
            /// unique CRM fields for it.
            /// </summary>
            public UiFieldsProcessor(
                OrderedPropertiesCache dataCache,
                FieldDescriptor[] apiFields,
                bool requireUniqueKey,
                IEnumerable<UiControlsMatch> keyFields,
                IEnumerable<UiControlsMatch> otherFields)
            {
                var keys = Utils.Nz(keyFields);
                if (requireUniqueKey)
                {
                    keys = keys.Take(1);
                }

                _keyFields = new Queue<UiControlsMatch>(keys);
                _otherFields = new Queue<UiControlsMatch>(Utils.Nz(otherFields));
                // Removals during matching touch only the clone, so the shared cache stays
                // complete for other callers.
                _dataCache = dataCache.Clone();

                if (apiFields == null)
                {
                    apiFields = new FieldDescriptor[0];
                }

                // Built from the uncloned cache, so later removals do not shrink the Outlook
                // lists.
                allOutlookFields = dataCache.CachedProperties
                    .Select(p => new UiFieldDescriptor { Label = p.DisplayName, Name = p.Info.Name })
                    .ToArray();

                // Drops excluded and deleted fields and sorts by upper-cased Caption for a
                // case-insensitive order.
                var sortedApiFields = apiFields
                    .Where(f => !IsFieldNameExcludedFromSync(f.Name) && !f.IsDeleted)
                    .OrderBy(f => f.Caption?.ToUpperInvariant())
                    .ToArray();

                allApiFields = sortedApiFields
                    .Select(p => new UiFieldDescriptor { Label = p.Label, Name = p.Name, FieldType = p.DataType })
                    .ToArray();

                _requireUniqueKey = requireUniqueKey;
                if (requireUniqueKey)
                {
                    // Unique-key choices carry no FieldType, so they keep the default type value.
                    allApiKeyFields = sortedApiFields.Where(f => f.IsUnique)
                        .Select(p => new UiFieldDescriptor { Label = p.Label, Name = p.Name })
                        .ToArray();
                }
            }

            /// <summary>
            /// Shows the row, optionally binds its Outlook combo to fieldInOutlook, always rebinds
            /// its CS combo to fieldInTelraLin within apiFields, and records the pair.
            /// </summary>
            private void BindControlMatch(UiControlsMatch m, UiFieldDescriptor[] apiFields, string fieldInOutlook, string fieldInTelraLin)
            {
                m.SetVisible(true);

                var pair = new ComboAccessorPair();
                if (ModeResetDefaults)
                {
                    var outlook = m.OutlookCombo.SetValue(fieldInOutlook, allOutlookFields, d => d.Name);
                    pair.Outlook = new ComboWithAccessor
                    {
                        Combo = m.OutlookCombo,
                        Accessor = outlook
                    };
                }

                var cs = SetComboFieldBinding(m.CsCombo, fieldInTelraLin, apiFields, null);
                pair.CS = new ComboWithAccessor
                {
                    Combo = m.CsCombo,
                    Accessor = cs,
                };

                comboAccessorPairs.Add(pair);
            }

            /// <summary>
            /// Binds the combo to value within apiFields. A leading item with an empty Name stands
            /// for no mapping, and the caption label is passed through to SetValue.
            /// </summary>
            public IValueAccessor<string> SetComboFieldBinding(
                ComboBox combo,
                string value,
                IEnumerable<UiFieldDescriptor> apiFields,
                Label label) =>
                    combo.SetValue(value, apiFields, d => d.Name,
                        defaultItem: new UiFieldDescriptor
                        {
                            Label = Resources.SelectUiFieldMapping,
                            Name = "",
                        },
                        textLabel: label);

            public ComboAccessorPair[] GetCollectedComboAccessors()
            {
                return comboAccessorPairs.ToArray();
            }

            public void ClearCollectedComboAccessors()
            {
                comboAccessorPairs.Clear();
            }

            /// <summary>
            /// Uses the unique CRM fields when required, otherwise all fields. Defaults always fill
            /// key rows unless a unique key is required; then they fill only when no saved key
            /// matched. Default tiers: key-by-default properties first, then selected-by-default,
            /// then the rest.
            /// </summary>
            public void AddKeyMappings(FieldMatch[] fieldMatches)
            {
                AddMappings(
                    fieldMatches,
                    allApiKeyFields ?? allApiFields,
                    !_requireUniqueKey,
                    _keyFields,
                    new[]
                    {
                        RemoteDataFieldDefaultSelection.KeyByDefault,
                        RemoteDataFieldDefaultSelection.SelectedByDefault,
                        RemoteDataFieldDefaultSelection.None,
                    });
            }

            /// <summary>
            /// Defaults always fill the data rows, in two tiers: selected-by-default, then none.
            /// </summary>
            public void AddFieldMappings(FieldMatch[] fieldMatches)
            {
                AddMappings(
                    fieldMatches,
                    allApiFields,
                    true,
                    _otherFields,
                    new[]
                    {
                        RemoteDataFieldDefaultSelection.SelectedByDefault,
                        RemoteDataFieldDefaultSelection.None,
                    });

                // Rows still queued after every pass have no Outlook property left, so they are
                // hidden.
                while (_otherFields.Count > 0)
                {
                    _otherFields.Dequeue().SetVisible(false);
                }
            }

            /// <summary>
            /// Fills queued rows in three passes: saved matches, default tiers, then any unassigned
            /// property in cache order. For example, with 10 rows, 3 usable saved matches and 5
            /// selected-by-default properties, rows 1 to 3 take the saved matches and rows 4 to 8
            /// the defaults. Rows 9 and 10 come from the none tier.
            /// </summary>
            private void AddMappings(
                FieldMatch[] fieldMatches,
                UiFieldDescriptor[] apiFields,
                bool alwaysPopulateDefaults,
                Queue<UiControlsMatch> queue,
                RemoteDataFieldDefaultSelection[] defaultSelectionOptions)
            {
                bool matchedSomething = false;

                // Record previously saved field matches
                if (fieldMatches != null)
                {
                    foreach (var fieldMatch in fieldMatches)
                    {
                        var fieldInOutlook = fieldMatch.FieldInOutlook;
                        // A saved match counts only if its Outlook property is still in the clone.
                        // Unknown names, and duplicates whose first copy was already removed, are
                        // skipped.
                        if (!string.IsNullOrEmpty(fieldInOutlook) && _dataCache.RemoveByName(fieldInOutlook))
                        {
                            matchedOutlookFields.Add(fieldInOutlook);

                            var m = queue.Dequeue();
                            BindControlMatch(m, apiFields, fieldInOutlook, fieldMatch.FieldInTelraLin);
                            matchedSomething = true;

                            // Stops once every row is bound, so Dequeue is not called on an empty
                            // queue.
                            if (queue.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // The defaults pass runs when defaults are always wanted, or when no saved match
                // was bound.
                if (alwaysPopulateDefaults || !matchedSomething)
                {
                    // Populate default fields
                    if (queue.Count > 0)
                    {
                        foreach (var selectionOption in defaultSelectionOptions)
                        {
                            // Keeps the cache order within each default tier.
                            foreach (var p in _dataCache.CachedProperties
                                .Where(p => p.DataFieldAttribute.ByDefault == selectionOption))
                            {
                                var outlookPropName = p.Info.Name;
                                // Add returns false for a property already assigned, so no Outlook
                                // property fills two rows.
                                if (matchedOutlookFields.Add(outlookPropName))
                                {
                                    var m = queue.Dequeue();
                                    BindControlMatch(m, apiFields, outlookPropName, p.DataFieldAttribute.DefaultMatch);

                                    if (queue.Count == 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (queue.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // Fill the rest
                if (queue.Count > 0)
                {
                    // Fills leftover rows with the next unassigned properties in cache order,
                    // keeping each property's default CRM match.
                    foreach (var p in _dataCache.CachedProperties)
                    {
                        var outlookPropName = p.Info.Name;
                        if (matchedOutlookFields.Add(outlookPropName))
                        {
                            var m = queue.Dequeue();
                            BindControlMatch(m, apiFields, outlookPropName, p.DataFieldAttribute.DefaultMatch);

                            if (queue.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
