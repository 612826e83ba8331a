using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Obbenex.Localization;
using Obbenex.Services;

namespace Obbenex.Views;

public partial class LogViewerWindow : Window
{
    /// <summary>
    /// One window per key: a second request for the same pod (or the same static view) activates
    /// the existing window. Entries are removed when the window closes.
    /// </summary>
    private static readonly Dictionary<string, LogViewerWindow> Open = new();

    // Syntax-highlighting regexes (compiled once).
    private static readonly Regex TsRegex =
        new(@"^\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?Z?", RegexOptions.Compiled);
    private static readonly Regex LevelRegex =
        new(@"\b(ERROR|ERR|FATAL|PANIC|EXCEPTION|WARNING|WARN|INFO|NOTICE|DEBUG|TRACE)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Dark-theme palette (frozen so they're safe to share across threads).
    private static readonly Brush DefaultBrush = Frozen(0xDD, 0xDD, 0xDD);
    private static readonly Brush GreenBrush = Frozen(0x6A, 0x99, 0x55);     // timestamp
    private static readonly Brush RedBrush = Frozen(0xF1, 0x4C, 0x4C);       // error/fatal
    private static readonly Brush OrangeBrush = Frozen(0xE5, 0xB5, 0x67);    // warn
    private static readonly Brush BlueBrush = Frozen(0x56, 0x9C, 0xD6);      // info
    private static readonly Brush GrayBrush = Frozen(0x80, 0x80, 0x80);      // debug/trace

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    private readonly string _podName;
    private readonly string _namespace;
    private string _logs = "";
    private string _filter = "";
    private CancellationTokenSource? _streamCts;

    /// <summary>Opens (or activates) the live log view of a pod.</summary>
    public static void ShowFor(string podName, string ns)
    {
        // Namespace is part of the key because pods in different namespaces may share a name.
        var key = $"{ns}/{podName}";
        if (Open.TryGetValue(key, out var existing)) { existing.Activate(); return; }
        var win = new LogViewerWindow(podName, ns);
        Open[key] = win;
        win.Closed += (_, _) => Open.Remove(key);
        win.Show();
    }

    private LogViewerWindow(string podName, string ns)
    {
        InitializeComponent();
        _podName = podName;
        _namespace = ns;
        Title = Loc.T("logs_window_title", podName);
        TitleLabel.Text = podName;
        ExplainButton.Visibility = AIConfig.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
        ExplainButton.IsEnabled = false;
        // The explain button is only enabled while text is selected.
        LogBox.SelectionChanged += (_, _) => ExplainButton.IsEnabled = !LogBox.Selection.IsEmpty;

        if (DemoMode.IsActive)
        {
            LiveToggle.Visibility = Visibility.Collapsed;
        }

        // Logs load only once the window is loaded, so the document and scroll position exist when
        // the first render runs.
        Loaded += async (_, _) => await LoadInitialAsync();
    }

    /// <summary>Opens (or activates) a static, non-live view of the given content.</summary>
    public static void ShowFor(string podName, string ns, string content, string title)
    {
        // The title is part of the key, so several static views of one pod can be open side by
        // side, separate from its live view.
        var key = $"{ns}/{podName}#{title}";
        if (Open.TryGetValue(key, out var existing)) { existing.Activate(); return; }
        var win = new LogViewerWindow(podName, ns, content, title);
        Open[key] = win;
        win.Closed += (_, _) => Open.Remove(key);
        win.Show();
    }

    private LogViewerWindow(string podName, string ns, string content, string title)
    {
        InitializeComponent();
        _podName = podName;
        _namespace = ns;
        _logs = content;
        Title = title;
        TitleLabel.Text = title;
        ExplainButton.Visibility = AIConfig.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
        ExplainButton.IsEnabled = false;
        // The explain button is only enabled while text is selected.
        LogBox.SelectionChanged += (_, _) => ExplainButton.IsEnabled = !LogBox.Selection.IsEmpty;
        // Static content has no pod stream behind it, so live mode is never offered here.
        LiveToggle.Visibility = Visibility.Collapsed;
        Loaded += (_, _) => Render(scrollEnd: false);
    }

    private async Task LoadInitialAsync()
    {
        try
        {
            _logs = DemoMode.IsActive
                ? DemoData.Logs(_podName, 100)
                : await KubernetesService.Shared.GetLogsAsync(_podName, _namespace, tailLines: 100);
            Render(scrollEnd: true);
        }
        catch (Exception ex)
        {
            LogBox.Document = BuildDocument(Loc.T("error_fetch_logs", ex.Message));
        }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _filter = SearchBox.Text;
        Render(scrollEnd: true);
    }

    private void Render(bool scrollEnd)
    {
        // Filtering is per line and case-insensitive; the full text in _logs is kept so clearing
        // the filter restores everything.
        var text = string.IsNullOrEmpty(_filter)
            ? _logs
            : string.Join('\n', _logs.Split('\n').Where(l => l.Contains(_filter, StringComparison.OrdinalIgnoreCase)));

        // While the user has text selected, don't jump to the end.
        var hasSelection = !LogBox.Selection.IsEmpty;

        LogBox.Document = BuildDocument(text);
        if (scrollEnd && !hasSelection)
        {
            LogBox.ScrollToEnd();
        }
        UpdateLineCount();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.S)
        {
            OnSave(this, new RoutedEventArgs());
            e.Handled = true;
        }
        // The base handler still runs after a shortcut is handled, so other preview handling is
        // not skipped.
        base.OnPreviewKeyDown(e);
    }

    private void OnLiveChecked(object sender, RoutedEventArgs e) => StartStreaming();
    private void OnLiveUnchecked(object sender, RoutedEventArgs e) => StopStreaming();

    private void StartStreaming()
    {
        // Each start creates a fresh token source; stopping cancels it and forgets it, so an old
        // loop ends on its own token even if streaming restarts.
        _streamCts = new CancellationTokenSource();
        _ = StreamLoopAsync(_streamCts.Token);
    }

    private void StopStreaming()
    {
        _streamCts?.Cancel();
        _streamCts = null;
    }

    private async Task StreamLoopAsync(CancellationToken token)
    {
        int consecutiveErrors = 0;
        // Each pass refetches the last 500 lines and merges them into the buffer, polling every 2
        // seconds.
        while (!token.IsCancellationRequested)
        {
            try
            {
                var fresh = await KubernetesService.Shared.GetLogsAsync(_podName, _namespace, tailLines: 500);
                // Cancellation can arrive while the fetch is in flight; checking here keeps a
                // stopped stream from writing into the view.
                if (token.IsCancellationRequested) break;
                consecutiveErrors = 0;
                var merged = MergeLogs(_logs, fresh);
                if (merged != _logs) AppendNew(merged);
                await Task.Delay(2000, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                if (token.IsCancellationRequested) break;
                consecutiveErrors++;
                // After 5 failures in a row live mode is switched off; unchecking the toggle also
                // runs StopStreaming. Any successful fetch resets the count.
                if (consecutiveErrors >= 5)
                {
                    LiveToggle.IsChecked = false;
                    break;
                }
                // Failures wait 3 seconds instead of 2; cancellation during that wait ends the
                // loop.
                try { await Task.Delay(3000, token); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Appends freshly fetched content (old kept as a prefix, new at the tail) to the view.
    /// When no filter is active the newly rendered text is exactly a suffix of the document,
    /// so instead of rebuilding the whole document - which would tear down a selection the user
    /// is in the middle of making - only the new lines are appended as paragraphs.
    /// </summary>
    private void AppendNew(string merged)
    {
        // Only a strict ordinal extension of the old text counts as an append; equal or diverging
        // text gives null and forces a full rebuild.
        string? appended = merged.Length > _logs.Length && merged.StartsWith(_logs, StringComparison.Ordinal)
            ? merged[_logs.Length..]
            : null;
        _logs = merged;

        // Full rebuild when a filter is on (the visible lines may change anywhere) or when the
        // new text doesn't extend the old (e.g. merge couldn't find the overlap).
        if (!string.IsNullOrEmpty(_filter) || appended == null)
        {
            Render(scrollEnd: true);
            return;
        }

        var hasSelection = !LogBox.Selection.IsEmpty;
        AppendLines(appended);
        if (!hasSelection)
        {
            LogBox.ScrollToEnd();
        }
        UpdateLineCount();
    }

    /// <summary>
    /// Appends already-highlighted paragraphs for a newline-prefixed chunk. The chunk has the
    /// exact same structure as the tail of the document ("line\nline2\n..."), so splitting it
    /// gives a leading empty line - which must be skipped or the live-stream updates would
    /// scatter blank lines between lines (the document is fresh from the first render, so no
    /// extra paragraph is needed to close the last existing line). A chunk without it follows
    /// old text that ended with a newline, whose blank last paragraph the first new line replaces.
    /// </summary>
    private void AppendLines(string appended)
    {
        if (appended.StartsWith("\n", StringComparison.Ordinal))
        {
            appended = appended[1..];
        }
        else if (_logs.Length > appended.Length)
        {
            LogBox.Document.Blocks.Remove(LogBox.Document.Blocks.LastBlock);
        }

        foreach (var line in appended.Split('\n'))
        {
            LogBox.Document.Blocks.Add(LineParagraph(line));
        }
    }

    private void UpdateLineCount()
    {
        // Line count is the number of '\n'-separated pieces, so a trailing newline counts as one
        // extra empty line; empty text counts as 0.
        var total = string.IsNullOrEmpty(_logs) ? 0 : _logs.Split('\n').Length;
        if (string.IsNullOrEmpty(_filter))
        {
            LineCountLabel.Text = Loc.T("lines_count", total);
            return;
        }
        var shown = _logs.Split('\n').Count(l => l.Contains(_filter, StringComparison.OrdinalIgnoreCase));
        LineCountLabel.Text = Loc.T("lines_filtered", shown, total);
    }

    private void OnExplain(object sender, RoutedEventArgs e)
    {
        // Whitespace-only selections are ignored, so no empty prompt is sent.
        var snippet = LogBox.Selection.Text.Trim();
        if (string.IsNullOrEmpty(snippet)) return;
        AssistantWindow.Open(AIPrompts.LogExplain(snippet), KubernetesService.Shared.CurrentContext ?? "");
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Copy and save use the whole buffer, not the filtered view.
        Clipboard.SetText(_logs);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { FileName = _podName + "-logs.txt", Filter = "Text|*.txt" };
        if (dlg.ShowDialog() == true)
            File.WriteAllText(dlg.FileName, _logs);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a running live stream so its loop does not keep polling after the window is gone.
        StopStreaming();
        base.OnClosed(e);
    }

    /// <summary>
    /// Merges an existing log buffer with a fresh window from a sliding-tail stream.
    /// Looks for the last (up to 20) lines of the existing content in the fresh window and
    /// appends whatever follows them; without a match the whole fresh window is appended.
    /// </summary>
    private static string MergeLogs(string existing, string fresh)
    {
        // Example: existing ends with lines x,y; fresh is w,x,y,z. The suffix x,y matches at index
        // 1 and only z is appended.
        var a = Lines(existing);
        var b = Lines(fresh);

        if (a.Count == 0) return string.Join("\n", b);
        if (b.Count == 0) return existing;

        // At most the last 20 existing lines are compared, so matching cost stays bounded however
        // large the buffer grows.
        const int maxCheck = 20;
        var checkCount = Math.Min(maxCheck, a.Count);
        var suffix = a.Skip(a.Count - checkCount).ToList();

        if (suffix.Count <= b.Count)
        {
            // Searching from the end finds the latest occurrence of the suffix, so repeated
            // identical lines earlier in the window do not cause duplicates.
            for (var i = b.Count - suffix.Count; i >= 0; i--)
            {
                if (b.Skip(i).Take(suffix.Count).SequenceEqual(suffix))
                {
                    var newLines = b.Skip(i + suffix.Count).ToList();
                    // Nothing new after the match returns existing unchanged, so the caller sees
                    // no difference and skips rendering.
                    if (newLines.Count == 0) return existing;
                    return string.Join("\n", a.Concat(newLines));
                }
            }
        }

        // With no overlap the whole fresh window is appended, which may repeat lines already
        // shown.
        return string.Join("\n", a.Concat(b));
    }

    // Splits into lines, dropping the empty entry left by a trailing newline.
    internal static List<string> Lines(string s)
    {
        var list = s.Split('\n').ToList();
        if (list.Count > 0 && list[^1].Length == 0) list.RemoveAt(list.Count - 1);
        return list;
    }

    // ---------- Syntax-highlighted document construction ----------

    private static FlowDocument BuildDocument(string text)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Foreground = DefaultBrush,
            PagePadding = new Thickness(6, 4, 6, 4),
            PageWidth = 4000, // prevent text wrapping, keep horizontal scroll behavior
        };

        // Empty text gives a document with no paragraphs at all rather than one blank line.
        if (string.IsNullOrEmpty(text))
        {
            return doc;
        }

        foreach (var line in text.Split('\n'))
        {
            doc.Blocks.Add(LineParagraph(line));
        }

        return doc;
    }

    private static Paragraph LineParagraph(string line)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };

        if (line.Length == 0)
        {
            // An empty paragraph collapses to zero height - give it a space so blank log lines
            // keep their spacing.
            paragraph.Inlines.Add(new Run(" "));
            return paragraph;
        }

        // Collect colored spans in priority order: timestamp first, then the log level.
        // Everything else stays in the default color. Overlapping spans (e.g. a level
        // token inside the timestamp) are dropped; the earliest span wins.
        var spans = new List<(int Start, int Length, Brush Brush)>();

        var tsMatch = TsRegex.Match(line);
        // The timestamp regex is anchored at the start, so a match always begins at index 0 and
        // its length is where it ends.
        int tsEnd = tsMatch.Success ? tsMatch.Length : 0;
        if (tsEnd > 0)
        {
            spans.Add((0, tsEnd, GreenBrush));
        }

        var levelMatch = LevelRegex.Match(line);
        if (levelMatch.Success)
        {
            var level = levelMatch.Value.ToUpperInvariant();
            Brush? levelBrush = level switch
            {
                "ERROR" or "FATAL" or "PANIC" or "ERR" or "EXCEPTION" => RedBrush,
                "WARN" or "WARNING" => OrangeBrush,
                _ => null,
            };

            if (levelBrush != null)
            {
                // Error and warning levels colour everything after the timestamp to the end of the
                // line, not just the level word.
                spans.Add((tsEnd, line.Length - tsEnd, levelBrush));
            }
            else
            {
                Brush? other = level switch
                {
                    "INFO" or "NOTICE" => BlueBrush,
                    "DEBUG" or "TRACE" => GrayBrush,
                    _ => null,
                };
                // Info and debug colour only the level word, and only when it does not start
                // inside the timestamp.
                if (other != null && levelMatch.Index >= tsEnd)
                {
                    spans.Add((levelMatch.Index, levelMatch.Length, other));
                }
            }
        }

        spans.Sort((a, b) => a.Start.CompareTo(b.Start));

        int pos = 0;
        foreach (var span in spans)
        {
            // Spans starting inside text already emitted are skipped, so the earlier span wins
            // where they overlap.
            if (span.Start < pos) continue; // overlaps an already-emitted region

            if (span.Start > pos)
            {
                paragraph.Inlines.Add(new Run(line[pos..span.Start])
                {
                    Foreground = DefaultBrush
                });
            }

            paragraph.Inlines.Add(new Run(line.Substring(span.Start, span.Length))
            {
                Foreground = span.Brush
            });
            pos = span.Start + span.Length;
        }

        if (pos < line.Length)
        {
            paragraph.Inlines.Add(new Run(line[pos..])
            {
                Foreground = DefaultBrush
            });
        }

        return paragraph;
    }
}
