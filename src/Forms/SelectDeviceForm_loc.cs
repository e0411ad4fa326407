using System.Collections.Generic;

namespace GARDELIX.Forms
{
	class SelectDeviceForm_loc
	{
		/// <summary>
		/// Adding a member here requires an entry in both the RU and EN tables.
		/// </summary>
		public enum I
		{
			STR_WINDOW_TITLE,
			STR_BOX_TEXT,
			STR_SELECT_DISK,
			STR_SELECT_TOKEN,
			STR_EXISTING_KEYS,
			STR_DENY_RTECP2,
			STR_BTN_CONTINUE,
			STR_BTN_CANCEL,
		}

		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
		{
			[Language.RU] = new Dictionary<I, string>()
			{
				[I.STR_WINDOW_TITLE] = "Ключ электронной подписи",
				[I.STR_BOX_TEXT] = "Расположение ключа ЭП",
				[I.STR_SELECT_DISK] = "Выберите диск",
				[I.STR_SELECT_TOKEN] = "Выберите токен",
				[I.STR_EXISTING_KEYS] = "Имеющиеся ключи",
				[I.STR_DENY_RTECP2] = "Версия Рутокена не поддерживается. Подключите Рутокен версии 3.0 или выше",
				[I.STR_BTN_CONTINUE] = "Продолжить",
				[I.STR_BTN_CANCEL] = "Отмена",
			},
			[Language.EN] = new Dictionary<I, string>()
			{
				[I.STR_WINDOW_TITLE] = "Digital signature key",
				[I.STR_BOX_TEXT] = "Location of the digital signature key",
				[I.STR_SELECT_DISK] = "Select disk",
				[I.STR_SELECT_TOKEN] = "Select token",
				[I.STR_EXISTING_KEYS] = "Existing keys",
				[I.STR_DENY_RTECP2] = "Rutoken version is not supported. Connect Rutoken version 3.0 or higher",
				[I.STR_BTN_CONTINUE] = "Continue",
				[I.STR_BTN_CANCEL] = "Cancel",
			},
		};

		public static string LS(I id)
		{
			// Both lookups use the indexer, so an unknown language or missing id throws
			// KeyNotFoundException; for example, LS(I.STR_BTN_CANCEL) under Language.EN returns
			// "Cancel".
			return strings[LocalizableForm.language][id];
		}
	}

}
