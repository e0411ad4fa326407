/*
 * Asks whether to change a weak or trivial password (Yes) or keep it (No), and closes with a
 * timeout error once the given deadline passes. The constructor stores the flags and fills the
 * texts through SwitchLanguage, which also decides whether Keep is enabled. The countdown starts
 * only when the form is shown. On closing, a Cancel result without a message becomes a refusal
 * error. Keeping a trivial password with the don't-ask box ticked writes a suppression time one
 * day ahead under the current user's registry key.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    public class WeakPasswordForm : LocalizableForm
    {
        /// <summary>
        /// Selects the trivial-password text, shows the don't-ask box and makes Keep depend on it.
        /// </summary>
        bool trivial;
        /// <summary>
        /// When set, Keep starts disabled for a weak, non-trivial password.
        /// </summary>
        bool changing;
        DateTime Deadline;

        private IContainer components;
        private PictureBox pictureBox1;
        private Label lblWarningText;
        private Button btnKeep;
        private Button btnChange;
        private Timer timerDeadline;
        private CheckBox cbDontAsk;

        public string Error { get; set; }

        public WeakPasswordForm(bool passwordIsTrivial, DateTime deadline, bool changingPassword = false)
        {
            InitializeComponent();

            trivial = passwordIsTrivial;
            changing = changingPassword;
            Deadline = deadline;
            // The box starts unchecked, so for a trivial password Keep starts disabled until the
            // box is ticked.
            if (trivial)
            {
                cbDontAsk.Visible = true;
                cbDontAsk.Checked = false;
            }

            SwitchLanguage();
        }

        private void WeakPasswordForm_Shown(object sender, EventArgs e)
        {
            WindowsAPI.SetClassLong(Handle, WindowsAPI.GCL_HICON, UI.Icon);
            WindowsAPI.BringWindowToFront(Handle);
            timerDeadline.Enabled = true;
        }

        private string LS(WeakPasswordForm_loc.I id) => WeakPasswordForm_loc.LS(id);

        public override void SwitchLanguage()
        {
            this.Text = LS(WeakPasswordForm_loc.I.STR_WINDOW_TITLE);
            lblWarningText.Text = LS(trivial ? WeakPasswordForm_loc.I.STR_PASSWORD_IS_TRIVIAL : WeakPasswordForm_loc.I.STR_PASSWORD_IS_WEAK);
            btnChange.Text = LS(WeakPasswordForm_loc.I.STR_BTN_CHANGE);
            btnKeep.Text = LS(WeakPasswordForm_loc.I.STR_BTN_KEEP);
            // Keep is enabled for a weak password outside a password change, and for a trivial one
            // only while the box is ticked.
            btnKeep.Enabled = ((!trivial && !changing) || (trivial && cbDontAsk.Checked));
            if (cbDontAsk.Visible)
                cbDontAsk.Text = LS(WeakPasswordForm_loc.I.STR_DONT_ASK);
        }

        /// <summary>
        /// Works like the preview countdown but on the Keep button: it shows whole seconds in the
        /// last 10, then sets a timeout error and a Cancel result.
        /// </summary>
        private void timerDeadline_Tick(object sender, EventArgs e)
        {
            var ts = Deadline - DateTime.Now;
            var seconds = ts.TotalSeconds;
            if (seconds <= 0)
            {
                btnKeep.Text = LS(WeakPasswordForm_loc.I.STR_BTN_KEEP);
                timerDeadline.Enabled = false;
                Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
            else if (seconds < 10)
            {
                btnKeep.Text = string.Format("{0} ({1})", LS(WeakPasswordForm_loc.I.STR_BTN_KEEP), (int)seconds);
            }
        }

        private void WeakPasswordForm_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void WeakPasswordForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A Cancel result that did not come from the timer, such as the title-bar close
            // button, gets the refusal message. A timeout message is already set and is kept.
            if (DialogResult == System.Windows.Forms.DialogResult.Cancel && Error == null)
                Error = Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT);

            if (trivial && cbDontAsk.Checked && DialogResult == System.Windows.Forms.DialogResult.No)
            {
                // The registry view follows the operating system's bitness, so a 32-bit process on
                // a 64-bit system writes to the same place as a 64-bit one. The stored value is
                // the UTC time one day ahead, in DateTime.ToBinary form.
                using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey k = r.CreateSubKey(Shared.RegKeyPath))
                    {
                        k?.SetValue(Shared.RegWeakPwdFormDisabledUntil, DateTime.UtcNow.AddDays(1).ToBinary());
                    }
                }
            }
            // Сбрасывать таймер приходится здесь, в FormClosed всё работает с задержкой
            timerDeadline.Enabled = false;
        }

        private void cbDontAsk_CheckedChanged(object sender, EventArgs e)
        {
            // Flipping keeps Keep in step with the box. For a trivial password both start off, so
            // ticking enables Keep and unticking disables it again.
            btnKeep.Enabled = !btnKeep.Enabled;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is left disabled here and enabled on Shown. Keep and Change return No and Yes,
        /// and the form stays on top.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.pictureBox1 = new PictureBox();
            this.lblWarningText = new Label();
            this.btnKeep = new Button();
            this.btnChange = new Button();
            this.timerDeadline = new Timer(this.components);
            this.cbDontAsk = new CheckBox();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // pictureBox1
            this.pictureBox1.Image = GARDELIX.Properties.Resources.pinpad_64;
            this.pictureBox1.Location = new Point(12, 16);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(64, 64);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // lblWarningText
            this.lblWarningText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblWarningText.Font = new Font("Verdana", 10.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblWarningText.Location = new Point(96, 16);
            this.lblWarningText.Name = "lblWarningText";
            this.lblWarningText.Size = new Size(663, 42);
            this.lblWarningText.TabIndex = 10;
            this.lblWarningText.Text = "[STR_WARNING]";
            // btnKeep
            this.btnKeep.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnKeep.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnKeep.Location = new Point(413, 115);
            this.btnKeep.Margin = new Padding(4);
            this.btnKeep.Name = "btnKeep";
            this.btnKeep.Size = new Size(140, 36);
            this.btnKeep.TabIndex = 11;
            this.btnKeep.Text = "[STR_BTN_KEEP]";
            this.btnKeep.UseVisualStyleBackColor = true;
            // btnChange
            this.btnChange.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnChange.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnChange.Location = new Point(203, 115);
            this.btnChange.Margin = new Padding(4);
            this.btnChange.Name = "btnChange";
            this.btnChange.Size = new Size(140, 36);
            this.btnChange.TabIndex = 12;
            this.btnChange.Text = "[STR_BTN_CHANGE]";
            this.btnChange.UseVisualStyleBackColor = true;
            // timerDeadline
            this.timerDeadline.Interval = 500;
            this.timerDeadline.Tick += new EventHandler(this.timerDeadline_Tick);
            // cbDontAsk
            this.cbDontAsk.AutoSize = true;
            this.cbDontAsk.Font = new Font("Verdana", 10.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.cbDontAsk.ForeColor = SystemColors.GrayText;
            this.cbDontAsk.Location = new Point(100, 61);
            this.cbDontAsk.Name = "cbDontAsk";
            this.cbDontAsk.Size = new Size(188, 24);
            this.cbDontAsk.TabIndex = 13;
            this.cbDontAsk.Text = "[STR_DONT_ASK]";
            this.cbDontAsk.UseVisualStyleBackColor = true;
            this.cbDontAsk.Visible = false;
            this.cbDontAsk.CheckedChanged += new EventHandler(this.cbDontAsk_CheckedChanged);
            // WeakPasswordForm
            this.AutoScaleDimensions = new SizeF(11F, 22F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(771, 164);
            this.Controls.Add(this.cbDontAsk);
            this.Controls.Add(this.btnChange);
            this.Controls.Add(this.btnKeep);
            this.Controls.Add(this.lblWarningText);
            this.Controls.Add(this.pictureBox1);
            this.Font = new Font("Verdana", 11F);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Margin = new Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WeakPasswordForm";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "[STR_WINDOW_TITLE]";
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.WeakPasswordForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.WeakPasswordForm_FormClosed);
            this.Shown += new EventHandler(this.WeakPasswordForm_Shown);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
