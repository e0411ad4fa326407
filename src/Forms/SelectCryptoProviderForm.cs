using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Asks which kind of key to make; the names are provider display names. ProviderType is set
    /// on OK, Error otherwise.
    /// </summary>
    public class SelectCryptoProviderForm : LocalizableForm
    {
        DateTime Deadline;

        private IContainer components;
        private GroupBox groupBox1;
        private Label lblPrompt;
        private ListBox lbProviders;
        private Button btnContinue;
        private Button btnCancel;
        private Timer timerDeadline;

        public CryptoProviderType ProviderType { get; private set; } = CryptoProviderType.Unknown;
        public string Error { get; set; }

        public SelectCryptoProviderForm(List<string> names, DateTime deadline)
        {
            InitializeComponent();
            Deadline = deadline;
            lbProviders.Items.AddRange(names.ToArray());
            SwitchLanguage();
        }

        private string LS(SelectCryptoProviderForm_loc.I id) => SelectCryptoProviderForm_loc.LS(id);

        public override void SwitchLanguage()
        {
            Text = LS(SelectCryptoProviderForm_loc.I.STR_WINDOW_TITLE);
            groupBox1.Text = LS(SelectCryptoProviderForm_loc.I.STR_BOX_TEXT);
            lblPrompt.Text = LS(SelectCryptoProviderForm_loc.I.STR_PROMPT);
            btnContinue.Text = LS(SelectCryptoProviderForm_loc.I.STR_BTN_CONTINUE);
            btnCancel.Text = LS(SelectCryptoProviderForm_loc.I.STR_BTN_CANCEL);
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            WindowsAPI.SetClassLong(Handle, WindowsAPI.GCL_HICON, UI.Icon);
            WindowsAPI.BringWindowToFront(Handle);
        }

        private void lbProviders_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnContinue.Enabled = lbProviders.SelectedItem != null;
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            Error = null;
            ProviderType = CryptoRegistry.ByName((string)lbProviders.SelectedItem);
        }

        private void timerDeadline_Tick(object sender, EventArgs e)
        {
            if (DateTime.Now >= Deadline)
            {
                timerDeadline.Enabled = false;
                Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing by any route but Continue, with no reason set yet, is a refusal.
            if (DialogResult != DialogResult.OK && Error == null)
                Error = Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.lbProviders = new System.Windows.Forms.ListBox();
            this.btnContinue = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.timerDeadline = new System.Windows.Forms.Timer(this.components);
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblPrompt);
            this.groupBox1.Controls.Add(this.lbProviders);
            this.groupBox1.Location = new System.Drawing.Point(20, 20);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(420, 170);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // lblPrompt
            // 
            this.lblPrompt.AutoSize = true;
            this.lblPrompt.Location = new System.Drawing.Point(16, 28);
            this.lblPrompt.Name = "lblPrompt";
            // 
            // lbProviders
            // 
            this.lbProviders.Location = new System.Drawing.Point(16, 56);
            this.lbProviders.Name = "lbProviders";
            this.lbProviders.Size = new System.Drawing.Size(388, 100);
            this.lbProviders.TabIndex = 1;
            this.lbProviders.SelectedIndexChanged += new System.EventHandler(this.lbProviders_SelectedIndexChanged);
            // 
            // btnContinue
            // 
            this.btnContinue.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnContinue.Enabled = false;
            this.btnContinue.Location = new System.Drawing.Point(80, 205);
            this.btnContinue.Name = "btnContinue";
            this.btnContinue.Size = new System.Drawing.Size(140, 36);
            this.btnContinue.TabIndex = 2;
            this.btnContinue.Click += new System.EventHandler(this.btnContinue_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(240, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(140, 36);
            this.btnCancel.TabIndex = 3;
            // 
            // timerDeadline
            // 
            this.timerDeadline.Enabled = true;
            this.timerDeadline.Interval = 500;
            this.timerDeadline.Tick += new System.EventHandler(this.timerDeadline_Tick);
            // 
            // SelectCryptoProviderForm
            // 
            this.AcceptButton = this.btnContinue;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(460, 260);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnContinue);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectCryptoProviderForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Form_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
