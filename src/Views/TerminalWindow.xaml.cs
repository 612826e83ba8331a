using System.Windows;

namespace Obbenex.Views;

/// <summary>A native terminal window hosting an interactive PTY session (Windows).</summary>
public partial class TerminalWindow : Window
{
    private TerminalWindow(string title, string launchCommand)
    {
        InitializeComponent();
        Title = title;
        Terminal.LaunchCommand = launchCommand;
        // BeginInvoke marshals the close onto the UI thread, since the exit event may be raised
        // from another thread.
        Terminal.SessionExited += () => Dispatcher.BeginInvoke(Close);
        Loaded += (_, _) =>
        {
            // Starting on Loaded ensures the view is laid out before the session launches.
            Terminal.Start();
            Terminal.Focus();
        };
    }

    /// <summary>Opens a terminal for a <c>pty</c> launch command in a new window.</summary>
    public static void Open(string title, string launchCommand)
    {
        var window = new TerminalWindow(title, launchCommand);
        window.Show();
        window.Activate();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Ends the session however the window closes, whether by the user or after the session
        // exits.
        Terminal.Shutdown();
        base.OnClosed(e);
    }
}
