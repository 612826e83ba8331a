/*
 * Drives KubernetesService and MainViewModel against a fresh ClusterStandIn for each test and
 * checks what reaches the UI and the cluster: context and namespace choice, workload grouping with
 * metrics and health, scaling, rollouts, node actions, events, logs, YAML apply, the overview of
 * contexts and the assistant's context text. Tests that open a view model wait in OpenAsync until
 * its first context switch and load have settled. Tests that call the service directly set its
 * CurrentContext to dev first, because the service instance is shared. What the view model chooses
 * is read back from AppSettings.Shared, where it stores those choices.
 */
using Obbenex.Localization;
using Obbenex.Models;
using Obbenex.Services;
using Obbenex.ViewModels;
using Xunit;

namespace Obbenex.Tests;

/// <summary>The kubectl jobs, each against its own cluster stand-in.</summary>
public sealed class ClusterTests : TestBase, IDisposable
{
    // Started after TestBase has reset the settings, so the kubeconfig setting points at it.
    private readonly ClusterStandIn _cluster;
    /// <summary>
    /// One shared service; its CurrentContext carries over between tests, so tests that skip
    /// OpenAsync set it themselves.
    /// </summary>
    private static KubernetesService Kube => KubernetesService.Shared;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own cluster and Dispose
    /// stops it.
    /// </summary>
    public ClusterTests() => _cluster = new ClusterStandIn();

    public void Dispose() => _cluster.Dispose();

    /// <summary>A view model as the popover starts it, once its first context switch has settled.</summary>
    private static async Task<MainViewModel> OpenAsync()
    {
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        // Waiting on both flags makes the Deployments list belong to the chosen context before any
        // assertion reads it.
        await Until(() => !vm.IsSwitchingContext && !vm.IsLoading);
        return vm;
    }

    /// <summary>
    /// Single throws on a missing or repeated name, so this also asserts exactly one workload of
    /// that name.
    /// </summary>
    private static async Task<List<PodViewModel>> PodsOf(string name, string ns) =>
        (await Kube.GetWorkloadsAsync(ns)).Single(d => d.Name == name).Pods;

    [Fact]
    public async Task ContextsLoadAndTheSavedElseCurrentContextIsChosen()
    {
        var vm = await OpenAsync();
        Assert.True(vm.HasKubectl);
        // With nothing saved, dev is chosen; later the saved staging wins over it.
        Assert.Equal(new[] { "dev", "gone", "staging" }, vm.Contexts);
        Assert.Equal("dev", vm.SelectedContext);
        // The list opens with the __all__ entry, followed by the namespaces in order.
        Assert.Equal(new[] { "__all__", "default", "kube-system", "monitoring", "payments", "shop" }, vm.Namespaces);

        vm.SelectedNamespace = "shop";
        await Until(() => vm.Deployments.All(d => d.Namespace == "shop") && !vm.IsLoading);
        Assert.Equal(new[] { "web" }, vm.Deployments.Select(d => d.Name));
        // The choice is saved per context, keyed by the context name.
        Assert.Equal("shop", AppSettings.Shared.NamespacesByContext["dev"]);
        // The picker writes null while its list is replaced; the saved choice stays.
        vm.SelectedNamespace = null!;
        Assert.Equal("shop", AppSettings.Shared.NamespacesByContext["dev"]);

        AppSettings.Shared.SelectedContext = "staging";
        AppSettings.Shared.NamespacesByContext["staging"] = "staging";
        // A second view model reads the saved context and that context's saved namespace.
        var again = await OpenAsync();
        Assert.Equal("staging", again.SelectedContext);
        Assert.Equal("staging", again.SelectedNamespace);
        Assert.Equal(new[] { "api", "redis" }, again.Deployments.Select(d => d.Name).Order());

        // A switch while a fetch of the old context still runs ends with the new context's rows.
        again.RefreshCommand.Execute(null);
        // The context changes while the refresh is still running; Until gets 10 as its limit while
        // the final rows must be dev's web alone.
        again.SelectedContext = "dev";
        await Until(() => !again.IsSwitchingContext && !again.IsLoading && again.Deployments.Select(d => d.Name).SequenceEqual(["web"]), 10);
    }

    [Fact]
    public async Task WorkloadsArePartitionedWithTheirPodsMetricsAndHealth()
    {
        var vm = await OpenAsync();
        var byName = vm.Deployments.ToDictionary(d => d.Name);
        // Deployments, StatefulSets and DaemonSets all land in one list, each tagged with its
        // kind.
        Assert.Equal(new[] { "coredns", "node-exporter", "postgres", "web", "worker" }, byName.Keys.Order());
        Assert.Equal("statefulset", byName["postgres"].Kind);
        Assert.Equal("daemonset", byName["node-exporter"].Kind);
        Assert.Equal(3, byName["node-exporter"].Pods.Count);
        // The DaemonSet's replica count equals its three scheduled pods.
        Assert.Equal(3, byName["node-exporter"].Replicas);

        var busy = byName["web"].Pods.Single(p => p.Name == "web-6b4c9d7f5-4tzln");
        // 410m used against a 500m limit gives 82%; 230Mi against 256Mi gives about 89.8%.
        Assert.Equal(82, busy.CpuPercent!.Value, 1);
        Assert.Equal(230.0 / 256 * 100, busy.MemoryPercent!.Value, 1);
        Assert.Equal("410m (82%)", busy.CpuText);
        Assert.Equal(6, byName["web"].Pods.Single(p => p.Name.EndsWith("9hcxb")).Restarts);

        var crashing = byName["worker"].Pods.Single();
        Assert.Equal(PodPhase.CrashLoopBackOff, crashing.Status);
        // The crash-looping pod has no CPU figure.
        Assert.False(crashing.HasCpu);
        Assert.Equal(ClusterHealth.Critical, byName["worker"].Health);
        Assert.Equal(ClusterHealth.Warning, byName["web"].Health);
        Assert.Equal(ClusterHealth.Healthy, byName["postgres"].Health);
        // The cluster's health matches its worst workload, here worker's Critical.
        Assert.Equal(ClusterHealth.Critical, vm.ClusterHealth);

        vm.ProblemsOnly = true;
        // ProblemsOnly keeps the non-healthy web and worker; the search text then narrows the list
        // to names containing it.
        Assert.Equal(new[] { "web", "worker" }, vm.FilteredDeployments.Select(d => d.Name).Order());
        vm.SearchText = "work";
        Assert.Equal(new[] { "worker" }, vm.FilteredDeployments.Select(d => d.Name));
        vm.ProblemsOnly = false;
        vm.SearchText = "";
        vm.ToggleWatchCommand.Execute(byName["postgres"]);
        vm.WatchlistOnly = true;
        Assert.Equal(new[] { "postgres" }, vm.FilteredDeployments.Select(d => d.Name));
        // Watching stores the "namespace/name" key under the current context.
        Assert.Equal(["payments/postgres"], AppSettings.Shared.Watchlists["dev"]);

        // A workload named after another plus a dash keeps its own pods, and each keeps its row; a
        // pod named as one in another namespace keeps its own usage.
        await Kube.ApplyYamlAsync(string.Join("---\n", Workload("Deployment", "web-api"), Workload("StatefulSet", "web-cache"), Workload("StatefulSet", "postgres")));
        // A null namespace lists every namespace; the rows are then narrowed to shop.
        var shop = (await Kube.GetWorkloadsAsync(null)).Where(d => d.Namespace == "shop").ToDictionary(d => d.Name, d => d.Pods);
        Assert.Equal(new[] { "postgres", "web", "web-api", "web-cache" }, shop.Keys.Order());
        // Every web pod carries web's template hash prefix, so the pods of web-api and web-cache,
        // which also start with "web-", are not grouped under web.
        Assert.All(shop["web"], p => Assert.StartsWith("web-6b4c9d7f5-", p.Name));
        Assert.Equal(["web-cache-0"], shop["web-cache"].Select(p => p.Name));
        Assert.Single(shop["web-api"]);
        // shop's postgres pod has no CpuUsage, rather than the usage of the payments pod with the
        // same name.
        Assert.Null(shop["postgres"].Single().CpuUsage);
    }

    /// <summary>
    /// Builds a minimal apps/v1 manifest in namespace shop; the doubled braces give single braces
    /// in the interpolated string, as in {app: web-api}.
    /// </summary>
    private static string Workload(string kind, string name) =>
        $"apiVersion: apps/v1\nkind: {kind}\nmetadata:\n  name: {name}\n  namespace: shop\nspec:\n  replicas: 1\n" +
        $"  selector:\n    matchLabels: {{app: {name}}}\n  template:\n    metadata:\n      labels: {{app: {name}}}\n" +
        $"    spec:\n      containers:\n      - name: {name}\n        image: nginx:1.27\n";

    [Fact]
    public async Task ScaleAndRestartPodChangeThePods()
    {
        Kube.CurrentContext = "dev";
        // With no kind given the call scales a deployment; the next call passes statefulset.
        await Kube.ScaleDeploymentAsync("web", "shop", 3);
        var pods = await PodsOf("web", "shop");
        Assert.Equal(3, pods.Count);

        await Kube.ScaleDeploymentAsync("postgres", "payments", 2, "statefulset");
        // StatefulSet pods are named by ordinal, so scaling to 2 gives -0 and -1.
        Assert.Equal(new[] { "postgres-0", "postgres-1" }, (await PodsOf("postgres", "payments")).Select(p => p.Name));

        var victim = pods[0].Name;
        // The deployment replaces the deleted pod, so the count stays 3 while the deleted name is
        // gone.
        await Kube.DeletePodAsync(victim, "shop");
        var after = (await PodsOf("web", "shop")).Select(p => p.Name).ToList();
        Assert.Equal(3, after.Count);
        Assert.DoesNotContain(victim, after);

        // kubectl's error text reaches the exception message.
        var ex = await Assert.ThrowsAsync<Exception>(() => Kube.DeletePodAsync("no-such-pod", "shop"));
        Assert.Contains("not found", ex.Message);
    }

    [Fact]
    public async Task RolloutRestartReplacesThePodsAndUndoBringsBackThePreviousTemplate()
    {
        var vm = await OpenAsync();
        var before = vm.Deployments.Single(d => d.Name == "web").Pods.Select(p => p.Name).ToList();
        // The restart writes a restartedAt annotation into the pod template, so both pods are
        // replaced under new names.
        await vm.RolloutRestartCommand.ExecuteAsync(vm.Deployments.Single(d => d.Name == "web"));
        var restarted = vm.Deployments.Single(d => d.Name == "web").Pods.Select(p => p.Name).ToList();
        Assert.Equal(2, restarted.Count);
        Assert.Empty(restarted.Intersect(before));
        Assert.Null(vm.Error);
        Assert.Contains("restartedAt", await Kube.RunKubectlAsync(["get", "deployment", "web", "-n", "shop", "-o", "jsonpath={.spec.template.metadata.annotations}"]));

        // Undo returns to the earlier template: the original hash prefix comes back and the
        // annotation goes.
        await Kube.RolloutUndoAsync("web", "shop");
        Assert.All(await PodsOf("web", "shop"), p => Assert.StartsWith("web-6b4c9d7f5-", p.Name));
        Assert.DoesNotContain("restartedAt", await Kube.RunKubectlAsync(["get", "deployment", "web", "-n", "shop", "-o", "jsonpath={.spec.template.metadata.annotations}"]));

        // The crashing worker has a single revision to go back from.
        var ex = await Assert.ThrowsAsync<Exception>(() => Kube.RolloutUndoAsync("worker", "payments"));
        Assert.Contains("no rollout history", ex.Message);
    }

    [Fact]
    public async Task NodesShowConditionsAndCordonUncordonAndDrain()
    {
        Kube.CurrentContext = "dev";
        var nodes = await Kube.GetNodesAsync();
        Assert.Equal(new[] { "node-1", "node-2", "node-3" }, nodes.Select(n => n.Name));
        // node-2 reports memory pressure, which makes its health Warning.
        Assert.True(nodes[1].MemoryPressure);
        Assert.Equal(ClusterHealth.Warning, nodes[1].Health);
        Assert.Equal("v1.31.4", nodes[0].KubeletVersion);

        await Kube.CordonNodeAsync("node-1");
        Assert.True((await Kube.GetNodesAsync())[0].Unschedulable);
        await Kube.UncordonNodeAsync("node-1");
        Assert.False((await Kube.GetNodesAsync())[0].Unschedulable);

        // Draining also cordons the node, and its pods, except the DaemonSet's, move elsewhere.
        await Kube.DrainNodeAsync("node-3");
        Assert.True((await Kube.GetNodesAsync())[2].Unschedulable);
        // Only the DaemonSet's pod stays on the drained node; the worker's replacement runs elsewhere.
        var left = await Kube.RunKubectlAsync(["get", "pods", "-A", "--field-selector", "spec.nodeName=node-3", "-o", "name"]);
        Assert.StartsWith("pod/node-exporter-", left);
        Assert.Single(left.Split('\n'));
        Assert.Single(await PodsOf("worker", "payments"));
    }

    [Fact]
    public async Task EventsAreWarningsOnlyOrAllNewestFirst()
    {
        var vm = await OpenAsync();
        vm.SelectEventsCommand.Execute(null);
        await Until(() => vm.HasEvents && !vm.IsLoading);
        // Warnings only, newest first.
        Assert.Equal(new[] { "BackOff", "EvictionThresholdMet", "Unhealthy" }, vm.Events.Select(e => e.Reason));
        Assert.Equal("Pod/worker-5c8b7d4f9-mn4kt · payments", vm.Events[0].ObjectText);
        Assert.Equal(42, vm.Events[0].Count);

        vm.EventsWarningsOnly = false;
        // Turning the filter off reloads all five events and saves the setting.
        await Until(() => vm.Events.Count == 5 && !vm.IsLoading);
        Assert.Equal(new[] { "BackOff", "EvictionThresholdMet", "Unhealthy", "Pulled", "ScalingReplicaSet" }, vm.Events.Select(e => e.Reason));
        Assert.False(AppSettings.Shared.EventsWarningsOnly);
    }

    [Fact]
    public async Task LogsByTailAndByTimeRange()
    {
        Kube.CurrentContext = "dev";
        // previous reads the last crashed container's logs, and a tail of 2 keeps its last two
        // lines.
        var previous = await Kube.GetLogsAsync("worker-5c8b7d4f9-mn4kt", "payments", tailLines: 2, previous: true);
        Assert.Equal(new[] { "ERROR worker: dial tcp 10.96.14.2:5432: connect: connection refused",
                             "ERROR worker: failed to open database after 3 attempts, exiting" }, previous.TrimEnd().Split('\n'));

        // The busy pod's four lines lie 120, 90, 60 and 30 s back.
        var now = DateTime.UtcNow;
        // A window from 100 s to 45 s back holds only the lines written 90 s and 60 s ago.
        var ranged = await Kube.GetLogsAsync("web-6b4c9d7f5-4tzln", "shop", new MetricTimeRange(now.AddSeconds(-100), now.AddSeconds(-45)));
        var lines = ranged.Split('\n');
        Assert.Equal(2, lines.Length);
        // Lines in a time range come with an hh:mm:ss prefix; the output has no trailing newline,
        // so the split gives exactly two lines.
        Assert.Matches(@"^\d\d:\d\d:\d\d WARN  GET /api/cart slow: 1840ms$", lines[1]);
        Assert.EndsWith("INFO  GET /api/cart 200 in 31ms", lines[0]);
    }

    [Fact]
    public async Task YamlGetDescribeAndApply()
    {
        Kube.CurrentContext = "dev";
        var yaml = await Kube.RunKubectlAsync(["get", "deployment", "coredns", "-n", "kube-system", "-o", "yaml"]);
        Assert.Contains("kind: Deployment", yaml);
        Assert.Contains("Replicas:           1 desired", await Kube.RunKubectlAsync(["describe", "deployment", "coredns", "-n", "kube-system"]));

        // YAML read with get applies back unchanged apart from the edit: replicas 1 to 2 reports
        // configured and gives two pods.
        var applied = await Kube.ApplyYamlAsync(yaml.Replace("replicas: 1", "replicas: 2"));
        Assert.Contains("deployment.apps/coredns configured", applied);
        Assert.Equal(2, (await PodsOf("coredns", "kube-system")).Count);

        var created = await Kube.ApplyYamlAsync(
            "apiVersion: apps/v1\nkind: Deployment\nmetadata:\n  name: echo\n  namespace: default\nspec:\n  replicas: 1\n" +
            "  selector:\n    matchLabels: {app: echo}\n  template:\n    metadata:\n      labels: {app: echo}\n" +
            "    spec:\n      containers:\n      - name: echo\n        image: hashicorp/http-echo:1.0\n");
        // An object that did not exist is reported as created.
        Assert.Contains("deployment.apps/echo created", created);
        Assert.Single(await PodsOf("echo", "default"));
    }

    [Fact]
    public async Task OverviewListsEachContextAndSelectsOne()
    {
        var vm = await OpenAsync();
        Assert.Equal(new[] { "dev", "gone", "staging" }, vm.ClusterSummaries.Select(s => s.Context));
        var dev = vm.ClusterSummaries[0];
        Assert.True(dev.Reachable);
        Assert.Equal("1/8", dev.PodsText);
        Assert.Equal("0/3", dev.NodesText);
        // The unreachable gone context has Unknown health; staging is Healthy.
        Assert.Equal(ClusterHealth.Unknown, vm.ClusterSummaries[1].Health);
        Assert.Equal(ClusterHealth.Healthy, vm.ClusterSummaries[2].Health);

        // Picking a cluster in the overview switches context, saves it and sets the service's
        // context.
        vm.SelectClusterContextCommand.Execute(vm.ClusterSummaries[2]);
        await Until(() => !vm.IsSwitchingContext && vm.Deployments.Count == 2);
        Assert.Equal("staging", AppSettings.Shared.SelectedContext);
        Assert.Equal("staging", Kube.CurrentContext);
    }

    [Fact]
    public async Task AssistantContextsForDiagnosisAndRightSizing()
    {
        Kube.CurrentContext = "dev";
        var diagnosis = await Kube.PodDiagnosticsContextAsync("worker-5c8b7d4f9-mn4kt", "payments");
        // The diagnosis text gathers events with their counts, the previous container's logs and
        // the current logs, each under its own heading.
        Assert.Contains("- [Warning] BackOff (×42)", diagnosis);
        Assert.Contains("PREVIOUS CONTAINER LOGS (last crash):", diagnosis);
        Assert.Contains("connection refused", diagnosis);
        Assert.Contains("CURRENT LOGS:\nINFO  worker: starting", diagnosis);

        var sizing = await Kube.RightSizingContextAsync("deployment", "web", "shop");
        Assert.Contains("WORKLOAD: deployment/web in namespace shop", sizing);
        // Limits appear as JSON, and each pod's usage appears as a line with pod, container, CPU
        // and memory.
        Assert.Contains("limits: {\"cpu\":\"500m\",\"memory\":\"256Mi\"}", sizing);
        Assert.Matches(@"web-6b4c9d7f5-4tzln\s+web\s+410m\s+230Mi", sizing);

        // A workload with no live pods gives explanatory text rather than an exception.
        Assert.Contains("no live pods matched", await Kube.RightSizingContextAsync("deployment", "ghost", "shop"));
    }

    [Fact]
    public async Task AnUnreachableClusterGivesTheLocalizedMessage()
    {
        var vm = await OpenAsync();
        // Switching to the unreachable context gives an error built from two localized strings and
        // shows it.
        vm.SelectedContext = "gone";
        await Until(() => !vm.IsSwitchingContext && vm.Error is not null);
        Assert.Equal(Loc.T("error_switch_context", Loc.T("cluster_unreachable")), vm.Error);
        Assert.True(vm.ShowError);
    }
}
