using System.ComponentModel;
using System.Windows;
using Obbenex.Services;
using Obbenex.ViewModels;

namespace Obbenex.Views;

/// <summary>
/// The main window that opens from the tray icon. App creates it once and reuses it: closing it
/// only hides it.
/// </summary>
public partial class PopoverWindow : Window
{
    public MainViewModel ViewModel { get; }

    public PopoverWindow()
    {
        InitializeComponent();
        ViewModel = new MainViewModel();
        DataContext = ViewModel;
        ViewModel.HookNetwork();
        // A window loads once, so the contexts load and the refresh timer starts on the first show.
        // Settings may have started the timers already (tray → Settings… before any show), so
        // they are restarted, which leaves one pair running.
        Loaded += async (_, _) =>
        {
            await ViewModel.InitializeAsync();
            ViewModel.RestartAutoRefresh();
        };
    }

    /// <summary>Shows the window at the bottom-right of the work area, above the tray.</summary>
    public void ShowNearTray()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 8;
        Top = area.Bottom - Height - 8;
        Show();
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    private void OnStopForward(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Guid id }) PortForwardService.Shared.Stop(id);
    }
}
