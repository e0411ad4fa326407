/*
 * Shows the data about to be signed as an HTML page in a WebBrowser control and lets the user
 * continue (OK) or cancel before a deadline. The constructor builds the page through setText while
 * the form is fully transparent. When the browser raises DocumentCompleted, the page height is
 * measured by script, the form is resized and centered, and DoShow makes it visible. A 500 ms
 * timer counts down to Data.Deadline and closes the form with a timeout error. The button handlers
 * and FormClosed leave Error null on continue and set a refusal message otherwise.
 */
using GARDELIX.Data;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    public class PreviewForm : LocalizableForm
    {
        /// <summary>
        /// Set once in the constructor. setText, the button handlers, the timer and FormClosed all
        /// read it.
        /// </summary>
        internal DataToSign Data;

        private IContainer components;
        private WebBrowser webView;
        private CheckBox cbNoPreview;
        private Button btnCancel;
        private Button btnContinue;
        private Timer timerDeadline;

        private string LS(PreviewForm_loc.I id) => PreviewForm_loc.LS(id);

        public override void SwitchLanguage()
        {
            this.Text = LS(PreviewForm_loc.I.STR_WINDOW_TITLE);
            cbNoPreview.Text = LS(PreviewForm_loc.I.STR_NO_PREVIEW);
            btnContinue.Text = LS(PreviewForm_loc.I.STR_BTN_CONTINUE);
            btnCancel.Text = LS(PreviewForm_loc.I.STR_BTN_CANCEL);
        }

        public PreviewForm(DataToSign dataToSign)
        {
            // Null or empty data is rejected before any control is created, so no window appears
            // for it.
            if ((dataToSign == null) || (dataToSign.Empty))
                throw new GARDELIXException(LS(PreviewForm_loc.I.ERR_CANT_SIGN_EMPTY_DATA), "GARDELIX_EMPTY_DATA");
            InitializeComponent();
            // The don't-show-again checkbox appears only for a batch with more than one item, or
            // when ShowSignDialog is set. DoShow later makes room for it.
            cbNoPreview.Visible = ((dataToSign.BatchID != null) && (dataToSign.BatchCount > 1)) || dataToSign.ShowSignDialog;
            Data = dataToSign;
            // Data must be assigned before this call, because setText reads it.
            setText();
            // ShowDialog() ждёт окончания загрузки (пустого) документа.
            // В результате при показе диалога белая картинка.
            Opacity = 0;
        }

        /// <summary>
        /// Rounds to the nearest whole unit by adding half a unit before integer division. For
        /// example, 1536 bytes gives (1536+512)/1024 = 2 kilobytes, while 1023 bytes stays in
        /// bytes. Kilobyte and megabyte values have no space before the unit text.
        /// </summary>
        private string FormatFileSize(int fileSize)
        {
            if (fileSize < 1024)
                return string.Format("{0} {1}", fileSize, LS(PreviewForm_loc.I.STR_BYTE));
            if (fileSize < 1024 * 1024)
                return string.Format("{0}{1}", (fileSize + 512) / 1024, LS(PreviewForm_loc.I.STR_KBYTE));
            return string.Format("{0}{1}", (fileSize + 512 * 1024) / (1024 * 1024), LS(PreviewForm_loc.I.STR_MBYTE));
        }

        /// <summary>
        /// Builds the whole preview page as one string. The page script offers clicked, which
        /// forwards an element id to window.external (the ObjectForScripting set below), and
        /// measure, which webView_DocumentCompleted calls to get the content height. Assigning
        /// DocumentText starts the load that ends in that handler.
        /// </summary>
        public void setText()
        {
            // Если ничего не отображать - пустое окно выглядит слишком странно
            if ((Data.Data == null) && (Data.FilesToSign.Count == 0))
            {
                // Even this minimal document completes loading, so the form is still sized and
                // shown.
                webView.DocumentText = "<html/>";
                return;
            }
            // HTML и стили
            StringBuilder sb = new StringBuilder("<html><head>")
                    .Append("<style>")
                    .Append("*{-webkit-touch-callout:none;-webkit-user-select:none;cursor:default;}")
                    .Append("table{border:0;padding:0.1em}td{font-size:10pt;}")
                    .Append("div{font-family:Verdana;font-size:10pt;}")
                    .Append("span{margin-bottom:0.5em;display:block}")
                    .Append(".dark{color: #d2d2d2; background-color: #2d2d2d;}")
                    .Append("a, a img, a span{cursor:pointer}")
                    .Append("</style>")
                    .Append("<script>")
                    .Append("function clicked(id){window.external.ElementClicked(id);}")
                    .Append("function measure(){return document.body.scrollHeight;}")
                    .Append("</script>")
                    .Append("</head>")
                    .Append("<body onselectstart=\"return false;\" oncontextmenu=\"return false;\">")
                    .Append("<div>");

            // Текстовые элементы
            foreach (var kv in Data.PreviewItems)
            {
                // The value is encoded before newlines become <br/>, so the inserted tags are not
                // escaped. An empty value gets &nbsp; so its span keeps its height.
                string value =
                    (kv.Value.Length == 0) ? "&nbsp;" :
                    WebUtility.HtmlEncode(kv.Value)
                    .Replace("\n", "<br/>");
                // Keys are HTML-encoded as well. Each value sits in a block span whose bottom
                // margin separates the items.
                sb
                    .Append("<b>").Append(WebUtility.HtmlEncode(kv.Key)).Append(":</b><br/>")
                    .Append("<span>").Append(value).Append("</span>");
            }
            // Приложенные файлы
            if (Data.FilesToSign.Count > 0)
            {
                // A rule separates the file list from the text items only when both are present.
                if (Data.PreviewItems.Count > 0)
                    sb.Append("<hr/>");
                sb.Append("<b>Приложенные файлы:</b><br/><br/>");
                sb.Append("<table>");
                // Each file gets two rows beside its icon cell (name with size, then checksum) and
                // a third row that holds the thumbnail container. Every link passes file.SHA1 to
                // clicked as the element id.
                foreach (var file in Data.FilesToSign)
                {
                    sb.Append("<tr>")
                        .Append("<td rowspan=2>");
                    // Without an icon, the spanned cell gets a non-breaking space so the table
                    // keeps its first column.
                    if (file.Icon != null)
                        sb.Append("<a onclick=\"clicked('" + file.SHA1 + "');return false\">" +
                            "<img src=\"data:application/png;base64," + file.Icon + "\"></a>");
                    else
                        sb.Append("&nbsp;");
                    sb.Append("</td>")
                        .Append("<td>")
                        .Append("<a onclick=\"clicked('" + file.SHA1 + "');return false\">" + WebUtility.HtmlEncode(file.FileName) + " (" + FormatFileSize(file.FileSize) + ")" + "</a>")
                        .Append("</td>")
                        .Append("</tr>")
                        .Append("<tr>")
                        .Append("<td>")
                        .Append("<a onclick=\"clicked('" + file.SHA1 + "');return false\"><span>Контрольная сумма: " + file.SHA1 + "</span></a>")
                        .Append("</tr>");
                    // Контейнер для миниатюры
                    sb.Append("<tr><td colspan=2>")
                        .Append("<div id=\"th_" + file.SHA1 + "\">");
                    // Сама миниатюра
                    if (file.Thumbnail != null && file.Thumbnail.Length > 0)
                    {
                        // Only a non-empty thumbnail is written. The container div with id th_
                        // plus the checksum is written either way.
                        sb.Append("<a onclick='clicked(\"" + file.SHA1 + "\");return false'>" +
                            "<img src='data:application/png;base64," + file.Thumbnail + "'></a>");
                    }
                    // Конец контейнера
                    sb.Append("</div></td></tr>");
                }
                sb.Append("</table>");
            }

            sb.Append("</div></body></html>");

            // The scripting object is attached before the document is assigned, so clicks on the
            // new page reach it. Drop, the browser's context menu and its shortcuts are also
            // turned off.
            webView.ObjectForScripting = new ScriptingObject(this, this.Data);
            webView.AllowWebBrowserDrop = false;
            webView.IsWebBrowserContextMenuEnabled = false;
            webView.WebBrowserShortcutsEnabled = false;
            webView.DocumentText = sb.ToString();
        }

        /// <summary>
        /// Runs only after the page has been measured. The 20-pixel shifts give the visible
        /// checkbox room under the browser. The width leaves a 20-pixel margin on each side of the
        /// browser, which starts at x = 20. Raising the opacity is what first makes the form
        /// visible.
        /// </summary>
        private void DoShow()
        {
            if (cbNoPreview.Visible)
            {
                webView.Height -= 20;
                cbNoPreview.Top -= 20;
            }
            webView.Width = ClientRectangle.Width - 40;
            Opacity = 100;
            WindowsAPI.BringWindowToFront(this.Handle);
        }

        private void webView_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            int webHeight = 0;
            try
            {
                // measure returns document.body.scrollHeight. Any failure, including a missing
                // document or a result that is not an int, is swallowed and leaves 0.
                webHeight = (int)webView.Document.InvokeScript("measure");
            }
            catch { }
            // На 1920x1080 получается 810 как 0.75 от высоты экрана, запас на нестандартные DPI
            var workingArea = Screen.PrimaryScreen.Bounds;
            double maxFormHeight = (double)workingArea.Height * 0.75;
            if (webHeight == 0) webHeight = workingArea.Height / 2; // если не получилось измерить
            if (webHeight < ClientRectangle.Height) webHeight = ClientRectangle.Height; // если меньше минимальной высоты - показываем как есть
            if (webHeight > maxFormHeight) webHeight = (int)maxFormHeight; // если больше максимальной высоты - ограничиваем
            // The height is raised to the client height and capped at three quarters of the
            // screen, then 100 is added. On a 1080-pixel-high screen, content of 1200 is capped at
            // 810 and the form becomes 910 high. A failed measurement starts from 540.
            webHeight += 100;
            int formWidth = ClientRectangle.Width;

            // Centers the form horizontally on the primary screen and vertically within its
            // bounds, offset by their top.
            var targetArea = new Rectangle((workingArea.Width - formWidth) / 2, (workingArea.Height - webHeight) / 2 + workingArea.Top,
                formWidth, webHeight);
            SetBounds(targetArea.Left, targetArea.Top, targetArea.Width, targetArea.Height);
            DoShow();
        }

        private void PreviewForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Temporary files are removed whatever the outcome.
            Data.RemoveTempFiles();
            // A Cancel result with no Error yet, such as closing with the title-bar button, gets
            // the same refusal message as the Cancel button. A timeout has already set its own
            // message, and that message is kept.
            if (DialogResult == System.Windows.Forms.DialogResult.Cancel && Error == null)
                btnCancel_Click(null, null);
        }

        public string Error { get; set; }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // The batch ID goes to UI.AddNoPreviewBatchId only for a batch and only when the
            // checkbox is ticked. Error is cleared so callers can tell this outcome from a cancel.
            if ((Data.BatchID != null) && NoPreviewChecked)
                UI.AddNoPreviewBatchId(Data.BatchID);
            Error = null;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Error = Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SIGN);
        }

        public bool NoPreviewChecked => cbNoPreview.Checked;

        /// <summary>
        /// In the last 10 seconds, the Cancel caption shows the whole seconds left, truncated (9.7
        /// shows 9). At or past the deadline, the caption is restored, the timer stops, and the
        /// form closes with a timeout error that FormClosed keeps.
        /// </summary>
        private void timerDeadline_Tick(object sender, EventArgs e)
        {
            var ts = Data.Deadline - DateTime.Now;
            var seconds = ts.TotalSeconds;
            if (seconds <= 0)
            {
                btnCancel.Text = LS(PreviewForm_loc.I.STR_BTN_CANCEL);
                timerDeadline.Enabled = false;
                Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
            else if (seconds < 10)
            {
                btnCancel.Text = string.Format("{0} ({1})", LS(PreviewForm_loc.I.STR_BTN_CANCEL), (int)seconds);
            }
        }

        private void PreviewForm_Shown(object sender, EventArgs e)
        {
            // ShowIcon is false, and the window-class icon is set from UI.Icon.
            WindowsAPI.SetClassLong(Handle, WindowsAPI.GCL_HICON, UI.Icon);
            WindowsAPI.BringWindowToFront(this.Handle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is enabled here, so the countdown runs from construction, before the form is
        /// shown. Continue and Cancel carry OK and Cancel results and are the accept and cancel
        /// buttons, so Enter and Escape act like them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.webView = new WebBrowser();
            this.cbNoPreview = new CheckBox();
            this.btnCancel = new Button();
            this.btnContinue = new Button();
            this.timerDeadline = new Timer(this.components);
            this.SuspendLayout();
            // webView
            this.webView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.webView.Location = new Point(20, 20);
            this.webView.MinimumSize = new Size(20, 20);
            this.webView.Name = "webView";
            this.webView.Size = new Size(701, 294);
            this.webView.TabIndex = 0;
            this.webView.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.webView_DocumentCompleted);
            // cbNoPreview
            this.cbNoPreview.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cbNoPreview.AutoSize = true;
            this.cbNoPreview.Location = new Point(20, 320);
            this.cbNoPreview.Name = "cbNoPreview";
            this.cbNoPreview.Size = new Size(144, 18);
            this.cbNoPreview.TabIndex = 1;
            this.cbNoPreview.Text = "[STR_NO_PREVIEW]";
            this.cbNoPreview.UseVisualStyleBackColor = true;
            // btnCancel
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new Point(404, 324);
            this.btnCancel.Margin = new Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(140, 36);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "[STR_BTN_CANCEL]";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // btnContinue
            this.btnContinue.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnContinue.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnContinue.Location = new Point(220, 324);
            this.btnContinue.Margin = new Padding(4);
            this.btnContinue.Name = "btnContinue";
            this.btnContinue.Size = new Size(140, 36);
            this.btnContinue.TabIndex = 4;
            this.btnContinue.Text = "[STR_BTN_CONTINUE]";
            this.btnContinue.UseVisualStyleBackColor = true;
            this.btnContinue.Click += new EventHandler(this.btnContinue_Click);
            // timerDeadline
            this.timerDeadline.Enabled = true;
            this.timerDeadline.Interval = 500;
            this.timerDeadline.Tick += new EventHandler(this.timerDeadline_Tick);
            // PreviewForm
            this.AcceptButton = this.btnContinue;
            this.AutoScaleDimensions = new SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(744, 371);
            this.Controls.Add(this.btnContinue);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.cbNoPreview);
            this.Controls.Add(this.webView);
            this.Font = new Font("Verdana", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Margin = new Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PreviewForm";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "[STR_WINDOW_TITLE]";
            this.FormClosed += new FormClosedEventHandler(this.PreviewForm_FormClosed);
            this.Shown += new EventHandler(this.PreviewForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
