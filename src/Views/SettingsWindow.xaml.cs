/*
 * Settings dialog that reads AppSettings.Shared and AIConfig into the controls and writes them
 * back in OnSave. _initializing mutes the selection handlers while LoadSettings fills the pickers,
 * so filling them neither stores AI fields nor shows the language note. _aiProvider tracks which
 * provider the key, URL and model fields currently show, so switching providers first stores the
 * outgoing provider's fields. Save persists everything, applies autostart, then restarts refresh
 * and awaits a reload before closing.
 */
using System.Diagnostics;
using System.Windows;
using Obbenex.Localization;
using Obbenex.Services;
using Obbenex.ViewModels;
using Microsoft.Win32;
using Navigation = System.Windows.Navigation;

namespace Obbenex.Views;

/// <summary>Application settings.</summary>
public partial class SettingsWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// True until LoadSettings finishes; OnAiProviderChanged and OnLanguageChanged return early
    /// while it is set.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Provider whose fields are in the AI panel; PersistAiFields must run with this value before
    /// it changes.
    /// </summary>
    private AIProvider _aiProvider;

    /// <summary>
    /// Placeholder text for the kubeconfig box; OnSave maps this exact text back to a null path.
    /// </summary>
    private static string DefaultHint => Loc.T("default_path");

    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        ConnectSection.Bind(vm);
        LoadSettings();
    }

    private void LoadSettings()
    {
        _initializing = true;
        var s = AppSettings.Shared;
        SelectInterval(s.RefreshIntervalSeconds);
        // An empty or null path shows the placeholder instead of a blank box.
        KubeconfigBox.Text = string.IsNullOrEmpty(s.KubeconfigPath) ? DefaultHint : s.KubeconfigPath;
        // The checkbox reflects Autostart.IsEnabled(), not the saved LaunchAtLogin value.
        AutostartBox.IsChecked = Autostart.IsEnabled();
        AutoFollowBox.IsChecked = s.AutoFollowContext;
        DemoModeBox.IsChecked = s.DemoMode;
        NotifyCrashBox.IsChecked = s.NotifyOnCrash;
        NotifyScalingBox.IsChecked = s.NotifyOnScaling;
        NotifyUsageBox.IsChecked = s.NotifyOnHighUsage;
        SelectUsageRepeat(s.HighUsageRepeatMinutes);
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(3) gives major.minor.build, and "1.0.0" is shown when the assembly reports no
        // version.
        VersionText.Text = "Obbenex " + Loc.T("version") + " " + (version?.ToString(3) ?? "1.0.0");
        LoadLanguages(s.Language);
        LoadAiProviders();
        _initializing = false;
    }

    /// <summary>Fills the language picker (the first item means "Follow system").</summary>
    private void LoadLanguages(string? current)
    {
        LanguageBox.Items.Clear();
        // The empty tag stands for following the system language; OnSave turns it into a null
        // Language.
        LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = "", Content = Loc.T("system_default") });
        foreach (var code in Loc.AvailableLanguages())
        {
            string name;
            try
            {
                // CultureInfo throws for codes it doesn't know, and the raw code is shown instead.
                name = new System.Globalization.CultureInfo(code).NativeName;
            }
            catch
            {
                name = code;
            }
            LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = code, Content = name });
        }
        // Index 0 (system) stays selected when the saved code matches no item.
        LanguageBox.SelectedIndex = 0;
        foreach (System.Windows.Controls.ComboBoxItem item in LanguageBox.Items)
            if ((string?)item.Tag == (current ?? "")) { LanguageBox.SelectedItem = item; return; }
    }

    private void LoadAiProviders()
    {
        AiProviderBox.Items.Clear();
        foreach (var p in new[] { AIProvider.Anthropic, AIProvider.OpenAI, AIProvider.Ollama })
            AiProviderBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = AIProviderInfo.Key(p), Content = AIProviderInfo.DisplayName(p) });
        // Selecting the matching item below raises OnAiProviderChanged, but that handler returns
        // because _initializing is still true.
        _aiProvider = AIConfig.Provider;
        foreach (System.Windows.Controls.ComboBoxItem item in AiProviderBox.Items)
            if ((string?)item.Tag == AIProviderInfo.Key(_aiProvider)) { AiProviderBox.SelectedItem = item; break; }
        LoadAiFields(_aiProvider);
    }

    /// <summary>Shows the right block (cloud key vs. Ollama URL) and fills the model list.</summary>
    private void LoadAiFields(AIProvider provider)
    {
        // Providers that need a key show the key panel, and the rest show the URL panel.
        AiKeyPanel.Visibility = AIProviderInfo.RequiresKey(provider) ? Visibility.Visible : Visibility.Collapsed;
        AiOllamaPanel.Visibility = AIProviderInfo.RequiresKey(provider) ? Visibility.Collapsed : Visibility.Visible;
        AiKeyBox.Password = AIConfig.ApiKey(provider) ?? "";
        AiOllamaBox.Text = AppSettings.Shared.AiOllamaUrl;
        AiModelBox.Items.Clear();
        foreach (var m in AIProviderInfo.KnownModels(provider)) AiModelBox.Items.Add(m);
        AiModelBox.Text = AIConfig.Model(provider);
    }

    /// <summary>Stores the key / URL / model of the given provider (e.g. before switching).</summary>
    private void PersistAiFields(AIProvider provider)
    {
        // Only the field relevant to the provider is stored; the model is stored for both kinds.
        if (AIProviderInfo.RequiresKey(provider)) AIConfig.SetApiKey(provider, AiKeyBox.Password);
        else AppSettings.Shared.AiOllamaUrl = AiOllamaBox.Text.Trim();
        AIConfig.SetModel(provider, AiModelBox.Text.Trim());
    }

    private void OnAiProviderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Stores the outgoing provider's edits before LoadAiFields refills the boxes, which would
        // otherwise discard them.
        PersistAiFields(_aiProvider);
        if (AiProviderBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string key)
        {
            _aiProvider = AIProviderInfo.FromKey(key);
            LoadAiFields(_aiProvider);
        }
    }

    private void OnLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Only the note is shown here; the chosen language is stored in OnSave.
        LangRestartNote.Visibility = Visibility.Visible;
    }

    private void SelectInterval(int seconds)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in IntervalBox.Items)
            if (item.Tag is string t && int.TryParse(t, out var s) && s == seconds)
            {
                IntervalBox.SelectedItem = item;
                return;
            }
        // Index 1 is the fallback when no item's tag equals the saved interval.
        IntervalBox.SelectedIndex = 1;
    }

    private void SelectUsageRepeat(int minutes)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in UsageRepeatBox.Items)
            if (item.Tag is string t && int.TryParse(t, out var m) && m == minutes)
            {
                UsageRepeatBox.SelectedItem = item;
                return;
            }
        // Index 2 is the fallback when no item's tag equals the saved repeat minutes.
        UsageRepeatBox.SelectedIndex = 2;
    }

    private void OnBrowseKubeconfig(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("select_kubeconfig_file"),
            CheckFileExists = true
        };
        // ShowDialog returns bool?, so only an explicit true (a file was chosen) updates the box.
        if (dialog.ShowDialog() == true) KubeconfigBox.Text = dialog.FileName;
    }

    private void OnUseDefaultKubeconfig(object sender, RoutedEventArgs e)
    {
        KubeconfigBox.Text = DefaultHint;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Shared;
        // With no selection or a non-numeric tag, the stored interval is left as it was.
        if (IntervalBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && item.Tag is string t && int.TryParse(t, out var sec))
        {
            s.RefreshIntervalSeconds = sec;
        }
        // The placeholder text becomes null, meaning the default path.
        s.KubeconfigPath = KubeconfigBox.Text == DefaultHint ? null : KubeconfigBox.Text;
        s.NotifyOnCrash = NotifyCrashBox.IsChecked == true;
        s.NotifyOnScaling = NotifyScalingBox.IsChecked == true;
        s.NotifyOnHighUsage = NotifyUsageBox.IsChecked == true;
        if (UsageRepeatBox.SelectedItem is System.Windows.Controls.ComboBoxItem ur
            && ur.Tag is string urt && int.TryParse(urt, out var urm))
        {
            s.HighUsageRepeatMinutes = urm;
        }
        s.LaunchAtLogin = AutostartBox.IsChecked == true;
        s.AutoFollowContext = AutoFollowBox.IsChecked == true;
        s.DemoMode = DemoModeBox.IsChecked == true;
        // An empty tag (the system item) is stored as null.
        if (LanguageBox.SelectedItem is System.Windows.Controls.ComboBoxItem li
            && li.Tag is string lt) s.Language = string.IsNullOrEmpty(lt) ? null : lt;
        // Only the shown provider's fields are stored here; any others were stored when the user
        // switched away from them.
        PersistAiFields(_aiProvider);
        s.AiProvider = AIProviderInfo.Key(_aiProvider);
        s.Save();
        // Settings are already saved by now, so a failure here doesn't stop the refresh restart,
        // the reload or the close.
        try
        {
            Autostart.Set(s.LaunchAtLogin);
        }
        catch
        {
            // autostart may fail — not fatal
        }
        // The window stays open until the reload finishes, because the reload is awaited before
        // Close.
        _vm.RestartAutoRefresh();
        await _vm.ReloadAsync();
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnNavigate(object sender, Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute opens the URI with its default handler instead of running it as an
        // executable.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the hyperlink from navigating on its own.
        e.Handled = true;
    }
}
