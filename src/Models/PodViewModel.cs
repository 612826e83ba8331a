/*
 * Display models for a pod and its containers: status, restarts, container readiness counts,
 * optional usage text with percentages, metric histories for sparklines and a mute flag.
 */
namespace Obbenex.Models;

public sealed class ContainerViewModel
{
    public string Name { get; init; } = "";

    public PodPhase Status { get; init; }

    public string StateText { get; init; } = "";

    public int Restarts { get; init; }

    public bool IsReady { get; init; }

    public bool HasRestarts => Restarts > 0;
}

public sealed class PodViewModel
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public string Namespace { get; init; } = "";
    public PodPhase Status { get; init; }
    /// <summary>Why the pod is in its state, such as "CrashLoopBackOff"; null when nothing to tell.</summary>
    public string? StatusReason { get; init; }
    /// <summary>
    /// Pod-level restart count; DeploymentViewModel grades a pod with more than 3 as Warning.
    /// </summary>
    public int Restarts { get; init; }
    public string Age { get; init; } = "";
    public bool IsReady { get; init; }
    public List<ContainerViewModel> Containers { get; init; } = [];
    public string? CpuUsage { get; init; }
    public string? MemoryUsage { get; init; }
    public double? CpuPercent { get; init; }
    public double? MemoryPercent { get; init; }
    public string? Uptime { get; init; }

    /// <summary>
    /// Set apart from Containers, so these counts need not match that list.
    /// </summary>
    public int ReadyCount { get; init; }
    public int TotalContainers { get; init; }
    public bool HasMultipleContainers => TotalContainers > 1;
    public string ReadyText => $"{ReadyCount}/{TotalContainers}";
    /// <summary>
    /// Compares the two counts only, so 0 of 0 counts as all ready.
    /// </summary>
    public bool AllReady => ReadyCount == TotalContainers;

    public bool HasRestarts => Restarts > 0;
    /// <summary>
    /// Only the uptime, CPU and memory strings count; a percentage without its usage text does not.
    /// </summary>
    public bool HasMetrics => HasUptime || HasCpu || HasMemory;
    public bool HasUptime => !string.IsNullOrEmpty(Uptime);
    public bool HasCpu => !string.IsNullOrEmpty(CpuUsage);
    public bool HasMemory => !string.IsNullOrEmpty(MemoryUsage);
    /// <summary>
    /// Usage "120m" with 12.4 percent gives "120m (12%)"; without a percentage the usage alone, or
    /// empty when that is null.
    /// </summary>
    public string CpuText => CpuPercent is { } p ? $"{CpuUsage} ({p:0}%)" : CpuUsage ?? "";
    public string MemoryText => MemoryPercent is { } p ? $"{MemoryUsage} ({p:0}%)" : MemoryUsage ?? "";

    /// <summary>Recent metric samples for the per-pod sparklines (oldest first).</summary>
    public MetricSample[] CpuHistory { get; set; } = [];

    public MetricSample[] MemHistory { get; set; } = [];

    /// <summary>
    /// A sparkline needs at least two samples; a single sample gives false.
    /// </summary>
    public bool HasCpuHistory => CpuHistory.Length >= 2;
    public bool HasMemHistory => MemHistory.Length >= 2;

    /// <summary>True when this pod is muted by the user (pod-level or via its deployment).</summary>
    public bool IsMuted { get; set; }
}
