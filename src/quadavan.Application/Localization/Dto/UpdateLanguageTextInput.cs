namespace quadavan.Localization.Dto
{
    /// <summary>
    /// One text of one localization source in one language.
    /// </summary>
    public class UpdateLanguageTextInput
    {
        public string LanguageName { get; set; }

        public string SourceName { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
