/*
 * Non-modal text viewer with Copy and Save. The untouched input is kept in _text, so Copy and Save
 * use it even when the box shows a dash for empty input. Escape closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Obbenex.Views;

/// <summary>Plain-text result window (logs / describe) + Copy / Save.</summary>
public partial class TextWindow : Window
{
    private readonly string _text;
    private readonly string _suggestedName;

    /// <summary>Opens a text window with the given title.</summary>
    public static void Open(string title, string text)
    {
        new TextWindow(title, text).Show();
    }

    private TextWindow(string title, string text)
    {
        InitializeComponent();
        Title = title;
        _text = text;
        // The title is reused as the file name that Save suggests.
        _suggestedName = title;
        // An empty or null result shows a dash, while Copy and Save still use the original text.
        TextBox.Text = string.IsNullOrEmpty(text) ? "—" : text;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_text);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = _suggestedName.Replace(' ', '_') + ".txt",
            Filter = "Text|*.txt"
        };
        if (dialog.ShowDialog() == true)
        {
            File.WriteAllText(dialog.FileName, _text);
        }
    }
}
