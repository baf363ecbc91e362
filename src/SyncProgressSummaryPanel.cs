/*
 * Shows the progress summary for a synchronization: a status line, an Outlook-to-CS section and a
 * CS-to-Outlook section each holding a success and a failure summary element, and a details label
 * added in code below them. SetStatistics hides and collapses the rows of any direction the
 * attempt did not run. When the attempt completed without error, it also fills the details label
 * with counts. SyncComplete, ErrorText, CurrentText and SetSyncStatus all write the state that
 * UpdateSyncStatus reads to rebuild the status line. The four internal properties hand out the
 * summary elements as ISummaryElement.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.SyncServices;
using TelraLin.OutlookPlugin.Properties;
using System.Collections.Generic;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// Panel that contains progress summary information during synchronization
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class SyncProgressSummaryPanel : UserControl
    {
        #region Fields
        private const bool SyncCompleteDefault = false;
        private bool syncComplete;

        /// <summary>
        /// Also used as the DefaultValue attribute argument for ErrorText and CurrentText, which
        /// needs a compile-time constant.
        /// </summary>
        private const string DEFAULT_EMPTY_TEXT = "";

        private string errorText = DEFAULT_EMPTY_TEXT;
        private string currentText = DEFAULT_EMPTY_TEXT;
        private readonly Label lblDetails;
        /// <summary>
        /// Copies of the designer row styles, taken on the first CollapseRows call. CollapseRows
        /// overwrites SizeType and Height in place, so these copies are the only way to restore a
        /// collapsed row.
        /// </summary>
        private RowStyle[] originalRowStyles;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of the <see cref="SyncProgressSummaryPanel"/>
        /// class
        /// </summary>
        public SyncProgressSummaryPanel()
        {
            InitializeComponent();
            // Direction captions come from Resources after InitializeComponent, replacing whatever
            // the resource file applied to these labels.
            lblCsToOl.Text = Resources.SyncDirectionCS2OL;
            lblOlToCS.Text = Resources.SyncDirectionOL2CS;

            // Created in code and hidden until SetStatistics has at least one line for it.
            lblDetails = new Label
            {
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(6, 12, 6, 6),
                Visible = false
            };
            // Row 7, spanning both columns, sits below rows 0–6, which the designer fills with the
            // status line and the two direction sections.
            tableLayoutPanel1.Controls.Add(lblDetails, 0, 7);
            tableLayoutPanel1.SetColumnSpan(lblDetails, 2);

            // Recomputes the wrap width on every resize so long detail lines stay inside the
            // panel.
            SizeChanged += (s, e) => FitDetails();

            // Goes through the property rather than the field so UpdateSyncStatus runs and the
            // status line shows the in-progress text from the start.
            SyncComplete = SyncCompleteDefault;
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Sets rows first..last to an absolute height of 0 when collapse is true, otherwise
        /// restores each row's saved SizeType and Height. Indexes past either the current or the
        /// saved row count are skipped. Example: CollapseRows(1, 3, true) zeroes rows 1, 2 and 3,
        /// which hold the Outlook-to-CS caption and its two elements.
        /// </summary>
        private void CollapseRows(int first, int last, bool collapse)
        {
            var rowStyles = tableLayoutPanel1.RowStyles;
            if (originalRowStyles == null)
            {
                // New RowStyle objects are built instead of keeping references, because the loop
                // below mutates the live styles and references would lose the original values. The
                // snapshot is taken once only.
                originalRowStyles = rowStyles.Cast<RowStyle>()
                    .Select(r => new RowStyle(r.SizeType, r.Height)).ToArray();
            }

            for (int i = first; i <= last && i < rowStyles.Count
                && i < originalRowStyles.Length; i++)
            {
                var originalStyle = originalRowStyles[i];
                rowStyles[i].SizeType = collapse ? SizeType.Absolute : originalStyle.SizeType;
                rowStyles[i].Height =  collapse ? 0 : originalStyle.Height;
            }
        }

        private void FitDetails()
        {
            // Wrap width is the client width minus 36, but never below 120. A height of 0 leaves
            // the height unlimited, so the AutoSize label grows downward. Example: a 400-wide
            // client gives 364; a 100-wide client gives max(120, 64) = 120.
            var s = new Size(Math.Max(120, this.ClientSize.Width - 36), 0);
            // Skips the assignment when the computed size is unchanged.
            if (lblDetails.MaximumSize != s)
            {
                lblDetails.MaximumSize = s;
            }
        }

        /// <summary>
        /// Sets the statistics info for the synchronization
        /// </summary>
        /// <param name="session">Information about the synchronization attempt</param>
        public void SetStatistics(SyncAttemptDataElement session)
        {
            // Each flag is true unless Direction names only the other way, so any other Direction
            // value enables both sections.
            var outlookToTelraLin = session.Direction != TelraLin.OutlookPlugin.SyncServices.SyncDirection.TelraLinToOutlook;
            var telraLinToOutlook = session.Direction != TelraLin.OutlookPlugin.SyncServices.SyncDirection.OutlookToTelraLin;

            // The chained assignment shows or hides a direction's caption and both of its elements
            // together.
            lblOlToCS.Visible = outlookToCsSuccess.Visible = outlookToCsFail.Visible = outlookToTelraLin;
            lblCsToOl.Visible = csToOutlookSuccess.Visible = csToOutlookFail.Visible = telraLinToOutlook;

            // Rows 1–3 hold the Outlook-to-CS controls and rows 4–6 the CS-to-Outlook controls.
            // Collapsing them keeps hidden controls from leaving a gap.
            CollapseRows(1, 3, !outlookToTelraLin);
            CollapseRows(4, 6, !telraLinToOutlook);

            // No details are shown for an attempt that is still running or that ended with an
            // error. Section visibility above has already been applied before this return.
            if (!session.Completed.HasValue || !String.IsNullOrEmpty(session.Error))
            {
                lblDetails.Visible = false;
                return;
            }

            var ci = CultureInfo.CurrentCulture;

            // The configured category name is inserted into both the skipped-category line and the
            // hint line.
            var category = Settings.Default.OutlookCategoryName;
            var details = new List<string>();

            // The examined count only appears when the Outlook-to-CS direction ran.
            if (outlookToTelraLin)
            {
                details.Add(string.Format(ci, Resources.SyncStatsExamined, session.Examined));
            }

            // The skip lines are added only for counts above zero.
            if (session.SkippedNoCategory > 0)
            {
                details.Add(string.Format(ci, Resources.SyncStatsSkippedCategory, session.SkippedNoCategory, category));
            }

            if (session.SkippedPrivate > 0)
            {
                details.Add(string.Format(ci, Resources.SyncStatsSkippedPrivate, session.SkippedPrivate));
            }

            // When nothing was sent, a blank separator line and the nothing-sent message are
            // added. If items were skipped for lacking the category, a hint naming it follows.
            if (session.Objects.Length == 0)
            {
                details.Add(string.Empty);
                details.Add(Resources.SyncStatsNothingSent);
                if (session.SkippedNoCategory > 0)
                {
                    details.Add(string.Format(ci, Resources.SyncStatsCategoryHint, category));
                }
            }

            // Updates the wrap width before the text is set, so the label lays out against the
            // current width.
            FitDetails();
            lblDetails.Text = string.Join(Environment.NewLine, details);
            // The label is hidden when no line was collected. Example: a CS-to-Outlook-only
            // attempt with no skips and at least one object yields zero lines, so the label stays
            // hidden.
            lblDetails.Visible = details.Count > 0;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the synchronization is complete
        /// </summary>
        [DefaultValue(SyncCompleteDefault)]
        public bool SyncComplete
        {
            get
            {
                return syncComplete;
            }
            set
            {
                syncComplete = value;
                UpdateSyncStatus();
            }
        }

        private void UpdateSyncStatus()
        {
            // Precedence is: not complete shows the in-progress text with elapsed time and
            // currentText, and errorText is ignored. Complete with a non-empty errorText is shown
            // in red. Otherwise the completed text is shown in green.
            if (!syncComplete)
            {
                lblSyncStatus.ForeColor = System.Drawing.Color.LightSeaGreen;
                lblSyncStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    Resources.SyncSummaryInProgress, TimeElapsed, currentText);
            }            
            else if (!string.IsNullOrEmpty(errorText))
            {
                lblSyncStatus.ForeColor = System.Drawing.Color.Red;
                lblSyncStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    Resources.SyncSummaryError, TimeElapsed, errorText);
            }
            else
            {
                lblSyncStatus.ForeColor = System.Drawing.Color.Green;
                lblSyncStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    Resources.SyncSummaryCompleted, TimeElapsed);
            }
        }

        /// <summary>
        /// Setting this alone does not refresh the label; the new value shows on the next
        /// UpdateSyncStatus call.
        /// </summary>
        internal TimeSpan TimeElapsed { get; set; }

        /// <summary>
        /// Writes the fields directly rather than through the properties, so the status line is
        /// rebuilt once instead of three times.
        /// </summary>
        public void SetSyncStatus(DateTime started, DateTime? complete, string currentMessage, string errorMessage)
        {
            syncComplete = complete.HasValue;
            errorText = errorMessage;
            currentText = currentMessage;

            // Elapsed time runs to the completion time, or to local DateTime.Now while running.
            // Example: started 10:00, complete null, now 10:03 gives 3 minutes in progress.
            TimeElapsed = (complete ?? DateTime.Now).Subtract(started);
            UpdateSyncStatus();
        }

        /// <summary>
        /// Gets or sets the error text
        /// </summary>
        [DefaultValue(DEFAULT_EMPTY_TEXT)]
        public string ErrorText
        {
            get
            {
                return errorText;
            }
            set
            {
                // Each setter refreshes the status line. The error only shows once syncComplete is
                // true.
                errorText = value;
                UpdateSyncStatus();
            }
        }

        /// <summary>
        /// Gets or sets the current process text
        /// </summary>
        [DefaultValue(DEFAULT_EMPTY_TEXT)]
        public string CurrentText
        {
            get
            {
                return currentText;
            }
            set
            {
                currentText = value;
                UpdateSyncStatus();
            }
        }

        /// <summary>
        /// Gets the data summary for the Olook to CS success
        /// </summary>
        internal ISummaryElement OutlookToCsSuccess
        {
            // Each of the four accessors returns the designer-created element itself, so changes
            // made through the interface appear directly in the panel.
            get
            {
                return outlookToCsSuccess;
            }
        }

        /// <summary>
        /// Gets the data summary for the Olook to CS failure.
        /// </summary>
        internal ISummaryElement OutlookToCsFailure
        {
            get
            {
                return outlookToCsFail;
            }
        }

        /// <summary>
        /// Gets the data summary for the CS to Outlook success.
        /// </summary>
        internal ISummaryElement CsToOutlookSuccess
        {
            get
            {
                return csToOutlookSuccess;
            }
        }

        /// <summary>
        /// Gets the data summary for the CS to Outlook failure.
        /// </summary>
        internal ISummaryElement CsToOutlookFailure
        {
            get
            {
                return csToOutlookFail;
            }
        }
        #endregion        
    }
}
