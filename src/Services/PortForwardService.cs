/*
 * Runs kubectl port-forward sessions as child processes and shows each as a PortForward row in an
 * observable list. Start builds the command, launches it and records the process under the row's
 * Id. Stop and StopAll kill processes and drop rows. When a process exits by itself, OnExited runs
 * on the UI dispatcher, releases the process and marks its row Failed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obbenex.Services;

public sealed partial class PortForward : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int LocalPort { get; init; }
    public int RemotePort { get; init; }
    public string Target { get; init; } = "";
    public string Namespace { get; init; } = "";

    /// <summary>
    /// Changing Status also raises change notification for IsRunning.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning))]
    private PortForwardStatus _status;

    public bool IsRunning => Status == PortForwardStatus.Running;

    public string Display => $"localhost:{LocalPort} → {Target}:{RemotePort}";
}

/// <summary>
/// Owns every <c>kubectl port-forward</c> session; <see cref="Forwards"/> is the
/// authoritative list and each element owns exactly one process.
/// </summary>
public sealed class PortForwardService
{
    public static readonly PortForwardService Shared = new();

    public ObservableCollection<PortForward> Forwards { get; } = new();

    /// <summary>
    /// Keyed by PortForward.Id; holds only sessions whose process started and has not yet been
    /// released.
    /// </summary>
    private readonly Dictionary<Guid, Process> _processes = new();

    private PortForwardService()
    {
    }

    /// <summary>Starts <c>kubectl port-forward</c> for <paramref name="target"/>, which
    /// is <c>pod/NAME</c> or <c>service/NAME</c>.</summary>
    public void Start(string context, string target, string ns, int localPort, int remotePort)
    {
        var pf = new PortForward
        {
            Target = target,
            Namespace = ns,
            LocalPort = localPort,
            RemotePort = remotePort,
            Status = PortForwardStatus.Running,
        };

        var psi = new ProcessStartInfo
        {
            FileName = KubernetesService.Shared.KubectlPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kubeconfig = AppSettings.Shared.KubeconfigPath;
        // A null or empty kubeconfig path adds no flag, so kubectl falls back to its own default.
        if (kubeconfig is { Length: > 0 })
        {
            psi.ArgumentList.Add("--kubeconfig");
            psi.ArgumentList.Add(kubeconfig);
        }
        if (!string.IsNullOrEmpty(context))
        {
            psi.ArgumentList.Add("--context");
            psi.ArgumentList.Add(context);
        }
        // Global flags go before the subcommand; the final argument pairs the ports, e.g. 8080 and
        // 80 give "8080:80".
        psi.ArgumentList.Add("port-forward");
        psi.ArgumentList.Add("-n");
        psi.ArgumentList.Add(ns);
        psi.ArgumentList.Add(target);
        psi.ArgumentList.Add($"{localPort}:{remotePort}");

        try
        {
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // Reconcile the row with reality when the process dies on its own.
            p.Exited += (_, _) => OnExited(pf.Id);

            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _processes[pf.Id] = p;
            Forwards.Add(pf);
        }
        catch
        {
            // A launch failure still adds a row, marked Failed; it has no process entry, so Stop
            // only removes the row.
            pf.Status = PortForwardStatus.Failed;
            Forwards.Add(pf);
        }
    }

    /// <summary>Stops one forwarder and drops it from the list.</summary>
    public void Stop(Guid id)
    {
        if (_processes.TryGetValue(id, out var p))
        {
            // Kills the whole tree so kubectl's children go too; an exit at this point may race
            // the HasExited check.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* best effort */ }
            _processes.Remove(id);
            p.Dispose();
        }

        var pf = Forwards.FirstOrDefault(f => f.Id == id);
        if (pf is not null) Forwards.Remove(pf);
    }

    /// <summary>Stops every forwarder and clears the list (app quit).</summary>
    public void StopAll()
    {
        foreach (var p in _processes.Values)
        {
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* best effort */ }
        }
        _processes.Clear();
        Forwards.Clear();
    }

    private void OnExited(Guid id)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Remove succeeds only if Stop or StopAll has not already taken the entry, so this
            // path disposes a process at most once.
            if (_processes.Remove(id, out var p)) p.Dispose();
            var pf = Forwards.FirstOrDefault(f => f.Id == id);
            // The row stays in the list as Failed rather than being removed.
            if (pf is not null) pf.Status = PortForwardStatus.Failed;
        });
    }
}
