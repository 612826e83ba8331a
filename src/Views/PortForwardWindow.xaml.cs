/*
 * Collects a local and remote port for a fixed context, target and namespace, then passes them to
 * the shared port-forward service. The private constructor means callers open it only through
 * ShowFor.
 */
using System.Windows;
using Obbenex.Services;

namespace Obbenex.Views
{
    public partial class PortForwardWindow : Window
    {
        private readonly string _context;
        private readonly string _target;
        private readonly string _namespace;

        public static void ShowFor(string context, string target, string ns)
        {
            new PortForwardWindow(context, target, ns).Show();
        }

        private PortForwardWindow(string context, string target, string ns)
        {
            InitializeComponent();
            _context = context;
            _target = target;
            _namespace = ns;
            TargetLabel.Text = target;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();

        private void OnStart(object sender, RoutedEventArgs e)
        {
            // If either field does not parse as an integer, the handler returns early: the window
            // stays open and nothing starts.
            if (!int.TryParse(LocalPort.Text.Trim(), out var local)) return;
            if (!int.TryParse(RemotePort.Text.Trim(), out var remote)) return;
            PortForwardService.Shared.Start(_context, _target, _namespace, local, remote);
            Close();
        }
    }
}
