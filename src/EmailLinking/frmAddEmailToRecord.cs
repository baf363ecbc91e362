/*
 * A modal dialog lets the user pick records of several linkable types and add the given email,
 * with its ticked attachments, to all of them through EmailLinkService. When the form is shown it
 * loads the link targets in the background and fills the type combo. It then runs an automatic
 * match that pre-fills the chosen list. Typing, Enter or a type change runs a background search
 * whose rows carry checkboxes, and ticking a row adds or removes that record in _chosen and
 * lstChosen, which are kept in step. OK runs AddEmail in the background and stores Result. Each
 * background continuation runs on the UI thread and returns early if the form has been disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin.EmailLinking
{
    /// <summary>
    /// Excluded from COM type exposure, even if the assembly itself is COM-visible.
    /// </summary>
    [ComVisible(false)]
    internal sealed class frmAddEmailToRecord : Form
    {
        /// <summary>
        /// Trimmed search terms shorter than this clear the results instead of calling the service:
        /// "a" clears the list, while "ab" searches.
        /// </summary>
        private const int MinSearchLength = 2;

        private readonly EmailLinkService _service;
        private readonly EmailSnapshot _email;
        private readonly IDictionary<string, string> _labels;
        /// <summary>
        /// The records the email will be added to. lstChosen shows the same records, with each
        /// item's Tag holding the record. AddChosen uses SameRecord to keep duplicates out of both.
        /// </summary>
        private readonly List<LinkedRecord> _chosen = new List<LinkedRecord>();
        private readonly ComboBox cboType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly TextBox txtSearch = new TextBox { Dock = DockStyle.Fill };
        /// <summary>
        /// Its checkboxes, not its selection, add and remove chosen records. Its single headerless
        /// column is resized to the client width in BuildLayout.
        /// </summary>
        private readonly ListView lstResults = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            CheckBoxes = true,
            MultiSelect = false,
            Dock = DockStyle.Fill,
            HeaderStyle = ColumnHeaderStyle.None
        };
        /// <summary>
        /// Multi-select lets Delete or Remove drop several chosen records at once.
        /// </summary>
        private readonly ListView lstChosen = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = true,
            Dock = DockStyle.Fill,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        private readonly Button btnRemove = new Button { AutoSize = true, Enabled = false };
        /// <summary>
        /// Starts disabled. UpdateOkButton enables it only when nothing is busy and at least one
        /// record is chosen. MinimumSize keeps its width steady as the count in its text changes.
        /// </summary>
        private readonly Button btnOk = new Button { AutoSize = true, Enabled = false, MinimumSize = new Size(140, 0) };
        /// <summary>
        /// Together with CancelButton, Esc or a click closes the dialog with Cancel and leaves
        /// Result null.
        /// </summary>
        private readonly Button btnCancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel };
        private readonly Label lblStatus = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText };
        private readonly ProgressBar progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Size = new Size(90, 14),
            Anchor = AnchorStyles.Left,
            Visible = false
        };
        /// <summary>
        /// Its items are the EmailAttachment objects themselves. The Format handler builds their
        /// display text, and the ItemCheck handler writes ticks back to IsSelected.
        /// </summary>
        private readonly CheckedListBox lstAttachments = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            Height = 72,
            FormattingEnabled = true
        };
        /// <summary>
        /// Debounces typing. Each TextChanged restarts it, so a search runs only 350 ms after the
        /// last keystroke.
        /// </summary>
        private readonly Timer searchDelay = new Timer { Interval = 350 };
        /// <summary>
        /// True while code sets Checked on result rows, so that LstResults_ItemChecked does not
        /// treat those changes as user ticks.
        /// </summary>
        private bool updatingResults;
        /// <summary>
        /// Bumped on every RunSearch call. A continuation whose captured version is stale drops its
        /// results: if "ac" gets 3 and "acme" gets 4, a late reply for 3 is ignored.
        /// </summary>
        private int searchVersion;

        /// <summary>
        /// Null until AddEmail completes without fault. It is also set when the service reports
        /// errors, in which case the dialog stays open.
        /// </summary>
        public AddEmailResult Result { get; private set; }

        /// <summary>
        /// Used only by SetCueBanner to send EM_SETCUEBANNER, which sets an edit control's
        /// placeholder text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;

        public frmAddEmailToRecord(EmailLinkService service, EmailSnapshot email, IDictionary<string, string> objectLabels = null)
        {
            _service = service;
            _email = email;
            // A null label map becomes empty, so the lookups in LoadTargets need no null check.
            _labels = objectLabels ?? new Dictionary<string, string>();

            Text = Properties.Resources.AddEmailDialogTitle;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = SystemFonts.MessageBoxFont;
            SetInitialSize();
            CancelButton = btnCancel;
            KeyPreview = true;
            btnRemove.Text = Properties.Resources.AddEmailRemoveButton;
            btnCancel.Text = Properties.Resources.AddEmailCancelButton;

            // Width -2 sizes the column to its header. The Resize handler in BuildLayout then sets
            // the real width.
            lstResults.Columns.Add("", -2);
            lstChosen.Columns.Add(Properties.Resources.AddEmailColumnType, 150);
            lstChosen.Columns.Add(Properties.Resources.AddEmailColumnName, 220);
            lstChosen.Columns.Add(Properties.Resources.AddEmailColumnMatchedBy, 180);

            // Sets the initial OK text and disabled state before any record exists.
            UpdateOkButton();
            BuildLayout();

            // Text changes only restart the debounce timer and do not search directly.
            txtSearch.TextChanged += (s, e) => { searchDelay.Stop(); searchDelay.Start(); };
            txtSearch.KeyDown += TxtSearch_KeyDown;
            // Stopping first makes the timer fire once per pause rather than every 350 ms.
            searchDelay.Tick += (s, e) => { searchDelay.Stop(); RunSearch(); };
            // A type change searches at once with the current term, without the debounce.
            cboType.SelectedIndexChanged += (s, e) => RunSearch();
            lstResults.ItemChecked += LstResults_ItemChecked;
            lstResults.KeyDown += (s, e) =>
            {
                // Enter toggles the focused row's checkbox, which reaches the chosen list through
                // LstResults_ItemChecked.
                if (e.KeyCode == Keys.Return && lstResults.FocusedItem != null)
                {
                    lstResults.FocusedItem.Checked = !lstResults.FocusedItem.Checked;
                    e.Handled = true;
                }
            };
            // Remove needs a selection and is kept off while the progress bar shows that
            // background work is running.
            lstChosen.SelectedIndexChanged += (s, e) => btnRemove.Enabled = lstChosen.SelectedItems.Count > 0 && !progress.Visible;
            lstChosen.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete)
                {
                    RemoveSelectedChosen();
                    e.Handled = true;
                }
            };
            btnRemove.Click += (s, e) => RemoveSelectedChosen();
            btnOk.Click += (s, e) => RunAdd();
            // Loading waits for Shown, so the text box has a handle when LoadTargets sets its cue
            // banner.
            Shown += (s, e) => LoadTargets();
            FormClosed += (s, e) => searchDelay.Dispose();
        }

        /// <summary>
        /// Scales the design sizes by the screen DPI, with a factor of at least 1, and caps them at
        /// 95% of the working area of the screen under the cursor. At 144 DPI the factor is 1.5, so
        /// 760x820 becomes 1140x1230; on a 1040-pixel-high working area the height is capped at
        /// 988.
        /// </summary>
        private void SetInitialSize()
        {
            // Size the form from real screen DPI.
            float scale;
            // A Graphics for a zero window handle reads the desktop's DPI.
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                scale = Math.Max(1f, graphics.DpiY / 96f);

            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Func<int, int, Size> size = (width, height) => new Size(
                Math.Min((int)(width * scale), area.Width * 95 / 100),
                Math.Min((int)(height * scale), area.Height * 95 / 100));
            MinimumSize = size(560, 560);
            Size = size(760, 820);
        }

        private void BuildLayout()
        {
            // Five rows: search, results (45%), chosen (55%), attachments, and status with
            // buttons.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(12, 8, 12, 8)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // search row
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // attachments
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // status and buttons

            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 6)
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            searchRow.Controls.Add(new Label { Text = Properties.Resources.AddEmailTypeLabel, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            searchRow.Controls.Add(cboType, 1, 0);
            searchRow.Controls.Add(new Label { Text = Properties.Resources.AddEmailSearchLabel, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 0, 3, 0) }, 2, 0);
            searchRow.Controls.Add(txtSearch, 3, 0);
            root.Controls.Add(searchRow, 0, 0);

            root.Controls.Add(Titled(Properties.Resources.AddEmailResultsLabel, lstResults), 0, 1);
            var chosenPanel = Titled(Properties.Resources.AddEmailChosenLabel, lstChosen);
            var chosenToolbar = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(0)
            };
            chosenToolbar.Controls.Add(btnRemove);
            // Adds a third row to the titled chosen panel to hold the right-aligned Remove button
            // under the list.
            chosenPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            chosenPanel.Controls.Add(chosenToolbar, 0, 2);
            root.Controls.Add(chosenPanel, 0, 2);

            root.Controls.Add(BuildAttachments(), 0, 3);

            // status + progress (left) and the OK / Cancel buttons.
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0)
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.Controls.Add(progress, 0, 0);
            bottom.Controls.Add(lblStatus, 1, 0);
            bottom.Controls.Add(btnOk, 2, 0);
            bottom.Controls.Add(btnCancel, 3, 0);
            root.Controls.Add(bottom, 0, 4);
            lblStatus.MaximumSize = new Size(360, 0);

            // The header is added after root, so it docks to the top edge first and the
            // Fill-docked root takes the rest.
            Controls.Add(root);
            Controls.Add(BuildHeader());
            // Keeps the single results column at the client width less 4, with a floor of 100.
            lstResults.Resize += (s, e) => lstResults.Columns[0].Width = Math.Max(100, lstResults.ClientSize.Width - 4);
            lstChosen.Resize += (s, e) => FitChosenColumns();
        }

        private Control BuildHeader()
        {
            // Subject plus sender metadata. The subject is capped at two lines and ellipsised; both
            // labels are width-capped so a long subject or display name can never widen the form.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                BackColor = SystemColors.Window,
                Padding = new Padding(12, 10, 12, 10)
            };
            // A blank or whitespace subject shows the resource fallback text.
            var subject = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size + 2, FontStyle.Bold),
                Text = string.IsNullOrWhiteSpace(_email.Subject) ? Properties.Resources.AddEmailNoSubject : _email.Subject,
                AutoEllipsis = true
            };
            string meta = string.Format(CultureInfo.CurrentCulture, Properties.Resources.AddEmailFromLine, _email.From, _email.Date);
            // The attachment count is appended to the sender line only when there is at least one
            // attachment.
            if (_email.Attachments.Count > 0)
                meta += "  ·  " + string.Format(CultureInfo.CurrentCulture, Properties.Resources.AddEmailAttachmentCount, _email.Attachments.Count);
            var from = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Text = meta, Margin = new Padding(3, 2, 3, 0) };
            header.Controls.Add(subject, 0, 0);
            header.Controls.Add(from, 0, 1);
            // Recomputes the label caps from the client width. With a client width of 760 and 24
            // of padding, width is 728; with a 16-pixel font, the subject cap is 728x36. The caps
            // are assigned only when they change.
            EventHandler fit = (s, e) =>
            {
                int width = Math.Max(200, ClientSize.Width - header.Padding.Horizontal - 8);
                var cap = new Size(width, subject.Font.Height * 2 + 4);
                if (subject.MaximumSize != cap)
                {
                    subject.MaximumSize = cap;
                    from.MaximumSize = new Size(width, 0);
                }
            };
            ClientSizeChanged += fit;
            // Runs once now so the caps hold before the first layout.
            fit(this, EventArgs.Empty);

            var divider = new Label { Dock = DockStyle.Top, Height = 1, BackColor = SystemColors.ControlDark };
            // Both children dock to the top, and the later-added header takes the top edge, so the
            // divider line sits under it.
            return new Panel { Dock = DockStyle.Top, AutoSize = true, Controls = { divider, header } };
        }

        /// <summary>
        /// Builds a two-row panel with a bold caption above content that fills the remaining
        /// height. Callers may append further rows.
        /// </summary>
        private static TableLayoutPanel Titled(string title, Control content)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 2, 0, 4),
                RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100) },
                Controls =
                {
                    { new Label { Text = title, AutoSize = true, Font = new Font(content.Font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 3) }, 0, 0 },
                    { content, 0, 1 }
                }
            };
        }

        /// <summary>
        /// Splits the chosen list's width 28% / 40% / remainder, with the last column absorbing
        /// rounding. A client width of 504 gives 500, split 140 / 200 / 160. Widths of 200 or less
        /// leave the columns unchanged.
        /// </summary>
        private void FitChosenColumns()
        {
            int width = lstChosen.ClientSize.Width - 4;
            if (width > 200)
            {
                lstChosen.Columns[0].Width = width * 28 / 100;
                lstChosen.Columns[1].Width = width * 40 / 100;
                lstChosen.Columns[2].Width = width - lstChosen.Columns[0].Width - lstChosen.Columns[1].Width;
            }
        }

        private Control BuildAttachments()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 4)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // With no attachments only a gray notice is shown, and lstAttachments is not added to
            // the form.
            if (_email.Attachments.Count == 0)
            {
                panel.Controls.Add(new Label { Text = Properties.Resources.AddEmailNoAttachments, AutoSize = true, ForeColor = SystemColors.GrayText }, 0, 0);
                return panel;
            }
            panel.Controls.Add(new Label
            {
                Text = Properties.Resources.AddEmailAttachmentsLabel,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 4, 0, 3)
            }, 0, 0);
            // Appends the inline and too-large markers to each attachment's own text.
            lstAttachments.Format += (s, e) =>
            {
                var attachment = (EmailAttachment)e.ListItem;
                e.Value = attachment.ToString()
                    + (attachment.IsInline ? "  " + Properties.Resources.AddEmailAttachmentInline : "")
                    + (attachment.CanUpload ? "" : "  " + Properties.Resources.AddEmailAttachmentTooLarge);
            };
            // Each item's initial tick comes from the attachment's IsSelected.
            foreach (var attachment in _email.Attachments)
                lstAttachments.Items.Add(attachment, attachment.IsSelected);
            // Undocked and anchored, so the list stretches across but keeps its computed height.
            lstAttachments.Dock = DockStyle.None;
            lstAttachments.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            // Shows between 2 and 5 rows: 1 attachment still gets 2 rows, 8 get 5. With a font
            // height of 15 that is 5 * 18 + 8 = 98 pixels.
            lstAttachments.Height = Math.Min(5, Math.Max(2, _email.Attachments.Count)) * (Font.Height + 3) + 8;
            // Items that cannot be uploaded are forced to stay unticked. The final state is stored
            // on the attachment, and RunAdd passes every attachment carrying this value.
            lstAttachments.ItemCheck += (s, e) =>
            {
                var attachment = (EmailAttachment)lstAttachments.Items[e.Index];
                if (!attachment.CanUpload)
                    e.NewValue = CheckState.Unchecked;
                attachment.IsSelected = e.NewValue == CheckState.Checked;
            };
            panel.Controls.Add(lstAttachments, 0, 1);
            return panel;
        }

        /// <summary>
        /// Turns busy mode on or off for the controls. The search box is not touched here, which is
        /// why RunAdd disables it separately. UseWaitCursor is set before UpdateOkButton runs, so
        /// that method sees the new state.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            UseWaitCursor = busy;
            progress.Visible = busy;
            cboType.Enabled = !busy;
            lstAttachments.Enabled = lstChosen.Enabled = lstResults.Enabled = !busy;
            btnRemove.Enabled = !busy && lstChosen.SelectedItems.Count > 0;
            UpdateOkButton(busy);
            lblStatus.Text = status ?? "";
        }

        private void UpdateOkButton(bool busy = false)
        {
            // UseWaitCursor is SetBusy's state: a record chosen while busy leaves OK off.
            btnOk.Enabled = !busy && !UseWaitCursor && _chosen.Count > 0;
            btnOk.Text = _chosen.Count > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.AddEmailOkButtonCount, _chosen.Count)
                : Properties.Resources.AddEmailOkButton;
            // Enter triggers OK only while at least one record is chosen.
            AcceptButton = _chosen.Count > 0 ? btnOk : null;
        }

        /// <summary>
        /// Fetches link targets in the background. If the fetch faults or returns none, a warning
        /// is shown and the dialog is closed with Cancel. Otherwise the targets fill the combo, the
        /// search box gets its cue and focus, and FindMatches runs with the same list.
        /// </summary>
        private void LoadTargets()
        {
            SetBusy(true, Properties.Resources.AddEmailLoading);
            var task = Task.Run(() => _service.GetLinkTargets());
            task.ContinueWith(t =>
            {
                if (IsDisposed) return;
                if (t.IsFaulted)
                {
                    SetBusy(false, "");
                    ShowError(t.Exception);
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                if (t.Result.Count == 0)
                {
                    SetBusy(false, "");
                    ShowError(Properties.Resources.AddEmailNoTargets);
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                var targets = t.Result.ToList();
                foreach (var target in targets)
                    target.Label = _labels.TryGetValue(target.ObjectName, out string label) ? label : null;
                cboType.DataSource = targets;
                SetBusy(false, "");
                SetCueBanner(txtSearch, Properties.Resources.AddEmailSearchCue);
                txtSearch.Focus();
                FindMatches(targets);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Matches the email against every linkable type and adds what it finds to the chosen list.
        private void FindMatches(IList<LinkTarget> targets)
        {
            lblStatus.Text = Properties.Resources.AddEmailMatching;
            progress.Visible = true;
            // SetBusy(false) has already run, so the user can search during matching while only
            // the progress bar and status show work.
            var task = Task.Run(() => _service.FindMatches(_email, targets));
            task.ContinueWith(t =>
            {
                if (IsDisposed) return;
                progress.Visible = false;
                lblStatus.Text = "";
                // A matching failure is only logged, and the user can still search by hand.
                if (t.IsFaulted)
                {
                    LogError(t.Exception);
                    return;
                }
                // Count runs AddChosen on every match and counts only the new ones, so a record
                // matched twice counts once.
                int found = t.Result.Count(AddChosen);
                if (found > 0)
                    lblStatus.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.AddEmailAutoMatched, found);
                // Ticks any search rows that are now among the chosen records.
                RefreshResultChecks();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Records are the same when their type names match ignoring case and their Ids are equal,
        /// so "Account" and "account" with one Id count as one record.
        /// </summary>
        private static bool SameRecord(LinkedRecord a, LinkedRecord b)
        {
            return string.Equals(a.Target.ObjectName, b.Target.ObjectName, StringComparison.OrdinalIgnoreCase)
                && a.Id == b.Id;
        }

        private bool IsChosen(LinkedRecord record) => _chosen.Any(c => SameRecord(c, record));

        /// <summary>
        /// Returns false for a record already chosen, which keeps FindMatches' count to new
        /// additions.
        /// </summary>
        private bool AddChosen(LinkedRecord record)
        {
            if (IsChosen(record)) return false;
            _chosen.Add(record);
            var item = new ListViewItem(record.Target.ToString()) { Tag = record };
            item.SubItems.Add(record.ToString());
            item.SubItems.Add(record.MatchedBy ?? "");
            lstChosen.Items.Add(item);
            UpdateOkButton();
            return true;
        }

        /// <summary>
        /// Drops every copy of the record from the list and the view. The result checkboxes are
        /// left to the caller: RemoveSelectedChosen refreshes them, and an untick from the results
        /// list is already shown.
        /// </summary>
        private void RemoveChosen(LinkedRecord record)
        {
            _chosen.RemoveAll(c => SameRecord(c, record));
            foreach (var item in lstChosen.Items.Cast<ListViewItem>().Where(i => SameRecord((LinkedRecord)i.Tag, record)).ToList())
                lstChosen.Items.Remove(item);
            UpdateOkButton();
        }

        private void RemoveSelectedChosen()
        {
            // Copies the selection first, because removing items changes SelectedItems during the
            // loop.
            foreach (ListViewItem item in lstChosen.SelectedItems.Cast<ListViewItem>().ToList())
                RemoveChosen((LinkedRecord)item.Tag);
            // The removed items took the selection with them, so Remove turns off.
            btnRemove.Enabled = false;
            RefreshResultChecks();
        }

        /// <summary>
        /// Sets every result checkbox to match _chosen. The flag stops these changes from
        /// re-entering AddChosen or RemoveChosen, and finally clears it even if the loop throws.
        /// </summary>
        private void RefreshResultChecks()
        {
            updatingResults = true;
            try
            {
                foreach (ListViewItem item in lstResults.Items)
                    item.Checked = IsChosen((LinkedRecord)item.Tag);
            }
            finally
            {
                updatingResults = false;
            }
        }

        private void LstResults_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Checkbox changes made by code are ignored, and only user ticks change the chosen
            // list.
            if (updatingResults) return;
            var record = (LinkedRecord)e.Item.Tag;
            if (e.Item.Checked)
                AddChosen(record);
            else
                RemoveChosen(record);
        }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter cancels the pending debounce and searches at once. SuppressKeyPress keeps the
            // key from reaching the text box.
            if (e.KeyCode == Keys.Return)
            {
                searchDelay.Stop();
                RunSearch();
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down && lstResults.Items.Count > 0)
            {
                lstResults.Focus();
                lstResults.Items[0].Selected = lstResults.Items[0].Focused = true;
                e.Handled = true;
            }
        }

        private void RunSearch()
        {
            var target = cboType.SelectedItem as LinkTarget;
            string term = txtSearch.Text.Trim();
            // The version is bumped before the early return, so clearing the term also makes any
            // search still in flight stale.
            int version = ++searchVersion;
            if (target == null || term.Length < MinSearchLength)
            {
                lstResults.Items.Clear();
                progress.Visible = false;
                lblStatus.Text = "";
                return;
            }
            lblStatus.Text = Properties.Resources.AddEmailLoading;
            progress.Visible = true;
            var task = Task.Run(() => _service.Search(target, term));
            task.ContinueWith(t =>
            {
                // Drops results for a disposed form or a search that a newer call has overtaken.
                if (IsDisposed || version != searchVersion) return;
                progress.Visible = false;
                if (t.IsFaulted)
                {
                    lblStatus.Text = "";
                    ShowError(t.Exception);
                    return;
                }
                // Rows added already ticked would otherwise raise ItemChecked as though the user
                // had ticked them.
                updatingResults = true;
                try
                {
                    lstResults.BeginUpdate();
                    lstResults.Items.Clear();
                    foreach (var record in t.Result)
                        lstResults.Items.Add(new ListViewItem(record.ToString()) { Tag = record, Checked = IsChosen(record) });
                    lstResults.EndUpdate();
                }
                finally
                {
                    updatingResults = false;
                }
                // Shows a no-results notice for an empty reply and clears the status otherwise.
                lblStatus.Text = t.Result.Count == 0 ? Properties.Resources.AddEmailNoResults : "";
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RunAdd()
        {
            // Guards direct calls. OK itself is disabled while nothing is chosen.
            if (_chosen.Count == 0)
            {
                ShowError(Properties.Resources.AddEmailChooseOne);
                return;
            }
            SetBusy(true, Properties.Resources.AddEmailLoading);
            txtSearch.Enabled = false;
            // The lists are copied on the UI thread, so later changes to them do not reach the
            // background call.
            var records = _chosen.ToList();
            var attachments = _email.Attachments.ToList();
            var task = Task.Run(() => _service.AddEmail(_email, records, attachments));
            task.ContinueWith(t =>
            {
                if (IsDisposed) return;
                txtSearch.Enabled = true;
                if (t.IsFaulted)
                {
                    SetBusy(false, "");
                    ShowError(t.Exception);
                    return;
                }
                Result = t.Result;
                string summary = string.Format(CultureInfo.CurrentCulture, Properties.Resources.AddEmailDone, Result.Added, Result.AlreadyAdded, Result.AttachmentsAdded);
                // With errors the dialog stays open, showing the summary followed by each error
                // line, so the user can adjust the choice and retry or cancel.
                if (Result.Errors.Count > 0)
                {
                    SetBusy(false, "");
                    ShowError(summary + "\r\n\r\n" + Properties.Resources.AddEmailErrors + "\r\n" + string.Join("\r\n", Result.Errors));
                    return;
                }
                MessageBox.Show(this, summary, Properties.Resources.PluginCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Success shows the summary, then closes the dialog with OK for the caller to read
                // Result.
                DialogResult = DialogResult.OK;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Logs the failure, then shows the innermost exception's message.
        /// </summary>
        private void ShowError(AggregateException error)
        {
            LogError(error);
            ShowError(error.GetBaseException().Message);
        }

        private static void LogError(AggregateException error)
        {
            // Logs only when both the factory instance and its logger exist.
            try { ClassFactory.Instance?.Logger?.Log(error.GetBaseException()); }
            catch (Exception) { /* never mask the real error with a logging failure */ }
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, Properties.Resources.PluginCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static void SetCueBanner(TextBox box, string text)
        {
            // Does nothing until the text box has a window handle, because the message needs one.
            if (box.IsHandleCreated)
                SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, text);
        }
    }
}
