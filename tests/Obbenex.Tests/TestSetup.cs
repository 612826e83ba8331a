using System.Runtime.CompilerServices;
using Obbenex.Localization;
using Obbenex.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obbenex.Tests;

/// <summary>Runs before any test: settings and licence state go to a folder of this run, and
/// the stand-ins in stubs/ come first on PATH.</summary>
internal static class TestSetup
{
    public static readonly string Root = FindRoot();
    public static readonly string Stubs = Path.Combine(Root, "stubs");
    public static readonly string Temp = Directory.CreateTempSubdirectory("obbenex-tests").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        // %APPDATA% is XDG_CONFIG_HOME on Linux, where GetFolderPath answers only for a folder that exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName);
        // kubectl keeps its discovery cache here instead of in the home folder.
        Environment.SetEnvironmentVariable("KUBECACHEDIR", Path.Combine(Temp, "kube-cache"));
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Loc.Init();
    }

    /// <summary>Starts a stand-in of stubs/ and waits for its `ready URL` line; the URL.</summary>
    public static (System.Diagnostics.Process Process, string Url) StartStandIn(string name, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Stubs, name), args)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        var process = System.Diagnostics.Process.Start(psi)!;
        var line = process.StandardOutput.ReadLine();
        if (line is null || !line.StartsWith("ready ")) throw new InvalidOperationException($"{name} stand-in did not start");
        return (process, line["ready ".Length..]);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above the test output");
    }
}

/// <summary>Each test starts from the same settings: no saved context, no demo, notifications off.</summary>
public abstract class TestBase
{
    protected TestBase()
    {
        var s = AppSettings.Shared;
        s.SelectedContext = null;
        s.NamespacesByContext.Clear();
        s.Watchlists.Clear();
        s.DemoMode = false;
        s.KubeconfigPath = null;
        s.NotifyOnCrash = s.NotifyOnScaling = s.NotifyOnHighUsage = false;
        s.EventsWarningsOnly = true;
        KubernetesService.Shared.CurrentContext = null;
    }

    /// <summary>Waits for a condition that a fire-and-forget task of the view model settles.</summary>
    protected static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }
}

/// <summary>The cluster stand-in (stubs/kube-apiserver) on a free port, fresh from its seed, with
/// the app's kubeconfig setting pointed at the kubeconfig it writes.</summary>
public sealed class ClusterStandIn : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    public string Kubeconfig { get; } = Path.Combine(TestSetup.Temp, Guid.NewGuid().ToString("n"), "kubeconfig");

    public ClusterStandIn()
    {
        (_process, _) = TestSetup.StartStandIn("kube-apiserver", "--kubeconfig", Kubeconfig);
        AppSettings.Shared.KubeconfigPath = Kubeconfig;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(); } catch { }
        _process.Dispose();
    }
}
