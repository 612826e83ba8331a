namespace Obbenex.Models;

public sealed class HelmReleaseViewModel
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public string Namespace { get; init; } = "";
    public string Chart { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string Status { get; init; } = "";
    public int Revision { get; init; } = 1;
    public string Updated { get; init; } = "";

    /// <summary>
    /// Only "deployed" is healthy; any status containing "fail" or "error" is Critical, and
    /// everything else, such as pending states, is a Warning.
    /// </summary>
    public ClusterHealth Health => Status.ToLowerInvariant() switch
    {
        "deployed" => ClusterHealth.Healthy,
        var s when s.Contains("fail") || s.Contains("error") => ClusterHealth.Critical,
        _ => ClusterHealth.Warning,
    };

    /// <summary>Chart · revision, with the app version appended when known.</summary>
    public string Subtitle
    {
        get
        {
            // With Chart "nginx-1.2", Revision 4 and AppVersion "1.25" this gives "nginx-1.2 · rev
            // 4 · v1.25".
            var parts = new List<string> { Chart, $"rev {Revision}" };
            if (!string.IsNullOrEmpty(AppVersion))
                parts.Add("v" + AppVersion);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>The revision to roll back to — one before the current one.</summary>
    public int PreviousRevision => Math.Max(1, Revision - 1);

    /// <summary>A release at revision 1 has nothing to roll back to.</summary>
    public bool CanRollback => Revision > 1;
}
