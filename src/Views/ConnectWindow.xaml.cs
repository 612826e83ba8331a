/*
 * Shows a window where the user picks a cloud provider, fills in cluster details and either logs
 * in through that provider's CLI or picks a kubeconfig file. Changing the provider swaps the
 * visible input panel and shows a copyable install command when that CLI is missing. Connect
 * validates the fields, awaits the matching login, clears the custom kubeconfig path and reloads
 * the view model. Both success paths close the window only after the reload finishes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obbenex.ViewModels;
using Microsoft.Win32;
using Obbenex.Localization;
using Obbenex.Services;

namespace Obbenex.Views;

public partial class ConnectWindow : Window
{
    /// <summary>
    /// Supplied by the constructor, so every handler can use it without a null check.
    /// </summary>
    private readonly MainViewModel _vm;

    public ConnectWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // Selecting the first provider here initialises the visible panel and hint through
        // OnProviderChanged.
        ProviderBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Uses "az" when no item is selected or its Tag is not a string.
    /// </summary>
    private string SelectedCli => (ProviderBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "az";

    private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against a selection change that fires before InitializeComponent has assigned the
        // panels.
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
        if (KubernetesService.Shared.IsCliInstalled(cli))
        {
            CliHint.Visibility = Visibility.Collapsed;
            return;
        }
        // Any other CLI tag is displayed as it stands.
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

    /// <summary>
    /// Clipboard errors are ignored, leaving the status label unchanged.
    /// </summary>
    private void OnCopyInstall(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(InstallCmdBox.Text);
            StatusLabel.Text = Loc.T("copied_to_clipboard");
        }
        catch { }
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        var cli = SelectedCli;
        // Kept disabled until failure, since success closes the window and a second click would
        // start another login.
        ConnectButton.IsEnabled = false;
        StatusLabel.Text = Loc.T("connecting_hint");
        try
        {
            // A tag outside these cases logs in nowhere but still reloads and closes.
            switch (cli)
            {
                case "az":
                    // Whitespace-only fields fail here with the localized message; the values are
                    // trimmed only after they pass.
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
            // A failure in the reload lands in the catch, so the window stays open with the error
            // shown.
            await _vm.ReloadAsync();
            Close();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = Loc.T("error_prefix", ex.Message);
            ConnectButton.IsEnabled = true;
        }
    }

    private static void Require(params string[] fields)
    {
        // Require("my-cluster") passes, while Require("") or Require("\t") throws.
        if (fields.Any(f => string.IsNullOrWhiteSpace(f)))
            throw new Exception(Loc.T("fill_all_fields"));
    }

    private async void OnPickFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("select_kubeconfig_file"),
            CheckFileExists = true,
            Filter = Loc.T("all_files") + "|*.*"
        };
        // ShowDialog returns true only on a confirmed selection, and CheckFileExists means the
        // file existed when it was picked.
        if (dialog.ShowDialog() == true)
        {
            // The path stays set after this reload, unlike the login path, which resets it to
            // null.
            KubernetesService.Shared.KubeconfigPath = dialog.FileName;
            StatusLabel.Text = Loc.T("kubeconfig_set");
            await _vm.ReloadAsync();
            Close();
        }
    }
}
