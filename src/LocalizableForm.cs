/*
 * Base form that keeps each shown form in a static list and tells each one to refresh its texts
 * when the process-wide language changes. A form joins the list when Shown fires, getting a
 * SwitchLanguage call at once, and leaves it when FormClosing fires.
 */
namespace GARDELIX {
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;

	public class LocalizableForm : Form, ILocalizable {
		public LocalizableForm() : base() {
			this.FormClosing += LocalizableForm_FormClosing;
			this.Shown += LocalizableForm_Shown;
		}

		private static readonly List<LocalizableForm> forms = new List<LocalizableForm>();
		internal static Language language = Language.NO_LANGUAGE;

		private static void DoSwitchLanguage(Language lang) {
			LocalizableForm.language = lang;
			foreach (LocalizableForm it in LocalizableForm.forms) {
				it.SwitchLanguage();
			}
		}
		internal void RegisterForm(LocalizableForm form) {
			LocalizableForm.forms.Add(form);
			form.SwitchLanguage();
		}
		internal void DeregisterForm(LocalizableForm form) {
			LocalizableForm.forms.Remove(form);
		}

		/// <summary>
		/// Does nothing when lang equals the current language, so a repeated call does not refresh
		/// any form.
		/// </summary>
		public static void SetLanguage(Language lang) {
			if (LocalizableForm.language != lang) {
				DoSwitchLanguage(lang);
			}
		}
		public virtual void SwitchLanguage() {

		}
		public virtual String LS(int i) {
			return "";
		}

		private void LocalizableForm_FormClosing(object sender, FormClosingEventArgs e) {
			DeregisterForm(this);
		}

		private void LocalizableForm_Shown(object sender, EventArgs e) {
			RegisterForm(this);
		}
	}
}
