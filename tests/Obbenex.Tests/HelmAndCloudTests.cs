using Obbenex.Services;
using Obbenex.ViewModels;
using Xunit;

namespace Obbenex.Tests;

/// <summary>The Helm tab and the cloud connections, through the helm and cloud CLI stand-ins.</summary>
public sealed class HelmAndCloudTests : TestBase, IDisposable
{
    private readonly ClusterStandIn _cluster;
    /// <summary>
    /// Captured at construction so Dispose can put back the PATH that tests overwrite.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private static KubernetesService Kube => KubernetesService.Shared;

    public HelmAndCloudTests() => _cluster = new ClusterStandIn();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        // Both are set by only some tests; clearing them keeps them out of later tests.
        Environment.SetEnvironmentVariable("KUBECONFIG", null);
        Environment.SetEnvironmentVariable("PATHEXT", null);
        _cluster.Dispose();
    }

    /// <summary>PATH with only the `where` stand-in, so no other CLI is found.</summary>
    private static void OnlyWhereOnPath()
    {
        // A fresh directory per call, so the link never collides with one made earlier.
        var dir = Directory.CreateDirectory(Path.Combine(TestSetup.Temp, Guid.NewGuid().ToString("n"))).FullName;
        File.CreateSymbolicLink(Path.Combine(dir, "where"), Path.Combine(TestSetup.Stubs, "where"));
        Environment.SetEnvironmentVariable("PATH", dir);
    }

    [Fact]
    public async Task HelmTabListsReleasesAndRunsTheirActions()
    {
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        // Selecting Helm before the initial context load finishes would race that load.
        await Until(() => !vm.IsSwitchingContext && !vm.IsLoading);
        vm.SelectHelmCommand.Execute(null);
        await Until(() => vm.HasHelmReleases && !vm.IsLoading);
        Assert.Equal(new[] { "billing-db", "grafana", "ingress-nginx" }, vm.HelmReleases.Select(r => r.Name));
        // Index 1 is grafana because the list is ordered by name, as asserted above.
        var grafana = vm.HelmReleases[1];
        Assert.Equal("grafana-8.5.2 · rev 2 · v11.3.0", grafana.Subtitle);
        Assert.True(grafana.CanRollback);
        Assert.Equal("failed", vm.HelmReleases[0].Status);

        var values = await Kube.HelmValuesAsync("grafana", "monitoring");
        Assert.Contains("persistence:\n  enabled: true\n  size: 10Gi", values);

        Assert.Equal("Rollback was a success! Happy Helming!", await Kube.HelmRollbackAsync("grafana", "monitoring", grafana.PreviousRevision));
        var history = await Kube.HelmHistoryAsync("grafana", "monitoring");
        Assert.Matches(@"\n3\s.*deployed\s+\tgrafana-8\.4\.0\s*\t11\.2\.0\s*\tRollback to 1", history);
        // An unknown revision comes back as the CLI's error text, not as an exception.
        Assert.Contains("release has no 7 version", await Kube.HelmRollbackAsync("grafana", "monitoring", 7));

        Assert.Equal("release \"billing-db\" uninstalled", await Kube.HelmUninstallAsync("billing-db", "payments"));
        var after = await Kube.ListHelmReleasesAsync();
        Assert.Equal(new[] { "grafana", "ingress-nginx" }, after.Select(r => r.Name));
        // Rolling back to revision 1 adds a new revision 3 rather than reusing 1.
        Assert.Equal(3, after[0].Revision);

        OnlyWhereOnPath();
        Assert.False(Kube.HelmInstalled());
        // Without helm, listing yields nothing instead of throwing.
        Assert.Empty(await Kube.ListHelmReleasesAsync());
    }

    [Theory]
    [InlineData("az", "prod-aks")]
    [InlineData("aws", "arn:aws:eks:eu-west-1:123456789012:cluster/prod-aks")]
    [InlineData("gcloud", "gke_acme_europe-west1-b_prod-aks")]
    [InlineData("doctl", "do-nyc1-prod-aks")]
    public async Task EachCloudLoginAddsItsContext(string cli, string context)
    {
        // As ConnectControl does: sign in into $KUBECONFIG, then back to the default kubeconfig.
        Environment.SetEnvironmentVariable("KUBECONFIG", _cluster.Kubeconfig);
        Assert.True(Kube.IsCliInstalled(cli));
        await (cli switch
        {
            "az" => Kube.LoginAksAsync("shop-rg", "prod-aks"),
            "aws" => Kube.LoginEksAsync("eu-west-1", "prod-aks"),
            "gcloud" => Kube.LoginGkeAsync("acme", "europe-west1-b", "prod-aks", zonal: true),
            _ => Kube.LoginDoksAsync("prod-aks"),
        });
        Kube.KubeconfigPath = null;
        var vm = new MainViewModel();
        await vm.ReloadAsync();
        Assert.Contains(context, vm.Contexts);
        Assert.Equal(context, vm.SelectedContext);
        await Until(() => !vm.IsSwitchingContext && !vm.IsLoading);
        Assert.Equal(5, vm.Deployments.Count);
    }

    [Fact]
    public async Task AMissingOrFailingCliIsReported()
    {
        Environment.SetEnvironmentVariable("KUBECONFIG", _cluster.Kubeconfig);
        // The CLI's stderr line becomes the exception message unchanged.
        var ex = await Assert.ThrowsAsync<Exception>(() => Kube.LoginGkeAsync("", "europe-west1", "prod", zonal: false));
        Assert.Equal("ERROR: (gcloud.container.clusters.get-credentials) The required property [project] is not currently set.", ex.Message);

        // The az install holds a bash script beside its shim, and `where` lists the script first.
        var dir = Directory.CreateDirectory(Path.Combine(TestSetup.Temp, Guid.NewGuid().ToString("n"))).FullName;
        foreach (var (name, body) in new[] { ("az", "echo 'not a valid Win32 application' >&2; exit 1"), ("az.exe", $"exec '{TestSetup.Stubs}/az' \"$@\"") })
        {
            File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(Path.Combine(dir, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + _path);
        // Makes the .EXE suffix count as executable, so the extensionless script can be passed
        // over.
        Environment.SetEnvironmentVariable("PATHEXT", ".COM;.EXE;.BAT;.CMD");
        await Kube.LoginAksAsync("shop-rg", "prod-aks");

        OnlyWhereOnPath();
        Assert.False(Kube.IsCliInstalled("az"));
        Assert.Equal("winget install -e --id Microsoft.AzureCLI", KubernetesService.InstallCommand("az"));
        await Assert.ThrowsAsync<Exception>(() => Kube.LoginAksAsync("rg", "prod"));
    }
}
