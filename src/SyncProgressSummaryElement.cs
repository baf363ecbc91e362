using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin
{
    /// <summary>
    /// A group of status information for the synchronization process
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class SyncProgressSummaryElement : UserControl, ISummaryElement
    {
        #region Constants
        /// <summary>
        /// Default value for ModeFailed property
        /// </summary>
        private const bool ModeFailedDefault = false;

        /// <summary>
        /// Key for the handler list in the base Events collection.
        /// </summary>
        private static readonly object ViewRequestedKey = new object();
        #endregion

        #region Fields
        private bool modeFailed;

        /// <summary>
        /// Default value for DataCount property
        /// </summary>
        private const int DataCountDefault = 0;
        private int dataCount;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of the <see cref="SyncProgressSummaryElement"/>
        /// class
        /// </summary>
        public SyncProgressSummaryElement()
        {
            InitializeComponent();

            // initialize ModeFailed property
            ModeFailed = ModeFailedDefault;

            // initialize DataCount property
            DataCount = DataCountDefault;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets whether the status information is for failed or
        /// successful synchronization.
        /// </summary>
        [DefaultValue(ModeFailedDefault)]
        public bool ModeFailed
        {
            get
            {
                return modeFailed;
            }
            set
            {
                modeFailed = value;
                // Only the caption changes; the count label and button do not depend on the mode.
                lblSuccess.Text = value ? Resources.Failed : Resources.Succeeded;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Fires when the user clicks the view button
        /// </summary>
        public event EventHandler ViewRequested
        {
            add
            {
                Events.AddHandler(ViewRequestedKey, value);
            }
            remove
            {
                Events.RemoveHandler(ViewRequestedKey, value);
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Called when the view button is clicked
        /// </summary>
        /// <param name="sender"><see cref="Button"/> clicked</param>
        /// <param name="e">Event data</param>
        private void btnView_Click(object sender, EventArgs e)
        {
            // Invoked with this element as sender rather than the button, so handlers can tell
            // which element was clicked.
            this.Events[ViewRequestedKey]?.DynamicInvoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Gets or sets the count of data items handled
        /// </summary>
        [DefaultValue(DataCountDefault)]
        public int DataCount
        {
            get
            {
                return dataCount;
            }
            set
            {
                dataCount = value;
                // Invariant format keeps the count free of culture-specific digit grouping.
                lblData.Text = value.ToString("0", CultureInfo.InvariantCulture);
                // The view button works only when there is at least one item to show.
                btnView.Enabled = value > 0;
                btnView.BackColor = value > 0 ? System.Drawing.Color.Orange :
                    System.Drawing.SystemColors.ControlDarkDark;
            }
        }        // public int DataCount
    }
}
