/*
 * Builds an in-memory picture of two clusters for demo mode. The context "staging-eu" selects the
 * staging set, and every other context name selects the main set. Each call to a list method
 * builds new view models through the private builders. Timed data is measured back from
 * DateTime.UtcNow at the moment of the call. The spike pod's CPU history, its readiness event and
 * its incident log lines are all placed relative to SpikeStart and SpikeEnd, so they stay lined up
 * with one another. Metric baselines are read back out of the pod percentages in the deployment
 * lists.
 */
using System.Globalization;
using Obbenex.Models;

namespace Obbenex.Services;

/// <summary>
/// Canned cluster data for the demo mode: fake contexts, workloads, logs and metrics,
/// including a checkout CPU-spike storyline.
/// </summary>
public static class DemoData
{
    /// <summary>Workload with the engineered CPU spike — the investigation demo.</summary>
    public const string SpikePodName = "checkout-7d9f4b6c8-x2rql";

    /// <summary>Workload crash-looping on startup.</summary>
    public const string CrashPodName = "invoice-worker-5c8b7d4f9-mn4kt";

    /// <summary>
    /// Recomputed on every read, so the window slides with the clock. It always starts 14 minutes
    /// before the read, and two reads a moment apart give slightly different instants.
    /// </summary>
    public static DateTime SpikeStart => DateTime.UtcNow.AddMinutes(-14);

    /// <summary>
    /// Ends 11 minutes before the read, so the spike window is always 180 seconds long.
    /// </summary>
    public static DateTime SpikeEnd => DateTime.UtcNow.AddMinutes(-11);

    // ---- lists ----

    public static string[] Namespaces(string context) =>
        context == "staging-eu" ? StagingNamespaces : MainNamespaces;

    /// <summary>
    /// A null or empty namespace, or "__all__", returns every workload. Any context other than
    /// "staging-eu", including the default, gets the main cluster.
    /// </summary>
    public static List<DeploymentViewModel> Deployments(string ns, string context = "demo-cluster")
    {
        // A new list is built on each call, so filtering or changing the result does not affect
        // later calls.
        var all = context == "staging-eu" ? StagingDeployments() : MainDeployments();
        if (string.IsNullOrEmpty(ns) || ns == "__all__")
            return all;
        return all.Where(d => d.Namespace == ns).ToList();
    }

    /// <summary>
    /// The numbers after the age are restarts, CPU percent and memory percent. The spike pod's 78%
    /// CPU becomes the baseline that History bends upward, and the crash pod's null percentages
    /// make Baseline fall back to its defaults.
    /// </summary>
    private static List<DeploymentViewModel> MainDeployments() =>
    [
        Deployment("checkout", "shop", 3, 3, "deployment", [
            Pod(SpikePodName, "shop", PodPhase.Running, "6d", 0, 78, 61, uptime: "6d 2h"),
            Pod("checkout-7d9f4b6c8-k8vph", "shop", PodPhase.Running, "6d", 0, 24, 58, uptime: "6d 2h"),
            Pod("checkout-7d9f4b6c8-qz7wm", "shop", PodPhase.Running, "6d", 0, 21, 55, uptime: "6d 2h"),
        ]),
        Deployment("storefront", "shop", 2, 2, "deployment", [
            Pod("storefront-6b4c9d7f5-4tzln", "shop", PodPhase.Running, "12d", 0, 12, 34, uptime: "12d"),
            Pod("storefront-6b4c9d7f5-9hcxb", "shop", PodPhase.Running, "12d", 1, 14, 36, uptime: "3d 4h"),
        ]),
        Deployment("invoice-worker", "payments", 2, 1, "deployment", [
            Pod("invoice-worker-5c8b7d4f9-p9dqs", "payments", PodPhase.Running, "4d", 0, 31, 47, uptime: "4d"),
            Pod(CrashPodName, "payments", PodPhase.CrashLoopBackOff, "4d", 7, null, null, null, false),
        ]),
        Deployment("postgres", "payments", 1, 1, "statefulset", [
            Pod("postgres-0", "payments", PodPhase.Running, "31d", 0, 18, 72, uptime: "31d"),
        ]),
        Deployment("node-exporter", "monitoring", 3, 3, "daemonset", [
            Pod("node-exporter-2wfhl", "monitoring", PodPhase.Running, "31d", 0, 3, 9, uptime: "31d"),
            Pod("node-exporter-8kqzp", "monitoring", PodPhase.Running, "31d", 0, 4, 8, uptime: "31d"),
            Pod("node-exporter-x6rvd", "monitoring", PodPhase.Running, "31d", 0, 3, 9, uptime: "31d"),
        ]),
        Deployment("grafana", "monitoring", 1, 1, "deployment", [
            Pod("grafana-5f7d8c6b4-lm2xw", "monitoring", PodPhase.Running, "18d", 0, 8, 41, uptime: "18d"),
        ]),
    ];

    /// <summary>
    /// The batch-worker workload has 1 replica and 0 ready, and its only pod is Pending with no
    /// usage figures.
    /// </summary>
    private static List<DeploymentViewModel> StagingDeployments() =>
    [
        Deployment("api-gateway", "staging", 2, 2, "deployment", [
            Pod("api-gateway-5f7c9b8d4-t7kqx", "staging", PodPhase.Running, "2d", 0, 16, 38, uptime: "2d 3h"),
            Pod("api-gateway-5f7c9b8d4-w2mvz", "staging", PodPhase.Running, "2d", 0, 19, 41, uptime: "2d 3h"),
        ]),
        Deployment("batch-worker", "staging", 1, 0, "deployment", [
            Pod("batch-worker-6d8f7c5b9-hn3pq", "staging", PodPhase.Pending, "3m", 0, null, null, null, false),
        ]),
        Deployment("redis", "staging", 1, 1, "statefulset", [
            Pod("redis-0", "staging", PodPhase.Running, "9d", 0, 6, 22, uptime: "9d"),
        ]),
    ];

    /// <summary>
    /// Staging keeps the first two nodes, worker-01 and worker-02, so the unschedulable worker-03
    /// appears only in the main cluster.
    /// </summary>
    public static List<NodeViewModel> Nodes(string context = "demo-cluster")
    {
        var nodes = new List<NodeViewModel>
        {
            Node("worker-01", ready: true, memPressure: false, unschedulable: false, age: "94d"),
            Node("worker-02", ready: true, memPressure: true, unschedulable: false, age: "94d"),
            Node("worker-03", ready: true, memPressure: false, unschedulable: true, age: "31d"),
        };
        return context == "staging-eu" ? nodes.Take(2).ToList() : nodes;
    }

    /// <summary>
    /// Events do not depend on context, so both clusters show the same five entries.
    /// </summary>
    public static List<EventViewModel> Events(bool warningsOnly)
    {
        // The readiness event e2 is set 40 seconds into the spike window, so EventsInRange finds
        // it when the range covers the spike.
        var events = new List<EventViewModel>
        {
            Event("e1", "BackOff",
                $"Back-off restarting failed container worker in pod {CrashPodName}",
                "Pod", CrashPodName, "payments", 7,
                DateTime.UtcNow.AddMinutes(-3), "3m", "Warning"),
            Event("e2", "Unhealthy",
                $"Readiness probe failed: HTTP probe failed with statuscode: 503",
                "Pod", SpikePodName, "shop", 4,
                SpikeStart.AddSeconds(40), "13m", "Warning"),
            Event("e3", "ScalingReplicaSet",
                "Scaled up replica set checkout-7d9f4b6c8 to 3",
                "Deployment", "checkout", "shop", 1,
                DateTime.UtcNow.AddMinutes(-42), "42m", "Normal"),
            Event("e4", "Pulled",
                "Container image \"grafana/grafana:11.3.0\" already present on machine",
                "Pod", "grafana-5f7d8c6b4-lm2xw", "monitoring", 1,
                DateTime.UtcNow.AddMinutes(-55), "55m", "Normal"),
            Event("e5", "NodeHasMemoryPressure",
                "Node worker-02 status is now: NodeHasMemoryPressure",
                "Node", "worker-02", "", 2,
                DateTime.UtcNow.AddMinutes(-8), "8m", "Warning"),
        };
        // With the filter on, only e1, e2 and e5 remain, because these three have Type "Warning".
        return warningsOnly ? events.Where(e => e.Type == "Warning").ToList() : events;
    }

    /// <summary>Events for one workload, clipped to a time range (pod detail charts).</summary>
    public static List<EventViewModel> EventsInRange(string podName, MetricTimeRange range) =>
        Events(false).Where(e => e.ObjectName == podName && e.Timestamp is { } ts
            && ts >= range.Start && ts <= range.End).ToList();

    /// <summary>
    /// Each row gives the release name, namespace, chart, app version, status, updated text and
    /// revision, in the order Helm takes them.
    /// </summary>
    public static List<HelmReleaseViewModel> HelmReleases() =>
    [
        Helm("grafana", "monitoring", "grafana-8.5.2", "11.3.0", "deployed", "2026-07-14", 4),
        Helm("postgres", "payments", "postgresql-15.5.38", "16.4.0", "deployed", "2026-06-30", 2),
        Helm("ingress-nginx", "kube-system", "ingress-nginx-4.11.3", "1.11.3", "deployed", "2026-05-02", 1),
    ];

    // ---- metrics ----

    public static MetricSample[] History(string podName, DemoResource resource)
    {
        // 120 samples 30 seconds apart run from 3570 seconds before now (i = 0) up to now (i =
        // 119).
        const int count = 120;
        const int step = 30; // seconds between samples (1 hour of history)
        var now = DateTime.UtcNow;
        // The baseline comes from the pod's listed percentage, so the curve hovers around the
        // figure shown in the pod list.
        var baseline = Baseline(podName, resource);
        // Turns the name's hash into a phase between 0 and 2π, so different pods get out-of-step
        // curves. .NET randomises string hashes per process, so a pod's curve stays the same
        // within one run but changes between runs.
        var phase = Math.Abs(podName.GetHashCode() % 100) / 100.0 * Math.PI * 2;
        var samples = new MetricSample[count];

        for (var i = 0; i < count; i++)
        {
            var t = now.AddSeconds(-(count - 1 - i) * step);
            // Two sine waves are added together. Their combined swing is at most 17% of baseline,
            // for example ±3.4 around a baseline of 20.
            var wave = Math.Sin(i / 9.0 + phase) * (baseline * 0.07)
                     + Math.Sin(i / 27.0 + phase * 1.7) * (baseline * 0.1);
            var value = baseline + wave;

            // Only CPU samples of the spike pod that fall inside the 180-second window are
            // replaced. This is about six or seven samples, depending on how the 30-second steps
            // line up with the window.
            if (podName == SpikePodName && resource == DemoResource.Cpu
                && t >= SpikeStart && t <= SpikeEnd)
            {
                // Bell-shaped CPU spike between SpikeStart and SpikeEnd.
                var span = (SpikeEnd - SpikeStart).TotalSeconds;
                // The span > 0 check avoids dividing by zero. With the constant offsets above,
                // span is always 180 seconds.
                var progress = span > 0 ? (t - SpikeStart).TotalSeconds / span : 0;
                // Half a sine wave rises from baseline to 96 and falls back. For the spike pod,
                // this is 78 at both edges and 78 + 18 × sin(π/2) = 96 at the midpoint.
                value = baseline + (96 - baseline) * Math.Sin(progress * Math.PI);
            }

            // Clamped to the range 1 to 99, so a low baseline minus the wave never goes to zero or
            // below.
            samples[i] = new MetricSample(t, Math.Min(Math.Max(value, 1), 99));
        }
        return samples;
    }

    /// <summary>
    /// Searches both clusters, because history requests carry only a pod name and no context.
    /// </summary>
    private static double Baseline(string podName, DemoResource resource)
    {
        var pod = MainDeployments().Concat(StagingDeployments())
            .SelectMany(d => d.Pods).FirstOrDefault(p => p.Name == podName);
        // An unknown pod name gets a baseline of 20.
        if (pod == null)
            return 20;
        // A pod with no figures, such as the crash-looping or Pending pod, falls back to 20 for
        // CPU or 40 for memory.
        return resource == DemoResource.Cpu ? pod.CpuPercent ?? 20 : pod.MemoryPercent ?? 40;
    }

    // ---- logs ----

    public static string Logs(string podName, int tailLines) =>
        string.Join("\n", LogLines(podName).TakeLast(tailLines).Select(l => Stamp(l.Time) + " " + l.Message));

    /// <summary>
    /// The range bounds are inclusive. Lines are returned in the order LogLines produces them,
    /// which is ascending time for every pod.
    /// </summary>
    public static string Logs(string podName, MetricTimeRange range) =>
        string.Join("\n", LogLines(podName).Where(l => l.Time >= range.Start && l.Time <= range.End)
            .Select(l => Stamp(l.Time) + " " + l.Message));

    /// <summary>UTC timestamps with millisecond precision, as log lines are prefixed.</summary>
    private static string Stamp(DateTime d) =>
        d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// The crash pod and the spike pod get scripted logs. Every other name gets the generic
    /// health-check stream.
    /// </summary>
    private static List<(DateTime Time, string Message)> LogLines(string podName)
    {
        if (podName == CrashPodName) return CrashLogLines();
        if (podName == SpikePodName) return SpikeLogLines();
        return GenericLogLines();
    }

    /// <summary>
    /// Builds about 40 minutes of order logs with an incident in the middle.
    /// </summary>
    private static List<(DateTime Time, string Message)> SpikeLogLines()
    {
        var lines = new List<(DateTime, string)>();
        // The 40 routine lines are 45 seconds apart, starting 45 minutes ago. The last one is 1755
        // seconds later, roughly 15¾ minutes ago, just before the spike begins.
        var baseTime = DateTime.UtcNow.AddMinutes(-45);
        for (var i = 0; i < 40; i++)
            lines.Add((baseTime.AddSeconds(i * 45),
                $"INFO  checkout: processed order in {28 + i % 9}ms"));

        // These seven incident lines are offset from the spike window, so they fall inside it when
        // the window is shown next to the CPU chart.
        lines.Add((SpikeStart.AddSeconds(5), "WARN  checkout: order queue depth 812, workers saturated"));
        lines.Add((SpikeStart.AddSeconds(31), "WARN  checkout: payment gateway latency 2841ms (threshold 500ms)"));
        lines.Add((SpikeStart.AddSeconds(44), "ERROR checkout: readiness probe failed: context deadline exceeded"));
        lines.Add((SpikeStart.AddSeconds(78), "ERROR checkout: 17 requests timed out in the last 30s"));
        lines.Add((SpikeStart.AddSeconds(122), "WARN  checkout: shedding load, queue depth 1204"));
        lines.Add((SpikeEnd.AddSeconds(-20), "INFO  checkout: gateway latency back to 148ms"));
        lines.Add((SpikeEnd.AddSeconds(6), "INFO  checkout: queue drained, resuming normal operation"));

        // Fourteen recovery lines follow SpikeEnd at 45-second steps. The last is 630 seconds
        // after SpikeEnd, about 30 seconds before now.
        for (var i = 0; i < 14; i++)
            lines.Add((SpikeEnd.AddSeconds((i + 1) * 45),
                $"INFO  checkout: processed order in {30 + i % 7}ms"));

        // Sorting puts the incident lines among the routine ones by time, because they were
        // appended after them.
        return lines.OrderBy(l => l.Item1).ToList();
    }

    /// <summary>
    /// Repeats one start-up failure cycle three times. There is no sort, because the offsets
    /// already increase.
    /// </summary>
    private static List<(DateTime Time, string Message)> CrashLogLines()
    {
        var lines = new List<(DateTime, string)>();
        var at = DateTime.UtcNow.AddMinutes(-6);
        string[] cycle =
        [
            "INFO  invoice-worker: starting, version 2.4.1",
            "INFO  invoice-worker: connecting to postgres://postgres.payments:5432/invoices",
            "ERROR invoice-worker: dial tcp 10.42.3.19:5432: connect: connection refused",
            "ERROR invoice-worker: failed to open database after 3 attempts, exiting",
        ];
        for (var restart = 0; restart < 3; restart++)
            for (var i = 0; i < cycle.Length; i++)
                lines.Add((at.AddSeconds(restart * 110 + i * 2), cycle[i]));
        return lines;
    }

    private static List<(DateTime Time, string Message)> GenericLogLines()
    {
        var start = DateTime.UtcNow.AddMinutes(-30);
        return Enumerable.Range(0, 50).Select(i =>
            (start.AddSeconds(i * 36), $"INFO  request GET /healthz 200 in {2 + i % 5}ms")).ToList();
    }

    // ---- builders ----

    private static DeploymentViewModel Deployment(string name, string ns, int replicas, int ready,
        string kind, List<PodViewModel> pods)
    {
        // The Id is "namespace/name", matching the Id format of the pods.
        var d = new DeploymentViewModel
        {
            Id = ns + "/" + name, Name = name, Namespace = ns,
            Replicas = replicas, ReadyReplicas = ready, Kind = kind,
        };
        // Pods are added one by one into the Pods collection that the view model already holds.
        foreach (var p in pods)
            d.Pods.Add(p);
        return d;
    }

    /// <summary>
    /// The usage strings are scaled from the percentages. For example, 78 gives "936m" CPU and 61
    /// gives "305Mi" memory, and null leaves both the string and the percentage null.
    /// </summary>
    private static PodViewModel Pod(string name, string ns, PodPhase status, string age, int restarts,
        double? cpu, double? mem, string? uptime, bool ready = true) => new()
        {
            Id = ns + "/" + name,
            Name = name,
            Namespace = ns,
            Status = status,
            Age = age,
            Restarts = restarts,
            IsReady = ready,
            CpuUsage = cpu != null ? $"{(int)(cpu.Value * 12)}m" : null,
            MemoryUsage = mem != null ? $"{(int)(mem.Value * 5)}Mi" : null,
            CpuPercent = cpu,
            MemoryPercent = mem,
            Uptime = uptime,
            ReadyCount = ready ? 1 : 0,
            TotalContainers = 1,
            StatusReason = status == PodPhase.CrashLoopBackOff ? "CrashLoopBackOff" : null,
        };

    /// <summary>
    /// Disk and PID pressure are always false, and every node reports the same kubelet version.
    /// </summary>
    private static NodeViewModel Node(string name, bool ready, bool memPressure,
        bool unschedulable, string age) => new()
        {
            Id = name,
            Name = name,
            IsReady = ready,
            Unschedulable = unschedulable,
            MemoryPressure = memPressure,
            DiskPressure = false,
            PidPressure = false,
            KubeletVersion = "v1.31.4",
            Age = age,
        };

    /// <summary>
    /// The timestamp parameter is a DateTimeOffset. The DateTime values passed in are converted
    /// implicitly.
    /// </summary>
    private static EventViewModel Event(string id, string reason, string message, string kind,
        string objName, string ns, int count, DateTimeOffset ts, string age, string type) => new()
        {
            Id = id,
            Reason = reason,
            Message = message,
            ObjectKind = kind,
            ObjectName = objName,
            Namespace = ns,
            Count = count,
            Timestamp = ts,
            Age = age,
            Type = type,
        };

    /// <summary>
    /// Updated is kept as the given text and is not parsed.
    /// </summary>
    private static HelmReleaseViewModel Helm(string name, string ns, string chart,
        string appVersion, string status, string updated, int revision) => new()
        {
            Name = name,
            Namespace = ns,
            Chart = chart,
            AppVersion = appVersion,
            Status = status,
            Updated = updated,
            Revision = revision,
        };

    /// <summary>
    /// This is the same array instance on every call to Namespaces. The namespace list includes
    /// kube-system and default, which have no workloads in the main deployment list.
    /// </summary>
    private static readonly string[] MainNamespaces =
        ["default", "shop", "payments", "monitoring", "kube-system"];

    /// <summary>
    /// The staging context lists default after staging, although all of its workloads are in
    /// staging.
    /// </summary>
    private static readonly string[] StagingNamespaces = ["staging", "default"];
}
