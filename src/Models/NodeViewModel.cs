/*
 * Display model for one node: readiness, the unschedulable flag and three pressure conditions
 * graded into a health value, plus localized readiness text and a summary of active pressures.
 */
using Obbenex.Localization;

namespace Obbenex.Models;

public sealed class NodeViewModel
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public bool IsReady { get; init; }
    public string KubeletVersion { get; init; } = "";
    public string Age { get; init; } = "";
    public bool Unschedulable { get; init; }

    // Pressure conditions: likely answers to "why is the cluster slow?".
    public bool MemoryPressure { get; init; }
    public bool DiskPressure { get; init; }
    public bool PidPressure { get; init; }

    public ClusterHealth Health
    {
        get
        {
            // Not ready outranks everything, so a not-ready node under memory pressure is
            // Critical; otherwise unschedulable or any pressure gives Warning.
            if (!IsReady)
                return ClusterHealth.Critical;
            if (MemoryPressure || DiskPressure || PidPressure || Unschedulable)
                return ClusterHealth.Warning;
            return ClusterHealth.Healthy;
        }
    }

    /// <summary>
    /// Loc.T returns the key itself when no translation is loaded.
    /// </summary>
    public string ReadyText => IsReady ? Loc.T("node_ready") : Loc.T("node_notready");
    public bool HasKubeletVersion => !string.IsNullOrEmpty(KubeletVersion);

    /// <summary>
    /// Leaves out Unschedulable, so a node can grade Warning while this is false.
    /// </summary>
    public bool HasPressure => MemoryPressure || DiskPressure || PidPressure;

    /// <summary>Human-readable list of the conditions that are "bad".</summary>
    public string PressureText
    {
        get
        {
            var parts = new List<string>();
            if (MemoryPressure)
                parts.Add("MemoryPressure");
            if (DiskPressure)
                parts.Add("DiskPressure");
            if (PidPressure)
                parts.Add("PIDPressure");
            // Names are joined by two spaces, such as "MemoryPressure  DiskPressure", and the text
            // is empty when no pressure is set.
            return string.Join("  ", parts);
        }
    }
}
