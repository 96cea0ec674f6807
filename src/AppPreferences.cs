/// <summary>
/// Saved settings under "app-preferences". Defaults come only from the property initialisers,
/// because JavaScriptSerializer leaves a field that is missing from the stored JSON untouched.
/// </summary>
public sealed class AppPreferences
{
    const string StorageKey = "app-preferences";

    /// <summary>
    /// Null selects ChatGPT through AiProvider.Find.
    /// </summary>
    public string AiProvider { get; set; }
    public string Model { get; set; }
    /// <summary>
    /// Null means the model's default effort.
    /// </summary>
    public string Effort { get; set; }
    /// <summary>
    /// A palette id; null or an unknown id gives DesktopTheme.Palettes[0].
    /// </summary>
    public string Theme { get; set; }
    public string ReadingFont { get; set; }
    public int FontPoints { get; set; } = 11;
    public bool LinkedInInBrowser { get; set; }
    public bool ChatGPTInBrowser { get; set; }
    public bool ImportReplyOnCopy { get; set; }
    public bool ConfirmDraftReplacement { get; set; } = true;
    public bool ContinueGuidedQueue { get; set; } = true;
    public bool GenerateFromImportedAnalysis { get; set; }

    /// <summary>
    /// A missing file gives the defaults; read errors propagate to the caller.
    /// </summary>
    internal static AppPreferences Load(LocalAccounts store)
    {
        return store.Read<AppPreferences>(StorageKey) ?? new AppPreferences();
    }

    internal AppPreferences Copy()
    {
        return (AppPreferences)MemberwiseClone();
    }

    /// <summary>
    /// The ChatGPT website choice applies to every provider that shares that website.
    /// </summary>
    internal bool UsesAiBrowser(string providerId)
    {
        return ChatGPTInBrowser && global::AiProvider.Find(providerId).UsesChatGptWebsite;
    }
}
