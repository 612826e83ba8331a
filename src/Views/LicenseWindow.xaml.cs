/*
 * Shows the license state from the shared license service and lets the user activate a key,
 * deactivate this device, free devices at the device limit, or open the pricing page. UpdateUI
 * swaps the licensed and activation panels from IsLicensed and runs again after activation
 * succeeds or this device is deactivated. In the device-limit case the device list is filled, and
 * each entry's button frees that device using the key still in the key box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Obbenex.Localization;
using Obbenex.Services;

namespace Obbenex.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _license = LicenseService.Shared;

    public LicenseWindow()
    {
        InitializeComponent();
        UpdateUI();
    }

    private void UpdateUI()
    {
        StatusText.Text = _license.StatusText;
        var licensed = _license.IsLicensed;
        LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        ActivatePanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            Message.Text = Loc.T("enter_key_prompt");
            return;
        }
        // The button stays disabled until the activation call returns, which blocks a second click
        // from starting another request; the limit panel from an earlier attempt is also hidden.
        ActivateButton.IsEnabled = false;
        Message.Text = Loc.T("activating");
        LimitPanel.Visibility = Visibility.Collapsed;

        var result = await _license.ActivateAsync(key);
        ActivateButton.IsEnabled = true;
        switch (result.Result)
        {
            case ActivateResult.R.Ok:
                Message.Text = Loc.T("activated_thanks");
                UpdateUI();
                break;
            case ActivateResult.R.Invalid:
                Message.Text = Loc.T("invalid_key");
                break;
            case ActivateResult.R.Revoked:
                Message.Text = Loc.T("license_revoked");
                break;
            case ActivateResult.R.Network:
                Message.Text = Loc.T("server_unreachable");
                break;
            case ActivateResult.R.Server:
                // A message from the server is shown when present; a null message falls back to
                // the generic error text.
                Message.Text = result.Message ?? Loc.T("error_generic");
                break;
            case ActivateResult.R.DeviceLimit:
                Message.Text = "";
                DeviceList.ItemsSource = result.Devices;
                LimitPanel.Visibility = Visibility.Visible;
                break;
        }
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        await _license.DeactivateThisDeviceAsync();
        Message.Text = Loc.T("device_deactivated");
        UpdateUI();
    }

    private async void OnFree(object sender, RoutedEventArgs e)
    {
        // Each free button carries its device id in Tag; clicks from anything else are ignored.
        if (sender is not Button { Tag: string deviceId }) return;
        var key = KeyBox.Text.Trim();
        await _license.FreeDeviceAsync(key, deviceId);
        // The freed device is dropped from the local list without refetching, so freeing "b" from
        // [a, b, c] leaves [a, c].
        if (DeviceList.ItemsSource is IEnumerable<LicenseDeviceInfo> list)
            DeviceList.ItemsSource = list.Where(d => d.DeviceId != deviceId).ToList();
        Message.Text = Loc.T("device_freed");
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://obbenex.example/?ref=app#pricing") { UseShellExecute = true });
    }
}
