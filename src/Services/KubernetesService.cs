using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Obbenex.Models;

namespace Obbenex.Services;

/// <summary>
/// Thin wrapper around the local <c>kubectl</c> binary.
/// </summary>
public sealed class KubernetesService
{
    public static readonly KubernetesService Shared = new();

    private const int CommandTimeoutSeconds = 20;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string? CurrentContext { get; set; }
    public string KubeconfigPath
    {
        get => AppSettings.Shared.KubeconfigPath;
        set { AppSettings.Shared.KubeconfigPath = value; AppSettings.Shared.Save(); }
    }

    private string? _cachedKubectlPath;

    private KubernetesService() { }

    // MARK: - kubectl resolution

    private string ResolveKubectl()
    {
        // Return cached path if still valid
        if (_cachedKubectlPath is not null && File.Exists(_cachedKubectlPath))
            return _cachedKubectlPath;

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var fallbackPaths = new[]
        {
            @"C:\Program Files\kubectl\kubectl.exe",
            Path.Combine(userProfile, "scoop", "shims", "kubectl.exe"),
            @"C:\ProgramData\chocolatey\bin\kubectl.exe",
        };

        foreach (var p in fallbackPaths)
        {
            if (File.Exists(p))
            {
                _cachedKubectlPath = p;
                return p;
            }
        }

        // Last resort: run `where kubectl` to find it on PATH
        try
        {
            var psi = new ProcessStartInfo("where", "kubectl")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var whereProc = Process.Start(psi);
            if (whereProc is not null)
            {
                var whereOutput = whereProc.StandardOutput.ReadToEnd().Trim();
                whereProc.WaitForExit();
                // `where` lists every match in PATH order, and only the first existing one is
                // used. Its CRLF line endings are handled by the Trim.
                var lines = whereOutput.Split('\n');
                var first = lines.FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(first) && File.Exists(first))
                {
                    _cachedKubectlPath = first;
                    return first;
                }
            }
        }
        catch { }

        // As a bare name, Process.Start resolves the command through PATH. If kubectl is absent,
        // the start throws in the caller.
        _cachedKubectlPath = "kubectl.exe";
        return _cachedKubectlPath;
    }

    private async Task<string> ExecuteKubectlAsync(
        IEnumerable<string> args, int timeoutSeconds = CommandTimeoutSeconds,
        string? contextOverride = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ResolveKubectl(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kc = AppSettings.Shared.KubeconfigPath;
        if (kc is { Length: > 0 })
        {
            psi.ArgumentList.Add("--kubeconfig");
            psi.ArgumentList.Add(kc);
        }
        // contextOverride lets non-selected contexts be queried without switching
        var ctx = contextOverride ?? CurrentContext;
        if (ctx is { Length: > 0 })
        {
            psi.ArgumentList.Add("--context");
            psi.ArgumentList.Add(ctx);
        }
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };
        proc.Start();

        // Read both streams BEFORE the timeout, and Kill(entireProcessTree)
        // on timeout — otherwise a hung API server leaks kubectl processes.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            // This throws after the kill, so callers see a timeout rather than partial output. The
            // read tasks are left unobserved.
            throw new Exception($"kubectl timed out after {timeoutSeconds}s");
        }

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        if (proc.ExitCode != 0)
            throw new Exception(SanitizeError(string.IsNullOrWhiteSpace(stderr) ? "kubectl failed" : stderr));
        return stdout;
    }

    /// <summary>
    /// Reduce a raw kubectl stderr dump (memcache goroutine traceback, TLS
    /// spam) to a single short user-facing line.
    /// </summary>
    public static string SanitizeError(string raw)
    {
        var probe = raw.ToLowerInvariant();
        // Any connectivity marker collapses the whole dump into one localised "unreachable"
        // message, whatever else stderr contains.
        if (new[] { "unable to connect to the server", "connection refused",
                    "connectex", "dial tcp", "i/o timeout", "no such host",
                    "couldn't get current server api", "the connection to the server",
                    "tls handshake timeout" }
            .Any(h => probe.Contains(h)))
            return Obbenex.Localization.Loc.T("cluster_unreachable");
        var lines = raw.Replace("\r", "").Split('\n')
                       .Select(l => l.Trim())
                       .Where(l => l.Length > 0 && !l.Contains("memcache.go")
                                   && !l.Contains("Unhandled Error"))
                       .ToList();
        // The first line starting with "error" or containing "unable" wins. Otherwise the last
        // non-noise line is used, and if nothing survives the filter, the trimmed raw text. The
        // result is capped at 200 characters plus an ellipsis.
        var pick = lines.FirstOrDefault(l => l.ToLowerInvariant().StartsWith("error")
                                              || l.ToLowerInvariant().Contains("unable"))
                   ?? lines.LastOrDefault() ?? raw.Trim();
        return pick.Length > 200 ? pick[..200] + "…" : pick;
    }

    private static T Decode<T>(string json)
    {
        var value = JsonSerializer.Deserialize<T>(json, JsonOpts);
        if (value is null) throw new Exception("Invalid JSON from kubectl");
        return value;
    }

    // MARK: - Contexts & namespaces

    public async Task<List<string>> GetContextsAsync()
    {
        var json = await ExecuteKubectlAsync(new[] { "config", "view", "-o", "json" }).ConfigureAwait(false);
        var kc = Decode<Kubeconfig>(json);
        return kc.Contexts?.Select(c => c.Name).ToList() ?? new List<string>();
    }

    public async Task<string> GetCurrentContextAsync()
    {
        var json = await ExecuteKubectlAsync(new[] { "config", "view", "-o", "json" }).ConfigureAwait(false);
        return Decode<Kubeconfig>(json).CurrentContext ?? "";
    }

    public async Task<List<string>> GetNamespacesAsync()
    {
        var json = await ExecuteKubectlAsync(new[] { "get", "namespaces", "-o", "json" }).ConfigureAwait(false);
        return Decode<NamespaceList>(json).Items.Select(i => i.Metadata.Name).ToList();
    }

    /// <summary>
    /// All pods are fetched once and partitioned locally per owner kind:
    /// a pod belongs to a Deployment via its ReplicaSet owner, to a
    /// StatefulSet / DaemonSet directly via its owner reference. Pods no
    /// workload claims are ignored rather than guessed.
    /// </summary>
    public Task<List<DeploymentViewModel>> GetDeploymentsAsync(string? ns) => GetWorkloadsAsync(ns);

    /// <summary>
    /// Deployments, StatefulSets and DaemonSets — the Dashboard's workload
    /// grouping. Kustomize/ArgoCD apps create StatefulSets and DaemonSets,
    /// which a Deployments-only dashboard rendered as "no pods".
    /// </summary>
    public async Task<List<DeploymentViewModel>> GetWorkloadsAsync(string? ns)
    {
        var podArgs = new List<string> { "get", "pods", "-o", "json" };
        if (ns is not null) podArgs.AddRange(new[] { "-n", ns }); else podArgs.Add("--all-namespaces");
        var podsJson = await ExecuteKubectlAsync(podArgs).ConfigureAwait(false);
        var pods = Decode<PodList>(podsJson);

        var metrics = await GetPodMetricsAsync(ns).ConfigureAwait(false);
        var vms = new List<DeploymentViewModel>();
        var claimed = new HashSet<string>();

        // Deployments ← via ReplicaSet owner — then StatefulSets and
        // DaemonSets ← direct pod owner. Pods are partitioned so each
        // belongs to exactly one workload.
        try
        {
            var depArgs = new List<string> { "get", "deployments", "-o", "json" };
            if (ns is not null) depArgs.AddRange(new[] { "-n", ns }); else depArgs.Add("--all-namespaces");
            var depJson = await ExecuteKubectlAsync(depArgs).ConfigureAwait(false);
            foreach (var dep in Decode<DeploymentList>(depJson).Items)
            {
                var dns = dep.Metadata.Namespace ?? "default";
                var name = dep.Metadata.Name;
                // The claimed set is keyed "namespace/name", defaulting to "default", so it
                // matches the keys that the StatefulSet and DaemonSet passes check later.
                // Deployments run first, so they win any overlap.
                var owned = pods.Items.Where(p => MatchDeployment(p, name, dns)).ToList();
                foreach (var p in owned)
                    claimed.Add($"{p.Metadata.Namespace ?? "default"}/{p.Metadata.Name}");
                vms.Add(new DeploymentViewModel
                {
                    Id = dep.Metadata.Uid ?? Guid.NewGuid().ToString(),
                    Name = name,
                    Namespace = dns,
                    Replicas = dep.Spec.Replicas ?? 1,
                    ReadyReplicas = dep.Status?.ReadyReplicas ?? 0,
                    Pods = owned.Select(p => MakePodVm(p, dns, metrics)).ToList(),
                    Kind = "deployment",
                });
            }
        }
        catch { /* cluster without deployments for this scope */ }

        try
        {
            var ssArgs = new List<string> { "get", "statefulsets", "-o", "json" };
            if (ns is not null) ssArgs.AddRange(new[] { "-n", ns }); else ssArgs.Add("--all-namespaces");
            var ssJson = await ExecuteKubectlAsync(ssArgs).ConfigureAwait(false);
            foreach (var ss in Decode<StatefulSetList>(ssJson).Items)
            {
                var sns = ss.Metadata.Namespace ?? "default";
                var name = ss.Metadata.Name;
                var owned = pods.Items.Where(p => MatchController(p, name, sns, "StatefulSet")).ToList();
                // A StatefulSet whose pods were all already claimed is skipped entirely, so a pod
                // that the Deployment name-prefix or label fallback grabbed is not listed twice. A
                // StatefulSet with zero pods still gets a row.
                if (owned.Count > 0 && owned.All(p => claimed.Contains($"{p.Metadata.Namespace ?? "default"}/{p.Metadata.Name}")))
                    continue;
                foreach (var p in owned)
                    claimed.Add($"{p.Metadata.Namespace ?? "default"}/{p.Metadata.Name}");
                vms.Add(new DeploymentViewModel
                {
                    Id = ss.Metadata.Uid ?? Guid.NewGuid().ToString(),
                    Name = name,
                    Namespace = sns,
                    Replicas = ss.Spec.Replicas ?? 1,
                    ReadyReplicas = ss.Status?.ReadyReplicas ?? 0,
                    Pods = owned.Select(p => MakePodVm(p, sns, metrics)).ToList(),
                    Kind = "statefulset",
                });
            }
        }
        catch { }

        try
        {
            var dsArgs = new List<string> { "get", "daemonsets", "-o", "json" };
            if (ns is not null) dsArgs.AddRange(new[] { "-n", ns }); else dsArgs.Add("--all-namespaces");
            var dsJson = await ExecuteKubectlAsync(dsArgs).ConfigureAwait(false);
            foreach (var ds in Decode<DaemonSetList>(dsJson).Items)
            {
                var dns = ds.Metadata.Namespace ?? "default";
                var name = ds.Metadata.Name;
                var owned = pods.Items.Where(p => MatchController(p, name, dns, "DaemonSet")).ToList();
                // Same partitioning rule as for StatefulSets: skip the DaemonSet only when every
                // one of its matched pods is already claimed by an earlier workload.
                if (owned.Count > 0 && owned.All(p => claimed.Contains($"{p.Metadata.Namespace ?? "default"}/{p.Metadata.Name}")))
                    continue;
                foreach (var p in owned)
                    claimed.Add($"{p.Metadata.Namespace ?? "default"}/{p.Metadata.Name}");
                vms.Add(new DeploymentViewModel
                {
                    Id = ds.Metadata.Uid ?? Guid.NewGuid().ToString(),
                    Name = name,
                    Namespace = dns,
                    Replicas = ds.Status?.DesiredNumberScheduled ?? 0,
                    ReadyReplicas = ds.Status?.NumberReady ?? 0,
                    Pods = owned.Select(p => MakePodVm(p, dns, metrics)).ToList(),
                    Kind = "daemonset",
                });
            }
        }
        catch { }

        return vms;
    }

    // Matchers — driven by the owner reference that `kubectl get pods -o json`
    // already returns, with label / name-prefix fallbacks.

    private static bool MatchDeployment(Pod pod, string name, string ns)
    {
        if (pod.Metadata.Namespace != ns) return false;
        var owners = pod.Metadata.OwnerReferences;
        // The ReplicaSet owner name is "<deployment>-<hash>" and the hash holds no dash, so "web"
        // does not claim the pods of "web-api". Owner references are authoritative, as in
        // MatchController; only a pod without owners falls through to the label and name-prefix
        // checks.
        if (owners is { Count: > 0 })
            return owners.Any(r => r.Kind == "ReplicaSet" && r.Name.StartsWith(name + "-")
                                   && !r.Name[(name.Length + 1)..].Contains('-'));
        var labels = pod.Metadata.Labels ?? new Dictionary<string, string>();
        return labels.GetValueOrDefault("app") == name
            || labels.GetValueOrDefault("app.kubernetes.io/name") == name
            || labels.GetValueOrDefault("k8s-app") == name
            || pod.Metadata.Name.StartsWith(name + "-");
    }

    private static bool MatchController(Pod pod, string name, string ns, string ownerKind)
    {
        if (pod.Metadata.Namespace != ns) return false;
        var owners = pod.Metadata.OwnerReferences;
        // When owner references exist, they are authoritative, with an exact kind and name match.
        // The prefix fallback applies only when the pod lists no owners at all, so "web" does not
        // claim the pods of a "web-cache" StatefulSet that have owners.
        if (owners is { Count: > 0 })
            return owners.Any(r => r.Kind == ownerKind && r.Name == name);
        // No owner info in the fetched object: fall back to the name prefix.
        return pod.Metadata.Name.StartsWith(name + "-");
    }

    private static PodViewModel MakePodVm(Pod pod, string ns, Dictionary<string, (string Cpu, string Memory)> metrics)
    {
        var statuses = pod.Status?.ContainerStatuses ?? new List<ContainerStatus>();
        var first = statuses.FirstOrDefault();
        // A pod missing from the metrics map leaves m as default (null strings), so both
        // percentage blocks are skipped.
        metrics.TryGetValue($"{ns}/{pod.Metadata.Name}", out var m);
        var serverStart = pod.Status?.StartTime ?? first?.State?.Running?.StartedAt;
        var uptime = CalculateUptime(serverStart);
        double? cpuPercent = null, memPercent = null;
        if (!string.IsNullOrEmpty(m.Cpu))
        {
            var limit = TotalCpuLimit(pod.Spec?.Containers);
            if (limit is > 0)
            {
                var cpu = ParseCpuValue(m.Cpu);
                // Usage and limit are both in millicores. For example, 100m used against a 500m
                // limit gives 20%.
                if (cpu > 0) cpuPercent = cpu / limit.Value * 100;
            }
        }
        if (!string.IsNullOrEmpty(m.Memory))
        {
            var limit = TotalMemoryLimit(pod.Spec?.Containers);
            if (limit is > 0)
            {
                var mem = ParseMemoryValue(m.Memory);
                if (mem > 0) memPercent = mem / limit.Value * 100;
            }
        }

        var containers = statuses.Select(c =>
        {
            var (containerStatus, stateText) = ContainerState(c);
            return new ContainerViewModel
            {
                Name = c.Name,
                Status = containerStatus,
                StateText = stateText,
                Restarts = c.RestartCount,
                IsReady = c.Ready,
            };
        }).ToList();

        var restarts = statuses.Sum(c => c.RestartCount);
        var readyCount = statuses.Count(c => c.Ready);
        var totalContainers = statuses.Count;
        PodPhase status;
        if (containers.Any(c => c.Status == PodPhase.CrashLoopBackOff)) status = PodPhase.CrashLoopBackOff;
        else if (containers.Any(c => c.Status == PodPhase.Failed)) status = PodPhase.Failed;
        else
        {
            var kPhase = MapPhase(pod.Status?.Phase ?? "Unknown", null);
            // A Running phase with some containers not ready is shown as Pending, so the view only
            // reports Running when every container is ready. CrashLoopBackOff and Failed
            // containers were already checked above and take precedence.
            status = (kPhase == PodPhase.Running && totalContainers > 0 && readyCount < totalContainers)
                ? PodPhase.Pending
                : kPhase;
        }

        return new PodViewModel
        {
            Id = pod.Metadata.Uid ?? Guid.NewGuid().ToString(),
            Name = pod.Metadata.Name,
            Namespace = ns,
            Status = status,
            Age = FormatAge(pod.Metadata.CreationTimestamp),
            Restarts = restarts,
            IsReady = totalContainers > 0 ? readyCount == totalContainers : (first?.Ready ?? false),
            CpuUsage = m.Cpu,
            MemoryUsage = m.Memory,
            CpuPercent = cpuPercent,
            MemoryPercent = memPercent,
            Uptime = uptime,
            Containers = containers,
            ReadyCount = readyCount,
            TotalContainers = totalContainers,
        };
    }

    // MARK: - Actions

    /// <summary>Scale a Deployment or StatefulSet.</summary>
    public Task ScaleDeploymentAsync(string name, string ns, int replicas, string kind = "deployment") =>
        ExecuteKubectlAsync(new[] { "scale", kind, name, "-n", ns, $"--replicas={replicas}" });

    public Task DeletePodAsync(string name, string ns) =>
        ExecuteKubectlAsync(new[] { "delete", "pod", name, "-n", ns });

    /// <summary>Rollout restart for the given workload kind.</summary>
    public Task RestartDeploymentAsync(string name, string ns, string kind = "deployment") =>
        ExecuteKubectlAsync(new[] { "rollout", "restart", kind, name, "-n", ns });

    public Task RolloutUndoAsync(string name, string ns, string kind = "deployment") =>
        ExecuteKubectlAsync(new[] { "rollout", "undo", kind, name, "-n", ns });

    public Task CordonNodeAsync(string name) =>
        ExecuteKubectlAsync(new[] { "cordon", name });

    public Task UncordonNodeAsync(string name) =>
        ExecuteKubectlAsync(new[] { "uncordon", name });

    /// <summary>Drain a node; evictions can take a while, hence the longer timeout.</summary>
    public Task DrainNodeAsync(string name) =>
        ExecuteKubectlAsync(new[] { "drain", name, "--ignore-daemonsets", "--delete-emptydir-data" }, 180);

    /// <summary>
    /// Whether a kubectl binary is available — in one of the known install
    /// locations or on PATH.
    /// </summary>
    public static bool HasKubectl()
    {
        // The settings flag forces the missing-kubectl path, whatever is installed.
        if (AppSettings.Shared.ForceKubectlMissing) return false;
        if (KubectlSearchPaths().Any(File.Exists)) return true;
        try
        {
            var psi = new ProcessStartInfo("where", "kubectl")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return false;
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit();
            // Unlike ResolveKubectl, this accepts any listed match that exists, not only the
            // first.
            return output.Split('\n').Select(l => l.Trim()).Any(l => l.Length > 0 && File.Exists(l));
        }
        catch { return false; }
    }

    /// <summary>Known kubectl install locations on Windows.</summary>
    public static string[] KubectlSearchPaths()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[]
        {
            @"C:\Program Files\kubectl\kubectl.exe",
            Path.Combine(userProfile, "scoop", "shims", "kubectl.exe"),
            @"C:\ProgramData\chocolatey\bin\kubectl.exe",
        };
    }

    /// <summary>
    /// Last <paramref name="tailLines"/> log lines for the pod.
    /// </summary>
    public Task<string> GetLogsAsync(string podName, string ns, int tailLines = 100, bool previous = false)
    {
        var args = new List<string> { "logs", podName, "-n", ns, $"--tail={tailLines}" };
        if (previous) args.Add("--previous");
        return ExecuteKubectlAsync(args);
    }

    /// <summary>
    /// Logs limited to a metrics time range. Uses <c>--since</c> as the floor
    /// plus forced RFC3339 leading timestamps so the view can drop lines that
    /// fall outside the range (the API has no upper bound) and render the rest
    /// in local time.
    /// </summary>
    public async Task<string> GetLogsAsync(string podName, string ns, MetricTimeRange range)
    {
        // The floor is converted to whole seconds for the relative --since
        // form; the forced timestamps give the client-side upper bound and
        // in-range filtering.
        var sinceSeconds = (int)Math.Ceiling((DateTime.UtcNow - range.Start).TotalSeconds) + 1;
        var args = new List<string>
        {
            "logs", podName, "-n", ns, "--timestamps",
            $"--since={Math.Max(sinceSeconds, 1)}s",
        };
        var raw = await ExecuteKubectlAsync(args).ConfigureAwait(false);
        // Filtering has to run before localising, because FilterLogLines needs the RFC3339 prefix
        // that LocaliseLogTimestamps replaces with HH:mm:ss.
        return LocaliseLogTimestamps(FilterLogLines(raw, range));
    }

    /// <summary>
    /// Keep only log lines whose leading RFC3339 timestamp falls inside
    /// [range.Start, range.End]. Lines without a parsable timestamp are dropped
    /// because the UI promises log-time filtering.
    /// </summary>
    public static string FilterLogLines(string raw, MetricTimeRange range)
    {
        var kept = raw.Split('\n').Where(line =>
        {
            var t = ParseLeadingTimestamp(line);
            return t is { } ts && ts >= range.Start && ts <= range.End;
        });
        return string.Join("\n", kept);
    }

    /// <summary>
    /// Rewrite each line's leading RFC3339 timestamp to local <c>HH:mm:ss</c>,
    /// keeping the rest of the line untouched. Lines without a leading timestamp
    /// pass through unchanged.
    /// </summary>
    public static string LocaliseLogTimestamps(string raw) =>
        string.Join("\n", raw.Split('\n').Select(line =>
        {
            var space = line.IndexOf(' ');
            if (space <= 0) return line;
            // The leading token must parse as a timestamp, otherwise the line is returned
            // unchanged. line[space..] keeps the separating space. For example, "2024-…Z msg"
            // becomes "14:03:07 msg".
            if (ParseK8sTimestamp(line[..space]) is not { } ts) return line;
            return $"{ts.ToLocalTime():HH:mm:ss}{line[space..]}";
        }));

    /// <summary>The RFC3339 timestamp prefix of a log line, or null when absent.</summary>
    public static DateTime? ParseLeadingTimestamp(string line)
    {
        var space = line.IndexOf(' ');
        // A line with no space is tried as a whole timestamp. An empty line yields null, so
        // FilterLogLines drops it.
        return ParseK8sTimestamp(space < 0 ? line : line[..space]);
    }

    /// <summary>
    /// Parse a Kubernetes timestamp (RFC3339, nanosecond precision) into a UTC
    /// <see cref="DateTime"/>. Returns null on anything unparsable.
    /// </summary>
    public static DateTime? ParseK8sTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // AssumeUniversal treats an offset-less value as UTC, and AdjustToUniversal normalises to
        // UTC before comparing against range bounds.
        return DateTimeOffset.TryParse(value,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal
                       | System.Globalization.DateTimeStyles.AdjustToUniversal,
                   out var dto)
            ? dto.UtcDateTime
            : null;
    }

    /// <summary>
    /// Events for a pod, narrowed to the metrics time range using the event's
    /// own timestamp.
    /// </summary>
    public async Task<List<EventItem>> GetEventsAsync(string podName, string ns, MetricTimeRange range)
    {
        var args = new[]
        {
            "get", "events", "-n", ns,
            "--field-selector", $"involvedObject.name={podName}",
            "-o", "json",
        };
        var json = await ExecuteKubectlAsync(args, 15).ConfigureAwait(false);
        var list = Decode<EventList>(json);
        // Events with neither timestamp parsable are dropped, since they cannot be placed in the
        // range.
        return list.Items.Where(e =>
            EventDate(e) is { } t && t >= range.Start && t <= range.End).ToList();
    }

    /// <summary>The event's last-seen time, falling back to first observation.</summary>
    public static DateTime? EventDate(EventItem e) =>
        ParseK8sTimestamp(e.LastTimestamp) ?? ParseK8sTimestamp(e.EventTime);

    // MARK: - Nodes

    public async Task<List<NodeViewModel>> GetNodesAsync()
    {
        var json = await ExecuteKubectlAsync(new[] { "get", "nodes", "-o", "json" }).ConfigureAwait(false);
        var list = Decode<NodeList>(json);
        return list.Items.Select(node =>
        {
            var conditions = node.Status?.Conditions ?? new List<NodeCondition>();
            // A condition counts only when its status is the string "True"; "Unknown" or a missing
            // condition is false.
            bool Has(string type) => conditions.FirstOrDefault(c => c.Type == type)?.Status == "True";
            return new NodeViewModel
            {
                Id = node.Metadata.Uid ?? node.Metadata.Name,
                Name = node.Metadata.Name,
                IsReady = Has("Ready"),
                Unschedulable = node.Spec?.Unschedulable ?? false,
                MemoryPressure = Has("MemoryPressure"),
                DiskPressure = Has("DiskPressure"),
                PidPressure = Has("PIDPressure"),
                KubeletVersion = node.Status?.NodeInfo?.KubeletVersion ?? "",
                Age = FormatAge(node.Metadata.CreationTimestamp),
            };
        }).ToList();
    }

    // MARK: - Warning events

    /// <summary>
    /// Events (warnings only by default), newest first; widens to all
    /// namespaces when <paramref name="ns"/> is null.
    /// </summary>
    public async Task<List<EventViewModel>> GetWarningEventsAsync(string? ns, bool warningsOnly = true)
    {
        var args = new List<string> { "get", "events", "-o", "json" };
        if (warningsOnly) args.AddRange(new[] { "--field-selector", "type=Warning" });
        if (ns is not null) args.AddRange(new[] { "-n", ns });
        else args.Add("--all-namespaces");
        var json = await ExecuteKubectlAsync(args).ConfigureAwait(false);

        return Decode<EventList>(json).Items.Select(e =>
        {
            // The last-seen time is preferred, and eventTime is used when it is absent. An
            // unparsable or missing time sorts last, as MinValue.
            var raw = e.LastTimestamp ?? e.EventTime;
            DateTimeOffset? ts = DateTimeOffset.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            return new EventViewModel
            {
                Id = e.Metadata.Uid ?? e.Metadata.Name,
                Reason = e.Reason ?? "",
                Message = (e.Message ?? "").Trim(),
                ObjectKind = e.InvolvedObject?.Kind ?? "",
                ObjectName = e.InvolvedObject?.Name ?? "",
                Namespace = e.Metadata.Namespace ?? e.InvolvedObject?.Namespace ?? "",
                Count = e.Count ?? 1,
                Timestamp = ts,
                Age = FormatAge(raw),
                Type = e.Type ?? "Normal",
            };
        })
        .OrderByDescending(e => e.Timestamp ?? DateTimeOffset.MinValue)
        .ToList();
    }

    /// <summary>
    /// Provider-ready context for Right Sizing: the workload's configured
    /// requests/limits (from its pod template) plus live per-container usage
    /// via <c>kubectl top</c> (metrics-server). Never throws — missing
    /// metrics-server yields "usage unavailable" rather than an error.
    /// </summary>
    public async Task<string> RightSizingContextAsync(string kind, string name, string ns)
    {
        var sections = new List<string>();

        // RunKubectlAsync never throws, so an error message from kubectl can land in the
        // configured-resources section as text.
        var tpl = await RunKubectlAsync(new[] {
            "get", kind, name, "-n", ns,
            "-o", "jsonpath={range .spec.template.spec.containers[*]}{.name}{\"\\n  requests: \"}{.resources.requests}{\"\\n  limits: \"}{.resources.limits}{\"\\n\"}{end}",
        }, 10);
        tpl = tpl.Trim();
        sections.Add(tpl.Length > 0
            ? "CONFIGURED RESOURCES (per container):\n" + tpl
            : "CONFIGURED RESOURCES: none set (no requests/limits).");

        var top = await RunKubectlAsync(new[] { "top", "pods", "-n", ns, "--containers", "--no-headers" }, 10);
        top = top.Trim();
        // kubectl top prints one row per container, with the pod name first. Rows are kept when
        // the pod name is "<name>-" and a suffix of the kind's form, "<hash>-<id>" for a
        // Deployment and "<id>" otherwise, so "web" does not take the rows of "web-api".
        var dashes = kind == "deployment" ? 1 : 0;
        var ownLines = string.Join("\n", top.Split('\n').Where(l => l.StartsWith(name + "-", StringComparison.Ordinal)
            && l.Split(' ')[0][(name.Length + 1)..].Count(c => c == '-') == dashes));
        if (ownLines.Length > 0)
        {
            sections.Add("CURRENT USAGE (kubectl top, CPU/Memory per container):\n" + ownLines);
        }
        else if (top.Length == 0 || top.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            sections.Add("CURRENT USAGE: metrics-server not available.");
        }
        else
        {
            sections.Add("CURRENT USAGE: no live pods matched (workload may be scaled to zero).");
        }

        return $"WORKLOAD: {kind}/{name} in namespace {ns}\n\n" + string.Join("\n\n", sections);
    }

    /// <summary>
    /// Reachability + problem-counts snapshot for one context WITHOUT
    /// switching to it (pod + node list queried with --context override).
    /// </summary>
    public async Task<ClusterSummaryViewModel> SummaryForContextAsync(string context)
    {
        try
        {
            // Both queries carry the override context, so the selected context and CurrentContext
            // stay untouched. Any failure, including a timeout or bad JSON, reports the cluster as
            // unreachable.
            var podsJson = await ExecuteKubectlAsync(new[] { "get", "pods", "--all-namespaces", "-o", "json" }, 10, contextOverride: context).ConfigureAwait(false);
            var nodesJson = await ExecuteKubectlAsync(new[] { "get", "nodes", "-o", "json" }, 10, contextOverride: context).ConfigureAwait(false);

            var pods = Decode<PodList>(podsJson);
            var nodes = Decode<NodeList>(nodesJson);

            var problemPods = pods.Items.Count(pod =>
            {
                var cs = pod.Status?.ContainerStatuses ?? new List<ContainerStatus>();
                // A crash-looping or failed container marks the pod as a problem even when it is
                // Succeeded. Otherwise a Succeeded pod never counts, and other pods count only
                // when some container is not ready. A pod with no container statuses is not a
                // problem.
                if (cs.Any(c => { var (st, _) = ContainerState(c); return st == PodPhase.CrashLoopBackOff || st == PodPhase.Failed; })) return true;
                if ((pod.Status?.Phase ?? "") == "Succeeded") return false;
                var total = cs.Count;
                var ready = cs.Count(c => c.Ready);
                return total > 0 && ready < total;
            });

            var notReadyNodes = nodes.Items.Count(n =>
            {
                var conds = n.Status?.Conditions ?? new List<NodeCondition>();
                // A node without a Ready condition, or whose status is not "True", counts as not
                // ready.
                return conds.FirstOrDefault(c => c.Type == "Ready")?.Status != "True";
            });

            return new ClusterSummaryViewModel
            {
                Context = context,
                Reachable = true,
                TotalPods = pods.Items.Count,
                ProblemPods = problemPods,
                TotalNodes = nodes.Items.Count,
                NotReadyNodes = notReadyNodes,
            };
        }
        catch
        {
            return new ClusterSummaryViewModel { Context = context, Reachable = false };
        }
    }

    /// <summary>
    /// Provider-ready context for triaging a failing pod: its events, the
    /// previous (crashed) container's logs and the current logs. Fetches are
    /// best-effort — any single failure is skipped.
    /// </summary>
    public async Task<string> PodDiagnosticsContextAsync(string podName, string ns)
    {
        var sections = new List<string>();

        try
        {
            var eventsJson = await ExecuteKubectlAsync(new[] {
                "get", "events", "-n", ns,
                "--field-selector", $"involvedObject.name={podName}", "-o", "json",
            }, 10).ConfigureAwait(false);
            var events = Decode<EventList>(eventsJson);
            if (events.Items.Count > 0)
            {
                var lines = events.Items.Select(e =>
                    $"- [{e.Type}] {e.Reason} (×{e.Count ?? 1}): {(e.Message ?? "").Trim()}");
                sections.Add("EVENTS:\n" + string.Join("\n", lines));
            }
        }
        catch { }

        try
        {
            var prev = await GetLogsAsync(podName, ns, 80, true).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(prev))
                sections.Add("PREVIOUS CONTAINER LOGS (last crash):\n" + prev);
        }
        catch { }

        try
        {
            var cur = await GetLogsAsync(podName, ns, 80, false).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(cur))
                sections.Add("CURRENT LOGS:\n" + cur);
        }
        catch { }

        return sections.Count == 0
            ? $"No events or logs available for pod {podName} in namespace {ns}."
            : string.Join("\n\n", sections);
    }

    /// <summary>
    /// Raw stdout+stderr of a kubectl invocation against the selected
    /// kubeconfig/context. Returns the captured output even on a non-zero exit;
    /// a launch failure is returned as a message rather than thrown.
    /// </summary>
    public async Task<string> RunKubectlAsync(IReadOnlyList<string> arguments, int timeoutSeconds = 25)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ResolveKubectl(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kc = AppSettings.Shared.KubeconfigPath;
        if (kc is { Length: > 0 }) { psi.ArgumentList.Add("--kubeconfig"); psi.ArgumentList.Add(kc); }
        var ctx = CurrentContext;
        if (ctx is { Length: > 0 }) { psi.ArgumentList.Add("--context"); psi.ArgumentList.Add(ctx); }
        foreach (var a in arguments) psi.ArgumentList.Add(a);

        try
        {
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            bool timedOut = false;
            try { await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                timedOut = true;
            }
            var stdout = await outTask.ConfigureAwait(false);
            var stderr = await errTask.ConfigureAwait(false);
            // stdout and stderr are concatenated without a separator or ordering, so a non-zero
            // exit's message still reaches the caller.
            var combined = (stdout + stderr).Trim();
            if (timedOut) combined += $"\n[obbenex] command timed out after {timeoutSeconds}s";
            return combined.Length == 0 ? "[obbenex] (no output)" : combined;
        }
        catch (Exception ex) { return "Failed to launch kubectl: " + ex.Message; }
    }

    /// <summary>
    /// Run a raw shell command line (for the free-form terminal's <c>:sh</c>)
    /// through <c>cmd.exe /c</c> with a capped timeout.
    /// </summary>
    public async Task<string> RunShellAsync(string commandLine, int timeoutSeconds = 30)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/s /c \"{commandLine}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kc = AppSettings.Shared.KubeconfigPath;
        // The shell sees the app's kubeconfig through the environment, since flags cannot be
        // injected into a free-form line.
        if (kc is { Length: > 0 }) psi.Environment["KUBECONFIG"] = kc;
        try
        {
            var path = Path.GetDirectoryName(ResolveKubectl());
            if (!string.IsNullOrEmpty(path))
                psi.Environment["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        }
        catch { }

        try
        {
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            bool timedOut = false;
            try { await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                timedOut = true;
            }
            var stdout = await outTask;
            var stderr = await errTask;
            var combined = (stdout + stderr).Trim();
            if (timedOut) combined += $"\n[obbenex] command timed out after {timeoutSeconds}s";
            return combined.Length == 0 ? "[obbenex] (no output)" : combined;
        }
        catch (Exception ex) { return "Failed to run command: " + ex.Message; }
    }

    /// <summary>
    /// Apply a YAML manifest via <c>kubectl apply -f -</c> (stdin). Returns the
    /// combined stdout+stderr (kubectl prints "created"/"configured" lines).
    /// </summary>
    public async Task<string> ApplyYamlAsync(string yaml)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ResolveKubectl(),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kc = AppSettings.Shared.KubeconfigPath;
        if (kc is { Length: > 0 }) { psi.ArgumentList.Add("--kubeconfig"); psi.ArgumentList.Add(kc); }
        var ctx = CurrentContext;
        if (ctx is { Length: > 0 }) { psi.ArgumentList.Add("--context"); psi.ArgumentList.Add(ctx); }
        psi.ArgumentList.Add("apply");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("-");

        try
        {
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // The whole manifest is written and stdin is closed before the output is read, so
            // kubectl sees end of input and starts applying. There is no timeout here.
            await proc.StandardInput.WriteAsync(yaml).ConfigureAwait(false);
            proc.StandardInput.Close();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync().ConfigureAwait(false);
            var stdout = await outTask;
            var stderr = await errTask;
            var combined = (stdout + stderr).Trim();
            return combined.Length == 0 ? "[obbenex] applied" : combined;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // MARK: - Helm

    /// <summary>The resolved kubectl path (or bare command name when none was found).</summary>
    public string KubectlPath() => ResolveKubectl();

    /// <summary>First directory on PATH that contains <paramref name="name"/>, or null.</summary>
    public string? FindOnPath(string name) => FindExecutable(name);

    public bool HelmInstalled() => FindExecutable("helm") is not null;

    /// <summary>
    /// Runs helm against the SAME kubeconfig + context the app selected
    /// (kubectl --kubeconfig/--context mirrored onto helm's
    /// --kubeconfig/--kube-context). Returns stdout+stderr, or a message
    /// when helm is missing, times out or fails to launch.
    /// </summary>
    public async Task<string> RunHelmAsync(IReadOnlyList<string> args, int timeoutSeconds = 30)
    {
        var path = FindExecutable("helm");
        if (path is null) return "[obbenex] helm not found";

        var psi = new ProcessStartInfo
        {
            FileName = path,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var kc = AppSettings.Shared.KubeconfigPath;
        if (kc is { Length: > 0 }) { psi.ArgumentList.Add("--kubeconfig"); psi.ArgumentList.Add(kc); }
        var ctx = CurrentContext;
        // helm names the context flag --kube-context, not --context.
        if (ctx is { Length: > 0 }) { psi.ArgumentList.Add("--kube-context"); psi.ArgumentList.Add(ctx); }
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try { await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                // On timeout the partial output is discarded and only the marker string is
                // returned.
                return "[obbenex] helm timed out";
            }
            var stdout = await outTask;
            var stderr = await errTask;
            return (stdout + stderr).Trim();
        }
        catch (Exception ex) { return "Failed to launch helm: " + ex.Message; }
    }

    /// <summary>
    /// Releases across all namespaces, sorted by name.
    /// <c>helm list -o json</c> returns a FLAT array — the table's CHART
    /// and APP_VERSION are already split.
    /// </summary>
    public async Task<List<HelmReleaseViewModel>> ListHelmReleasesAsync()
    {
        var json = await RunHelmAsync(new[] { "list", "--all-namespaces", "-o", "json" }).ConfigureAwait(false);
        List<HelmRelease>? items;
        // helm's error text is not JSON, so a failed run parses as an exception and yields an
        // empty list rather than an error.
        try { items = JsonSerializer.Deserialize<List<HelmRelease>>(json, JsonOpts); }
        catch { return new List<HelmReleaseViewModel>(); }
        if (items is null) return new List<HelmReleaseViewModel>();
        return items.Select(r => new HelmReleaseViewModel
        {
            Name = r.Name ?? "",
            Namespace = r.Namespace ?? "",
            Chart = r.Chart ?? "",
            AppVersion = r.AppVersion ?? "",
            Status = r.Status ?? "",
            Updated = r.Updated ?? "",
            Revision = int.TryParse(r.Revision, out var rev) ? rev : 1,
        }).OrderBy(r => r.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>User-supplied values (no system defaults), raw YAML for the report context.</summary>
    public Task<string> HelmValuesAsync(string name, string ns) =>
        RunHelmAsync(new[] { "get", "values", name, "-n", ns });

    public Task<string> HelmHistoryAsync(string name, string ns) =>
        RunHelmAsync(new[] { "history", name, "-n", ns });

    public Task<string> HelmRollbackAsync(string name, string ns, int revision) =>
        RunHelmAsync(new[] { "rollback", name, revision.ToString(System.Globalization.CultureInfo.InvariantCulture), "-n", ns });

    public Task<string> HelmUninstallAsync(string name, string ns) =>
        RunHelmAsync(new[] { "uninstall", name, "-n", ns });

    // MARK: - Cloud authentication

    public bool IsCliInstalled(string name) => FindExecutable(name) is not null;

    /// <summary>
    /// <c>az aks get-credentials --overwrite-existing</c>. Merges into
    /// $KUBECONFIG. Throws with the CLI's stderr on failure (not logged in,
    /// cluster missing) so the dialog can show the real reason.
    /// </summary>
    public async Task LoginAksAsync(string resourceGroup, string clusterName)
    {
        var exe = FindExecutable("az") ?? throw new Exception("Azure CLI (az) ist nicht installiert.");
        await RunCliAsync(exe, new[]
        {
            "aks", "get-credentials",
            "--resource-group", resourceGroup,
            "--name", clusterName,
            "--overwrite-existing",
        });
    }

    /// <summary>
    /// <c>aws eks update-kubeconfig --region R --name N</c>. AWS equivalent
    /// of <see cref="LoginAksAsync"/>: merges the EKS cluster's context into
    /// $KUBECONFIG using the CLI's current credentials.
    /// </summary>
    public async Task LoginEksAsync(string region, string clusterName)
    {
        var exe = FindExecutable("aws") ?? throw new Exception("AWS CLI (aws) ist nicht installiert.");
        await RunCliAsync(exe, new[]
        {
            "eks", "update-kubeconfig",
            "--region", region,
            "--name", clusterName,
        });
    }

    /// <summary>
    /// <c>gcloud container clusters get-credentials --project P --region|--zone R</c>.
    /// The third major cloud's equivalent of <see cref="LoginAksAsync"/> /
    /// <see cref="LoginEksAsync"/>: merges the GKE cluster's context into
    /// $KUBECONFIG using the gcloud CLI's current account.
    /// </summary>
    public async Task LoginGkeAsync(string projectId, string region, string clusterName, bool zonal)
    {
        var exe = FindExecutable("gcloud") ?? throw new Exception("gcloud CLI ist nicht installiert.");
        var args = new List<string>
        {
            "container", "clusters", "get-credentials", clusterName,
            "--project", projectId,
        };
        // A zonal cluster takes --zone. Otherwise the same value is passed as --region.
        args.AddRange(zonal ? new[] { "--zone", region } : new[] { "--region", region });
        await RunCliAsync(exe, args);
    }

    /// <summary>
    /// <c>doctl kubernetes cluster kubeconfig save CLUSTER</c>. doctl resolves
    /// its account from its own stored config (<c>doctl auth init</c>), so no
    /// additional flags are needed beyond the cluster name.
    /// </summary>
    public async Task LoginDoksAsync(string clusterName)
    {
        var exe = FindExecutable("doctl") ?? throw new Exception("doctl CLI ist nicht installiert.");
        await RunCliAsync(exe, new[] { "kubernetes", "cluster", "kubeconfig", "save", clusterName });
    }

    /// <summary>
    /// Command that installs the given CLI ("az" | "aws" | "gcloud" | "doctl"),
    /// or "" for an unknown name — winget for az/aws/gcloud, Scoop for doctl.
    /// </summary>
    public static string InstallCommand(string cli) => cli switch
    {
        "az" => "winget install -e --id Microsoft.AzureCLI",
        "aws" => "winget install -e --id Amazon.AWSCLI",
        "gcloud" => "winget install -e --id Google.CloudSDK",
        "doctl" => "scoop install doctl",
        _ => "",
    };

    /// <summary>
    /// First <paramref name="name"/> on PATH, or null. Resolves a bare
    /// command name (<c>helm</c>, <c>az</c>, …) via <c>where</c>.
    /// </summary>
    private static string? FindExecutable(string name)
    {
        try
        {
            var psi = new ProcessStartInfo("where", name)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // `where` also lists an extensionless script (az's bash script beside az.cmd), which
            // cannot be started, so the first .exe, .cmd or .bat match wins, else the first
            // non-empty line. It is returned only if that file exists.
            var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var line = lines.FirstOrDefault(l => Path.GetExtension(l).ToLowerInvariant() is ".exe" or ".cmd" or ".bat")
                       ?? lines.FirstOrDefault();
            return !string.IsNullOrEmpty(line) && File.Exists(line) ? line : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Run a cloud CLI to completion with captured output. Batch-file shims
    /// (<c>.cmd</c>/<c>.bat</c>) are started through <c>cmd.exe /c</c>.
    /// Throws with the CLI's stderr on a non-zero exit.
    /// </summary>
    private static async Task RunCliAsync(string exe, IEnumerable<string> args)
    {
        // Batch shims cannot be started directly with UseShellExecute off, so they are routed
        // through cmd /c with the shim path as the first argument.
        var viaCmd = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                     || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo
        {
            FileName = viaCmd ? "cmd.exe" : exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (viaCmd)
        {
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(exe);
        }
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = new Process { StartInfo = psi };
        proc.Start();
        var outTask = proc.StandardOutput.ReadToEndAsync();
        var errTask = proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync().ConfigureAwait(false);
        // stderr is awaited for the error message, and stdout is drained so its task completes
        // even though it is not used.
        var err = await errTask.ConfigureAwait(false);
        await outTask.ConfigureAwait(false);
        if (proc.ExitCode != 0)
        {
            throw new Exception(string.IsNullOrWhiteSpace(err) ? "Login fehlgeschlagen" : err.Trim());
        }
    }

    // MARK: - Private helpers

    // One definition of "what is a problem pod" — the sidebar count and the
    // Problem-pods smart filter must never disagree.
    private static (PodPhase, string) ContainerState(ContainerStatus c)
    {
        if (c.State?.Waiting is { } w)
            return w.Reason == "CrashLoopBackOff" ? (PodPhase.CrashLoopBackOff, w.Reason) : (PodPhase.Pending, w.Reason ?? "Waiting");
        if (c.State?.Terminated is { } t)
            return (t.ExitCode ?? 0) == 0 ? (PodPhase.Succeeded, t.Reason ?? "Terminated") : (PodPhase.Failed, t.Reason ?? "Terminated");
        // A running container that is not yet ready counts as Pending, so readiness-probe failures
        // surface in problem counts.
        if (c.State?.Running is not null) return (c.Ready ? PodPhase.Running : PodPhase.Pending, c.Ready ? "Running" : "Not Ready");
        return (PodPhase.Unknown, "Unknown");
    }

    private static PodPhase MapPhase(string phase, string? waitingReason)
    {
        // Only a CrashLoopBackOff waiting reason overrides the phase. Unrecognised phases map to
        // Unknown.
        if (waitingReason == "CrashLoopBackOff") return PodPhase.CrashLoopBackOff;
        return phase switch
        {
            "Running" => PodPhase.Running,
            "Pending" => PodPhase.Pending,
            "Succeeded" => PodPhase.Succeeded,
            "Failed" => PodPhase.Failed,
            _ => PodPhase.Unknown,
        };
    }

    private static string FormatAge(string? timestamp)
    {
        if (string.IsNullOrEmpty(timestamp)) return "";
        if (!DateTimeOffset.TryParse(timestamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var created)) return "";
        var diff = DateTimeOffset.UtcNow - created;
        // Each unit is truncated toward zero: 119s gives "1m" and 47h gives "1d". A future
        // timestamp gives a negative diff, which shows as seconds, such as "-5s".
        if (diff.TotalSeconds < 60) return $"{(int)diff.TotalSeconds}s";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h";
        return $"{(int)diff.TotalDays}d";
    }

    private static string? CalculateUptime(string? timestamp)
    {
        if (string.IsNullOrEmpty(timestamp)) return null;
        if (!DateTimeOffset.TryParse(timestamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var start)) return null;
        var diff = DateTimeOffset.UtcNow - start;
        var days = (int)diff.TotalDays;
        // Hours and Minutes are the components left after whole days and hours, not totals. For
        // example, 26h30m gives "1d 2h".
        var hours = diff.Hours;
        var minutes = diff.Minutes;
        if (days > 0) return $"{days}d {hours}h";
        if (hours > 0) return $"{hours}h {minutes}m";
        if (minutes > 0) return $"{minutes}m";
        return "< 1m";
    }

    private async Task<Dictionary<string, (string Cpu, string Memory)>> GetPodMetricsAsync(string? ns)
    {
        var map = new Dictionary<string, (string Cpu, string Memory)>();
        try
        {
            var args = new List<string> { "top", "pods" };
            if (ns is not null) args.AddRange(new[] { "-n", ns }); else args.Add("--all-namespaces");
            args.Add("--no-headers");
            var output = await ExecuteKubectlAsync(args, 8).ConfigureAwait(false);
            foreach (var line in output.Split('\n'))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // With --all-namespaces each row is "NAMESPACE NAME CPU MEMORY", otherwise "NAME
                // CPU MEMORY", so the name and usage columns shift by one. The map is keyed
                // "namespace/name", so same-named pods in different namespaces keep their own rows.
                if (ns is null && parts.Length >= 4) map[$"{parts[0]}/{parts[1]}"] = (parts[2], parts[3]);
                else if (parts.Length >= 3) map[$"{ns}/{parts[0]}"] = (parts[1], parts[2]);
            }
        }
        catch { }
        return map;
    }

    private static double? TotalCpuLimit(List<Container>? containers)
    {
        if (containers is null || containers.Count == 0) return null;
        double total = 0;
        foreach (var c in containers)
        {
            var limit = c.Resources?.Limits?.Cpu;
            // If any single container has no limit, the pod has no meaningful total, so null
            // disables the percentage rather than understating the denominator.
            if (string.IsNullOrEmpty(limit)) return null;
            total += ParseCpuValue(limit);
        }
        return total;
    }

    private static double? TotalMemoryLimit(List<Container>? containers)
    {
        if (containers is null || containers.Count == 0) return null;
        double total = 0;
        foreach (var c in containers)
        {
            var limit = c.Resources?.Limits?.Memory;
            // Same rule as CPU: one unlimited container means null and no memory percentage.
            if (string.IsNullOrEmpty(limit)) return null;
            total += ParseMemoryValue(limit);
        }
        return total;
    }

    private static double ParseCpuValue(string value)
    {
        if (value.EndsWith("m"))
            return double.TryParse(value[..^1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        if (value.EndsWith("n"))
            return double.TryParse(value[..^1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n / 1_000_000 : 0;
        // A bare value is whole cores, converted to millicores: "2" gives 2000 and "0.5" gives
        // 500. An unparsable value gives 0.
        return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var raw) ? raw * 1000 : 0;
    }

    private static double ParseMemoryValue(string value)
    {
        // Unit letters are stripped before parsing, and the suffix checks below pick the
        // multiplier. Binary units are checked first, because "Mi" also ends with "i" and must not
        // fall to the decimal "M" branch. For example, "128Mi" gives 134217728 and "1G" gives
        // 1000000000.
        var numeric = value.TrimEnd('K', 'M', 'G', 'T', 'i', 'k', 'm', 'g', 't', 'B', 'b');
        if (!double.TryParse(numeric, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        if (value.EndsWith("Ki")) return v * 1024;
        if (value.EndsWith("Mi")) return v * 1024 * 1024;
        if (value.EndsWith("Gi")) return v * 1024 * 1024 * 1024;
        if (value.EndsWith("Ti")) return v * 1024 * 1024 * 1024 * 1024;
        if (value.EndsWith("K")) return v * 1000;
        if (value.EndsWith("M")) return v * 1000 * 1000;
        if (value.EndsWith("G")) return v * 1000 * 1000 * 1000;
        if (value.EndsWith("T")) return v * 1000 * 1000 * 1000 * 1000;
        return v;
    }
}
