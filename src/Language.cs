namespace GARDELIX
{
    /// <summary>
    /// Interface languages; NO_LANGUAGE is the value before any is chosen. Parsed by name from
    /// interface-language.
    /// </summary>
    public enum Language
    {
        NO_LANGUAGE,
        RU,
        EN,
    }

    /// <summary>
    /// Anything that re-applies its localized texts when the language changes.
    /// </summary>
    public interface ILocalizable
    {
        void SwitchLanguage();
    }
}
