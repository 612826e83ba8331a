using System.Net.NetworkInformation;

namespace Obbenex.Services;

/// <summary>
/// Watches whether the machine is online (<see cref="IsOnline"/>) and, through
/// <see cref="AvailabilityChanged"/>, tells listeners when that changes.
/// </summary>
public static class NetworkMonitor
{
    /// <summary>Raised on a thread-pool thread. Marshal to the UI in the handler if
    /// it touches UI state.</summary>
    public static event Action<bool>? AvailabilityChanged;

    public static bool IsOnline { get; private set; } = NetworkInterface.GetIsNetworkAvailable();

    public static void Start()
    {
        // Global and static: there is nothing to dispose per-instance.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            IsOnline = e.IsAvailable;
            AvailabilityChanged?.Invoke(e.IsAvailable);
        };
    }
}
