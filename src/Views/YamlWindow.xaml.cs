/*
 * Shows one Kubernetes object, chosen by a toggle, either as editable YAML from kubectl get -o
 * yaml or as read-only kubectl describe output. Each load runs kubectl asynchronously, and only
 * the newest load writes its result, so rapid toggling or reloading cannot leave stale text. Apply
 * sends the edited text through the shared Kubernetes service and shows the returned message,
 * while Copy and Save export the current text.
 */
using System.Windows;
using Obbenex.Services;

namespace Obbenex.Views;

public partial class YamlWindow : Window
{
    private readonly string _kind, _name, _namespace;

    /// <summary>Counts loads, so a slower earlier load does not overwrite a later one.</summary>
    private int _loads;

    /// <summary>
    /// Creates a new modeless window on each call, so several objects can be open at once.
    /// </summary>
    public static void ShowFor(string kind, string name, string ns)
    {
        new YamlWindow(kind, name, ns).Show();
    }

    private YamlWindow(string kind, string name, string ns)
    {
        InitializeComponent();
        _kind = kind;
        _name = name;
        _namespace = ns;
        Title = $"{kind}/{name}";
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool Describe => DescribeToggle.IsChecked == true;

    private async Task LoadAsync()
    {
        MessageLabel.Text = "";
        var args = Describe
            ? new[] { "describe", _kind, _name, "-n", _namespace }
            : new[] { "get", _kind, _name, "-n", _namespace, "-o", "yaml" };
        // Numbering the load before the await lets the check below discard superseded results: if
        // loads 1 and 2 are started and 1 finishes last, its text is ignored.
        var load = ++_loads;
        var text = await KubernetesService.Shared.RunKubectlAsync(args, 25);
        if (load != _loads) return;
        EditBox.Text = text;
        // describe output cannot be applied.
        EditBox.IsReadOnly = Describe;
        ApplyButton.IsEnabled = !Describe;
    }

    private async void OnModeChanged(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnReload(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        ApplyButton.IsEnabled = false;
        MessageLabel.Text = await KubernetesService.Shared.ApplyYamlAsync(EditBox.Text);
        // Re-enabled only in YAML mode, since the toggle may have changed while the apply was
        // running.
        ApplyButton.IsEnabled = !Describe;
    }

    private void OnCopy(object sender, RoutedEventArgs e) => Clipboard.SetText(EditBox.Text);

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _name + "." + (Describe ? "txt" : "yaml"),
            Filter = "Text|*.*"
        };
        if (dialog.ShowDialog() == true)
            System.IO.File.WriteAllText(dialog.FileName, EditBox.Text);
    }
}
