using System.IO;
using System.Text.Json;

namespace Obbenex.Services;

/// <summary>
/// The user's preferences, kept as <c>settings.json</c> beside the licence store in
/// <c>%APPDATA%\Obbenex</c>. Loaded once per process; <see cref="Save"/> writes it back.
/// </summary>
public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Obbenex", "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// An unreadable or malformed file gives the defaults, so a damaged file never stops the app.
    /// </summary>
    public static AppSettings Shared { get; } = Load();

    // MARK: - General

    public int RefreshIntervalSeconds { get; set; } = 30;
    /// <summary>Null or empty means kubectl's default kubeconfig.</summary>
    public string? KubeconfigPath { get; set; }
    public bool LaunchAtLogin { get; set; }
    public bool AutoFollowContext { get; set; }
    public bool DemoMode { get; set; }
    /// <summary>Culture name of the UI language; null follows the system.</summary>
    public string? Language { get; set; }
    /// <summary>Treats kubectl as missing whatever is installed, to show the kubectl gate.</summary>
    public bool ForceKubectlMissing { get; set; }
    public string? InstallationId { get; set; }

    // MARK: - Cluster state

    public string? SelectedContext { get; set; }
    /// <summary>The last namespace picked on each context.</summary>
    public Dictionary<string, string> NamespacesByContext { get; set; } = new();
    /// <summary>Watched workload keys ("namespace/name") per context.</summary>
    public Dictionary<string, List<string>> Watchlists { get; set; } = new();
    public List<string> MutedPods { get; set; } = new();
    public List<string> MutedGroups { get; set; } = new();
    public bool EventsWarningsOnly { get; set; } = true;

    // MARK: - Notifications

    public bool NotifyOnCrash { get; set; } = true;
    public bool NotifyOnScaling { get; set; } = true;
    public bool NotifyOnHighUsage { get; set; } = true;
    public int HighUsageRepeatMinutes { get; set; } = 60;

    // MARK: - AI assistant

    /// <summary>Provider key, see <see cref="AIProviderInfo.Key"/>.</summary>
    public string AiProvider { get; set; } = "anthropic";
    public string AiOllamaUrl { get; set; } = "http://localhost:11434";
    /// <summary>API keys by provider key.</summary>
    public Dictionary<string, string> AiApiKeys { get; set; } = new();
    /// <summary>Chosen model ids by provider key.</summary>
    public Dictionary<string, string> AiModels { get; set; } = new();

    /// <summary>Reads the file anew; <see cref="Shared"/> is the copy read at start.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* malformed: defaults */ }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { /* best effort */ }
    }
}
