/*
 * Enums shared by the models: a health grade, a pod phase and a menu tab.
 */
namespace Obbenex.Models;

public enum ClusterHealth
{
    Healthy,
    Warning,
    Critical,
    Unknown,
}

public enum PodPhase
{
    Running,
    Pending,
    Succeeded,
    Failed,
    CrashLoopBackOff,
    Unknown,
}

public enum MenuTab
{
    Workloads,
    Nodes,
    Events,
    Helm,
}
