/*
 * Runs the app as a tray-only program with no main window. Startup sets the saved UI culture
 * before Loc.Init, migrates config, starts network monitoring, installs crash reporting, then
 * builds the tray icon and its menu. A failed tray setup ends the app. An update check runs at
 * once and then every 24 hours. One PopoverWindow is created lazily and shared by the tray click,
 * the balloon click and the Settings item. On exit, port forwards are stopped before the icon is
 * disposed.
 */
using System;
using System.Windows;
using System.Threading;
using H.NotifyIcon;
using Obbenex.Localization;
using Obbenex.Services;
using Obbenex.Views;

namespace Obbenex;

public partial class App : Application
{
    private TaskbarIcon? _trayIcon;
    private PopoverWindow? _popover;
    /// <summary>
    /// Held in a field so the timer stays referenced; an unreferenced System.Threading.Timer can be
    /// collected and stop firing.
    /// </summary>
    private Timer? _updateTimer;

    protected override void OnStartup(StartupEventArgs e)
    {
        ApplyLanguage();
        Loc.Init();
        AIConfig.MigrateLegacyModels();
        NetworkMonitor.Start();
        base.OnStartup(e);
        // The default mode would end the app when its last window closes, such as the popover;
        // here only Shutdown() ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // When the tray app crashes silently there is no window to tell the user — surface it.
        DispatcherUnhandledException += (_, args) => { ReportCrash(args.Exception); args.Handled = true; };
        // Catches failures on non-UI threads, such as the timer callback; these cannot be marked
        // handled, so the process still ends after the report.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) ReportCrash(ex);
        };

        // A failure here leaves no tray icon and no way to quit, so the user is told via the crash
        // dialog and the app ends.
        try
        {
            SetupTrayIcon();
        }
        catch (Exception ex)
        {
            ReportCrash(ex);
            Shutdown();
            return;
        }
        // This call and the timer's calls are fire-and-forget and pass true; the menu item awaits
        // its call and passes false.
        _ = UpdateService.CheckAsync(true);
        _updateTimer = new Timer(
            _ => { _ = UpdateService.CheckAsync(true); },
            null,
            TimeSpan.FromHours(24),
            TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Builds "TypeFullName: message", a blank line, then the stack trace. A failed write to the
    /// desktop file is swallowed so the dialog still appears.
    /// </summary>
    private static void ReportCrash(Exception ex)
    {
        var report = $"{ex.GetType().FullName}: {ex.Message}\n\n{ex.StackTrace}";
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "obbenex-crash.txt"), report); } catch { }
        MessageBox.Show(report, Loc.T("error_dialog_title"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void SetupTrayIcon()
    {
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "Obbenex",
            IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.ico"))
        };

        _trayIcon.TrayLeftMouseUp += (_, _) => TogglePopover();
        // Unlike a left click, a balloon click never hides the popover; it shows it if needed and
        // brings it to the front.
        _trayIcon.TrayBalloonTipClicked += (_, _) =>
        {
            _popover ??= new PopoverWindow();
            if (!_popover.IsVisible)
                _popover.ShowNearTray();
            _popover.Activate();
        };

        var menu = new System.Windows.Controls.ContextMenu();
        var settingsItem = new System.Windows.Controls.MenuItem
        {
            Header = Loc.T("settings") + "…"
        };
        settingsItem.Click += (_, _) =>
        {
            _popover ??= new PopoverWindow();
            _popover.ViewModel.OpenSettingsCommand.Execute(null);
        };

        var updateItem = new System.Windows.Controls.MenuItem
        {
            Header = Loc.T("check_for_updates")
        };
        updateItem.Click += async (_, _) => await UpdateService.CheckAsync(false);
        var quitItem = new System.Windows.Controls.MenuItem
        {
            Header = Loc.T("quit_obbenex")
        };
        quitItem.Click += (_, _) => Shutdown();
        menu.Items.Add(settingsItem);
        menu.Items.Add(updateItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(quitItem);
        _trayIcon.ContextMenu = menu;

        // The icon belongs to no window, so it must be created explicitly before it appears;
        // NotificationService receives it only after this.
        _trayIcon.ForceCreate(enablesEfficiencyMode: true);
        NotificationService.Tray = _trayIcon;
    }

    private void TogglePopover()
    {
        // A null popover compares as not visible, so the first click falls through and creates it.
        if (_popover?.IsVisible == true)
        {
            _popover.Hide();
            return;
        }

        _popover ??= new PopoverWindow();
        _popover.ShowNearTray();
    }
    private static void ApplyLanguage()
    {
        var lang = AppSettings.Shared.Language;
        // An empty setting keeps the system culture. An unknown culture name makes the constructor
        // throw, and the catch swallows it so startup continues.
        if (string.IsNullOrEmpty(lang)) return;
        try
        {
            var culture = new System.Globalization.CultureInfo(lang);
            // Sets the default for threads created later as well as the current UI thread.
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        PortForwardService.Shared.StopAll();
        _trayIcon?.Dispose();
        base.OnExit(e);
    }
}
