/*
 * Display model for one Kubernetes event, with derived flags and text for warning styling, a
 * repeat count and the object it concerns.
 */
namespace Obbenex.Models;

public sealed class EventViewModel
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Type { get; init; } = "Warning";
    public string Reason { get; init; } = "";
    public string Message { get; init; } = "";
    public string ObjectKind { get; init; } = "";
    public string ObjectName { get; init; } = "";
    public string Namespace { get; init; } = "";
    public string Age { get; init; } = "";
    public int Count { get; init; }

    /// <summary>Raw last-seen time, used to load recent events first.</summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>
    /// Matched exactly and case-sensitively; Type defaults to "Warning".
    /// </summary>
    public bool IsWarning => Type == "Warning";
    /// <summary>
    /// A count of 0 or 1 shows no badge; a count of 5 gives CountText "×5".
    /// </summary>
    public bool HasCount => Count > 1;
    public string CountText => $"×{Count}";
    public bool HasObject => !string.IsNullOrEmpty(ObjectName);
    /// <summary>
    /// Kind "Pod", name "api-1" and namespace "default" give "Pod/api-1 · default".
    /// </summary>
    public string ObjectText => $"{ObjectKind}/{ObjectName} · {Namespace}";
}
