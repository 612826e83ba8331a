using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Obbenex.Services;

/// <summary>One activated device, as returned by the license server.
/// Only shown to owners who have tried to exceed their limit.</summary>
public sealed class LicenseDeviceInfo
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("first_seen")] public long FirstSeen { get; set; }
    [JsonPropertyName("last_seen")] public long LastSeen { get; set; }

    public string Display =>
        string.IsNullOrEmpty(Name) ? Localization.Loc.T("unnamed") : Name;
}

/// <summary>What <see cref="LicenseService.ActivateAsync"/> returns to the activation
/// window.</summary>
public sealed class ActivateResult
{
    public enum R { Ok, Invalid, Revoked, Network, Server, DeviceLimit }
    public R Result { get; init; }
    public string? Message { get; init; }
    public List<LicenseDeviceInfo> Devices { get; init; } = new();
    public static ActivateResult Ok() => new() { Result = R.Ok };
    public static ActivateResult Invalid() => new() { Result = R.Invalid };
    public static ActivateResult Revoked() => new() { Result = R.Revoked };
    public static ActivateResult Network() => new() { Result = R.Network };
    public static ActivateResult Server(string m) => new() { Result = R.Server, Message = m };
    public static ActivateResult Limit(List<LicenseDeviceInfo> d) => new() { Result = R.DeviceLimit, Devices = d };
}

/// <summary>
/// The client side of the licensing flow.
/// <para>
/// On every ordinary launch this is purely local: the cached activation token is
/// verified against the baked-in Ed25519 public key, so the app keeps working
/// offline. Network I/O only happens when the user explicitly activates or
/// deactivates, or when the cached token's recheck time has passed (a revalidation,
/// fire and forget).
/// </para>
/// </summary>
public partial class LicenseService : ObservableObject
{
    public static LicenseService Shared { get; } = new();

    // The public half of the license-signing key pair. It is not a secret.
    private const string PublicKeyBase64 = "8H0Qy7aO/PXMJGFjaEHjE2925MrKFKizhbY49Vp8uaE=";
    private const string ServerBase = "https://licensing.example";

    private const int TrialDays = 14;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLicensed), nameof(IsExpired), nameof(IsTrial), nameof(IsUsable), nameof(StatusText))]
    private LicenseKind _kind;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))] private int _trialDaysLeft = TrialDays;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))] private string _sku = "";

    public bool IsLicensed => Kind == LicenseKind.Licensed;
    public bool IsExpired => Kind == LicenseKind.Expired;
    public bool IsTrial => Kind == LicenseKind.Trial;
    public bool IsUsable => Kind != LicenseKind.Expired;

    /// <summary>Shown in the preferences window and the About dialog.</summary>
    public string StatusText => Kind switch
    {
        LicenseKind.Trial => Localization.Loc.T("trial_days_left", TrialDaysLeft),
        LicenseKind.Licensed => string.IsNullOrEmpty(Sku)
            ? Localization.Loc.T("license_active")
            : Localization.Loc.T("license_active_sku", Capitalize(Sku)),
        _ => Localization.Loc.T("trial_expired"),
    };

    private LicenseService() => Refresh();

    /// <summary>Re-reads stored state and recomputes <see cref="Kind"/>. Cheap and
    /// purely local; safe to call whenever a window opens.</summary>
    public void Refresh()
    {
        var key = LicenseStore.Get("key");
        var activation = LicenseStore.Get("activation");

        // The cached token counts only if its signature verifies, its payload parses and it was
        // issued for this device's id; a token copied from another machine fails the last check
        // and falls through to the trial path.
        if (key is not null && activation is not null &&
            VerifyToken(activation) is { } payload &&
            Deserialize<Activation>(payload) is { } act &&
            act.Did == DeviceId())
        {
            Sku = LicenseStore.Get("sku") ?? "";
            Kind = LicenseKind.Licensed;

            // Past the recheck time the app stays licensed and revalidates in the background; the
            // flag keeps repeated Refresh calls from starting a second request while one is in
            // flight.
            if (Now() > act.Rc && !_rechecking)
                _ = RecheckAsync(key);
            return;
        }

        // No valid activation: trial or expired.
        var now = Now();
        // On first run the trial starts now and is persisted, so later launches measure from the
        // same instant.
        var trialStart = ParseLong(LicenseStore.Get("trialStart")) ?? now;
        if (LicenseStore.Get("trialStart") is null)
            LicenseStore.Set("trialStart", now.ToString());

        // Clock-rollback protection: never let "now" appear to move backwards
        // relative to the last time we looked.
        var lastSeen = Math.Max(ParseLong(LicenseStore.Get("lastSeen")) ?? now, now);
        LicenseStore.Set("lastSeen", lastSeen.ToString());

        // Whole days elapsed, rounded down: 13.9 days gives 13, leaving 1 day; at 14 full days
        // left is 0 and the trial is expired.
        var elapsed = (int)((lastSeen - trialStart) / 86400);
        var left = TrialDays - elapsed;
        if (left > 0)
        {
            TrialDaysLeft = left;
            Kind = LicenseKind.Trial;
        }
        else
        {
            Kind = LicenseKind.Expired;
        }
    }

    /// <summary>Activate with a license key. Called from the activation window.</summary>
    public async Task<ActivateResult> ActivateAsync(string key)
    {
        // Surrounding whitespace from a pasted key is dropped; an empty key is rejected without a
        // network call.
        key = key.Trim();
        if (key.Length == 0) return ActivateResult.Invalid();

        try
        {
            var (body, status) = await PostAsync("/v1/activate",
                new { key, device_id = DeviceId(), device_name = DeviceName() });

            switch (status)
            {
                case 200:
                    var root = JsonDocument.Parse(body).RootElement;
                    var newToken = root.TryGetProperty("activation", out var tok) ? tok.GetString() : null;
                    // A 200 is trusted only if the token it carries verifies locally, so nothing
                    // is stored from a reply that would not pass Refresh.
                    if (newToken is null || VerifyToken(newToken) is null)
                        return ActivateResult.Server(Localization.Loc.T("invalid_server_response"));

                    LicenseStore.Set("key", key);
                    LicenseStore.Set("activation", newToken);
                    LicenseStore.Set("sku", root.TryGetProperty("sku", out var sku) ? sku.GetString() ?? "" : "");
                    // Refresh derives Kind from the stored token, so the new state takes effect
                    // the same way it would on the next launch.
                    Refresh();
                    return ActivateResult.Ok();

                case 403: return ActivateResult.Revoked();
                case 409: return ActivateResult.Limit(ParseDevices(body));
                default:  return ActivateResult.Server(TryMessage(body) ?? Localization.Loc.T("error_code", status));
            }
        }
        catch
        {
            return ActivateResult.Network();
        }
    }

    /// <summary>Free this device's seat.</summary>
    public async Task DeactivateThisDeviceAsync()
    {
        var key = LicenseStore.Get("key");
        if (key is not null)
        {
            // Local state is cleared even if the server call fails, so the device always ends
            // unlicensed; the seat may then stay taken on the server.
            try { await PostAsync("/v1/deactivate", new { key, device_id = DeviceId() }); } catch { /* best effort */ }
        }
        LicenseStore.Delete("key");
        LicenseStore.Delete("activation");
        LicenseStore.Delete("sku");
        Refresh();
    }

    /// <summary>Free a <i>different</i> device of the same key, by the device_id shown
    /// in the device-limit alert. No local state changes.</summary>
    public async Task FreeDeviceAsync(string key, string deviceId)
    {
        try { await PostAsync("/v1/deactivate", new { key, device_id = deviceId }); } catch { /* best effort */ }
    }

    // MARK: - Server check

    private bool _rechecking;

    /// <summary>Fire-and-forget revalidation of the cached activation.</summary>
    private async Task RecheckAsync(string key)
    {
        _rechecking = true;
        try
        {
            var (body, status) = await PostAsync("/v1/validate",
                new { key, device_id = DeviceId() });
            // Non-200 replies leave the cached activation untouched, so server trouble never
            // removes a license.
            if (status != 200) return;

            var root = JsonDocument.Parse(body).RootElement;
            // Only an explicit JSON false revokes; a missing or non-boolean "valid" falls through
            // to the token refresh branch.
            if (root.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.False)
            {
                // Revoked: the key comes off.
                LicenseStore.Delete("key");
                LicenseStore.Delete("activation");
                LicenseStore.Delete("sku");
                // Refresh changes observable properties bound to the UI, so it runs on the
                // dispatcher; this task may resume off the UI thread.
                System.Windows.Application.Current?.Dispatcher.Invoke(Refresh);
            }
            else if (root.TryGetProperty("activation", out var newTok) && newTok.GetString() is { } tok &&
                     VerifyToken(tok) is not null)
            {
                // Only the token is replaced, Kind is not recomputed, so the new recheck time
                // takes effect on the next Refresh.
                LicenseStore.Set("activation", tok);
            }
        }
        catch { /* offline: keep what we have */ }
        finally { _rechecking = false; }
    }

    // MARK: - Crypto & networking

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static async Task<(byte[] body, int status)> PostAsync(string path, object body)
    {
        var json = JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // Non-success status codes are returned rather than thrown; only transport failures and
        // timeouts raise.
        var resp = await Http.PostAsync(ServerBase + path, content);
        return (await resp.Content.ReadAsByteArrayAsync(), (int)resp.StatusCode);
    }

    /// <summary>Ed25519 verification of a <c>base64url(payload).base64url(sig)</c> token
    /// against the baked-in public key. Pure CPU, no network.</summary>
    private static byte[]? VerifyToken(string token)
    {
        // Splitting at the first dot only: any further dots stay in the signature part and make
        // base64 decoding fail, which returns null.
        var parts = token.Split('.', 2);
        if (parts.Length != 2) return null;
        try
        {
            var payload = Base64Url(parts[0]);
            var sig = Base64Url(parts[1]);
            var pub = Convert.FromBase64String(PublicKeyBase64);

            var verifier = new Ed25519Signer();
            // Offset 0 reads the 32-byte Ed25519 public key from the start of the decoded array.
            verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(sig) ? payload : null;
        }
        catch { return null; }
    }

    private static T? Deserialize<T>(byte[] payload) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(payload); } catch { return null; }
    }

    private static List<LicenseDeviceInfo> ParseDevices(byte[] data)
    {
        try
        {
            var root = JsonDocument.Parse(data).RootElement;
            if (root.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<LicenseDeviceInfo>>(devices.GetRawText()) ?? new();
        }
        catch { /* fall through */ }
        return new();
    }

    private static string? TryMessage(byte[] data)
    {
        try
        {
            var root = JsonDocument.Parse(data).RootElement;
            return root.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding: a length of 6 gets "==", 7 gets
    /// "=". A remainder of 1 is left as is and makes FromBase64String throw.
    /// </summary>
    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "=";  break;
        }
        return Convert.FromBase64String(s);
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static long? ParseLong(string? s) => long.TryParse(s, out var v) ? v : null;

    private static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];

    // MARK: - Device identity

    private static string DeviceId()
    {
        var guid = MachineGuid();
        // Falls back to a per-install id when the machine GUID cannot be read, so the device id is
        // then tied to this store and changes if it is lost.
        var basis = string.IsNullOrEmpty(guid) ? InstallId() : guid;
        // The "obbenex:" prefix keeps the hash distinct from other uses of the same machine GUID;
        // the result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obbenex:" + basis))).ToLowerInvariant();
    }

    private static string DeviceName() => Environment.MachineName;

    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, or "" if it cannot
    /// be read.</summary>
    private static string MachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Minted once per installation and kept in the same store as the rest
    /// of the license state.</summary>
    private static string InstallId()
    {
        var existing = LicenseStore.Get("installID");
        if (existing is not null) return existing;

        var id = Guid.NewGuid().ToString();
        LicenseStore.Set("installID", id);
        return id;
    }

    // MARK: - Wire types

    private sealed class Activation
    {
        [JsonPropertyName("lid")] public string Lid { get; set; } = "";
        [JsonPropertyName("did")] public string Did { get; set; } = "";
        /// <summary>
        /// Recheck time in Unix seconds, compared with Now() in Refresh.
        /// </summary>
        [JsonPropertyName("rc")]  public long Rc { get; set; }
    }
}
