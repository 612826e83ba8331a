using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Obbenex.Localization;
using Obbenex.Models;
using Obbenex.Views;

namespace Obbenex.Services;

// MARK: - AI provider

public enum AIProvider { Anthropic, OpenAI, Ollama }

/// <summary>Static facts about each AI provider.</summary>
public static class AIProviderInfo
{
    /// <summary>The provider's key as stored in the settings.</summary>
    public static string Key(AIProvider p) => p switch
    {
        AIProvider.OpenAI => "openai",
        AIProvider.Ollama => "ollama",
        _ => "anthropic",
    };

    /// <summary>An unknown key falls back to Anthropic, the default provider.</summary>
    public static AIProvider FromKey(string? key) => key switch
    {
        "openai" => AIProvider.OpenAI,
        "ollama" => AIProvider.Ollama,
        _ => AIProvider.Anthropic,
    };

    public static string DisplayName(AIProvider p) => p switch
    {
        AIProvider.OpenAI => "OpenAI",
        AIProvider.Ollama => "Ollama",
        _ => "Anthropic",
    };

    /// <summary>Ollama runs locally and needs a URL instead of a key.</summary>
    public static bool RequiresKey(AIProvider p) => p != AIProvider.Ollama;

    /// <summary>Current model ids; the first is the provider's default.</summary>
    public static string[] KnownModels(AIProvider p) => p switch
    {
        AIProvider.OpenAI => ["gpt-4.1", "gpt-4.1-mini", "gpt-4o"],
        AIProvider.Ollama => ["llama3.1", "qwen2.5", "mistral"],
        _ => ["claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5"],
    };

    /// <summary>Model ids the provider no longer serves.</summary>
    public static string[] RetiredModels(AIProvider p) => p switch
    {
        AIProvider.OpenAI => ["gpt-4", "gpt-4-32k", "gpt-4-turbo", "gpt-3.5-turbo", "gpt-4-vision-preview"],
        AIProvider.Ollama => [],
        _ => ["claude-2.0", "claude-2.1", "claude-instant-1.2", "claude-3-opus-20240229",
              "claude-3-sonnet-20240229", "claude-3-5-sonnet-20240620", "claude-3-5-sonnet-20241022"],
    };
}

/// <summary>The configured provider with its key, URL and model, read from and written to the settings.</summary>
public static class AIConfig
{
    public static AIProvider Provider => AIProviderInfo.FromKey(AppSettings.Shared.AiProvider);

    /// <summary>A key provider needs its key, Ollama its URL.</summary>
    public static bool IsConfigured => AIProviderInfo.RequiresKey(Provider)
        ? !string.IsNullOrWhiteSpace(ApiKey(Provider))
        : !string.IsNullOrWhiteSpace(AppSettings.Shared.AiOllamaUrl);

    public static string? ApiKey(AIProvider p) =>
        AppSettings.Shared.AiApiKeys.GetValueOrDefault(AIProviderInfo.Key(p));

    public static void SetApiKey(AIProvider p, string key) =>
        AppSettings.Shared.AiApiKeys[AIProviderInfo.Key(p)] = key.Trim();

    /// <summary>The stored model, or the provider's default where none is stored.</summary>
    public static string Model(AIProvider p) =>
        AppSettings.Shared.AiModels.GetValueOrDefault(AIProviderInfo.Key(p)) is { Length: > 0 } m
            ? m
            : AIProviderInfo.KnownModels(p)[0];

    public static void SetModel(AIProvider p, string model) =>
        AppSettings.Shared.AiModels[AIProviderInfo.Key(p)] = model;

    /// <summary>
    /// A stored model id that its provider has retired becomes that provider's default; the
    /// settings are saved only when something changed.
    /// </summary>
    public static void MigrateLegacyModels()
    {
        var changed = false;
        foreach (var p in Enum.GetValues<AIProvider>())
        {
            var key = AIProviderInfo.Key(p);
            if (AppSettings.Shared.AiModels.TryGetValue(key, out var m) && AIProviderInfo.RetiredModels(p).Contains(m))
            {
                AppSettings.Shared.AiModels[key] = AIProviderInfo.KnownModels(p)[0];
                changed = true;
            }
        }
        if (changed) AppSettings.Shared.Save();
    }
}

/// <summary>What the assistant sends: a localized title, the system prompt and the raw
/// (not yet redacted) cluster content.</summary>
public sealed record AIRequest(string Title, string System, string RawContent);

/// <summary>The assistant's prompts, one per job.</summary>
public static class AIPrompts
{
    // AssistantWindow turns each fence into a command that TerminalView runs in Windows cmd.
    private const string Base =
        "You are a Kubernetes expert helping a developer from a desktop tray app. Answer briefly in " +
        "markdown. Put every command in its own ```cmd fence, one command per fence, ready to run as " +
        "it is in Windows cmd.exe: double quotes only (a double quote inside one is written \\\"), no " +
        "single quotes, no bash syntax such as $(…), pipes to grep or backslash line breaks.";

    public static AIRequest PodDiagnosis(string podName, string collected) => new(
        Loc.T("ai_title_pod_diagnosis", podName),
        Base + " Diagnose why this pod fails from its events and logs: name the likely cause, then the fix.",
        $"POD: {podName}\n\n{collected}");

    public static AIRequest EventExplain(EventViewModel e) => new(
        Loc.T("ai_title_event", e.Reason),
        Base + " Explain what this Kubernetes event means, whether it needs action, and what to do.",
        $"EVENT: [{e.Type}] {e.Reason} (×{e.Count})\nOBJECT: {e.ObjectText}\nAGE: {e.Age}\nMESSAGE: {e.Message}");

    public static AIRequest RightSizing(string label, string usage) => new(
        Loc.T("ai_title_right_sizing", label),
        Base + " Suggest CPU and memory requests and limits for this workload from its configured " +
        "resources and current usage, and give the kubectl command that sets them.",
        usage);

    public static AIRequest ErrorTranslate(string error) => new(
        Loc.T("ai_title_error"),
        Base + " Explain this kubectl error in plain words and how to resolve it.",
        $"ERROR: {error}");

    public static AIRequest LogExplain(string snippet) => new(
        Loc.T("ai_title_logs"),
        Base + " Explain these log lines: what happened, whether it is a problem, and what to check next.",
        $"LOG LINES:\n{snippet}");
}

/// <summary>Replaces secrets in cluster output before it leaves the machine.</summary>
public static class SecretRedactor
{
    public const string Marker = "[REDACTED]";

    // Each pattern's group "secret" is replaced; the text around it stays.
    private static readonly Regex[] Patterns =
    [
        new(@"(?<secret>-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----)"),
        new(@"(?<secret>\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+)"),
        new(@"(?i)\bbearer\s+(?<secret>[A-Za-z0-9\-._~+/]+=*)"),
        new(@"(?i)\b[a-z][a-z0-9+.-]*://[^/\s:@]+:(?<secret>[^@\s/]+)@"),
        new(@"(?i)[""']?[\w.-]*(?:password|passwd|pwd|secret|token|api[-_]?key|access[-_]?key|credentials?)[\w.-]*[""']?\s*[:=]\s*(?<secret>""[^""]*""|'[^']*'|[^\s,;}]+)"),
        new(@"(?<secret>\b(?:AKIA|ASIA)[A-Z0-9]{16}\b)"),
    ];

    /// <summary>The text with each secret replaced by <see cref="Marker"/>, and how many were replaced.</summary>
    public static (string Redacted, int Count) Redact(string text)
    {
        var count = 0;
        foreach (var pattern in Patterns)
        {
            text = pattern.Replace(text, m =>
            {
                var secret = m.Groups["secret"];
                // A value that an earlier pattern already replaced is not counted twice.
                if (secret.Value.Contains(Marker)) return m.Value;
                count++;
                return m.Value[..(secret.Index - m.Index)] + Marker + m.Value[(secret.Index - m.Index + secret.Length)..];
            });
        }
        return (text, count);
    }
}

/// <summary>One completion from the configured provider and model.</summary>
public static class AIService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>The answer's text. A failure throws with the provider's own error message.</summary>
    public static async Task<string> CompleteAsync(string system, string user)
    {
        var provider = AIConfig.Provider;
        var model = AIConfig.Model(provider);
        var messages = new List<object> { new { role = "user", content = user } };
        using var req = provider switch
        {
            AIProvider.OpenAI => Post("https://api.openai.com/v1/chat/completions",
                new { model, messages = messages.Prepend(new { role = "system", content = system }) }),
            AIProvider.Ollama => Post(AppSettings.Shared.AiOllamaUrl.TrimEnd('/') + "/api/chat",
                new { model, stream = false, messages = messages.Prepend(new { role = "system", content = system }) }),
            _ => Post("https://api.anthropic.com/v1/messages", new { model, max_tokens = 2048, system, messages }),
        };
        var key = AIConfig.ApiKey(provider) ?? "";
        if (provider == AIProvider.Anthropic)
        {
            req.Headers.Add("x-api-key", key);
            req.Headers.Add("anthropic-version", "2023-06-01");
        }
        else if (provider == AIProvider.OpenAI)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch { throw new Exception($"{AIProviderInfo.DisplayName(provider)}: HTTP {(int)resp.StatusCode}"); }
        // Anthropic, OpenAI and Ollama all report failures under "error", as an object with a
        // message or as a plain string.
        if (!resp.IsSuccessStatusCode || root.TryGetProperty("error", out _))
        {
            var message = root.TryGetProperty("error", out var err)
                ? err.ValueKind == JsonValueKind.String ? err.GetString()
                  : err.TryGetProperty("message", out var m) ? m.GetString() : null
                : null;
            throw new Exception(message ?? $"{AIProviderInfo.DisplayName(provider)}: HTTP {(int)resp.StatusCode}");
        }
        return provider switch
        {
            AIProvider.OpenAI => root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "",
            AIProvider.Ollama => root.GetProperty("message").GetProperty("content").GetString() ?? "",
            _ => string.Concat(root.GetProperty("content").EnumerateArray()
                     .Where(c => c.TryGetProperty("text", out _)).Select(c => c.GetProperty("text").GetString())),
        };
    }

    private static HttpRequestMessage Post(string url, object body) => new(HttpMethod.Post, url)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };
}

// MARK: - Updates

/// <summary>Compares this build with the version that the maker's site announces.</summary>
public static class UpdateService
{
    private const string VersionUrl = "https://obbenex.example/version.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Tells of a newer version through a notification; when not silent, also that the app is up
    /// to date or that the check failed.
    /// </summary>
    public static async Task CheckAsync(bool silent)
    {
        var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
        try
        {
            var json = await Http.GetStringAsync(VersionUrl).ConfigureAwait(false);
            var latest = Version.Parse(JsonDocument.Parse(json).RootElement.GetProperty("version").GetString() ?? "");
            if (latest > current)
                NotificationService.Show(Loc.T("update_available_title"), Loc.T("update_available_body", latest.ToString()));
            else if (!silent)
                NotificationService.Show(Loc.T("up_to_date_title"), Loc.T("up_to_date_body", current.ToString(3)));
        }
        catch (Exception ex)
        {
            if (!silent) NotificationService.Show(Loc.T("update_check_failed_title"), ex.Message);
        }
    }
}

// MARK: - Autostart

/// <summary>Launch at login through the current user's Run key.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Obbenex";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

// MARK: - Terminal

/// <summary>Opens terminal windows for a pod shell and for k9s.</summary>
public static class TerminalLauncher
{
    public static bool K9sInstalled() => KubernetesService.Shared.FindOnPath("k9s") is not null;

    /// <summary><c>kubectl exec -it</c> into the pod with bash where it has one, else sh.</summary>
    public static bool OpenShell(string context, string pod, string ns) =>
        Open(Loc.T("terminal_shell_title", pod),
            $"\"{KubernetesService.Shared.KubectlPath()}\"{ContextFlag(context)} exec -it {pod} -n {ns} -- " +
            "sh -c \"command -v bash >/dev/null && exec bash || exec sh\"");

    /// <summary>k9s on the context, in the namespace or in all of them when it is null.</summary>
    public static bool OpenK9s(string context, string? ns)
    {
        var k9s = KubernetesService.Shared.FindOnPath("k9s");
        if (k9s is null) return false;
        return Open("k9s", $"\"{k9s}\"{ContextFlag(context)}" + (ns is null ? " -A" : $" -n {ns}"));
    }

    private static string ContextFlag(string context) =>
        string.IsNullOrEmpty(context) ? "" : $" --context \"{context}\"";

    private static bool Open(string title, string commandLine)
    {
        try
        {
            TerminalWindow.Open(title, commandLine);
            return true;
        }
        catch { return false; }
    }
}

// MARK: - Demo data

public enum DemoResource { Cpu, Memory }

/// <summary>Whether the app runs on <see cref="DemoData"/> instead of kubectl.</summary>
public static class DemoMode
{
    public static bool IsActive
    {
        get => AppSettings.Shared.DemoMode;
        set { AppSettings.Shared.DemoMode = value; AppSettings.Shared.Save(); }
    }
}
