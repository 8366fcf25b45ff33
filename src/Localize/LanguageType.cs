namespace DaltaNor.Localize
{
    /// <summary>
    /// The DD languages in the order the Settings page lists them (stored as DDLanguage)
    /// </summary>
    public enum LanguageType : byte
    {
        FromDevice,
        English,
        German,
        French,
        Italian,
        Japanese,
        Spanish,
        P_Portuguese,
        Russian,
        S_Chinese,
        Korean
    }
}
