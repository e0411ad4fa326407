/*
 * Shows a modal, always-on-top dialog that asks for a password or a PIN, and optionally asks for
 * it twice when it is being set. As the user types, each PasswordEdit's OnChange calls
 * PasswordChange, which enables Continue only when ValidInput passes. In two-field mode ValidInput
 * also runs PolicyOK, which lists the failed policy rules and stretches the form to fit them. A
 * 500 ms timer closes the form at Deadline. Error records why the dialog ended and is null after
 * Continue.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms {

 // Используется для запроса пароля -- входа в систему или при смене пароля
 //
 public class PasswordForm:LocalizableForm {
   /// <summary>
   /// True in set/change mode: shows the second field and its label, and turns on the policy check
   /// and the match check.
   /// </summary>
   private bool twoPasswords;
   private PasswordEdit passwordEdit;
   private PasswordEdit passwordEditCopy;
   private DateTime Deadline;       // Срок до окончательного исчезновения формы
   private bool hardware;           // Ожидается ввод с Pinpad, для отображения соотвествующей картинки
   private Data.PasswordPolicy passwordPolicy;

   private System.ComponentModel.IContainer components;
   private GroupBox groupBox1;
   private Label label1;
   private Button btnContinue;
   private Button btnCancel;
   private Label lblCAPS;
   private Label lblRU;
   private Timer keyStateTimer;
   private Label label2;
   private ToolTip toolTip1;
   /// <summary>
   /// A 1×1 picture box that only carries the Latin-input tooltip; FormKeyPreview moves the mouse
   /// onto it so the tooltip pops up.
   /// </summary>
   private PictureBox hintAnchor;
   private Timer timerDeadline;
   private PictureBox pictureBox1;
   private Label lblSymbols;
   private Label lblMinLength;
   private Label lblBadPassword;
   private Label lblAdjacentKeys;
   private Label lblRecurringKeys;

  string LS(PasswordForm_loc.I id) { return PasswordForm_loc.LS(id); }

  /// <summary>
  /// Only label1 depends on both flags: it picks a "new" prompt in two-field mode and an "enter"
  /// prompt otherwise.
  /// </summary>
  public override void SwitchLanguage() {
    Text = LS(PasswordForm_loc.I.STR_WINDOW_TITLE);
    groupBox1.Text = LS(hardware ? PasswordForm_loc.I.STR_BOX_PIN_TEXT : PasswordForm_loc.I.STR_BOX_TEXT);
    label1.Text    = LS(twoPasswords
                         ? (hardware ? PasswordForm_loc.I.STR_NEW_PIN : PasswordForm_loc.I.STR_NEW_PASS)
                         : (hardware ? PasswordForm_loc.I.STR_ENTER_PIN     : PasswordForm_loc.I.STR_ENTER_PASS));
    label2.Text    = LS(hardware ? PasswordForm_loc.I.STR_ENTER_PIN2 : PasswordForm_loc.I.STR_ENTER_PASS2);
    btnCancel.Text   = LS(PasswordForm_loc.I.STR_BTN_CANCEL);
    btnContinue.Text = LS(PasswordForm_loc.I.STR_BTN_CONTINUE);
  }

  /// <summary>
  /// A null caption or prompt falls back to the localized default text. The layout depends on
  /// twoPass: single-field mode moves the first row down to about 49-52 px so it sits centred in
  /// the box.
  /// </summary>
  public PasswordForm(string caption, string prompt, bool hardware, bool twoPass, DateTime deadline, Data.PasswordPolicy passwordPolicy=null) {
     InitializeComponent();

     Deadline = deadline;
     twoPasswords = twoPass;
     this.passwordPolicy = passwordPolicy;

     this.hardware = hardware;
     pictureBox1.Image = hardware ? GARDELIX.Properties.Resources.pinpad_64 : GARDELIX.Properties.Resources.lock_64;

     label2.Visible    = twoPass;
     label1.Top        = twoPasswords ? 36 : 52;
     lblCAPS.Top       = twoPasswords ? 10 : 25;
     lblRU.Top         = twoPasswords ? 10 : 25;
     hintAnchor.Top    = twoPasswords ? 20 : 35;

     Text              = caption ?? LS(PasswordForm_loc.I.STR_WINDOW_TITLE);
     groupBox1.Text    = prompt ?? LS(hardware ? PasswordForm_loc.I.STR_BOX_PIN_TEXT : PasswordForm_loc.I.STR_BOX_TEXT);

     // The edit fields are created in code, not in the designer, so their Top follows
     // twoPasswords. Both fields share the same OnChange and KeyPreview handlers.
     passwordEdit = new PasswordEdit() {
        Parent     = groupBox1, Name = "passwordEdit",
        OnChange   = PasswordChange, KeyPreview = FormKeyPreview,
        Left       = 260, Top=twoPasswords?33:49, Width=204, Height=25, MaxLength=64,
        Anchor     = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
     };

     passwordEditCopy = new PasswordEdit()
     {
       Parent       = groupBox1, Name = "passwordEditCopy",
       OnChange     = PasswordChange, KeyPreview = FormKeyPreview,
       Left         = 260, Top = 65, Width = 204, Height = 25, 
       Visible      = twoPasswords, MaxLength = 64,
       Anchor       = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
     };

     // 65 is the copy row's default position; PolicyOK moves it lower when rule messages take that
     // space.
     label2.Top              = 65;

     lblBadPassword.Visible  = false;
     lblBadPassword.Top      = 12;
     lblBadPassword.Left     = 260;

     lblMinLength.Visible    = false;
     lblMinLength.Top        = 62;
     lblMinLength.Left       = 260;

     lblSymbols.Visible      = false;
     lblSymbols.Top          = 79;
     lblSymbols.Left         = 260;

     lblAdjacentKeys.Visible = false;
     lblAdjacentKeys.Top     = 96;
     lblAdjacentKeys.Left    = 260;

     lblRecurringKeys.Visible = false;
     lblRecurringKeys.Top     = 113;
     lblRecurringKeys.Left    = 260;

     // Overrides the designer's 524×235 size; PolicyOK grows only the height from this 220 px
     // base.
     ClientSize = new Size(560, 220);
  }

  void PasswordChange(object sender, EventArgs e) {
    btnContinue.Enabled = ValidInput();
  }

  bool PolicyOK()
  {
    if (passwordPolicy == null)
      return true;

    // An empty first field is never sent to the policy and is reported as EmptyPassword.
    var check = passwordEdit.Password.Length() > 0 ? passwordPolicy.CheckPassword(passwordEdit.Password) : Data.PolicyCheckResult.EmptyPassword;
    lblBadPassword.Text = LS(PasswordForm_loc.I.STR_PASSWORD_POLICY_FAIL);
    lblBadPassword.Visible = !check.OK;
    // Failed-rule labels stack downward from 62 px, 17 px apart, in a fixed order: min length,
    // recurring keys, symbol groups, adjacent keys. For example, if min length and symbol groups
    // fail, they sit at 62 and 79, and nextTopConstraint ends at 96.
    int nextTopConstraint = 62;
    if (!check.minLengthOk) {
         lblMinLength.Top = nextTopConstraint;
         lblMinLength.Text = LS(PasswordForm_loc.I.STR_MIN_LENGTH);
         nextTopConstraint += 17;
      }
      lblMinLength.Visible = !check.minLengthOk;

      if (!check.maxRecurringOk) {
         lblRecurringKeys.Top = nextTopConstraint;
         lblRecurringKeys.Text = LS(PasswordForm_loc.I.STR_RECURRING_KEYS);
         nextTopConstraint += 17;
      }
      lblRecurringKeys.Visible = !check.maxRecurringOk;

      if (!check.symbolGroupsOk) {
         lblSymbols.Top = nextTopConstraint;
         lblSymbols.Text = string.Format(LS(PasswordForm_loc.I.STR_MIN_SYMBOL_GROUPS), passwordPolicy.symbolGroups);
         nextTopConstraint += 17;
      }
      lblSymbols.Visible = !check.symbolGroupsOk;

      if (!check.adjacentKeysOk) {
         lblAdjacentKeys.Top = nextTopConstraint;
         lblAdjacentKeys.Text = LS(PasswordForm_loc.I.STR_ADJACENT_KEYS);
         nextTopConstraint += 17;
      }
      lblAdjacentKeys.Visible = !check.adjacentKeysOk;

      // Continuing the example, the copy field and label2 move to 96 and the height becomes 220 +
      // (96 − 62) = 254. With no failures the value stays 62, so the row returns to 65 and the
      // height to 220.
      if (passwordEditCopy != null && passwordEditCopy.Visible)
      {
          passwordEditCopy.Top = nextTopConstraint > 62 ? nextTopConstraint : 65;
          label2.Top = nextTopConstraint > 62 ? nextTopConstraint : 65;
          ClientSize = new Size(560, 220 + (nextTopConstraint - 62));
      }

      return check.OK;
   }

  bool ValidInput() {
    if (passwordEdit.Password.isEmpty)
      return false;

    // A single-field dialog accepts any non-empty input, because PolicyOK runs only in two-field
    // mode. In two-field mode the password must pass the policy and also equal the copy.
    return !twoPasswords || PolicyOK() && passwordEdit.Password.Compare(passwordEditCopy.Password);
  }

  void FormKeyPreview(object sender, EventArgs e) {
   KeyPreviewArgs args = e as KeyPreviewArgs;
   // A key code above 127 means a non-ASCII character was typed.
   if (args.intKeyCode > 127) {
     // Переносим указатель мыши к подсказке о вводе латинских символов
     var pos = hintAnchor.PointToScreen(new Point(0,0));
     System.Windows.Forms.Cursor.Position = pos;
   }
  }

  void keyStateTimer_Tick(object sender, EventArgs e) {
    lblCAPS.Visible = Control.IsKeyLocked(Keys.Capital);
    // The RU warning shows for any input language whose LCID is not 1033 (US English); this and
    // the CAPS state are polled every 200 ms.
    lblRU.Visible   = InputLanguage.CurrentInputLanguage.Culture.LCID != 1033;
  }

  void toolTip1_Draw(object sender, DrawToolTipEventArgs e) {
     var r = e.Bounds;
     // r2 is the text area, inset by 5 px on each side, which matches the 10 px that
     // toolTip1_Popup adds to the measured size.
     var r2 = new Rectangle(r.Left+5, r.Top+5, r.Width-10, r.Height-10);
     // Shrinking by one pixel keeps the right and bottom edges of the border inside the bounds.
     r.Width-=1; r.Height-=1;
     e.Graphics.FillRectangle(Brushes.White, r);
     e.Graphics.DrawRectangle(Pens.Black, r);
     // wordbreak не работает у DrawString, потому юзаем рендерер тектсов
     TextRenderer.DrawText(e.Graphics, e.ToolTipText, this.Font, r2, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
  }

  void toolTip1_Popup(object sender, PopupEventArgs e) {
    var sz = TextRenderer.MeasureText(toolTip1.GetToolTip(e.AssociatedControl), this.Font);
    sz.Width  += 10; sz.Height += 10;
    e.ToolTipSize = sz;
  }

  /// <summary>
  /// Returns null whenever the current input would not enable Continue, so callers must check for
  /// null.
  /// </summary>
  public Passwords.MaskedBuffer Password {
    get {
      if (!ValidInput())
        return null;

      return passwordEdit.Password;
    }
  }

  /// <summary>
  /// Null after Continue. After Cancel or a closed window it holds the refusal message; after a
  /// timeout it holds the timeout message.
  /// </summary>
  public string Error { get; set; }

  void PasswordForm_Shown(object sender, EventArgs e) {
    // Иконка приложения в заголовок (Vista и старше)
    WindowsAPI.SetClassLong(this.Handle, WindowsAPI.GCL_HICON, UI.Icon);
    // И выводим окно на передний план
    WindowsAPI.BringWindowToFront(this.Handle);

  }

  /// <summary>
  /// With a 500 ms interval, the countdown shows the whole seconds left, for example 7.6 s shows
  /// "(7)". Once the time runs out, the timer is stopped so that Close runs only once.
  /// </summary>
  void timerDeadline_Tick(object sender, EventArgs e) {
    var ts = Deadline - DateTime.Now;
    var sec = ts.TotalSeconds;
    if (sec <= 0) {                      // Срок ожидания пароля истёк - абортируем
      btnCancel.Text = LS(PasswordForm_loc.I.STR_BTN_CANCEL);
      timerDeadline.Enabled = false;
      // Error is set before Close, so FormClosing sees it is non-null and keeps the timeout
      // message instead of the refusal.
      Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
      DialogResult = DialogResult.Cancel;
      Close();
    } else if (sec < 10) {               // За 10 секунд до этого отображаем как кнопка отмены отсчёт
      btnCancel.Text = string.Format("{0} ({1})", LS(PasswordForm_loc.I.STR_BTN_CANCEL), (int)sec);
    }
  }

  void btnCancel_Click(object sender, EventArgs e) {
    Error = Shared.LS(Shared.I.ERR_USER_REFUSED_PASSWORD);
  }

  void btnContinue_Click(object sender, EventArgs e) {
    Error = null;
  }

  void PasswordForm_FormClosing(object sender, FormClosingEventArgs e)
   {
    // This covers closing with the title-bar button, which leaves DialogResult at Cancel without
    // any button click; it is then treated as a refusal.
    if (DialogResult == DialogResult.Cancel && Error == null)
      this.btnCancel_Click(null, null);
   }

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Continue starts disabled and becomes the AcceptButton, while Cancel is the CancelButton. Both
  /// timers start enabled, so the deadline countdown begins as soon as the form is created.
  /// </summary>
  private void InitializeComponent() {
    this.components = new System.ComponentModel.Container();
    this.groupBox1 = new System.Windows.Forms.GroupBox();
    this.lblRecurringKeys = new System.Windows.Forms.Label();
    this.lblAdjacentKeys = new System.Windows.Forms.Label();
    this.lblBadPassword = new System.Windows.Forms.Label();
    this.lblSymbols = new System.Windows.Forms.Label();
    this.lblMinLength = new System.Windows.Forms.Label();
    this.pictureBox1 = new System.Windows.Forms.PictureBox();
    this.hintAnchor = new System.Windows.Forms.PictureBox();
    this.label2 = new System.Windows.Forms.Label();
    this.lblCAPS = new System.Windows.Forms.Label();
    this.lblRU = new System.Windows.Forms.Label();
    this.label1 = new System.Windows.Forms.Label();
    this.btnContinue = new System.Windows.Forms.Button();
    this.btnCancel = new System.Windows.Forms.Button();
    this.keyStateTimer = new System.Windows.Forms.Timer(this.components);
    this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
    this.timerDeadline = new System.Windows.Forms.Timer(this.components);
    this.groupBox1.SuspendLayout();
    ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
    ((System.ComponentModel.ISupportInitialize)(this.hintAnchor)).BeginInit();
    this.SuspendLayout();
    // 
    // groupBox1
    // 
    this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
    this.groupBox1.Controls.Add(this.lblRecurringKeys);
    this.groupBox1.Controls.Add(this.lblAdjacentKeys);
    this.groupBox1.Controls.Add(this.lblBadPassword);
    this.groupBox1.Controls.Add(this.lblSymbols);
    this.groupBox1.Controls.Add(this.lblMinLength);
    this.groupBox1.Controls.Add(this.pictureBox1);
    this.groupBox1.Controls.Add(this.hintAnchor);
    this.groupBox1.Controls.Add(this.label2);
    this.groupBox1.Controls.Add(this.lblCAPS);
    this.groupBox1.Controls.Add(this.lblRU);
    this.groupBox1.Controls.Add(this.label1);
    this.groupBox1.Location = new System.Drawing.Point(20, 20);
    this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
    this.groupBox1.Name = "groupBox1";
    this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
    this.groupBox1.Size = new System.Drawing.Size(480, 138);
    this.groupBox1.TabIndex = 0;
    this.groupBox1.TabStop = false;
    this.groupBox1.Text = "[STR_BOX_TEXT]";
    // 
    // lblRecurringKeys
    // 
    this.lblRecurringKeys.AutoSize = true;
    this.lblRecurringKeys.Font = new System.Drawing.Font("Verdana", 8F);
    this.lblRecurringKeys.ForeColor = System.Drawing.Color.Red;
    this.lblRecurringKeys.Location = new System.Drawing.Point(202, 61);
    this.lblRecurringKeys.Name = "lblRecurringKeys";
    this.lblRecurringKeys.Size = new System.Drawing.Size(117, 17);
    this.lblRecurringKeys.TabIndex = 11;
    this.lblRecurringKeys.Text = "[recurringKeys]";
    // 
    // lblAdjacentKeys
    // 
    this.lblAdjacentKeys.AutoSize = true;
    this.lblAdjacentKeys.Font = new System.Drawing.Font("Verdana", 8F);
    this.lblAdjacentKeys.ForeColor = System.Drawing.Color.Red;
    this.lblAdjacentKeys.Location = new System.Drawing.Point(107, 94);
    this.lblAdjacentKeys.Name = "lblAdjacentKeys";
    this.lblAdjacentKeys.Size = new System.Drawing.Size(76, 17);
    this.lblAdjacentKeys.TabIndex = 10;
    this.lblAdjacentKeys.Text = "[adjKeys]";
    // 
    // lblBadPassword
    // 
    this.lblBadPassword.AutoSize = true;
    this.lblBadPassword.Font = new System.Drawing.Font("Verdana", 8F);
    this.lblBadPassword.ForeColor = System.Drawing.Color.Red;
    this.lblBadPassword.Location = new System.Drawing.Point(312, 20);
    this.lblBadPassword.Name = "lblBadPassword";
    this.lblBadPassword.Size = new System.Drawing.Size(113, 17);
    this.lblBadPassword.TabIndex = 9;
    this.lblBadPassword.Text = "[badPassword]";
    // 
    // lblSymbols
    // 
    this.lblSymbols.AutoSize = true;
    this.lblSymbols.Font = new System.Drawing.Font("Verdana", 8F);
    this.lblSymbols.ForeColor = System.Drawing.Color.Red;
    this.lblSymbols.Location = new System.Drawing.Point(107, 76);
    this.lblSymbols.Name = "lblSymbols";
    this.lblSymbols.Size = new System.Drawing.Size(122, 17);
    this.lblSymbols.TabIndex = 8;
    this.lblSymbols.Text = "[symbolGroups]";
    // 
    // lblMinLength
    // 
    this.lblMinLength.AutoSize = true;
    this.lblMinLength.Font = new System.Drawing.Font("Verdana", 8F);
    this.lblMinLength.ForeColor = System.Drawing.Color.Red;
    this.lblMinLength.Location = new System.Drawing.Point(107, 59);
    this.lblMinLength.Name = "lblMinLength";
    this.lblMinLength.Size = new System.Drawing.Size(94, 17);
    this.lblMinLength.TabIndex = 7;
    this.lblMinLength.Text = "[minLength]";
    // 
    // pictureBox1
    // 
    this.pictureBox1.Image = global::GARDELIX.Properties.Resources.lock_64;
    this.pictureBox1.Location = new System.Drawing.Point(16, 36);
    this.pictureBox1.Name = "pictureBox1";
    this.pictureBox1.Size = new System.Drawing.Size(64, 64);
    this.pictureBox1.TabIndex = 6;
    this.pictureBox1.TabStop = false;
    // 
    // hintAnchor
    // 
    this.hintAnchor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
    this.hintAnchor.Location = new System.Drawing.Point(470, 20);
    this.hintAnchor.Name = "hintAnchor";
    this.hintAnchor.Size = new System.Drawing.Size(1, 1);
    this.hintAnchor.TabIndex = 5;
    this.hintAnchor.TabStop = false;
    this.toolTip1.SetToolTip(this.hintAnchor, "Вводите\r\nтолько\r\nлатинские\r\nбуквы,\r\nцифры и спец.\r\nсимволы");
    // 
    // label2
    // 
    this.label2.AutoSize = true;
    this.label2.Location = new System.Drawing.Point(106, 111);
    this.label2.Name = "label2";
    this.label2.Size = new System.Drawing.Size(215, 23);
    this.label2.TabIndex = 4;
    this.label2.Text = "[STR_ENTER_PASS2]";
    // 
    // lblCAPS
    // 
    this.lblCAPS.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
    this.lblCAPS.AutoSize = true;
    this.lblCAPS.Font = new System.Drawing.Font("Verdana", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
    this.lblCAPS.ForeColor = System.Drawing.Color.Red;
    this.lblCAPS.Location = new System.Drawing.Point(373, 10);
    this.lblCAPS.Name = "lblCAPS";
    this.lblCAPS.Size = new System.Drawing.Size(67, 23);
    this.lblCAPS.TabIndex = 3;
    this.lblCAPS.Text = "CAPS";
    this.lblCAPS.Visible = false;
    // 
    // lblRU
    // 
    this.lblRU.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
    this.lblRU.AutoSize = true;
    this.lblRU.Font = new System.Drawing.Font("Verdana", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
    this.lblRU.ForeColor = System.Drawing.Color.Red;
    this.lblRU.Location = new System.Drawing.Point(432, 10);
    this.lblRU.Name = "lblRU";
    this.lblRU.Size = new System.Drawing.Size(40, 23);
    this.lblRU.TabIndex = 2;
    this.lblRU.Text = "RU";
    this.lblRU.Visible = false;
    // 
    // label1
    // 
    this.label1.AutoSize = true;
    this.label1.Location = new System.Drawing.Point(115, 36);
    this.label1.Name = "label1";
    this.label1.Size = new System.Drawing.Size(203, 23);
    this.label1.TabIndex = 1;
    this.label1.Text = "[STR_ENTER_PASS]";
    // 
    // btnContinue
    // 
    this.btnContinue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
    this.btnContinue.DialogResult = System.Windows.Forms.DialogResult.OK;
    this.btnContinue.Enabled = false;
    this.btnContinue.Location = new System.Drawing.Point(100, 184);
    this.btnContinue.Margin = new System.Windows.Forms.Padding(4);
    this.btnContinue.Name = "btnContinue";
    this.btnContinue.Size = new System.Drawing.Size(140, 36);
    this.btnContinue.TabIndex = 1;
    this.btnContinue.Text = "[STR_BTN_CONTINUE]";
    this.btnContinue.UseVisualStyleBackColor = true;
    this.btnContinue.Click += new System.EventHandler(this.btnContinue_Click);
    // 
    // btnCancel
    // 
    this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
    this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
    this.btnCancel.Location = new System.Drawing.Point(300, 184);
    this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
    this.btnCancel.Name = "btnCancel";
    this.btnCancel.Size = new System.Drawing.Size(140, 36);
    this.btnCancel.TabIndex = 2;
    this.btnCancel.Text = "[STR_BTN_CANCEL]";
    this.btnCancel.UseVisualStyleBackColor = true;
    this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
    // 
    // keyStateTimer
    // 
    this.keyStateTimer.Enabled = true;
    this.keyStateTimer.Interval = 200;
    this.keyStateTimer.Tick += new System.EventHandler(this.keyStateTimer_Tick);
    // 
    // toolTip1
    // 
    this.toolTip1.AutoPopDelay = 5000;
    this.toolTip1.InitialDelay = 10;
    this.toolTip1.OwnerDraw = true;
    this.toolTip1.ReshowDelay = 100;
    this.toolTip1.UseAnimation = false;
    this.toolTip1.UseFading = false;
    this.toolTip1.Draw += new System.Windows.Forms.DrawToolTipEventHandler(this.toolTip1_Draw);
    this.toolTip1.Popup += new System.Windows.Forms.PopupEventHandler(this.toolTip1_Popup);
    // 
    // timerDeadline
    // 
    this.timerDeadline.Enabled = true;
    this.timerDeadline.Interval = 500;
    this.timerDeadline.Tick += new System.EventHandler(this.timerDeadline_Tick);
    // 
    // PasswordForm
    // 
    this.AcceptButton = this.btnContinue;
    this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 22F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.CancelButton = this.btnCancel;
    this.ClientSize = new System.Drawing.Size(524, 235);
    this.Controls.Add(this.btnCancel);
    this.Controls.Add(this.btnContinue);
    this.Controls.Add(this.groupBox1);
    this.Font = new System.Drawing.Font("Verdana", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
    this.Margin = new System.Windows.Forms.Padding(4);
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = "PasswordForm";
    this.ShowIcon = false;
    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
    this.Text = "[STR_WINDOW_TITLE]";
    this.TopMost = true;
    this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PasswordForm_FormClosing);
    this.Shown += new System.EventHandler(this.PasswordForm_Shown);
    this.groupBox1.ResumeLayout(false);
    this.groupBox1.PerformLayout();
    ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
    ((System.ComponentModel.ISupportInitialize)(this.hintAnchor)).EndInit();
    this.ResumeLayout(false);
  }
 }
}
