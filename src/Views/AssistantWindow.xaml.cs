/*
 * Shows an AI request's answer in its own window and lets the user run shell commands drawn from
 * that answer. Open builds and shows the window, and its Loaded event starts RunAsync. RunAsync
 * redacts secrets, sends the request to AIService and renders the markdown reply with
 * RenderMarkdown. Each runnable code block gets a ▶ link; the link, the command box and Enter all
 * lead through RunBlock or RunLine and InjectContext to Terminal.RunCommand. Clearing the output
 * or closing the window calls Terminal.Shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obbenex.Localization;
using Obbenex.Services;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;

namespace Obbenex.Views;

public partial class AssistantWindow : Window
{
    /// <summary>
    /// Translucent black, alpha 24 of 255, used behind code blocks and inline code. It is frozen so
    /// one static instance can be shared by every rendered document.
    /// </summary>
    static readonly Brush CodeBg = Frozen(24, 0, 0, 0);

    readonly AIRequest _request;
    readonly string _context;
    int _redactionCount;

    public static void Open(AIRequest request, string context = "")
    {
        var window = new AssistantWindow(request, context);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Both start empty, so copying or saving the answer does nothing until a reply arrives. If AI
    /// is not configured, _payload stays empty and the payload window shows one blank line.
    /// </summary>
    string _answer = "", _payload = "";

    AssistantWindow(AIRequest request, string context)
    {
        InitializeComponent();
        _request = request;
        _context = context;
        Title = request.Title;
        TitleLabel.Text = request.Title;
        ShowPayloadButton.Content = Loc.T("ai_show_payload");
        CopyAnswerButton.Content = Loc.T("copy_all");
        SaveAnswerButton.Content = Loc.T("save");
        RunButton.Content = Loc.T("ai_run");
        CopyOutputButton.Content = Loc.T("copy_all");
        SaveOutputButton.Content = Loc.T("save");
        ClearOutputButton.Content = Loc.T("clear");
        CommandInput.Text = "";
        // The request is sent only after the window has loaded, so the "thinking" placeholder is
        // visible while the call is pending.
        Loaded += async (_, _) => await RunAsync();
    }

    async Task RunAsync()
    {
        if (!AIConfig.IsConfigured)
        {
            // If AI is not configured, the method returns before redaction, so no payload is built
            // and nothing is sent.
            AnswerView.Document = Plain(Loc.T("ai_not_configured_hint"));
            return;
        }
        // Only RawContent is redacted; the system prompt is sent unchanged. The payload shown to
        // the user is built from the same redacted text that is sent.
        var (redacted, count) = SecretRedactor.Redact(_request.RawContent);
        _redactionCount = count;
        _payload = "SYSTEM:\n" + _request.System + "\n\nUSER:\n" + redacted;
        // The redaction count is appended only when at least one secret was replaced.
        ProviderNote.Text = Loc.T("ai_provider_note", AIProviderInfo.DisplayName(AIConfig.Provider))
                            + (count > 0 ? "  ·  " + Loc.T("ai_redacted_count", count) : "");
        AnswerView.Document = Plain(Loc.T("ai_thinking"));
        try
        {
            _answer = await AIService.CompleteAsync(_request.System, redacted);
            AnswerView.Document = RenderMarkdown(_answer);
        }
        catch (Exception ex)
        {
            // On failure the error message replaces the placeholder and _answer keeps its previous
            // value.
            AnswerView.Document = Plain(ex.Message);
        }
    }

    void OnCommandKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled stops the TextBox from processing Enter any further after the
        // command has run.
        if (e.Key == Key.Enter) { RunLine(CommandInput.Text); e.Handled = true; }
    }

    void OnRun(object sender, RoutedEventArgs e) => RunLine(CommandInput.Text);

    string InjectContext(string command)
    {
        // Only commands that begin exactly with "kubectl " are changed. For example, with
        // kubeconfig C:\k and context dev, "kubectl get pods" becomes kubectl --kubeconfig "C:\k"
        // --context "dev" get pods.
        if (!command.StartsWith("kubectl ", StringComparison.Ordinal)) return command;
        var extra = "";
        var kc = AppSettings.Shared.KubeconfigPath;
        // The check is a plain substring test, so "--kubeconfig" anywhere in the command prevents
        // injection.
        if (!string.IsNullOrEmpty(kc) && !command.Contains("--kubeconfig"))
            extra += $"--kubeconfig \"{kc}\" ";
        if (!string.IsNullOrEmpty(_context) && !command.Contains("--context"))
            extra += $"--context \"{_context}\" ";
        return extra.Length == 0 ? command : "kubectl " + extra + command["kubectl ".Length..];
    }

    /// <summary>Run a (possibly multi-line, backslash-continued) snippet — join into one command and strip # comments.</summary>
    void RunBlock(string block)
    {
        // Strips a trailing backslash from each line, trims every line and drops blank lines and
        // lines starting with #. "# list\nkubectl get pods \\\n  -n default" becomes "kubectl get
        // pods -n default". A # later in a line is kept.
        var lines = block.Split('\n')
            .Select(l => l.TrimEnd().EndsWith("\\", StringComparison.Ordinal)
                ? l.TrimEnd()[..^1] : l)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal));
        var command = string.Join(" ", lines);
        if (command.Length > 0) RunLine(command);
    }

    void RunLine(string rawCommand)
    {
        // Trimming first lets a command with leading spaces still match the "kubectl " prefix.
        var command = InjectContext(rawCommand.Trim());
        if (command.Length == 0) return;
        // These panels are collapsed again by OnClearOutput.
        CommandBar.Visibility = Visibility.Visible;
        TerminalHost.Visibility = Visibility.Visible;
        OutputBar.Visibility = Visibility.Visible;
        Terminal.RunCommand(command);
        // The input box is cleared even when the command came from a code block.
        CommandInput.Clear();
        Terminal.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        Terminal.Shutdown();
        base.OnClosed(e);
    }

    void OnShowPayload(object sender, RoutedEventArgs e)
    {
        // The window is owned by this one, so it opens centred over the assistant window.
        var w = new Window { Title = Loc.T("ai_payload_title"), Width = 460, Height = 400,
                             WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
        w.Content = new FlowDocumentScrollViewer { Document = Mono(_payload), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        w.Show();
    }

    void OnCopyAnswer(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_answer)) Clipboard.SetText(_answer);
    }

    void OnCopyOutput(object sender, RoutedEventArgs e)
    {
        var text = Terminal.GetText();
        // Output that is empty or only whitespace is not copied.
        if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text);
    }

    void OnClearOutput(object sender, RoutedEventArgs e)
    {
        // Shuts down the terminal and hides its panels. The next RunLine call shows them again.
        Terminal.Shutdown();
        TerminalHost.Visibility = Visibility.Collapsed;
        CommandBar.Visibility = Visibility.Collapsed;
        OutputBar.Visibility = Visibility.Collapsed;
    }

    void OnSaveAnswer(object sender, RoutedEventArgs e) => Save(_answer, "obbenex-ai.md");
    void OnSaveOutput(object sender, RoutedEventArgs e) => Save(Terminal.GetText(), "obbenex-output.txt");

    static void Save(string text, string suggested)
    {
        // Nothing is saved when the text is empty. The chosen file is overwritten with the text.
        if (string.IsNullOrEmpty(text)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = suggested, Filter = "Text|*.*" };
        if (dlg.ShowDialog() == true) File.WriteAllText(dlg.FileName, text);
    }

    // ---- markdown rendering ----

    static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    static FlowDocument Plain(string text)
    {
        var d = NewDoc();
        d.Blocks.Add(new Paragraph(new Run(text)) { Foreground = Brushes.Gray });
        return d;
    }

    static FlowDocument Mono(string text)
    {
        // Each line becomes its own zero-margin paragraph. An empty line is replaced by a space so
        // it still takes up one line of height.
        var d = new FlowDocument { FontFamily = new FontFamily("Consolas"), FontSize = 12, PagePadding = new Thickness(8) };
        foreach (var line in text.Split('\n'))
            d.Blocks.Add(new Paragraph(new Run(line.Length == 0 ? " " : line)) { Margin = new Thickness(0) });
        return d;
    }

    /// <summary>
    /// The fixed PageWidth of 3000 sets the layout width, so text wraps at that width and not at
    /// the viewer's width.
    /// </summary>
    static FlowDocument NewDoc() => new()
    {
        FontFamily = new FontFamily("Segoe UI"), FontSize = 13, PagePadding = new Thickness(10), PageWidth = 3000
    };

    FlowDocument RenderMarkdown(string text)
    {
        var doc = NewDoc();
        // Removing \r lets CRLF replies split into lines like LF replies.
        var lines = text.Replace("\r", "").Split('\n');
        var inCode = false;
        var codeLines = new List<string>();

        // Turns the buffered code lines into one monospace paragraph, then empties the buffer.
        void Flush()
        {
            var p = new Paragraph
            {
                FontFamily = new FontFamily("Consolas"), FontSize = 12, Background = CodeBg,
                Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4)
            };
            // The text is copied into a string before the buffer is cleared, so the click handler
            // runs the block as it was shown.
            var captured = string.Join("\n", codeLines).Trim();
            // A ▶ link is added only when some line is neither blank nor a # comment. A block
            // holding only "# note" gets no link.
            if (codeLines.Any(l => { var t = l.Trim(); return t.Length > 0 && !t.StartsWith("#", StringComparison.Ordinal); }))
            {
                var run = new Hyperlink(new Run("▶ ")) { Foreground = Brushes.LimeGreen,
                                                         TextDecorations = null, Cursor = Cursors.Hand,
                                                         ToolTip = Loc.T("ai_run") };
                run.Click += (_, _) => RunBlock(captured);
                p.Inlines.Add(run);
            }
            for (var i = 0; i < codeLines.Count; i++)
            {
                p.Inlines.Add(new Run(codeLines[i]));
                // Line breaks go between lines, with none after the last line.
                if (i < codeLines.Count - 1) p.Inlines.Add(new LineBreak());
            }
            doc.Blocks.Add(p);
            codeLines.Clear();
        }

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Any line that starts with ``` toggles code mode. Text after the fence, such as a
            // language name, is ignored.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                if (inCode) { Flush(); inCode = false; } else inCode = true;
                continue;
            }
            // Lines inside a fence are kept untrimmed, and blank lines are kept too.
            if (inCode) { codeLines.Add(line); continue; }
            if (trimmed.Length == 0) continue;

            // Headings map #, ## and ### to font sizes 18, 16 and 14.
            if (trimmed.StartsWith("### ", StringComparison.Ordinal)) doc.Blocks.Add(Heading(trimmed[4..], 14));
            else if (trimmed.StartsWith("## ", StringComparison.Ordinal)) doc.Blocks.Add(Heading(trimmed[3..], 16));
            else if (trimmed.StartsWith("# ", StringComparison.Ordinal)) doc.Blocks.Add(Heading(trimmed[2..], 18));
            else if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
                doc.Blocks.Add(Bullet("•  " + trimmed[2..]));
            else if (Regex.IsMatch(trimmed, @"^\d+\.\s")) doc.Blocks.Add(Bullet(trimmed));
            else doc.Blocks.Add(Para(trimmed));
        }
        // An unclosed fence at the end is still rendered if it holds lines. An empty unclosed
        // fence is dropped.
        if (inCode && codeLines.Count > 0) Flush();
        return doc;
    }

    static Paragraph Heading(string text, double size)
    {
        var p = new Paragraph { Margin = new Thickness(0, 6, 0, 2), FontWeight = FontWeights.Bold, FontSize = size };
        AddInlines(p, text);
        return p;
    }

    static Paragraph Bullet(string text)
    {
        var p = new Paragraph { Margin = new Thickness(8, 1, 0, 1) };
        AddInlines(p, text);
        return p;
    }

    static Paragraph Para(string text)
    {
        var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
        AddInlines(p, text);
        return p;
    }

    static void AddInlines(Paragraph p, string text)
    {
        // Group 2 captures bold text and group 3 captures inline code. The lazy quantifiers make
        // "**a** and **b**" yield two separate bold runs.
        var pattern = new Regex(@"(\*\*(.+?)\*\*|`(.+?)`)");
        var idx = 0;
        foreach (Match m in pattern.Matches(text))
        {
            if (m.Index > idx) p.Inlines.Add(new Run(text[idx..m.Index]));
            if (m.Groups[2].Success) p.Inlines.Add(new Run(m.Groups[2].Value) { FontWeight = FontWeights.Bold });
            else if (m.Groups[3].Success)
                p.Inlines.Add(new Run(m.Groups[3].Value)
                {
                    FontFamily = new FontFamily("Consolas"), Background = CodeBg
                });
            // Text between matches and after the last match is added as plain runs. An unpaired **
            // or ` therefore stays literal.
            idx = m.Index + m.Length;
        }
        if (idx < text.Length) p.Inlines.Add(new Run(text[idx..]));
    }
}
