/*
 * Modal replica-count picker. The −/+ buttons and the text box both feed _value, and UpdateState
 * keeps the hint and the Apply button in step, so Apply is enabled only when the value differs
 * from the starting count. Apply passes _value to the callback and closes the window. Cancel
 * closes it without calling the callback.
 */
using System.Windows;
using Obbenex.Localization;

namespace Obbenex.Views;

/// <summary>Scale a Deployment (−/+ dialog).</summary>
public partial class ScaleWindow : Window
{
    private readonly int _current;
    private readonly Action<int> _onApply;
    private int _value;

    /// <summary>Shows the scale dialog; <paramref name="onApply"/> runs with the new count.</summary>
    public static void ShowFor(string deploymentName, int currentReplicas, Action<int> onApply)
    {
        new ScaleWindow(deploymentName, currentReplicas, onApply).ShowDialog();
    }

    private ScaleWindow(string deploymentName, int currentReplicas, Action<int> onApply)
    {
        InitializeComponent();
        _current = currentReplicas;
        _onApply = onApply;
        _value = currentReplicas;

        TitleLabel.Text = Loc.T("scale_deployment", deploymentName);
        ValueBox.Text = currentReplicas.ToString();
        UpdateState();
    }

    private void SetValue(int v)
    {
        // Negative results clamp to 0, so decrementing from 0 stays at 0.
        _value = Math.Max(0, v);
        // The box is rewritten only when its text differs. Writing it raises OnValueChanged, which
        // parses the same number back.
        if (ValueBox.Text != _value.ToString()) ValueBox.Text = _value.ToString();
        UpdateState();
    }

    private void OnDecrement(object sender, RoutedEventArgs e) => SetValue(_value - 1);
    private void OnIncrement(object sender, RoutedEventArgs e) => SetValue(_value + 1);

    private void OnValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Text that doesn't parse (empty, or too large for int) leaves _value unchanged, so Apply
        // acts on the last valid number.
        if (int.TryParse(ValueBox.Text, out int v)) _value = Math.Max(0, v);
        UpdateState();
    }

    /// <summary>Digits only.</summary>
    private void OnDigitsOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void UpdateState()
    {
        HintLabel.Text = _value != _current ? Loc.T("will_change_replicas", _current, _value) : "";
        ApplyButton.IsEnabled = _value != _current;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
    private void OnApply(object sender, RoutedEventArgs e)
    {
        _onApply(_value);
        Close();
    }
}
