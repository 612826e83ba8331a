/*
 * Drives the main window: it loads kubeconfig contexts (or demo data), fetches the list behind the
 * active tab through KubernetesService, and derives the visibility flags the view binds to. A
 * context change or a timer tick leads to SwitchContextAsync or TickAsync, then to
 * RefreshActiveTabAsync, which picks one fetch per tab. The workload fetch also records per-pod
 * metric history and compares it with the previous fetch to raise notifications. Every fetch
 * shares the IsLoading flag as a single-flight guard, so an overlapping fetch is dropped rather
 * than queued. Choices such as the namespace per context, watchlists, mutes and the event filter
 * are saved through AppSettings.Shared as they change, and the context and namespace are not saved
 * in demo mode.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obbenex.Localization;
using Obbenex.Models;
using Obbenex.Services;
using Obbenex.Views;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Obbenex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Its CurrentContext is set by SwitchContextAsync before the namespace and tab fetches, and
    /// those fetch calls take no context argument.
    /// </summary>
    private readonly KubernetesService _kube = KubernetesService.Shared;

    /// <summary>The licence gate follows the licence: an activation lifts it, a revalidation that
    /// ends the licence brings it back.</summary>
    public MainViewModel()
    {
        // Only an IsExpired change re-raises ShowLicenseGate; other licence property changes are
        // ignored here.
        License.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicenseService.IsExpired)) OnPropertyChanged(nameof(ShowLicenseGate));
        };
    }

    /// <summary>
    /// Contexts is always replaced with a new collection, never mutated: the dependent flags are
    /// re-raised only when the property itself is assigned, so adding to the existing collection
    /// would leave ShowWelcome and the other states stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWelcome))]
    [NotifyPropertyChangedFor(nameof(HasClusters))]
    [NotifyPropertyChangedFor(nameof(ShowList))]
    [NotifyPropertyChangedFor(nameof(ShowLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    private ObservableCollection<string> _contexts = new();

    /// <summary>
    /// For a real context the first entry is the AllNamespaces sentinel, which SwitchContextAsync
    /// adds before the fetched names.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _namespaces = new();

    /// <summary>
    /// Every assignment runs ApplyFilter through OnDeploymentsChanged, so FilteredDeployments is
    /// rebuilt, and the view states re-read Deployments.Count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowList))]
    [NotifyPropertyChangedFor(nameof(ShowLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    private ObservableCollection<DeploymentViewModel> _deployments = new();

    /// <summary>What is actually shown in the workload list — the full list,
    /// narrowed down by the search box and the filter chips.</summary>
    [ObservableProperty] private ObservableCollection<DeploymentViewModel> _filteredDeployments = new();

    /// <summary>
    /// Only UpdateClusterHealth sets this, and it runs after a successful real workload fetch; the
    /// demo path leaves it unchanged.
    /// </summary>
    [ObservableProperty] private ClusterHealth _clusterHealth = ClusterHealth.Unknown;
    /// <summary>
    /// Shared by every fetch method as a single-flight flag: a fetch that finds it true returns at
    /// once, except SwitchContextAsync, which polls until it clears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWelcome))]
    [NotifyPropertyChangedFor(nameof(ShowLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _isLoading;
    /// <summary>
    /// True from the moment the old lists are cleared until the new context's first fetches finish,
    /// so the empty Deployments list shows as loading rather than empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _isSwitchingContext;
    /// <summary>
    /// Successful fetches clear it. A failed node, event or Helm fetch sets it only when that list
    /// is still empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private string? _error;
    /// <summary>
    /// Each change runs ApplyFilter through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// The welcome screen shows only when no contexts are loaded and no load is running.
    /// </summary>
    public bool ShowWelcome => Contexts.Count == 0 && !IsLoading;
    public bool HasClusters => Contexts.Count > 0;
    /// <summary>
    /// ShowLoading and ShowEmpty exclude each other through IsLoading and IsSwitchingContext.
    /// ShowList needs only one row, so a stale list stays visible during a refresh or after a
    /// transient error.
    /// </summary>
    public bool ShowLoading => HasClusters && (IsLoading || IsSwitchingContext) && Deployments.Count == 0;
    public bool ShowError => HasClusters && !string.IsNullOrEmpty(Error) && Deployments.Count == 0;
    public bool ShowEmpty => HasClusters && !IsLoading && !IsSwitchingContext
                             && string.IsNullOrEmpty(Error) && Deployments.Count == 0;
    public bool ShowList => HasClusters && Deployments.Count > 0;

    /// <summary>
    /// Set after each successful fetch on any tab, including demo data; the clock timer re-raises
    /// LastUpdateText between fetches.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastUpdateText))]
    private DateTimeOffset? _lastUpdate;

    /// <summary>
    /// Both timers are created by StartAutoRefresh and reset to null by StopAutoRefresh.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    private DispatcherTimer? _clockTimer;

    public string LastUpdateText
    {
        get
        {
            // Before the first successful fetch the label is empty.
            if (LastUpdate is not { } stamp) return "";
            // Seconds are truncated to an integer. For 125 s the minutes branch gives 125 / 60 =
            // 2, and for 7200 s the hours branch gives 2.
            var seconds = (int)(DateTimeOffset.UtcNow - stamp).TotalSeconds;
            if (seconds < 5) return Loc.T("just_updated");
            if (seconds < 60) return Loc.T("updated_seconds_ago", seconds);
            if (seconds < 3600) return Loc.T("updated_minutes_ago", seconds / 60);
            if (seconds < 86400) return Loc.T("updated_hours_ago", seconds / 3600);
            return Loc.T("updated_days_ago", seconds / 86400);
        }
    }

    /// <summary>
    /// The filters combine with AND: watchlist, then problems, then the text query. The query
    /// matches a deployment's name or namespace, or any of its pod names, ignoring case.
    /// </summary>
    private void ApplyFilter()
    {
        // After trimming, a blank or whitespace query applies no text filter.
        var q = SearchText?.Trim();
        IEnumerable<DeploymentViewModel> items = Deployments;
        // _watched holds only the keys of the current context, loaded in SwitchContextAsync.
        if (WatchlistOnly) items = items.Where(d => _watched.Contains(d.WatchKey));
        // Healthy and Unknown rows are hidden when ProblemsOnly is set.
        if (ProblemsOnly) items = items.Where(d => d.Health is ClusterHealth.Critical or ClusterHealth.Warning);
        if (!string.IsNullOrEmpty(q))
        {
            items = items.Where(d =>
                d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.Namespace.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.Pods.Any(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }
        // The lazy query runs here, and a new collection is assigned so the binding sees a
        // property change instead of item edits.
        FilteredDeployments = new ObservableCollection<DeploymentViewModel>(items);
    }

    partial void OnDeploymentsChanged(ObservableCollection<DeploymentViewModel> value) => ApplyFilter();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Probed once at construction; only RecheckKubectl probes again, and it raises both gates by
    /// hand because nothing else notifies them.
    /// </summary>
    [ObservableProperty] private bool _hasKubectl = KubernetesService.HasKubectl();

    /// <summary>
    /// Assigning SelectedContext inside LoadContextsAsync may start a context switch that is not
    /// awaited here. When the context is unchanged, no switch starts, so the explicit workload
    /// fetch is what refreshes the list.
    /// </summary>
    public async Task ReloadAsync()
    {
        await LoadContextsAsync();
        if (Contexts.Count > 0) await FetchDeploymentsAsync();
    }

    /// <summary>
    /// The dialog is modal, so the state is re-raised only after it closes, in case the AI setup or
    /// demo mode changed.
    /// </summary>
    [RelayCommand]
    private void OpenConnect()
    {
        new SettingsWindow(this).ShowDialog();
        RaiseSettingsState();
    }

    /// <summary>
    /// The setter acts only on a real change to a non-empty value. Internal code that must not save
    /// or switch writes _selectedContext and raises the change itself, as LoadDemoContext does.
    /// </summary>
    public string SelectedContext
    {
        get => _selectedContext;
        set
        {
            if (SetProperty(ref _selectedContext, value) && !string.IsNullOrEmpty(value))
            {
                if (DemoMode.IsActive)
                {
                    // Demo contexts have no namespaces of their own.
                    Namespaces = new ObservableCollection<string>(DemoData.Namespaces(value));
                    // When the old namespace is not in the new demo list, the selection is reset
                    // through the backing field, so the setter's save and refresh do not run.
                    if (!Namespaces.Contains(SelectedNamespace))
                    {
                        _selectedNamespace = AllNamespaces;
                        OnPropertyChanged(nameof(SelectedNamespace));
                    }
                    // Demo rows are built synchronously; the active tab then refreshes without
                    // being awaited.
                    ApplyDemoDeployments();
                    _ = RefreshActiveTabAsync();
                    return;
                }
                // The choice is saved before the switch, so LoadContextsAsync can restore it on
                // the next start.
                var cfg = AppSettings.Shared;
                cfg.SelectedContext = value;
                cfg.Save();
                // Not awaited; SwitchContextAsync catches its own failures and shows them in
                // Error.
                _ = SwitchContextAsync();
            }
        }
    }
    private string _selectedContext = "";

    /// <summary>
    /// A sentinel, never a real namespace: every fetch maps it to null, which requests all
    /// namespaces.
    /// </summary>
    private const string AllNamespaces = "__all__";

    public string SelectedNamespace
    {
        get => _selectedNamespace;
        set
        {
            // The namespace is persisted per context, but not in demo mode, where the demo names
            // would overwrite the user's real choices. The null that the picker writes while its
            // list is replaced is ignored, as SelectedContext ignores an empty value.
            if (SetProperty(ref _selectedNamespace, value) && value is not null)
            {
                // Stored under the context name, so each context restores its own namespace in
                // SwitchContextAsync.
                if (!string.IsNullOrEmpty(SelectedContext) && !DemoMode.IsActive)
                {
                    var cfg = AppSettings.Shared;
                    cfg.NamespacesByContext[SelectedContext] = value;
                    cfg.Save();
                }
                // The active tab refreshes in demo mode too, where the fetch reads demo data
                // instead.
                _ = RefreshActiveTabAsync();
            }
        }
    }
    private string _selectedNamespace = AllNamespaces;

    /// <summary>
    /// Loads contexts only; the first data arrives through the context switch that SelectedContext
    /// starts when a context is chosen.
    /// </summary>
    public async Task InitializeAsync() => await LoadContextsAsync();

    /// <summary>True when the window is running on demo data.</summary>
    public bool IsDemoMode => DemoMode.IsActive;

    /// <summary>The gate replaces the workspace once the trial ends without a
    /// valid license. Hidden during demo (nothing to gate) and while the
    /// kubectl gate is shown (that one has priority).</summary>
    public bool ShowLicenseGate => License.IsExpired && !DemoMode.IsActive && !ShowKubectlGate;

    /// <summary>The prerequisite gate replaces the workspace entirely when
    /// kubectl is missing: nothing else can work without it.</summary>
    public bool ShowKubectlGate => !HasKubectl && !DemoMode.IsActive;

    /// <summary>
    /// Both gates are raised because ShowLicenseGate depends on ShowKubectlGate, and contexts are
    /// loaded only once kubectl is found.
    /// </summary>
    [RelayCommand]
    private async Task RecheckKubectl()
    {
        HasKubectl = KubernetesService.HasKubectl();
        OnPropertyChanged(nameof(ShowKubectlGate));
        OnPropertyChanged(nameof(ShowLicenseGate));
        if (HasKubectl) await LoadContextsAsync();
    }

    [RelayCommand]
    private async Task StartDemo()
    {
        // The flag is set first because LoadContextsAsync, SelectedContext and every fetch branch
        // on DemoMode.IsActive.
        DemoMode.IsActive = true;
        OnPropertyChanged(nameof(IsDemoMode));
        OnPropertyChanged(nameof(ShowKubectlGate));
        OnPropertyChanged(nameof(ShowLicenseGate));
        LoadDemoContext();
        await RefreshActiveTabAsync();
    }

    /// <summary>
    /// Uses two fixed contexts. Both selections are written through their backing fields, so no
    /// setting is saved and no context switch starts; the caller refreshes the tab.
    /// </summary>
    private void LoadDemoContext()
    {
        const string ctx = "demo-cluster";
        Contexts = new ObservableCollection<string> { ctx, "staging-eu" };
        _selectedContext = ctx;
        OnPropertyChanged(nameof(SelectedContext));
        Namespaces = new ObservableCollection<string>(DemoData.Namespaces(ctx));
        _selectedNamespace = AllNamespaces;
        OnPropertyChanged(nameof(SelectedNamespace));
        ApplyDemoDeployments();
    }

    private void ApplyDemoDeployments()
    {
        // The sentinel becomes null, so DemoData returns rows for all namespaces.
        string? ns = SelectedNamespace == AllNamespaces ? null : SelectedNamespace;
        // The demo namespaces follow the cluster being shown, like a real kubeconfig.
        var items = DemoData.Deployments(ns, SelectedContext);
        Deployments = new ObservableCollection<DeploymentViewModel>(items);
        LastUpdate = DateTimeOffset.UtcNow;
    }

    public void StartAutoRefresh()
    {
        // The interval is at least 5 s: a setting of 2 gives 5, and 30 stays 30.
        var seconds = Math.Max(5, AppSettings.Shared.RefreshIntervalSeconds);
        // The fields are overwritten, so timers from an earlier call can only be stopped by
        // calling StopAutoRefresh first, as RestartAutoRefresh does.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // Ticks are not serialised; overlapping work is dropped by the IsLoading checks inside the
        // fetches.
        _refreshTimer.Tick += async (_, _) => await TickAsync();
        _refreshTimer.Start();
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Only re-raises the label, so "updated N ago" keeps advancing between fetches.
        _clockTimer.Tick += (_, _) => OnPropertyChanged(nameof(LastUpdateText));
        _clockTimer.Start();
    }

    /// <summary>
    /// After this nothing polls until StartAutoRefresh runs again; FetchDeploymentsAsync calls it
    /// after MaxConsecutiveErrors failures in a row.
    /// </summary>
    public void StopAutoRefresh()
    {
        _refreshTimer?.Stop();
        _refreshTimer = null;
        _clockTimer?.Stop();
        _clockTimer = null;
    }

    /// <summary>
    /// The interval is read only at start, so a restart picks up a changed RefreshIntervalSeconds.
    /// </summary>
    public void RestartAutoRefresh()
    {
        StopAutoRefresh();
        StartAutoRefresh();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        new SettingsWindow(this).ShowDialog();
        RaiseSettingsState();
    }

    /// <summary>
    /// AiConfigured is computed on read, so raising it is enough for the view to read it again.
    /// </summary>
    public void RefreshAiState() => OnPropertyChanged(nameof(AiConfigured));

    /// <summary>Settings may switch demo mode, so the badge and both gates are read again with the AI state.</summary>
    private void RaiseSettingsState()
    {
        OnPropertyChanged(nameof(AiConfigured));
        OnPropertyChanged(nameof(IsDemoMode));
        OnPropertyChanged(nameof(ShowKubectlGate));
        OnPropertyChanged(nameof(ShowLicenseGate));
    }

    /// <summary>
    /// The constructor subscribes to this shared instance to follow IsExpired.
    /// </summary>
    public LicenseService License => LicenseService.Shared;

    [RelayCommand]
    private void OpenLicense()
    {
        // Licence changes made in the dialog reach the gate through the constructor's IsExpired
        // subscription.
        new LicenseWindow().ShowDialog();
    }

    /// <summary>
    /// Refreshes the workload list whatever tab is selected.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync() => await FetchDeploymentsAsync();

    /// <summary>
    /// Only a Yes answer returns true.
    /// </summary>
    private static bool Confirm(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private static void ShowInfo(string message)
    {
        // Blank command output shows no box; other output is trimmed before it is displayed.
        if (!string.IsNullOrWhiteSpace(message))
            MessageBox.Show(message.Trim(), "Obbenex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void OpenShell(PodViewModel pod)
    {
        // The launcher reports failure with false, which turns into a localised error.
        if (!TerminalLauncher.OpenShell(SelectedContext, pod.Name, pod.Namespace))
            Error = Loc.T("error_shell_failed");
    }

    [RelayCommand]
    private async Task RestartPodAsync(PodViewModel pod)
    {
        // Restarting works by deleting the pod, leaving its owning controller to create a
        // replacement.
        if (!Confirm(Loc.T("restart_pod_confirm_title"), Loc.T("restart_pod_confirm_message", pod.Name))) return;
        try
        {
            await _kube.DeletePodAsync(pod.Name, pod.Namespace);
            // The one-second pause gives the cluster time to reflect the deletion before the list
            // is fetched again; that fetch is dropped if another one holds IsLoading.
            await Task.Delay(1000);
            await FetchDeploymentsAsync();
        }
        catch (Exception ex)
        {
            Error = Loc.T("error_restart_pod", ex.Message);
        }
    }

    [RelayCommand]
    private void ShowLogs(PodViewModel pod)
    {
        LogViewerWindow.ShowFor(pod.Name, pod.Namespace);
    }

    /// <summary>
    /// Rows are expanded by default; this set holds the "namespace/name" keys of collapsed rows. It
    /// lives only in memory, so it survives refreshes but is not saved.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();

    [RelayCommand]
    private void ToggleExpand(DeploymentViewModel dep)
    {
        var key = $"{dep.Namespace}/{dep.Name}";
        // Add returns false when the key is already present, so the same call toggles: a collapsed
        // row is removed from the set and expands again.
        if (!_collapsed.Add(key)) _collapsed.Remove(key);
        dep.IsExpanded = !_collapsed.Contains(key);
    }

    [RelayCommand]
    private async Task RestartAllAsync(DeploymentViewModel dep)
    {
        if (!Confirm(Loc.T("rollout_restart_confirm_title"), Loc.T("rollout_restart_confirm_message", dep.Name)))
            return;
        try
        {
            // Goes through RestartDeploymentAsync (kubectl rollout restart):
            // unlike deleting pods one by one, it waits for the new pods to be
            // ready before taking down the next ones, so nothing goes dark.
            await _kube.RestartDeploymentAsync(dep.Name, dep.Namespace, dep.Kind);
            // Same pause-then-refetch pattern as the pod restart.
            await Task.Delay(1000);
            await FetchDeploymentsAsync();
        }
        catch (Exception ex)
        {
            Error = Loc.T("error_restart_deployment", ex.Message);
        }
    }

    [RelayCommand]
    private void Scale(DeploymentViewModel dep)
    {
        ScaleWindow.ShowFor(dep.Name, dep.Replicas, replicas =>
        {
            // The scale call runs only when the chosen count differs from the current one, and it
            // is not awaited; ScaleAsync catches its own failures.
            if (replicas != dep.Replicas) _ = ScaleAsync(dep, replicas);
        });
    }

    private async Task ScaleAsync(DeploymentViewModel dep, int replicas)
    {
        try
        {
            // Kind is passed along, so the same path serves whatever workload kinds the list
            // contains.
            await _kube.ScaleDeploymentAsync(dep.Name, dep.Namespace, replicas, dep.Kind);
            await Task.Delay(1000);
            await FetchDeploymentsAsync();
        }
        catch (Exception ex)
        {
            Error = Loc.T("error_scale_deployment", ex.Message);
        }
    }

    // MARK: Data loading

    private async Task LoadContextsAsync()
    {
        // Demo mode replaces the kubeconfig entirely.
        if (DemoMode.IsActive) { LoadDemoContext(); return; }
        try
        {
            // If this throws, Contexts keeps its previous contents and only Error changes.
            var ctxs = await _kube.GetContextsAsync();
            Contexts = new ObservableCollection<string>(ctxs);

            // Keep last used context if still present in kubeconfig
            var saved = AppSettings.Shared.SelectedContext;
            // Preference order: the saved context if still present, then the kubeconfig current
            // context, then the first entry. For example, with a saved context that is gone and no
            // current context, ctxs[0] is chosen.
            if (!string.IsNullOrEmpty(saved) && ctxs.Contains(saved))
            {
                SelectedContext = saved;
            }
            else
            {
                // Fallback: current context from kubeconfig
                var current = await _kube.GetCurrentContextAsync();
                if (!string.IsNullOrEmpty(current) && ctxs.Contains(current))
                    SelectedContext = current;
                else if (ctxs.Count > 0)
                    SelectedContext = ctxs[0];
            }
        }
        catch (Exception ex)
        {
            // With no contexts loaded, ShowError stays false because it requires HasClusters, so
            // the welcome screen shows instead of this message.
            Error = Loc.T("error_load_kubeconfig", ex.Message);
        }
    }

    private async Task SwitchContextAsync()
    {
        // A fetch still running for the previous context would drop this switch's fetches and
        // then show its rows under the new context, so the switch waits for it to end.
        while (IsLoading) await Task.Delay(50);
        // The lists are cleared so rows from the old context never appear under the new one, and
        // the empty lists together with IsSwitchingContext make the view show loading.
        Deployments = new ObservableCollection<DeploymentViewModel>();
        Nodes = new ObservableCollection<NodeViewModel>();
        Events = new ObservableCollection<EventViewModel>();
        HelmReleases = new ObservableCollection<HelmReleaseViewModel>();
        Error = null;
        IsSwitchingContext = true;
        try
        {
            // Set before any fetch, because the following service calls take no context argument.
            _kube.CurrentContext = SelectedContext;
            // Watchlists are stored per context, so the set is reloaded before the rows are
            // marked.
            LoadWatchlist();
            // The sentinel comes first, followed by the fetched names.
            Namespaces = new ObservableCollection<string> { AllNamespaces };
            foreach (var n in await _kube.GetNamespacesAsync()) Namespaces.Add(n);

            // Restore the namespace last used on this context (e.g. "obbenex")
            var savedNs = AppSettings.Shared.NamespacesByContext
                .GetValueOrDefault(SelectedContext, AllNamespaces);
            // Written through the backing field so the setter does not save the value again or
            // start a second refresh; a saved namespace that no longer exists falls back to all.
            _selectedNamespace = Namespaces.Contains(savedNs) ? savedNs : AllNamespaces;
            OnPropertyChanged(nameof(SelectedNamespace));
            // The overview runs first: it clears Error, which must then come from the tab.
            await FetchClusterSummariesAsync();
            await RefreshActiveTabAsync();
        }
        catch (Exception ex)
        {
            // Any failure during the switch, including the namespace fetch, ends up here.
            Error = Loc.T("error_switch_context", ex.Message);
        }
        finally
        {
            // Cleared even on failure, so the view can leave the loading state.
            IsSwitchingContext = false;
        }
    }

    /// <summary>
    /// Order matters: each row is marked expanded and watched from the in-memory sets, then
    /// RecordMetrics and CheckNotifications run before the rows are assigned. The rows therefore
    /// carry histories and mute flags when bound, and notifications compare against the previous
    /// fetch.
    /// </summary>
    private async Task FetchDeploymentsAsync()
    {
        if (DemoMode.IsActive) { ApplyDemoDeployments(); return; }
        if (IsLoading) return; // drop tick if previous fetch still running
        IsLoading = true;
        // Cleared before the fetch, so a message from an earlier failure disappears once a new
        // attempt starts.
        Error = null;
        try
        {
            var ns = SelectedNamespace == AllNamespaces ? null : SelectedNamespace;
            var items = await _kube.GetDeploymentsAsync(ns);
            foreach (var d in items)
            {
                d.IsExpanded = !_collapsed.Contains($"{d.Namespace}/{d.Name}");
                d.IsWatched = _watched.Contains(d.WatchKey);
            }
            RecordMetrics(items);
            CheckNotifications(items);
            Deployments = new ObservableCollection<DeploymentViewModel>(items);
            LastUpdate = DateTimeOffset.UtcNow;
            UpdateClusterHealth();
            // Any success resets the failure streak.
            _consecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            // For example, the first and second failures while rows are shown return silently and
            // keep the old rows. The third stops polling and shows the error. With no rows shown,
            // every failure shows the error.
            _consecutiveErrors++;
            // After repeated failures (cluster unreachable): stop polling to
            // avoid freezing the app with queued kubectl calls.
            if (_consecutiveErrors >= MaxConsecutiveErrors)
                StopAutoRefresh();
            else if (Deployments.Count > 0)
                return; // keep showing stale data on a transient error
            Error = Loc.T("error_fetch_deployments", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Counts workload fetch failures in a row; only FetchDeploymentsAsync reads or changes it.
    /// </summary>
    private int _consecutiveErrors;
    private const int MaxConsecutiveErrors = 3;

    // MARK: Metrics history + mute + notifications

    private readonly HashSet<string> _mutedPods = new(AppSettings.Shared.MutedPods);
    /// <summary>
    /// Loaded from settings once at construction and keyed by WatchKey; _mutedPods is keyed by pod
    /// name alone.
    /// </summary>
    private readonly HashSet<string> _mutedGroups = new(AppSettings.Shared.MutedGroups);
    /// <summary>
    /// Snapshots from the previous workload fetch, keyed "namespace/name" per deployment and
    /// rebuilt completely each time.
    /// </summary>
    private readonly Dictionary<string, DepState> _prevStates = new();
    /// <summary>
    /// Usage alert state per pod, keyed "namespace/name"; one map for CPU and one for memory.
    /// </summary>
    private readonly Dictionary<string, UsageAlert> _cpuAlerts = new();
    private readonly Dictionary<string, UsageAlert> _memAlerts = new();
    /// <summary>
    /// Per-pod metric series keyed "namespace/name"; series for pods missing from a fetch are
    /// dropped.
    /// </summary>
    private readonly Dictionary<string, List<MetricSample>> _cpuHistory = new();
    private readonly Dictionary<string, List<MetricSample>> _memHistory = new();
    /// <summary>
    /// Each series keeps only its newest 120 samples.
    /// </summary>
    private const int HistoryLimit = 120;

    /// <summary>
    /// A deployment's replica count plus per-pod values keyed by pod name, used as the previous
    /// state in the next diff.
    /// </summary>
    private sealed class DepState
    {
        public int Replicas;
        public readonly Dictionary<string, PodPhase> PodStatus = new();
        public readonly Dictionary<string, int> PodRestarts = new();
        public readonly Dictionary<string, double> PodCpu = new();
        public readonly Dictionary<string, double> PodMem = new();
    }

    /// <summary>
    /// Level 0 is normal, 1 is at least 85 % and 2 is at least 95 %. LastNotified holds the time of
    /// the last alert at the current level and is null while the level is normal.
    /// </summary>
    private sealed class UsageAlert
    {
        public int Level;
        public DateTime? LastNotified;
    }

    [RelayCommand]
    private async Task ToggleMute(PodViewModel pod)
    {
        // Add returns false for a pod that is already muted, so the same call toggles it.
        if (!_mutedPods.Add(pod.Name)) _mutedPods.Remove(pod.Name);
        AppSettings.Shared.MutedPods = _mutedPods.ToList();
        AppSettings.Shared.Save();
        // The refetch re-applies IsMuted through RecordMetrics; it is dropped if another fetch
        // holds IsLoading.
        await FetchDeploymentsAsync();
    }

    [RelayCommand]
    private async Task ToggleMuteGroup(DeploymentViewModel dep)
    {
        // Groups are keyed by WatchKey, and the list is saved on every toggle.
        if (!_mutedGroups.Add(dep.WatchKey)) _mutedGroups.Remove(dep.WatchKey);
        AppSettings.Shared.MutedGroups = _mutedGroups.ToList();
        AppSettings.Shared.Save();
        await FetchDeploymentsAsync();
    }

    /// Appends the fetched metrics to per-pod histories and pushes the tail to
    /// each pod row.
    private void RecordMetrics(IReadOnlyList<DeploymentViewModel> deps)
    {
        // History is keyed "namespace/name", so pods with the same name in two namespaces keep
        // their own series.
        var present = new HashSet<string>();
        // One timestamp for the whole fetch, so the samples of all pods line up.
        var stamp = DateTime.UtcNow;
        foreach (var dep in deps)
            foreach (var pod in dep.Pods)
            {
                var key = $"{pod.Namespace}/{pod.Name}";
                present.Add(key);
                // A pod without a reading adds no sample, so its series skips that fetch.
                if (pod.CpuPercent is { } cpu) AppendHistory(_cpuHistory, key, cpu, stamp);
                if (pod.MemoryPercent is { } mem) AppendHistory(_memHistory, key, mem, stamp);
            }
        // Drop history for pods that no longer exist
        foreach (var k in _cpuHistory.Keys.Where(k => !present.Contains(k)).ToList()) _cpuHistory.Remove(k);
        foreach (var k in _memHistory.Keys.Where(k => !present.Contains(k)).ToList()) _memHistory.Remove(k);

        foreach (var dep in deps)
            foreach (var pod in dep.Pods)
            {
                // Each row receives a copied array, so later appends to the map do not change what
                // a row already holds; pods without history get an empty array.
                pod.CpuHistory = _cpuHistory.TryGetValue($"{pod.Namespace}/{pod.Name}", out var c) ? c.ToArray() : Array.Empty<MetricSample>();
                pod.MemHistory = _memHistory.TryGetValue($"{pod.Namespace}/{pod.Name}", out var m) ? m.ToArray() : Array.Empty<MetricSample>();
                pod.IsMuted = _mutedPods.Contains(pod.Name);
            }

        foreach (var dep in deps)
            dep.IsGroupMuted = _mutedGroups.Contains(dep.WatchKey);
    }

    /// <summary>
    /// Creates the series on first use, then trims from the front. At 121 samples, RemoveRange
    /// drops the oldest one and 120 remain.
    /// </summary>
    private static void AppendHistory(Dictionary<string, List<MetricSample>> map, string key, double value, DateTime stamp)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<MetricSample>();
            map[key] = list;
        }
        list.Add(new MetricSample(stamp, value));
        if (list.Count > HistoryLimit) list.RemoveRange(0, list.Count - HistoryLimit);
    }

    /// Fires notifications based on the diff between the last two
    /// fetches (crash, restarts, scaling, high usage).
    private void CheckNotifications(IReadOnlyList<DeploymentViewModel> deps)
    {
        // With all three toggles off, the diff is skipped but the snapshot below is still rebuilt,
        // so turning one on compares against the latest fetch.
        var cfg = AppSettings.Shared;
        if (cfg.NotifyOnCrash || cfg.NotifyOnScaling || cfg.NotifyOnHighUsage)
        {
            foreach (var dep in deps)
            {
                var key = $"{dep.Namespace}/{dep.Name}";
                // A deployment seen for the first time, such as after a start or a namespace
                // change, has no previous state and raises nothing.
                if (!_prevStates.TryGetValue(key, out var prev)) continue;
                // The group check uses the deployment's "namespace/name" key.
                if (_mutedGroups.Contains(key)) continue;

                if (cfg.NotifyOnScaling && dep.Replicas != prev.Replicas)
                    NotificationService.Show(Loc.T("scaling_title"),
                        Loc.T("scaling_body", dep.Name, prev.Replicas, dep.Replicas));

                foreach (var pod in dep.Pods)
                {
                    if (_mutedPods.Contains(pod.Name)) continue;
                    // A pod that is new within a known deployment has no previous status and
                    // counts its restarts from 0.
                    var hadPrev = prev.PodStatus.TryGetValue(pod.Name, out var prevStatus);
                    var prevRestarts = prev.PodRestarts.GetValueOrDefault(pod.Name);

                    if (cfg.NotifyOnCrash)
                    {
                        // Fires only when the pod enters a failed state or first appears in one,
                        // and stays silent while the status is unchanged; going from Failed to
                        // CrashLoopBackOff counts as a change and notifies again.
                        if (pod.Status is PodPhase.Failed or PodPhase.CrashLoopBackOff
                            && (!hadPrev || prevStatus != pod.Status))
                            NotificationService.Show(Loc.T("pod_crash_title"),
                                Loc.T("pod_crash_body", pod.Name, pod.Namespace));
                        // Needs both an increase and at least 5 restarts: going from 4 to 5
                        // notifies, 5 to 5 does not, and 2 to 3 does not.
                        if (pod.Restarts > prevRestarts && pod.Restarts >= 5)
                            NotificationService.Show(Loc.T("high_restarts_title"),
                                Loc.T("high_restarts_body", pod.Name, pod.Restarts));
                    }

                    if (cfg.NotifyOnHighUsage)
                    {
                        var podKey = $"{pod.Namespace}/{pod.Name}";
                        // A repeat delay of zero turns off repeats, since HandleUsageAlert
                        // requires a positive delay.
                        var repeat = TimeSpan.FromMinutes(cfg.HighUsageRepeatMinutes);
                        if (pod.CpuPercent is { } cpu)
                            HandleUsageAlert(_cpuAlerts, podKey, pod.Name, cpu, repeat, isCpu: true);
                        if (pod.MemoryPercent is { } mem)
                            HandleUsageAlert(_memAlerts, podKey, pod.Name, mem, repeat, isCpu: false);
                    }
                }
            }
        }

        // Every deployment of this fetch is recorded, muted or not; deployments absent from this
        // fetch drop out of the snapshot.
        _prevStates.Clear();
        foreach (var dep in deps)
        {
            var state = new DepState { Replicas = dep.Replicas };
            foreach (var pod in dep.Pods)
            {
                state.PodStatus[pod.Name] = pod.Status;
                state.PodRestarts[pod.Name] = pod.Restarts;
                if (pod.CpuPercent is { } cpu) state.PodCpu[pod.Name] = cpu;
                if (pod.MemoryPercent is { } mem) state.PodMem[pod.Name] = mem;
            }
            _prevStates[$"{dep.Namespace}/{dep.Name}"] = state;
        }
    }

    private void HandleUsageAlert(Dictionary<string, UsageAlert> states, string key, string podName,
        double value, TimeSpan repeat, bool isCpu)
    {
        // A pod seen for the first time starts at level 0.
        var state = states.TryGetValue(key, out var s) ? s : new UsageAlert();
        // The 80 to 85 % band keeps the earlier alert state: after level 0, 82 % stays at 0, and
        // after level 1 or 2 it stays at 1. Below 80 % always resets, so 78 % gives 0 and 97 %
        // gives 2.
        int level = value >= 95 ? 2 : value >= 85 ? 1 : value < 80 ? 0 : state.Level == 0 ? 0 : 1;
        var now = DateTime.UtcNow;
        var next = new UsageAlert { Level = state.Level, LastNotified = state.LastNotified };

        if (level == 0)
        {
            // A recovery notice is sent only when the pod was alerting before.
            if (state.Level >= 1)
                NotificationService.Show(
                    Loc.T(isCpu ? "cpu_recovered_title" : "memory_recovered_title"),
                    Loc.T(isCpu ? "cpu_recovered_body" : "memory_recovered_body", podName));
            next.Level = 0;
            next.LastNotified = null;
        }
        else if (level > state.Level)
        {
            // An escalation, such as 0 to 1 or 1 to 2, notifies at once and starts the repeat
            // clock.
            ShowHighUsage(isCpu, podName, value);
            next.Level = level;
            next.LastNotified = now;
        }
        else
        {
            // A drop to a lower level above zero, such as 2 to 1, is stored silently and keeps the
            // earlier LastNotified.
            next.Level = level;
            // Same level: repeat after the configured delay
            if (level == state.Level && repeat > TimeSpan.Zero
                && state.LastNotified is { } last && now - last >= repeat)
            {
                ShowHighUsage(isCpu, podName, value);
                next.LastNotified = now;
            }
        }
        // Stores a new object instead of changing the previous one.
        states[key] = next;
    }

    /// <summary>
    /// The percentage is truncated for display, so 97.8 shows as 97.
    /// </summary>
    private static void ShowHighUsage(bool isCpu, string podName, double value) =>
        NotificationService.Show(
            Loc.T(isCpu ? "high_cpu_title" : "high_memory_title"),
            Loc.T(isCpu ? "high_cpu_body" : "high_memory_body", podName, (int)value));

    // MARK: Tabs & secondary lists

    private void UpdateClusterHealth()
    {
        // Reads the full Deployments list, not the filtered one. Critical takes precedence over
        // Warning: one Failed pod makes the cluster Critical even if others are only Pending.
        var pods = Deployments.SelectMany(d => d.Pods).ToList();
        // With no pods there is nothing to judge, so the state is Unknown rather than Healthy.
        if (pods.Count == 0) { ClusterHealth = ClusterHealth.Unknown; return; }
        if (pods.Any(p => p.Status is PodPhase.Failed or PodPhase.CrashLoopBackOff))
            ClusterHealth = ClusterHealth.Critical;
        else if (pods.Any(p => p.Status == PodPhase.Pending || p.Restarts > 3))
            ClusterHealth = ClusterHealth.Warning;
        else
            ClusterHealth = ClusterHealth.Healthy;
    }

    /// <summary>
    /// Starts at the enum's default value; each change refreshes the new tab through
    /// OnSelectedTabChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkloads))]
    [NotifyPropertyChangedFor(nameof(IsNodes))]
    [NotifyPropertyChangedFor(nameof(IsEvents))]
    [NotifyPropertyChangedFor(nameof(IsHelm))]
    private MenuTab _selectedTab;

    partial void OnSelectedTabChanged(MenuTab value) => _ = RefreshActiveTabAsync();

    /// <summary>
    /// HasNodes, like the other Has flags, is re-raised only when the collection is reassigned,
    /// which every fetch does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNodes))]
    private ObservableCollection<NodeViewModel> _nodes = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEvents))]
    private ObservableCollection<EventViewModel> _events = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClusterSummaries))]
    private ObservableCollection<ClusterSummaryViewModel> _clusterSummaries = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHelmReleases))]
    private ObservableCollection<HelmReleaseViewModel> _helmReleases = new();

    /// <summary>
    /// The initial value comes from settings without running the change hook. Later changes are
    /// saved and refetch events whatever tab is active.
    /// </summary>
    [ObservableProperty] private bool _eventsWarningsOnly = AppSettings.Shared.EventsWarningsOnly;
    partial void OnEventsWarningsOnlyChanged(bool value)
    {
        AppSettings.Shared.EventsWarningsOnly = value;
        AppSettings.Shared.Save();
        _ = FetchEventsAsync();
    }

    /// <summary>
    /// The WatchKeys of the current context only; LoadWatchlist refills it on each switch.
    /// </summary>
    private readonly HashSet<string> _watched = new();
    /// <summary>
    /// TickAsync skips all polling while this is true; HookNetwork keeps it current.
    /// </summary>
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private bool _watchlistOnly;

    partial void OnWatchlistOnlyChanged(bool value) => ApplyFilter();

    [ObservableProperty] private bool _problemsOnly;

    partial void OnProblemsOnlyChanged(bool value) => ApplyFilter();

    public bool IsWorkloads => SelectedTab == MenuTab.Workloads;
    public bool IsNodes => SelectedTab == MenuTab.Nodes;
    public bool IsEvents => SelectedTab == MenuTab.Events;
    public bool IsHelm => SelectedTab == MenuTab.Helm;

    /// <summary>
    /// Selecting the tab that is already active changes nothing, so no fetch runs.
    /// </summary>
    [RelayCommand] private void SelectWorkloads() => SelectedTab = MenuTab.Workloads;
    [RelayCommand] private void SelectNodes() => SelectedTab = MenuTab.Nodes;
    [RelayCommand] private void SelectEvents() => SelectedTab = MenuTab.Events;
    [RelayCommand] private void SelectHelm() => SelectedTab = MenuTab.Helm;

    public bool HasNodes => Nodes.Count > 0;
    public bool HasEvents => Events.Count > 0;
    public bool HasClusterSummaries => ClusterSummaries.Count > 0;
    public bool HasHelmReleases => HelmReleases.Count > 0;

    /// <summary>
    /// Read on each access; RefreshAiState and RaiseSettingsState make the view read it again.
    /// </summary>
    public bool AiConfigured => AIConfig.IsConfigured;

    /// Whether k9s is installed: the buttons next to it stay disabled
    /// when it's missing.
    public bool K9sAvailable => TerminalLauncher.K9sInstalled();

    /// Wires up the offline indicator (and auto-retry when back online).
    public void HookNetwork()
    {
        // Takes the current state first. The handler runs its body on the application dispatcher
        // because it sets bound properties and starts fetches, and it does nothing if there is no
        // application.
        IsOffline = !NetworkMonitor.IsOnline;
        NetworkMonitor.AvailabilityChanged += online => App.Current?.Dispatcher.Invoke(() =>
        {
            // The earlier value is kept so only an offline-to-online change triggers the immediate
            // refresh.
            bool wasOffline = IsOffline;
            IsOffline = !online;
            // Back online: refresh right away instead of waiting for the timer.
            if (online && wasOffline) _ = RefreshActiveTabAsync();
        });
    }

    /// <summary>
    /// Order per tick: skip when offline, follow the kubeconfig context, refresh the overview, then
    /// refresh the tab. Each fetch applies its own IsLoading check.
    /// </summary>
    private async Task TickAsync()
    {
        if (IsOffline) return;
        await FollowActiveContextIfNeededAsync();
        // The overview clears Error, so it runs before the tab's refresh; the demo has none.
        if (!DemoMode.IsActive) await FetchClusterSummariesAsync();
        await RefreshActiveTabAsync();
    }

    /// <summary>
    /// One fetch per tab; any other tab value fetches nothing.
    /// </summary>
    private async Task RefreshActiveTabAsync()
    {
        switch (SelectedTab)
        {
            case MenuTab.Workloads: await FetchDeploymentsAsync(); break;
            case MenuTab.Nodes: await FetchNodesAsync(); break;
            case MenuTab.Events: await FetchEventsAsync(); break;
            case MenuTab.Helm: await FetchHelmAsync(); break;
        }
    }

    /// <summary>
    /// The kubeconfig current context seen at the last check; null until the first check.
    /// </summary>
    private string? _lastFileContext;
    private async Task FollowActiveContextIfNeededAsync()
    {
        if (!AppSettings.Shared.AutoFollowContext) return;
        try
        {
            var current = await _kube.GetCurrentContextAsync();
            if (string.IsNullOrEmpty(current)) return;
            // The first reading only records a baseline, so the app does not jump contexts when it
            // starts.
            if (_lastFileContext is null) { _lastFileContext = current; return; }
            // Only a change in the file matters: after a manual pick in the picker, the selection
            // stays until the kubeconfig current context changes again. For example, with a
            // baseline of A, picking B and the file still at A changes nothing, while a file
            // change to C that exists in Contexts selects C.
            if (current == _lastFileContext) return;
            _lastFileContext = current;
            if (current != SelectedContext && Contexts.Contains(current))
                SelectedContext = current;
        }
        catch { /* keep current context on errors */ }
    }

    private string WatchlistKey => $"watchlist::{SelectedContext}";

    /// <summary>
    /// Reads the current context's saved keys; a context without an entry starts with an empty
    /// watchlist.
    /// </summary>
    private void LoadWatchlist()
    {
        _watched.Clear();
        if (AppSettings.Shared.Watchlists.TryGetValue(SelectedContext, out var keys))
            foreach (var k in keys) _watched.Add(k);
    }

    private void SaveWatchlist()
    {
        // Written under the current context name, then saved at once.
        AppSettings.Shared.Watchlists[SelectedContext] = _watched.ToList();
        AppSettings.Shared.Save();
    }

    [RelayCommand]
    private void ToggleWatch(DeploymentViewModel dep)
    {
        // Same Add-or-Remove toggle as the other sets; the row flag is updated at once and only a
        // local re-filter follows, with no refetch.
        if (!_watched.Add(dep.WatchKey)) _watched.Remove(dep.WatchKey);
        dep.IsWatched = _watched.Contains(dep.WatchKey);
        SaveWatchlist();
        ApplyFilter();
    }

    [RelayCommand]
    private async Task RolloutRestartAsync(DeploymentViewModel dep)
    {
        try
        {
            // Runs the same rollout restart call as RestartAllAsync, without asking first and with
            // its own error key.
            await _kube.RestartDeploymentAsync(dep.Name, dep.Namespace, dep.Kind);
            await Task.Delay(1000);
            await FetchDeploymentsAsync();
        }
        catch (Exception ex) { Error = Loc.T("error_rollout_restart", ex.Message); }
    }

    [RelayCommand]
    private async Task RolloutUndoAsync(DeploymentViewModel dep)
    {
        if (!Confirm(Loc.T("rollout_undo_confirm_title"), Loc.T("rollout_undo_confirm_message", dep.Name)))
            return;
        try
        {
            // Confirmed first; the list is refetched after the one-second pause like the other
            // workload actions.
            await _kube.RolloutUndoAsync(dep.Name, dep.Namespace, dep.Kind);
            await Task.Delay(1000);
            await FetchDeploymentsAsync();
        }
        catch (Exception ex) { Error = Loc.T("error_rollout_undo", ex.Message); }
    }

    [RelayCommand]
    private void OpenK9s()
    {
        // The sentinel becomes null so k9s opens across all namespaces.
        var ns = SelectedNamespace == AllNamespaces ? null : SelectedNamespace;
        if (!TerminalLauncher.OpenK9s(SelectedContext, ns))
            Error = TerminalLauncher.K9sInstalled() ? Loc.T("error_k9s_launch") : Loc.T("error_k9s_not_found");
    }

    [RelayCommand]
    private void OpenK9sForDeployment(DeploymentViewModel dep)
    {
        // Uses the deployment's own namespace rather than the selected one.
        if (!TerminalLauncher.OpenK9s(SelectedContext, dep.Namespace))
            Error = TerminalLauncher.K9sInstalled() ? Loc.T("error_k9s_launch") : Loc.T("error_k9s_not_found");
    }

    [RelayCommand]
    private void StartPortForward(DeploymentViewModel dep)
    {
        // The target is passed as the Kind and Name joined by a slash, together with the current
        // context.
        PortForwardWindow.ShowFor(SelectedContext, $"{dep.Kind}/{dep.Name}", dep.Namespace);
    }

    [RelayCommand]
    private void OpenYamlDeployment(DeploymentViewModel dep)
    {
        YamlWindow.ShowFor(dep.Kind, dep.Name, dep.Namespace);
    }

    [RelayCommand]
    private void OpenYamlPod(PodViewModel pod)
    {
        // Pods pass the fixed kind "pod".
        YamlWindow.ShowFor("pod", pod.Name, pod.Namespace);
    }

    [RelayCommand]
    private async Task DiagnosePodAsync(PodViewModel pod)
    {
        // The context is captured before the await, so the assistant opens for the context the
        // command started with even if a switch happens while data is collected.
        var ctx = SelectedContext;
        var collected = await _kube.PodDiagnosticsContextAsync(pod.Name, pod.Namespace);
        AssistantWindow.Open(AIPrompts.PodDiagnosis(pod.Name, collected), ctx);
    }

    [RelayCommand]
    private void ExplainEvent(EventViewModel e)
    {
        // Passes the event row and the current context.
        AssistantWindow.Open(AIPrompts.EventExplain(e), SelectedContext);
    }

    [RelayCommand]
    private async Task RightSize(DeploymentViewModel dep)
    {
        // Captured before the await for the same reason as in DiagnosePodAsync.
        var ctx = SelectedContext;
        string label = $"{dep.Kind}/{dep.Name}";
        var usage = await _kube.RightSizingContextAsync(dep.Kind, dep.Name, dep.Namespace);
        AssistantWindow.Open(AIPrompts.RightSizing(label, usage), ctx);
    }

    [RelayCommand]
    private void SelectClusterContext(ClusterSummaryViewModel summary)
    {
        // Goes through the setter, so a different context is saved and switched to; choosing the
        // current one does nothing.
        SelectedContext = summary.Context;
    }

    [RelayCommand]
    private async Task CordonNode(NodeViewModel node)
    {
        if (!Confirm(Loc.T("node_cordon_confirm_title"), Loc.T("node_cordon_confirm_message", node.Name))) return;
        // Only the node list is refetched after a node action, and all node actions share one
        // error key.
        try { await _kube.CordonNodeAsync(node.Name); await FetchNodesAsync(); }
        catch (Exception ex) { Error = Loc.T("error_node_action", ex.Message); }
    }

    [RelayCommand]
    private async Task UncordonNode(NodeViewModel node)
    {
        if (!Confirm(Loc.T("node_uncordon_confirm_title"), Loc.T("node_uncordon_confirm_message", node.Name))) return;
        try { await _kube.UncordonNodeAsync(node.Name); await FetchNodesAsync(); }
        catch (Exception ex) { Error = Loc.T("error_node_action", ex.Message); }
    }

    [RelayCommand]
    private async Task DrainNode(NodeViewModel node)
    {
        if (!Confirm(Loc.T("node_drain_confirm_title"), Loc.T("node_drain_confirm_message", node.Name))) return;
        try { await _kube.DrainNodeAsync(node.Name); await FetchNodesAsync(); }
        catch (Exception ex) { Error = Loc.T("error_node_action", ex.Message); }
    }

    [RelayCommand]
    private void ExplainError()
    {
        // Does nothing when there is no current error text.
        if (!string.IsNullOrEmpty(Error))
            AssistantWindow.Open(AIPrompts.ErrorTranslate(Error), SelectedContext);
    }

    private async Task FetchNodesAsync()
    {
        // Demo data skips the IsLoading guard and never sets Error.
        if (DemoMode.IsActive)
        {
            Nodes = new ObservableCollection<NodeViewModel>(DemoData.Nodes(SelectedContext));
            LastUpdate = DateTimeOffset.UtcNow;
            return;
        }
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var items = await _kube.GetNodesAsync();
            Nodes = new ObservableCollection<NodeViewModel>(items);
            // Error is cleared only after a successful fetch, not before it starts.
            Error = null;
            LastUpdate = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // A failure with nodes already listed keeps the stale list and shows no error.
            if (Nodes.Count == 0) Error = Loc.T("error_fetch_nodes", ex.Message);
        }
        finally { IsLoading = false; }
    }

    private async Task FetchEventsAsync()
    {
        if (DemoMode.IsActive)
        {
            Events = new ObservableCollection<EventViewModel>(DemoData.Events(EventsWarningsOnly));
            LastUpdate = DateTimeOffset.UtcNow;
            return;
        }
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var ns = SelectedNamespace == AllNamespaces ? null : SelectedNamespace;
            // The warnings-only flag is passed to the query; the sentinel namespace becomes null.
            var items = await _kube.GetWarningEventsAsync(ns, EventsWarningsOnly);
            Events = new ObservableCollection<EventViewModel>(items);
            Error = null;
            LastUpdate = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // As with nodes, a failure with events already shown keeps them without an error.
            if (Events.Count == 0) Error = Loc.T("error_fetch_events", ex.Message);
        }
        finally { IsLoading = false; }
    }

    /// <summary>Queries every kubeconfig context in parallel and lists the
    /// summaries sorted by context name.</summary>
    private async Task FetchClusterSummariesAsync()
    {
        if (IsLoading) return;
        // Shares the IsLoading guard with the tab fetches, so a tab fetch started during this call
        // returns at once; callers await this first and then refresh the tab.
        IsLoading = true;
        try
        {
            // One summary call per loaded context, all running at once; with no contexts, the
            // result is an empty list.
            var results = await Task.WhenAll(Contexts.Select(c => _kube.SummaryForContextAsync(c)));
            ClusterSummaries = new ObservableCollection<ClusterSummaryViewModel>(
                results.OrderBy(s => s.Context));
            Error = null;
            LastUpdate = DateTimeOffset.UtcNow;
        }
        finally { IsLoading = false; }
    }

    private async Task FetchHelmAsync()
    {
        if (DemoMode.IsActive)
        {
            HelmReleases = new ObservableCollection<HelmReleaseViewModel>(DemoData.HelmReleases());
            LastUpdate = DateTimeOffset.UtcNow;
            return;
        }
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Helm releases are listed without a namespace filter.
            var items = await _kube.ListHelmReleasesAsync();
            HelmReleases = new ObservableCollection<HelmReleaseViewModel>(items);
            Error = null;
            LastUpdate = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            if (HelmReleases.Count == 0) Error = Loc.T("error_fetch_helm", ex.Message);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task HelmShowValues(HelmReleaseViewModel release)
    {
        // The result is shown in a plain text window titled with the release name.
        var values = await _kube.HelmValuesAsync(release.Name, release.Namespace);
        TextWindow.Open($"{release.Name} — values", values);
    }

    [RelayCommand]
    private async Task HelmShowHistory(HelmReleaseViewModel release)
    {
        var history = await _kube.HelmHistoryAsync(release.Name, release.Namespace);
        TextWindow.Open($"{release.Name} — history", history);
    }

    [RelayCommand]
    private async Task HelmRollback(HelmReleaseViewModel release)
    {
        if (!Confirm(Loc.T("helm_rollback_confirm_title"),
                     Loc.T("helm_rollback_confirm_message", release.Name, release.PreviousRevision))) return;
        // The rollback targets the revision the release row reports as previous; the service
        // output is shown when it is not blank, then the release list is refetched.
        ShowInfo(await _kube.HelmRollbackAsync(release.Name, release.Namespace, release.PreviousRevision));
        await FetchHelmAsync();
    }

    [RelayCommand]
    private async Task HelmUninstall(HelmReleaseViewModel release)
    {
        if (!Confirm(Loc.T("helm_uninstall_confirm_title"),
                     Loc.T("helm_uninstall_confirm_message", release.Name))) return;
        // Same pattern as the rollback: confirm, show the output, then refetch the releases.
        ShowInfo(await _kube.HelmUninstallAsync(release.Name, release.Namespace));
        await FetchHelmAsync();
    }
}
