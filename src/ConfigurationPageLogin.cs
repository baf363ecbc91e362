/*
 * A WinForms settings page for signing in and out. The designer's email and password inputs are
 * hidden, and a status label and one toggle button are shown instead. The button click, or Enter,
 * raises LoginRequested asking to sign in (with the save-token choice) or to sign out. The click
 * never changes IsLoggedIn itself. Only an outside write to IsLoggedIn or UserId refreshes the
 * status text, the checkbox and the button caption.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin {
    [ComVisible(false)]
    class ConfigurationPageLogin : UserControl, IConfigurationPage {
        /// <summary>
        /// Key for the LoginRequested handlers in the inherited Events list. AttemptLogIn looks
        /// them up by this key.
        /// </summary>
        private static readonly object loginKey = new object();

        public event EventHandler<LoginRequestedEventArgs> LoginRequested {
            add{ Events.AddHandler(loginKey, value); }
            remove{ Events.RemoveHandler(loginKey, value); }
        }

        private bool isLoggedIn;
        internal bool IsLoggedIn {
            get => isLoggedIn;
            set {
                // Repeated writes of the same value do nothing. The save-token choice is locked
                // while signed in, because it only travels with a sign-in request.
                if( isLoggedIn != value ) {
                    isLoggedIn = value;
                    chkSaveToken.Enabled = !isLoggedIn;
                    UpdateStatusText();
                    EnableOk();
                }
            }
        }

        public void GoToLogin()
        {
            try
            {
                cmdLogIn.Focus();
            }
            catch
            {
                // ignore; focusing can fail if the page is closed again right after being opened
            }
        }

        internal bool SaveToken { 
            get => chkSaveToken.Checked;
            set => chkSaveToken.Checked = value; 
        }
        internal string UserId { 
            get => txtEmail.Text; 
            // txtEmail is hidden but still holds the address. The status text is rebuilt so the
            // signed-in message shows the new value.
            set{
                txtEmail.Text = value;
                UpdateStatusText();
            }
        }

        private readonly Label lblStatus;

        public ConfigurationPageLogin() {
            this.InitializeComponent();

            // AttemptLogIn never reads these inputs, so they are hidden and the email box is made
            // read-only.
            this.lblPassword.Visible = false;
            this.txtPassword.Visible = false;
            this.txtEmail.ReadOnly = true;
            this.txtEmail.Visible = false;
            this.label1.Visible = false;

            this.lblStatus = new Label{
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(24,12,12,8),
                Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Regular)
            };
            this.Controls.Add(this.lblStatus);
            // WinForms docks controls from the back of the z-order first, so this lets the label
            // take the top strip above the designer's table.
            this.lblStatus.SendToBack();

            // adjust text for resizing
            this.SizeChanged += (_,__) => this.FitStatusText();
            this.UpdateStatusText();

            this.EnableOk();
        }

        void FitStatusText() {
            // A height of 0 means no height limit, so the AutoSize label wraps at the width. A
            // 500-pixel client gives a 492 width; a 100-pixel client is raised to 160.
            var size = new System.Drawing.Size(Math.Max(160, this.ClientSize.Width - 8),0);
            if(this.lblStatus.MaximumSize != size) {
                this.lblStatus.MaximumSize = size;
            }
        }

        void UpdateStatusText() {
            this.FitStatusText();

            if(this.isLoggedIn) {
                // Null when the factory or storage is absent; then the host part is left empty. An
                // empty email is shown as "?".
                var host = ClassFactory.Instance?.PreferenceStorage?.ApiUrl;

                this.lblStatus.ForeColor = System.Drawing.SystemColors.ControlText;
                this.lblStatus.Text = string.Format(
                    provider: CultureInfo.CurrentCulture,
                    format: Resources.SignedInAs,
                    this.txtEmail.Text is var email && string.IsNullOrEmpty(email) ? "?" : email,
                    host is not null ? host.Host : ""
                );
            } else {
                this.lblStatus.ForeColor = System.Drawing.SystemColors.GrayText;
                this.lblStatus.Text = Resources.SignInExplanation;
            }
        }

        /// <summary>
        /// The page offers no revert action; the sign-in button doubles as its save button.
        /// </summary>
        public IButtonControl GetRevertButton() {
            return null;
        }

        public IButtonControl GetSaveButton() {
            return this.cmdLogIn;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Any failure leaves the designer's text in place, and the version label stays at its
            // designer visibility.
            try {
                this.lnkHelp.Text = Settings.Default.SupportEmailAddress;
                this.lblVersion.Text = Utils.GetPluginTextInfo();
                this.lblVersion.Visible = true;
            }
            catch {
                // ignore;
            }
        }

        void EnableOk() {
            this.cmdLogIn.Enabled = true;
            // Signed out, the button uses highlight colours to stand out. Signed in, it drops to
            // plain control colours.
            this.cmdLogIn.ForeColor = this.isLoggedIn ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.HighlightText;
            this.cmdLogIn.BackColor = this.isLoggedIn ? System.Drawing.SystemColors.ControlLight : System.Drawing.SystemColors.Highlight;
            this.cmdLogIn.Text = this.isLoggedIn ? Resources.SignOutButtonCaption : Resources.SignInButtonCaption;
        }

        void cmdLogIn_Click(object sender, EventArgs e) {
            AttemptLogIn();
        }

        void AttemptLogIn() {
            // Signed out, the request carries SaveToken and Logout stays false. Signed in, it
            // carries Logout=true and SaveToken stays false.
            LoginRequestedEventArgs evt = !this.isLoggedIn 
                ? new LoginRequestedEventArgs{ SaveToken=this.chkSaveToken.Checked } 
                : new LoginRequestedEventArgs{ Logout = true };

            // With no subscriber, the lookup is null and nothing happens. DynamicInvoke wraps any
            // handler exception in a TargetInvocationException.
            this.Events[loginKey]?.DynamicInvoke(this, evt);
        }

        private void ConfigurationPage_KeyPress(object sender, KeyPressEventArgs e) {
            // Wired to both the password box and the page. Marking the key handled stops the
            // default Enter processing after the request is raised.
            if( e.KeyChar == (char)Keys.Enter && this.cmdLogIn.Enabled ) {
                e.Handled = true;
                AttemptLogIn();
            }
        }

        void lnkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            // The shell launch runs off the UI thread. Any returned Process is disposed at once,
            // and errors go to the notification service instead of the UI.
            Task.Run( () => {
                try {
                    using( Process.Start( "mailto:" + Settings.Default.SupportEmailAddress ) ) {
                        // do nothing
                    }
                }
                catch( Exception exc ) {
                    ClassFactory.Instance.NotificationService.NotifyError( exc );
                }
            } );
        }

        protected override void Dispose( bool disposing ) {
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtEmail;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.CheckBox chkSaveToken;
        private System.Windows.Forms.Button cmdLogIn;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Label labelHelpLine1;
        private System.Windows.Forms.Label labelHelpLine2;
        private System.Windows.Forms.LinkLabel lnkHelp;

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationPageLogin));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.chkSaveToken = new System.Windows.Forms.CheckBox();
            this.cmdLogIn = new System.Windows.Forms.Button();
            this.lblVersion = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.labelHelpLine1 = new System.Windows.Forms.Label();
            this.labelHelpLine2 = new System.Windows.Forms.Label();
            this.lnkHelp = new System.Windows.Forms.LinkLabel();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.txtEmail, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblPassword, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.txtPassword, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.chkSaveToken, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.cmdLogIn, 1, 6);
            this.tableLayoutPanel1.Controls.Add(this.lblVersion, 1, 7);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 1, 8);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.tableLayoutPanel1.SetColumnSpan(this.label1, 2);
            this.label1.Name = "label1";
            // 
            // txtEmail
            // 
            resources.ApplyResources(this.txtEmail, "txtEmail");
            this.txtEmail.Name = "txtEmail";
            // 
            // lblPassword
            // 
            resources.ApplyResources(this.lblPassword, "lblPassword");
            this.tableLayoutPanel1.SetColumnSpan(this.lblPassword, 2);
            this.lblPassword.Name = "lblPassword";
            // 
            // txtPassword
            // 
            resources.ApplyResources(this.txtPassword, "txtPassword");
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ConfigurationPage_KeyPress);
            // 
            // chkSaveToken
            // 
            resources.ApplyResources(this.chkSaveToken, "chkSaveToken");
            this.chkSaveToken.Name = "chkSaveToken";
            this.chkSaveToken.UseVisualStyleBackColor = true;
            // 
            // cmdLogIn
            // 
            resources.ApplyResources(this.cmdLogIn, "cmdLogIn");
            this.cmdLogIn.BackColor = System.Drawing.SystemColors.Highlight;
            this.cmdLogIn.FlatAppearance.BorderSize = 0;
            this.cmdLogIn.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.cmdLogIn.Name = "cmdLogIn";
            this.cmdLogIn.UseVisualStyleBackColor = false;
            this.cmdLogIn.Click += new System.EventHandler(this.cmdLogIn_Click);
            // 
            // lblVersion
            // 
            resources.ApplyResources(this.lblVersion, "lblVersion");
            this.lblVersion.Name = "lblVersion";
            // 
            // flowLayoutPanel1
            // 
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Controls.Add(this.labelHelpLine1);
            this.flowLayoutPanel1.Controls.Add(this.labelHelpLine2);
            this.flowLayoutPanel1.Controls.Add(this.lnkHelp);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // labelHelpLine1
            // 
            resources.ApplyResources(this.labelHelpLine1, "labelHelpLine1");
            this.flowLayoutPanel1.SetFlowBreak(this.labelHelpLine1, true);
            this.labelHelpLine1.Name = "labelHelpLine1";
            // 
            // labelHelpLine2
            // 
            resources.ApplyResources(this.labelHelpLine2, "labelHelpLine2");
            this.labelHelpLine2.Name = "labelHelpLine2";
            // 
            // lnkHelp
            // 
            resources.ApplyResources(this.lnkHelp, "lnkHelp");
            this.lnkHelp.Name = "lnkHelp";
            this.lnkHelp.TabStop = true;
            this.lnkHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkHelp_LinkClicked);
            // 
            // ConfigurationPageLogin
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ConfigurationPageLogin";
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ConfigurationPage_KeyPress);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }
    }

    [Serializable]
    class LoginRequestedEventArgs : EventArgs {
        public bool SaveToken{ get; set; }
        public bool Logout{ get; set; }
    }
}
