namespace MyDataDocs.Core;

/// <summary>
/// Where the app keeps its state. Everything is derived from one root, so a test (or a portable
/// install) can point it elsewhere without touching the rest of the code.
/// </summary>
public sealed class AppPaths
{
    public string Root { get; }

    public AppPaths(string? root = null)
    {
        // Only null selects the default under ApplicationData. An empty string is kept as the
        // root.
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyDataDocs");
    }

    public string ClientsFile => Path.Combine(Root, "clients.json");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string AfmCacheFile => Path.Combine(Root, "afm_names.json");
    public string RequestsFile => Path.Combine(Root, "requests.json");
    public string DebtsFile => Path.Combine(Root, "debts.json");
    public string SentLogFile => Path.Combine(Root, "sent.json");
    public string LicenseFile => Path.Combine(Root, "license.lic");

    /// <summary>Where the debt PDFs are saved.</summary>
    public string DebtsPdfFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Οφειλές ΑΑΔΕ");

    /// <summary>
    /// Evaluated on every access, so logging moves to a new file each calendar month.
    /// </summary>
    public string LogFile => Path.Combine(Root, "logs", $"log_{DateTime.Now:yyyyMM}.txt");

    /// <summary>The WebView2 user-data folder.</summary>
    public string WebViewDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.GetFileName(Path.TrimEndingDirectorySeparator(Root)),
        "WebView2");

    /// <summary>Default place exports are written when the user has not chosen a folder.</summary>
    public string DefaultExportFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "myDATA Παραστατικά");
}
