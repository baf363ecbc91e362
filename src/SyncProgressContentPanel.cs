/*
 * Hosts the progress view of one sync session. ShowProgressSummary must run first. The first
 * refresh builds a summary panel with four tiles, each tied to a success flag and a sync
 * direction. A one-second timer recounts the tiles until the summary reports the sync is complete.
 * Clicking a tile lazily builds a detail table that lists up to MaxRecordsToShow matching records,
 * reusing record views between clicks. The OK button returns from the details or closes the pane.
 * The report button writes every session object to a timestamped CSV on a background worker and
 * then opens it.
 */
#nullable enable
using TelraLin.OutlookPlugin.SyncServices;
using TelraLin.OutlookPlugin.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
	[ComVisible(true)]
	[ProgId("TelraLin_OutlookPlugin.SyncProgressContentPanel")]
	public class SyncProgressContentPanel : UserControl
	{
		private const char CsvQuote = '"';

		private static readonly string CsvQuoteString = new string(CsvQuote, 1);

		/// <summary>
		/// A quote inside a CSV value is written twice, so a"b is written as "a""b".
		/// </summary>
		private static readonly string CsvQuoteDouble = new string(CsvQuote, 2);

		/// <summary>
		/// Maps each summary tile to the success flag and direction it counts. It is filled once,
		/// when the summary panel is created, and read by both the count refresh and the tile click
		/// handler.
		/// </summary>
		private readonly Dictionary<ISummaryElement, Tuple<bool, SyncDirection>> summaryElements = new Dictionary<ISummaryElement, Tuple<bool, SyncDirection>>();

		private SyncProgressSummaryPanel? summaryPanel;

		private SyncAttemptDataElement? _syncSession;

		private Label? detailPaneMoreData;

		private TableLayoutPanel? detailPanel;

		/// <summary>
		/// True while the detail table is shown. It decides both the OK button caption and what
		/// clicking OK does.
		/// </summary>
		private bool detailPageSelected;
		private IContainer components;
		private Button cmdReport;

		private Button cmdOk;

		private TableLayoutPanel tableLayoutPanel2;

		private Panel pnlContent;

		private Timer timerRefresh;

		private BackgroundWorker bgOpenCsv;

		private float dpiFactor = 1f;

		public int MaxRecordsToShow { get; set; } = Settings.Default.SyncLogMaxRecordsInPanel;


		/// <summary>
		/// Pool of record views kept across tile clicks. Views beyond the current list are hidden,
		/// not removed.
		/// </summary>
		private readonly List<SyncProgressRecordView> records = new List<SyncProgressRecordView>();

		public SyncProgressContentPanel()
		{
			InitializeComponent();
			SetButtonCaption();
		}

		public void ShowProgressSummary(SyncAttemptDataElement syncSession)
		{
			if (syncSession == null)
			{
				throw new ArgumentNullException("syncSession");
			}
			_syncSession = syncSession;
			cmdOk.Enabled = true;
			UpdateDataAndTimerState();
		}

		/// <summary>
		/// Does nothing until a session is set. Otherwise it pushes status and statistics to the
		/// summary and recounts every tile.
		/// </summary>
		private void UpdateDataAndTimerState()
		{
			if (_syncSession == null)
			{
				return;
			}
			using (FormUtils.SuspendRedraw(pnlContent))
			{
				// The null check keeps tiles from being hooked twice, since a second
				// Dictionary.Add with the same tile would throw.
				if (summaryPanel == null)
				{
					summaryPanel = new SyncProgressSummaryPanel();
					summaryPanel.Dock = DockStyle.Fill;
					pnlContent!.Controls.Add(summaryPanel);
					HookSummaryElement(summaryPanel!.CsToOutlookFailure!, Tuple.Create<bool, SyncDirection>(false, SyncDirection.TelraLinToOutlook));
					HookSummaryElement(summaryPanel.CsToOutlookSuccess!, Tuple.Create<bool, SyncDirection>(true, SyncDirection.TelraLinToOutlook));
					HookSummaryElement(summaryPanel.OutlookToCsFailure!, Tuple.Create<bool, SyncDirection>(false, SyncDirection.OutlookToTelraLin));
					HookSummaryElement(summaryPanel.OutlookToCsSuccess!, Tuple.Create<bool, SyncDirection>(true, SyncDirection.OutlookToTelraLin));
				}
				summaryPanel.SetSyncStatus(_syncSession.Started, _syncSession.Completed, _syncSession.CurrentStage, _syncSession.Error);
				summaryPanel.SetStatistics(_syncSession);
				// Each tick calls back into this method, so the refresh loop ends as soon as the
				// summary reports completion.
				timerRefresh!.Enabled = !summaryPanel.SyncComplete;
				EnableReportButton();
				// Tuple keys compare by value, so they match the keys in summaryElements. For
				// example, three successful Outlook-to-TelraLin objects and one failed object in
				// the other direction give OutlookToCsSuccess 3, CsToOutlookFailure 1, and the
				// other two tiles 0.
				Dictionary<Tuple<bool, SyncDirection>, IGrouping<Tuple<bool, SyncDirection>, SyncElementObject>> elementsByStateAndDirection = _syncSession.Objects!.GroupBy((SyncElementObject v) => Tuple.Create(v.Success, v.SyncDirection)).ToDictionary((IGrouping<Tuple<bool, SyncDirection>, SyncElementObject> v) => v.Key);
				foreach (ISummaryElement tile in AllPanels)
				{
					Tuple<bool, SyncDirection> key = summaryElements[tile];
					tile.DataCount = elementsByStateAndDirection.ContainsKey(key) ? elementsByStateAndDirection[key]!.Count() : 0;
				}
			}
		}

		/// <summary>
		/// Enabled only when the session has at least one object and no export is running.
		/// </summary>
		private void EnableReportButton()
		{
			cmdReport!.Enabled = _syncSession != null && _syncSession.Objects!.Any() && !bgOpenCsv!.IsBusy;
		}

		/// <summary>
		/// Yields the same four tiles that were hooked, so every tile has a key. The summary panel
		/// must already exist.
		/// </summary>
		private IEnumerable<ISummaryElement> AllPanels
		{
			get
			{
				yield return summaryPanel!.CsToOutlookFailure!;
				yield return summaryPanel!.CsToOutlookSuccess!;
				yield return summaryPanel!.OutlookToCsFailure!;
				yield return summaryPanel!.OutlookToCsSuccess!;
			}
		}

		private void HookSummaryElement(ISummaryElement control, Tuple<bool, SyncDirection> key)
		{
			summaryElements.Add(control, key);
			control.ViewRequested += SummaryDetail_ViewRequested;
		}

		/// <summary>
		/// Refills pooled views first and creates new ones past the pool's end. With 5 pooled views
		/// and 3 elements, 3 are refilled and 2 are hidden. With 3 pooled views and 5 elements, 2
		/// new views are created.
		/// </summary>
		private void UpdateRecordControls(SyncElementObject[] allElements, bool hasMoreElements)
		{
			int index = 0;
			using (Graphics.FromHwnd(base.Handle))
			{
			}
			while (index < allElements.Length)
			{
				if (index < records.Count)
				{
					SetFieldValues(records[index], allElements[index]);
					index++;
					continue;
				}
				SyncProgressRecordView recordView = new SyncProgressRecordView();
				CreateSyncProgressRecordControl(recordView);
				SetFieldValues(recordView, allElements[index]);
				// index is already incremented here, so the first element lands in row 1. Row 0
				// holds the "more data" label.
				index++;
				detailPanel!.RowStyles.Add(new RowStyle
				{
					SizeType = SizeType.AutoSize,
					Height = 0f
				});
				detailPanel!.Controls.Add(recordView, 0, index);
			}
			for (; index < records.Count; index++)
			{
				records[index].Visible = false;
			}
			// The text is formatted with the cap and the total object count of the whole session.
			if (hasMoreElements)
			{
				detailPaneMoreData!.Text = string.Format(CultureInfo.CurrentCulture, Resources.ShowingFirstElements, MaxRecordsToShow, _syncSession!.Objects!.Length);
				detailPaneMoreData!.Visible = true;
			}
			else
			{
				detailPaneMoreData!.Visible = false;
				detailPaneMoreData!.Text = "";
			}
		}

		/// <summary>
		/// Captions must stay in the same order as GetFieldValues so CSV columns line up. A full
		/// row adds Succeeded and Direction in front and Error at the end. Folder types other than
		/// contacts and calendar yield only those full columns.
		/// </summary>
		private IEnumerable<string> GetFieldCaptions(bool includeFull)
		{
			if (includeFull)
			{
				yield return Resources.Succeeded;
				yield return Resources.Direction;
			}
			switch (_syncSession!.ItemsType)
			{
			case FolderType.Contacts:
				yield return Resources.FieldName_FullName;
				yield return Resources.FieldName_Email;
				yield return Resources.FieldName_Company;
				break;
			case FolderType.Calendar:
				yield return Resources.FieldName_Subject;
				yield return Resources.FieldName_Start;
				yield return Resources.FieldName_End;
				break;
			}
			if (includeFull)
			{
				yield return Resources.Error;
			}
		}

		private static string FormatAsDeleted(SyncElementObject data, string value)
		{
			if (data.IsDeleted)
			{
				return Resources.DeletedPrefix + value;
			}
			return value;
		}

		/// <summary>
		/// Casts Data by the session's ItemsType, so each object's Data must be the matching
		/// contact or event type.
		/// </summary>
		private IEnumerable<string> GetFieldValues(SyncElementObject data, bool includeFull)
		{
			if (includeFull)
			{
				yield return data.Success ? Resources.FieldValueTrue : Resources.FieldValueFalse;
				yield return (data.SyncDirection == SyncDirection.TelraLinToOutlook) ? Resources.SyncDirectionCS2OL : Resources.SyncDirectionOL2CS;
			}
			switch (_syncSession!.ItemsType)
			{
			case FolderType.Contacts:
			{
				SyncServices.ContactData contactData = (SyncServices.ContactData)data.Data!;
				string? fullName = contactData.FullName;
				// string.Join treats a null element as empty. For example, FirstName "Ann" with a
				// null LastName joins to "Ann " and trims to "Ann".
				if (string.IsNullOrEmpty(fullName))
				{
					fullName = string.Join(" ", new[] { contactData.FirstName, contactData.LastName })?.Trim();
				}
				yield return FormatAsDeleted(data, fullName!);
				yield return contactData.Email1Address;
				yield return contactData.CompanyName ?? contactData.CompanyId;
				break;
			}
			case FolderType.Calendar:
			{
				EventData eventData = (EventData)data.Data!;
				yield return FormatAsDeleted(data, eventData.Subject);
				// "g" is the culture's short date plus short time.
				yield return eventData.StartDate.ToString("g", CultureInfo.CurrentCulture);
				yield return eventData.EndDate.ToString("g", CultureInfo.CurrentCulture);
				break;
			}
			}
			if (includeFull)
			{
				yield return data.ErrorDescription;
			}
		}

		/// <summary>
		/// The height comes from the view's own CalculateHeight scaled by dpiFactor, and the width
		/// follows the detail table. Visible is set because a pooled view may have been hidden
		/// earlier.
		/// </summary>
		private void SetFieldValues(SyncProgressRecordView control, SyncElementObject data)
		{
			control.SuspendLayout();
			if (data.Data != null)
			{
				control.SetValues(GetFieldValues(data, false).ToArray());
			}
			control.SetError(data.ErrorDescription);
			control.Size = new Size(detailPanel!.Width, (int)(control.CalculateHeight() * dpiFactor));
			control.Visible = true;
			control.ResumeLayout(performLayout: true);
		}

		/// <summary>
		/// Captions are set only here, once per view, using the session's ItemsType at creation
		/// time. Adding the view to records lets later clicks reuse it.
		/// </summary>
		private void CreateSyncProgressRecordControl(SyncProgressRecordView control)
		{
			Size size = control.Size;
			control.AutoSize = false;
			control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			control.SetCaptions(GetFieldCaptions(includeFull: false).ToArray());
			records.Add(control);
			size.Width = detailPanel!.Width;
			control.Size = size;
		}

		/// <summary>
		/// Taking one element past the cap detects overflow without counting the whole list. With a
		/// cap of 50 and 51 matches, 50 are shown and Take(51) counts 51, so the more-data label
		/// appears.
		/// </summary>
		private void SummaryDetail_ViewRequested(object? sender, EventArgs e)
		{
			Tuple<bool, SyncDirection> compareKey = summaryElements[(ISummaryElement)sender!];
			IEnumerable<SyncElementObject> filteredSyncElements = _syncSession!.Objects!.Where((SyncElementObject v) => v.Success == compareKey.Item1 && v.SyncDirection == compareKey.Item2);
			SyncElementObject[] allElements = filteredSyncElements.Take(MaxRecordsToShow).ToArray();
			bool hasMoreElements = filteredSyncElements.Take(MaxRecordsToShow + 1).Count() > MaxRecordsToShow;
			using (FormUtils.SuspendRedraw(this))
			{
				// Built on first use with one 100% column and the more-data label in row 0, then
				// filled before it is attached to pnlContent.
				if (detailPanel == null)
				{
					detailPanel = new TableLayoutPanel();
					using (FormUtils.SuspendRedraw(detailPanel))
					{
						detailPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
						detailPanel.Size = new Size(pnlContent!.Width - 20, 50);
						detailPanel.AutoSize = true;
						detailPanel.AutoSizeMode = AutoSizeMode.GrowOnly;
						detailPanel.ColumnStyles.Clear();
						detailPanel.ColumnStyles.Add(new ColumnStyle
						{
							SizeType = SizeType.Percent,
							Width = 100f
						});
						detailPanel.RowStyles.Clear();
						detailPanel.RowStyles.Add(new RowStyle
						{
							SizeType = SizeType.AutoSize,
							Height = 100f
						});
						detailPaneMoreData = new Label();
						detailPaneMoreData.Visible = false;
						detailPaneMoreData.AutoSize = true;
						detailPanel.Controls.Add(detailPaneMoreData, 0, 0);
						UpdateRecordControls(allElements, hasMoreElements);
						pnlContent!.Controls.Add(detailPanel);
					}
				}
				else
				{
					using (FormUtils.SuspendRedraw(detailPanel))
					{
						UpdateRecordControls(allElements, hasMoreElements);
					}
				}
				ShowDetails(showOn: true);
			}
		}

		private void SetButtonCaption()
		{
			cmdOk.Text = (detailPageSelected ? Resources.ButtonLabelBack : Resources.ButtonLabelOk);
		}

		/// <summary>
		/// Needs both the detail and summary panels to exist. The report button is hidden while
		/// details are shown.
		/// </summary>
		private void ShowDetails(bool showOn)
		{
			detailPageSelected = showOn;
			cmdReport.Visible = !showOn;
			detailPanel!.Visible = showOn;
			summaryPanel!.Visible = !showOn;
			SetButtonCaption();
		}

		/// <summary>
		/// From the details it goes back to the summary. From the summary it closes the pane for
		/// the session's item type.
		/// </summary>
		private void cmdOk_Click(object sender, EventArgs e)
		{
			if (detailPageSelected)
			{
				using (FormUtils.SuspendRedraw(this))
				{
					ShowDetails(showOn: false);
				}
			}
			else
			{
				AddinModule.CurrentInstance?.ClosePane(_syncSession!.ItemsType);
			}
		}

		private void timerRefresh_Tick(object sender, EventArgs e)
		{
			UpdateDataAndTimerState();
		}

		/// <summary>
		/// The IsBusy guard matters because BackgroundWorker.RunWorkerAsync throws when the worker
		/// is already running.
		/// </summary>
		private void cmdReport_Click(object sender, EventArgs e)
		{
			if (!bgOpenCsv!.IsBusy)
			{
				cmdReport!.Enabled = false;
				bgOpenCsv.RunWorkerAsync();
			}
		}

		/// <summary>
		/// The IsDisposed check skips touching the button if the panel closed during the export.
		/// Exceptions thrown in DoWork arrive here as e.Error and go to the notification service.
		/// </summary>
		private void bgOpenCsv_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (!IsDisposed)
			{
				EnableReportButton();
			}
			if (e.Error != null)
			{
				ClassFactory.Instance!.NotificationService?.NotifyError(this, e.Error);
			}
		}

		/// <summary>
		/// Runs on a worker thread. The file name is zero-padded year-month-day, a space, then
		/// hours, minutes and seconds with no separators. The file is written as UTF-8 with a byte
		/// order mark. The shell open runs only after both using blocks have closed the stream.
		/// </summary>
		private void bgOpenCsv_DoWork(object sender, DoWorkEventArgs e)
		{
			DateTime now = DateTime.Now;
			string fileName = $"{now.Year:0000}-{now.Month:00}-{now.Day:00} {now.Hour:00}{now.Minute:00}{now.Second:00}.csv";
			IFileOperation fileOperation = ClassFactory.Instance!.FileSystemHelper!.CreateExport(fileName);
			using (Stream output = fileOperation.Create())
			{
				using (StreamWriter streamWriter = new StreamWriter(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
				{
					WriteCsvLine(streamWriter, GetFieldCaptions(includeFull: true));
					foreach (SyncElementObject element in _syncSession!.Objects!)
					{
						WriteCsvLine(streamWriter, GetFieldValues(element, includeFull: true));
					}
					streamWriter.Flush();
				}
			}
			// Opens the file with its associated program.
			Utils.OpenWithShell(fileOperation.GetFilePath());
		}

		/// <summary>
		/// Separates fields with commas. A null, empty or whitespace-only value becomes an empty
		/// unquoted field. For example, a, null and x"y are written as "a",,"x""y".
		/// </summary>
		private static void WriteCsvLine(StreamWriter writer, IEnumerable<string?> data)
		{
			bool writeSeparator = false;
			foreach (string? datum in data)
			{
				if (writeSeparator)
				{
					writer.Write(',');
				}
				if (!string.IsNullOrWhiteSpace(datum))
				{
					writer.Write(CsvQuote);
					writer.Write(datum!.Replace(CsvQuoteString, CsvQuoteDouble));
					writer.Write(CsvQuote);
				}
				writeSeparator = true;
			}
			writer.WriteLine();
		}

		/// <summary>
		/// components owns the refresh timer, so disposing it stops the ticks.
		/// </summary>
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TelraLin.OutlookPlugin.SyncProgressContentPanel));
			this.cmdOk = new System.Windows.Forms.Button();
			this.cmdReport = new System.Windows.Forms.Button();
			this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
			this.pnlContent = new System.Windows.Forms.Panel();
			this.timerRefresh = new System.Windows.Forms.Timer(this.components);
			this.bgOpenCsv = new System.ComponentModel.BackgroundWorker();
			this.tableLayoutPanel2.SuspendLayout();
			this.SuspendLayout();
			resources.ApplyResources(this.cmdOk, "cmdOk");
			this.cmdOk.BackColor = System.Drawing.SystemColors.Highlight;
			this.cmdOk.FlatAppearance.BorderSize = 0;
			this.cmdOk.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.cmdOk.Name = "cmdOk";
			this.cmdOk.UseVisualStyleBackColor = false;
			this.cmdOk.Click += new System.EventHandler(this.cmdOk_Click);
			resources.ApplyResources(this.cmdReport, "cmdReport");
			this.cmdReport.BackColor = System.Drawing.Color.Green;
			this.cmdReport.FlatAppearance.BorderSize = 0;
			this.cmdReport.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.cmdReport.Name = "cmdReport";
			this.cmdReport.UseVisualStyleBackColor = false;
			this.cmdReport.Click += new System.EventHandler(this.cmdReport_Click);
			resources.ApplyResources(this.tableLayoutPanel2, "tableLayoutPanel2");
			this.tableLayoutPanel2.Controls.Add(this.cmdReport, 0, 0);
			this.tableLayoutPanel2.Controls.Add(this.cmdOk, 1, 0);
			this.tableLayoutPanel2.Name = "tableLayoutPanel2";
			resources.ApplyResources(this.pnlContent, "pnlContent");
			this.pnlContent.Name = "pnlContent";
			this.timerRefresh.Interval = 1000;
			this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
			this.bgOpenCsv.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgOpenCsv_DoWork);
			this.bgOpenCsv.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgOpenCsv_RunWorkerCompleted);
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.pnlContent);
			this.Controls.Add(this.tableLayoutPanel2);
			this.Name = "SyncProgressContentPanel";
			this.tableLayoutPanel2.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
