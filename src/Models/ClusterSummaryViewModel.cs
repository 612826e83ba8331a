/*
 * Counts for one cluster context, graded into a health value and shown as problem-over-total text
 * for pods and nodes.
 */
namespace Obbenex.Models;

public sealed class ClusterSummaryViewModel
{
    public string Context { get; init; } = "";
    public bool Reachable { get; init; }
    public int TotalPods { get; init; }
    public int ProblemPods { get; init; }
    public int TotalNodes { get; init; }
    public int NotReadyNodes { get; init; }

    public ClusterHealth Health
    {
        get
        {
            // Checks run in order: an unreachable cluster is Unknown whatever its counts, and
            // problem pods outrank not-ready nodes, so 2 problem pods with 1 not-ready node give
            // Critical.
            if (!Reachable)
                return ClusterHealth.Unknown;
            if (ProblemPods > 0)
                return ClusterHealth.Critical;
            if (NotReadyNodes > 0)
                return ClusterHealth.Warning;
            return ClusterHealth.Healthy;
        }
    }

    public string PodsText => $"{ProblemPods}/{TotalPods}";
    public string NodesText => $"{NotReadyNodes}/{TotalNodes}";
}
