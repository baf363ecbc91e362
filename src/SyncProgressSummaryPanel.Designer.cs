namespace TelraLin.OutlookPlugin
{
    partial class SyncProgressSummaryPanel
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncProgressSummaryPanel));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblSyncStatus = new System.Windows.Forms.Label();
            this.lblOlToCS = new System.Windows.Forms.Label();
            this.lblCsToOl = new System.Windows.Forms.Label();
            this.outlookToCsFail = new TelraLin.OutlookPlugin.SyncProgressSummaryElement();
            this.outlookToCsSuccess = new TelraLin.OutlookPlugin.SyncProgressSummaryElement();
            this.csToOutlookSuccess = new TelraLin.OutlookPlugin.SyncProgressSummaryElement();
            this.csToOutlookFail = new TelraLin.OutlookPlugin.SyncProgressSummaryElement();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.lblSyncStatus, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblOlToCS, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblCsToOl, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.outlookToCsFail, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.outlookToCsSuccess, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.csToOutlookSuccess, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.csToOutlookFail, 1, 6);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // lblSyncStatus
            // 
            resources.ApplyResources(this.lblSyncStatus, "lblSyncStatus");
            this.tableLayoutPanel1.SetColumnSpan(this.lblSyncStatus, 2);
            this.lblSyncStatus.ForeColor = System.Drawing.Color.Green;
            this.lblSyncStatus.Name = "lblSyncStatus";
            // 
            // lblOlToCS
            // 
            resources.ApplyResources(this.lblOlToCS, "lblOlToCS");
            this.tableLayoutPanel1.SetColumnSpan(this.lblOlToCS, 2);
            this.lblOlToCS.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.lblOlToCS.Name = "lblOlToCS";
            // 
            // lblCsToOl
            // 
            resources.ApplyResources(this.lblCsToOl, "lblCsToOl");
            this.tableLayoutPanel1.SetColumnSpan(this.lblCsToOl, 2);
            this.lblCsToOl.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.lblCsToOl.Name = "lblCsToOl";
            // 
            // outlookToCsFail
            // 
            resources.ApplyResources(this.outlookToCsFail, "outlookToCsFail");
            this.outlookToCsFail.ModeFailed = true;
            this.outlookToCsFail.Name = "outlookToCsFail";
            // 
            // outlookToCsSuccess
            // 
            resources.ApplyResources(this.outlookToCsSuccess, "outlookToCsSuccess");
            this.outlookToCsSuccess.Name = "outlookToCsSuccess";
            // 
            // csToOutlookSuccess
            // 
            resources.ApplyResources(this.csToOutlookSuccess, "csToOutlookSuccess");
            this.csToOutlookSuccess.Name = "csToOutlookSuccess";
            // 
            // csToOutlookFail
            // 
            resources.ApplyResources(this.csToOutlookFail, "csToOutlookFail");
            this.csToOutlookFail.ModeFailed = true;
            this.csToOutlookFail.Name = "csToOutlookFail";
            // 
            // SyncProgressSummaryPanel
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "SyncProgressSummaryPanel";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label lblSyncStatus;
        private System.Windows.Forms.Label lblOlToCS;
        private System.Windows.Forms.Label lblCsToOl;
        private SyncProgressSummaryElement outlookToCsFail;
        private SyncProgressSummaryElement outlookToCsSuccess;
        private SyncProgressSummaryElement csToOutlookSuccess;
        private SyncProgressSummaryElement csToOutlookFail;
    }
}
