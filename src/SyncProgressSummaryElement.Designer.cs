namespace TelraLin.OutlookPlugin
{
    partial class SyncProgressSummaryElement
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncProgressSummaryElement));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblSuccess = new System.Windows.Forms.Label();
            this.btnView = new System.Windows.Forms.Button();
            this.lblData = new TelraLin.OutlookPlugin.LabelWithCircle();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.tableLayoutPanel1.Controls.Add(this.lblSuccess, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnView, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblData, 0, 1);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // lblSuccess
            // 
            resources.ApplyResources(this.lblSuccess, "lblSuccess");
            this.tableLayoutPanel1.SetColumnSpan(this.lblSuccess, 2);
            this.lblSuccess.ForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.lblSuccess.Name = "lblSuccess";
            // 
            // btnView
            // 
            resources.ApplyResources(this.btnView, "btnView");
            this.btnView.BackColor = System.Drawing.SystemColors.ControlDark;
            this.btnView.FlatAppearance.BorderSize = 0;
            this.btnView.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.btnView.Name = "btnView";
            this.btnView.UseVisualStyleBackColor = false;
            this.btnView.Click += new System.EventHandler(this.btnView_Click);
            // 
            // lblData
            // 
            resources.ApplyResources(this.lblData, "lblData");
            this.lblData.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.lblData.Name = "lblData";
            // 
            // SyncProgressSummaryElement
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "SyncProgressSummaryElement";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label lblSuccess;
        private System.Windows.Forms.Button btnView;
        private LabelWithCircle lblData;
    }
}
