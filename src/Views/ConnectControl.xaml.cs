/*
 * Lets the user connect the app to a Kubernetes cluster, either by logging in through one of four
 * cloud CLIs or by choosing a kubeconfig file, and then reloads the main view model and closes the
 * hosting window. The provider combo box drives the flow: the selected item's Tag string decides
 * which input panel is shown, which CLI the install hint checks, and which login call OnConnect
 * makes. Bind must be called before the connect and file buttons do anything. Both success paths
 * set KubernetesService.Shared.KubeconfigPath before reloading.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obbenex.Localization;
using Obbenex.Services;
using Obbenex.ViewModels;
using Microsoft.Win32;

namespace Obbenex.Views;

public partial class ConnectControl : UserControl
{
    /// <summary>
    /// Set only through Bind and null until then, so OnConnect and OnPickFile return without doing
    /// anything.
    /// </summary>
    private MainViewModel? _vm;

    public ConnectControl()
    {
        InitializeComponent();
        // Selecting the first provider here sets up the matching panel and CLI hint through
        // OnProviderChanged.
        ProviderBox.SelectedIndex = 0;
    }

    public void Bind(MainViewModel vm) => _vm = vm;

    /// <summary>
    /// Falls back to "az" when nothing is selected or the item has no string Tag.
    /// </summary>
    private string SelectedCli => (ProviderBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "az";

    private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips calls made while InitializeComponent has not yet assigned the panels.
        if (AzurePanel is null) return;
        var cli = SelectedCli;
        AzurePanel.Visibility = cli == "az" ? Visibility.Visible : Visibility.Collapsed;
        AwsPanel.Visibility = cli == "aws" ? Visibility.Visible : Visibility.Collapsed;
        GcpPanel.Visibility = cli == "gcloud" ? Visibility.Visible : Visibility.Collapsed;
        DoPanel.Visibility = cli == "doctl" ? Visibility.Visible : Visibility.Collapsed;
        UpdateCliHint(cli);
    }

    private void UpdateCliHint(string cli)
    {
        // The hint stays hidden whenever the selected CLI is found, so it appears only for missing
        // tools.
        if (KubernetesService.Shared.IsCliInstalled(cli))
        {
            CliHint.Visibility = Visibility.Collapsed;
            return;
        }
        // Any other tag is shown to the user as its raw text.
        var name = cli switch
        {
            "az" => "Azure CLI (az)",
            "aws" => "AWS CLI (aws)",
            "gcloud" => "gcloud CLI",
            "doctl" => "doctl",
            _ => cli
        };
        CliHintText.Text = Loc.T("cli_not_installed_hint", name);
        InstallCmdBox.Text = KubernetesService.InstallCommand(cli);
        CliHint.Visibility = Visibility.Visible;
    }

    private void OnCopyInstall(object sender, RoutedEventArgs e)
    {
        // If the clipboard call throws, the error is swallowed and the status text keeps its
        // previous message.
        try
        {
            Clipboard.SetText(InstallCmdBox.Text);
            StatusLabel.Text = Loc.T("copied_to_clipboard");
        }
        catch { }
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var cli = SelectedCli;
        // Stays disabled for the whole attempt so a second click cannot start another login; only
        // the failure path enables it again, because success closes the window.
        ConnectButton.IsEnabled = false;
        StatusLabel.Text = Loc.T("connecting_hint");
        try
        {
            // A tag outside these four cases runs no login but still reaches the reload and close
            // below.
            switch (cli)
            {
                case "az":
                    // Blank or whitespace-only input throws before any CLI runs, and the catch
                    // shows that message; trimming happens only after the check, so " rg " passes
                    // and is sent as "rg".
                    Require(AzRgBox.Text, AzClusterBox.Text);
                    await KubernetesService.Shared.LoginAksAsync(AzRgBox.Text.Trim(), AzClusterBox.Text.Trim());
                    break;
                case "aws":
                    Require(AwsRegionBox.Text, AwsClusterBox.Text);
                    await KubernetesService.Shared.LoginEksAsync(AwsRegionBox.Text.Trim(), AwsClusterBox.Text.Trim());
                    break;
                case "gcloud":
                    Require(GcpProjectBox.Text, GcpRegionBox.Text, GcpClusterBox.Text);
                    await KubernetesService.Shared.LoginGkeAsync(
                        GcpProjectBox.Text.Trim(), GcpRegionBox.Text.Trim(),
                        GcpClusterBox.Text.Trim(), GcpZonalBox.IsChecked == true);
                    break;
                case "doctl":
                    Require(DoClusterBox.Text);
                    await KubernetesService.Shared.LoginDoksAsync(DoClusterBox.Text.Trim());
                    break;
            }
            // Switch back to the default config.
            KubernetesService.Shared.KubeconfigPath = null;
            // Reloading before closing means a reload failure is shown in StatusLabel and the
            // window stays open.
            await _vm.ReloadAsync();
            // GetWindow gives null when the control is not hosted in a window, and then nothing is
            // closed.
            Window.GetWindow(this)?.Close();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = Loc.T("error_prefix", ex.Message);
            ConnectButton.IsEnabled = true;
        }
    }

    private static void Require(params string[] fields)
    {
        // Require("rg", "  ") throws because the second field is whitespace.
        if (fields.Any(f => string.IsNullOrWhiteSpace(f)))
            throw new Exception(Loc.T("fill_all_fields"));
    }

    private async void OnPickFile(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("select_kubeconfig_file"),
            CheckFileExists = true,
            Filter = Loc.T("all_files") + "|*.*"
        };
        // Cancelling leaves the kubeconfig path and status unchanged.
        if (dialog.ShowDialog() == true)
        {
            // The chosen file stays set after the reload, whereas OnConnect clears the path.
            KubernetesService.Shared.KubeconfigPath = dialog.FileName;
            StatusLabel.Text = Loc.T("kubeconfig_set");
            await _vm.ReloadAsync();
            Window.GetWindow(this)?.Close();
        }
    }
}
