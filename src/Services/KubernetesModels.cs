/*
 * Typed shapes for the JSON that kubectl and helm print, which System.Text.Json fills when
 * KubernetesService reads their output. Every list reply shares ItemList<T>, and the named
 * subclasses give each kind its own target type. Pods, workloads, events and nodes nest metadata,
 * spec and status objects that are mostly nullable, so a reader must expect any level to be
 * missing. Deployments, StatefulSets and DaemonSets are read into the one Workload shape, whose
 * status holds the fields of all three.
 */
using System.Text.Json.Serialization;

namespace Obbenex.Services;

// The parts of kubectl's and helm's JSON output that KubernetesService reads. Property names match
// case-insensitively, so only names that differ in more than case carry an attribute.

// MARK: - Common

public sealed class ObjectMeta
{
    /// <summary>
    /// Defaults to empty rather than null, so reading the name needs no null check when the JSON
    /// leaves it out.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Namespace { get; set; }
    public string? Uid { get; set; }
    public Dictionary<string, string>? Labels { get; set; }
    public List<OwnerReference>? OwnerReferences { get; set; }
    /// <summary>
    /// Kept as the raw text kubectl prints; nothing here parses it.
    /// </summary>
    public string? CreationTimestamp { get; set; }
}

public sealed class OwnerReference
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ItemList<T>
{
    /// <summary>
    /// Starts empty, so a reply with no items property still gives an empty list rather than null.
    /// </summary>
    public List<T> Items { get; set; } = new();
}

// MARK: - Kubeconfig & namespaces

public sealed class Kubeconfig
{
    public List<NamedContext>? Contexts { get; set; }
    /// <summary>
    /// The key holds a hyphen, which no C# property name can, so the attribute maps it.
    /// </summary>
    [JsonPropertyName("current-context")] public string? CurrentContext { get; set; }
}

public sealed class NamedContext
{
    public string Name { get; set; } = "";
}

public sealed class NamespaceItem
{
    public ObjectMeta Metadata { get; set; } = new();
}

public sealed class NamespaceList : ItemList<NamespaceItem> { }

// MARK: - Pods

public sealed class PodList : ItemList<Pod> { }

public sealed class Pod
{
    public ObjectMeta Metadata { get; set; } = new();
    /// <summary>
    /// Spec and status may both be absent from the JSON, so both stay nullable.
    /// </summary>
    public PodSpec? Spec { get; set; }
    public PodStatus? Status { get; set; }
}

public sealed class PodSpec
{
    public List<Container>? Containers { get; set; }
}

public sealed class Container
{
    public ResourceRequirements? Resources { get; set; }
}

public sealed class ResourceRequirements
{
    /// <summary>
    /// Only limits are read, not requests; each value is a quantity string as kubectl writes it,
    /// such as "500m" or "256Mi".
    /// </summary>
    public ResourceValues? Limits { get; set; }
}

public sealed class ResourceValues
{
    public string? Cpu { get; set; }
    public string? Memory { get; set; }
}

public sealed class PodStatus
{
    public string? Phase { get; set; }
    public string? StartTime { get; set; }
    public List<ContainerStatus>? ContainerStatuses { get; set; }
}

public sealed class ContainerStatus
{
    public string Name { get; set; } = "";
    public bool Ready { get; set; }
    /// <summary>
    /// Counts the restarts of this one container; a pod's total is the sum over its containers.
    /// </summary>
    public int RestartCount { get; set; }
    public ContainerState? State { get; set; }
}

public sealed class ContainerState
{
    /// <summary>
    /// Kubernetes fills one of these three to give the container's current state; the other two
    /// stay null.
    /// </summary>
    public ContainerStateWaiting? Waiting { get; set; }
    public ContainerStateRunning? Running { get; set; }
    public ContainerStateTerminated? Terminated { get; set; }
}

public sealed class ContainerStateWaiting
{
    public string? Reason { get; set; }
}

public sealed class ContainerStateRunning
{
    public string? StartedAt { get; set; }
}

public sealed class ContainerStateTerminated
{
    public int? ExitCode { get; set; }
    public string? Reason { get; set; }
}

// MARK: - Workloads

/// <summary>A Deployment, StatefulSet or DaemonSet; each reads only its own status fields.</summary>
public sealed class Workload
{
    public ObjectMeta Metadata { get; set; } = new();
    public WorkloadSpec Spec { get; set; } = new();
    public WorkloadStatus? Status { get; set; }
}

public sealed class WorkloadSpec
{
    /// <summary>
    /// Null for a DaemonSet, which has no replica count; its size comes from DesiredNumberScheduled
    /// instead.
    /// </summary>
    public int? Replicas { get; set; }
}

public sealed class WorkloadStatus
{
    /// <summary>
    /// ReadyReplicas belongs to Deployments and StatefulSets, while DesiredNumberScheduled and
    /// NumberReady belong to DaemonSets.
    /// </summary>
    public int? ReadyReplicas { get; set; }
    public int? DesiredNumberScheduled { get; set; }
    public int? NumberReady { get; set; }
}

/// <summary>
/// Three list types over one element type, so each kubectl get can be deserialized to its own type.
/// </summary>
public sealed class DeploymentList : ItemList<Workload> { }
public sealed class StatefulSetList : ItemList<Workload> { }
public sealed class DaemonSetList : ItemList<Workload> { }

// MARK: - Events

public sealed class EventList : ItemList<EventItem> { }

public sealed class EventItem
{
    public ObjectMeta Metadata { get; set; } = new();
    public string? Type { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// How many times the event repeated; the tests read 42 for a back-off.
    /// </summary>
    public int? Count { get; set; }
    /// <summary>
    /// An event may carry either timestamp depending on how it was recorded, so both are kept.
    /// </summary>
    public string? LastTimestamp { get; set; }
    public string? EventTime { get; set; }
    /// <summary>
    /// The object the event is about, shown in the UI as kind/name with its namespace.
    /// </summary>
    public ObjectReference? InvolvedObject { get; set; }
}

public sealed class ObjectReference
{
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public string? Namespace { get; set; }
}

// MARK: - Nodes

public sealed class NodeList : ItemList<Node> { }

public sealed class Node
{
    public ObjectMeta Metadata { get; set; } = new();
    public NodeSpec? Spec { get; set; }
    public NodeStatus? Status { get; set; }
}

public sealed class NodeSpec
{
    /// <summary>
    /// Null or false means the node accepts new pods; cordoning sets it true.
    /// </summary>
    public bool? Unschedulable { get; set; }
}

public sealed class NodeStatus
{
    public List<NodeCondition>? Conditions { get; set; }
    public NodeSystemInfo? NodeInfo { get; set; }
}

public sealed class NodeCondition
{
    /// <summary>
    /// Type names a condition such as Ready or MemoryPressure; Status holds the string "True",
    /// "False" or "Unknown".
    /// </summary>
    public string Type { get; set; } = "";
    public string? Status { get; set; }
}

public sealed class NodeSystemInfo
{
    public string? KubeletVersion { get; set; }
}

// MARK: - Helm

/// <summary>One row of <c>helm list -o json</c>; helm writes the revision as a string.</summary>
public sealed class HelmRelease
{
    public string? Name { get; set; }
    public string? Namespace { get; set; }
    public string? Revision { get; set; }
    public string? Updated { get; set; }
    public string? Status { get; set; }
    public string? Chart { get; set; }
    /// <summary>
    /// The snake_case key differs from the property by more than case, so it is named outright.
    /// </summary>
    [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
}
