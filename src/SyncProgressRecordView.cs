/*
 * Shows one sync record as three caption/value pairs plus an error row with a copy button. The
 * content panel sets the captions once per view, sets the values and the error for each record,
 * then sizes the view from CalculateHeight.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin
{
	[ComVisible(false)]
	public class SyncProgressRecordView : UserControl
	{
		private int originalHeight;

		private bool hasError;
		private IContainer components;
		private TableLayoutPanel tableLayoutPanel;

		private Label fieldName1;

		private Label fieldName2;

		private Label fieldName3;

		private Panel panel1;

		private TextBox fieldValue2;

		private TextBox fieldValue3;

		private TextBox fieldValue1;

		private Label lblError;

		private TextBox txtError;

		private Button btnCopyError;

		private ToolTip toolTip;
		private IEnumerable<Label> FieldCaptions
		{
			get
			{
				yield return fieldName1;
				yield return fieldName2;
				yield return fieldName3;
			}
		}

		private IEnumerable<TextBox> FieldValues
		{
			get
			{
				yield return fieldValue1;
				yield return fieldValue2;
				yield return fieldValue3;
			}
		}

		public SyncProgressRecordView()
		{
			InitializeComponent();
			originalHeight = tableLayoutPanel.Height;
		}

		/// <summary>
		/// Fills the controls in order. Missing values become empty and extra values are ignored,
		/// so two values leave the third box blank.
		/// </summary>
		private static void SetText<T>(IEnumerable<T> controls, string[] values) where T : Control
		{
			int index = 0;
			foreach (T control in controls)
			{
				control.Text = ((index < values.Length) ? values[index] : string.Empty);
				index++;
			}
		}

		public void SetCaptions(params string[] fieldCaptions)
		{
			SetText(FieldCaptions, fieldCaptions);
		}

		public void SetValues(params string[] fieldValues)
		{
			SetText(FieldValues, fieldValues);
		}

		/// <summary>
		/// A null or empty error hides the whole error row and also makes CalculateHeight stop at
		/// the last field row.
		/// </summary>
		public void SetError(string errorText)
		{
			txtError.Text = errorText;
			hasError = !string.IsNullOrEmpty(errorText);
			lblError.Visible = hasError;
			txtError.Visible = hasError;
			btnCopyError.Visible = hasError;
			toolTip.SetToolTip(txtError, errorText);
		}

		/// <summary>
		/// Returns the bottom edge, relative to the inner table, of the last visible row: the third
		/// field row, or the error row when there is an error.
		/// </summary>
		public int CalculateHeight()
		{
			if (!hasError)
			{
				return System.Math.Max(fieldName3.Bottom, fieldValue3.Bottom);
			}
			return System.Math.Max(lblError.Bottom, txtError.Bottom);
		}

		private void tableLayoutPanel_Paint(object sender, PaintEventArgs e)
		{
		}

		private void btnCopyError_Click(object sender, System.EventArgs e)
		{
			Clipboard.SetText(txtError.Text);
			toolTip.Show("Text copied to clipboard", btnCopyError);
		}

		/// <summary>
		/// Shared Enter handler for all read-only boxes. It collapses the selection to the start so
		/// focusing a box does not highlight its text.
		/// </summary>
		private void fieldValue2_Enter(object sender, System.EventArgs e)
		{
			((TextBox)sender).Select(0, 0);
		}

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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TelraLin.OutlookPlugin.SyncProgressRecordView));
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.fieldName2 = new System.Windows.Forms.Label();
			this.fieldName3 = new System.Windows.Forms.Label();
			this.fieldName1 = new System.Windows.Forms.Label();
			this.fieldValue2 = new System.Windows.Forms.TextBox();
			this.fieldValue3 = new System.Windows.Forms.TextBox();
			this.fieldValue1 = new System.Windows.Forms.TextBox();
			this.lblError = new System.Windows.Forms.Label();
			this.txtError = new System.Windows.Forms.TextBox();
			this.btnCopyError = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.tableLayoutPanel.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			resources.ApplyResources(this.tableLayoutPanel, "tableLayoutPanel");
			this.tableLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
			this.tableLayoutPanel.Controls.Add(this.fieldName2, 0, 1);
			this.tableLayoutPanel.Controls.Add(this.fieldName3, 0, 2);
			this.tableLayoutPanel.Controls.Add(this.fieldName1, 0, 0);
			this.tableLayoutPanel.Controls.Add(this.fieldValue2, 2, 1);
			this.tableLayoutPanel.Controls.Add(this.fieldValue3, 2, 2);
			this.tableLayoutPanel.Controls.Add(this.fieldValue1, 2, 0);
			this.tableLayoutPanel.Controls.Add(this.lblError, 0, 3);
			this.tableLayoutPanel.Controls.Add(this.txtError, 2, 3);
			this.tableLayoutPanel.Controls.Add(this.btnCopyError, 1, 3);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.tableLayoutPanel_Paint);
			resources.ApplyResources(this.fieldName2, "fieldName2");
			this.fieldName2.ForeColor = System.Drawing.SystemColors.Highlight;
			this.fieldName2.Name = "fieldName2";
			resources.ApplyResources(this.fieldName3, "fieldName3");
			this.fieldName3.ForeColor = System.Drawing.SystemColors.Highlight;
			this.fieldName3.Name = "fieldName3";
			resources.ApplyResources(this.fieldName1, "fieldName1");
			this.fieldName1.ForeColor = System.Drawing.SystemColors.Highlight;
			this.fieldName1.Name = "fieldName1";
			this.fieldValue2.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.fieldValue2, "fieldValue2");
			this.fieldValue2.ForeColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.fieldValue2.Name = "fieldValue2";
			this.fieldValue2.ReadOnly = true;
			this.fieldValue2.Enter += new System.EventHandler(fieldValue2_Enter);
			this.fieldValue3.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.fieldValue3, "fieldValue3");
			this.fieldValue3.ForeColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.fieldValue3.Name = "fieldValue3";
			this.fieldValue3.ReadOnly = true;
			this.fieldValue3.Enter += new System.EventHandler(fieldValue2_Enter);
			this.fieldValue1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.fieldValue1, "fieldValue1");
			this.fieldValue1.ForeColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.fieldValue1.Name = "fieldValue1";
			this.fieldValue1.ReadOnly = true;
			this.fieldValue1.Enter += new System.EventHandler(fieldValue2_Enter);
			resources.ApplyResources(this.lblError, "lblError");
			this.lblError.ForeColor = System.Drawing.Color.Red;
			this.lblError.Name = "lblError";
			this.txtError.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.txtError, "txtError");
			this.txtError.ForeColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.txtError.Name = "txtError";
			this.txtError.ReadOnly = true;
			this.txtError.Enter += new System.EventHandler(fieldValue2_Enter);
			this.btnCopyError.BackgroundImage = global::TelraLin.OutlookPlugin.Properties.Resources.copy;
			resources.ApplyResources(this.btnCopyError, "btnCopyError");
			this.btnCopyError.FlatAppearance.BorderSize = 0;
			this.btnCopyError.Name = "btnCopyError";
			this.btnCopyError.UseVisualStyleBackColor = true;
			this.btnCopyError.Click += new System.EventHandler(btnCopyError_Click);
			this.panel1.BackColor = System.Drawing.SystemColors.Control;
			this.panel1.Controls.Add(this.tableLayoutPanel);
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.Name = "panel1";
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.panel1);
			this.Name = "SyncProgressRecordView";
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
