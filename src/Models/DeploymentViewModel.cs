/*
 * Observable view model for one workload of kind Deployment, StatefulSet or DaemonSet, holding its
 * pods, generated expand, watch and group-mute properties, kind labels and a health grade derived
 * from pod states and replica counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obbenex.Models;

public sealed partial class DeploymentViewModel : ObservableObject
{
    /// <summary>
    /// A fresh GUID per instance, so two models built for the same workload differ here; WatchKey
    /// is the name-based identity.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public string Namespace { get; init; } = "";
    /// <summary>
    /// Pods can be replaced; Health and the other computed properties are plain getters that read
    /// the current list and raise no change notification of their own.
    /// </summary>
    public List<PodViewModel> Pods { get; set; } = [];

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isWatched;

    /// <summary>True when this workload is muted as a whole group (its toggle covers all pods).</summary>
    [ObservableProperty]
    private bool _isGroupMuted;

    /// <summary>Resource kind: "deployment" | "statefulset" | "daemonset".</summary>
    public string Kind { get; set; } = "deployment";

    /// <summary>Display marker for non-Deployment kinds; empty for Deployment.</summary>
    public string KindLabel => Kind switch
    {
        "statefulset" => "STS",
        "daemonset" => "DS",
        _ => "",
    };

    /// <summary>
    /// Kind is matched case-sensitively, and any value other than the two listed names is shown as
    /// Deployment.
    /// </summary>
    public string KindFullName => Kind switch
    {
        "statefulset" => "StatefulSet",
        "daemonset" => "DaemonSet",
        _ => "Deployment",
    };
    public bool HasKindLabel => KindLabel.Length > 0;
    /// <summary>
    /// Only the exact "daemonset" kind is not scalable; any other Kind string counts as scalable.
    /// </summary>
    public bool IsScalable => Kind != "daemonset";
    public int Replicas { get; set; }
    public int ReadyReplicas { get; set; }

    /// <summary>
    /// Namespace and name joined by a slash, such as "default/api".
    /// </summary>
    public string WatchKey => $"{Namespace}/{Name}";

    public ClusterHealth Health
    {
        get
        {
            // No pods means Unknown even when replicas are configured; then Failed or
            // CrashLoopBackOff gives Critical, Pending or more than 3 restarts gives Warning, and
            // 2 ready of 3 replicas also gives Warning.
            if (Pods.Count == 0)
                return ClusterHealth.Unknown;
            if (Pods.Any(p => p.Status is PodPhase.Failed or PodPhase.CrashLoopBackOff))
                return ClusterHealth.Critical;
            if (Pods.Any(p => p.Status is PodPhase.Pending || p.Restarts > 3))
                return ClusterHealth.Warning;
            if (ReadyReplicas < Replicas)
                return ClusterHealth.Warning;
            return ClusterHealth.Healthy;
        }
    }
}
