/*
 * Draws the emulator's cell grid in a monospaced Consolas font and connects it to a shell process
 * on a pseudo-console. Start sizes the grid from the control, starts the session, and begins an
 * asynchronous read loop. Decoded output from that loop is passed through the dispatcher to the
 * emulator, and each emulator change queues a redraw. Keystrokes become text or VT sequences
 * written to the session's input. Size changes resize both the emulator and the pseudo-console so
 * they agree on columns and rows, and Shutdown disposes the session so Start can run again.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Obbenex.Services;

namespace Obbenex.Views.Terminal;

/// <summary>
/// WPF control that renders a <see cref="TerminalEmulator"/> and hosts a real console process
/// (cmd.exe …) on a pseudo-console (ConPTY), feeding its output through the emulator and
/// forwarding keystrokes back.
/// </summary>
public sealed class TerminalView : System.Windows.Controls.Control
{
    private readonly Typeface _typeface = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private readonly Typeface _bold = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Cell size in device-independent units, measured from the letter M. Every grid position is
    /// multiplied by these values, which only lines up because the font is monospaced.
    /// </summary>
    private double _cellW = 8;
    private double _cellH = 16;
    private double _fontSize = 13;
    private double _pixelsPerDip = 1.0;

    private PseudoConsoleSession? _session;
    private TerminalEmulator? _emu;
    /// <summary>
    /// Set at the very start of Start, so a repeated call returns at once; only Shutdown clears it.
    /// </summary>
    private bool _started;

    /// <summary>The command this terminal runs.</summary>
    public string LaunchCommand { get; set; } = "cmd.exe /k cls";

    public bool IsRunning => _started;

    public TerminalView()
    {
        // The renderer compares cell backgrounds against this same brush instance, so
        // default-background cells need no rectangle of their own.
        Background = TerminalEmulator.DefaultBg;
        Focusable = true;
        FocusVisualStyle = null;
        SnapsToDevicePixels = true;
        MeasureCell();
    }

    private void MeasureCell()
    {
        var ft = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            _typeface, _fontSize, Brushes.White, 1.0);
        _cellW = ft.WidthIncludingTrailingWhitespace;
        // Height is rounded up so adjacent rows never overlap.
        _cellH = Math.Ceiling(ft.Height);
    }

    public event Action? SessionExited;

    /// <summary>Start the shell. Safe to call multiple times — only the first call does anything.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;

        // The pixels-per-dip scale is read once at start and used for the text layout.
        _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Before layout, ActualWidth and ActualHeight are 0 and Grid falls back to its 20×6
        // minimum; the next size change resizes both sides to fit.
        var (cols, rows) = Grid();
        _emu = new TerminalEmulator(cols, rows);
        // Redraws are queued on the dispatcher rather than drawn inside the emulator call.
        _emu.Changed += () => Dispatcher.BeginInvoke(InvalidateVisual);

        _session = new PseudoConsoleSession();

        // Point the shell at the configured kubeconfig when the user has picked one.
        var kubeconfig = AppSettings.Shared.KubeconfigPath;
        // Sets the variable in this process's environment; when no path is configured, any
        // existing value is left as it is.
        if (!string.IsNullOrEmpty(kubeconfig))
            Environment.SetEnvironmentVariable("KUBECONFIG", kubeconfig);

        // The exit notice and SessionExited are routed through the dispatcher, so the emulator and
        // subscribers are touched only on the UI thread.
        _session.Exited += () => Dispatcher.BeginInvoke(() =>
        {
            Feed("\r\n[process exited]\r\n");
            SessionExited?.Invoke();
        });

        try
        {
            _session.Start(LaunchCommand, (short)cols, (short)rows);
        }
        catch (Exception ex)
        {
            Feed("\r\n[obbenex] terminal failed: " + ex.Message + "\r\n");
            // The failed session is released, so IsRunning is false and a later Start retries.
            Shutdown();
            return;
        }

        // Started without awaiting; the loop ends by itself at end of stream or when a read
        // throws.
        _ = ReadLoop(_session.Output);
        Focus();
    }

    /// <summary>Type a command into the running shell (used for "Exec" / "Logs").</summary>
    public void RunCommand(string command)
    {
        if (!_started) Start();
        // "\r" is what Enter sends, so the shell runs the command as if it were typed.
        Write(command + "\r");
    }

    /// <summary>
    /// The decoder keeps state between reads, so a UTF-8 character split across two 4096-byte reads
    /// still decodes correctly, and the char buffer is large enough for any single read.
    /// ConfigureAwait(false) lets the loop continue off the UI thread, which is why each chunk
    /// reaches Feed through the dispatcher.
    /// </summary>
    private async Task ReadLoop(Stream output)
    {
        var buffer = new byte[4096];
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[8192];
        try
        {
            while (true)
            {
                var read = await output.ReadAsync(buffer).ConfigureAwait(false);
                // Zero bytes means end of stream.
                if (read <= 0) break;
                var count = decoder.GetChars(buffer, 0, read, chars, 0);
                var text = new string(chars, 0, count);
                Dispatcher.BeginInvoke(() => Feed(text));
            }
        }
        catch
        {
            // session closed
        }
    }

    private void Feed(string text) => _emu?.Feed(text);

    private void Write(string s)
    {
        // Reads the field once so the null check and both writes use the same session.
        var session = _session;
        if (session == null) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            session.Input.Write(bytes, 0, bytes.Length);
            // Flushed so each keystroke reaches the shell immediately.
            session.Input.Flush();
        }
        catch
        {
            // session closed
        }
    }

    private (int cols, int rows) Grid()
    {
        // Counts whole cells only, with a floor of 20 columns and 6 rows for a tiny or unmeasured
        // control.
        var cols = Math.Max(20, (int)(ActualWidth / _cellW));
        var rows = Math.Max(6, (int)(ActualHeight / _cellH));
        return (cols, rows);
    }

    // ---------------------------------------------------------------- sizing

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Before Start or after a failed start there is nothing to resize.
        if (_emu == null || _session == null) return;
        var (cols, rows) = Grid();
        _emu.Resize(cols, rows);
        // Keeps the process's idea of the width equal to the grid, so its line wrapping matches
        // what is drawn.
        _session.Resize((short)cols, (short)rows);
        InvalidateVisual();
    }

    // ---------------------------------------------------------------- rendering

    protected override void OnRender(DrawingContext dc)
    {
        // Painted in layers: the full background, per-cell backgrounds that differ from the
        // default, text runs, and then the cursor on top.
        dc.DrawRectangle(TerminalEmulator.DefaultBg, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_emu == null) return;

        var cells = _emu.Buffer;
        var rows = _emu.Rows;
        var cols = _emu.Cols;

        for (var y = 0; y < rows; y++)
        {
            var py = y * _cellH;

            // Backgrounds (default bg is already the control background).
            for (var x = 0; x < cols; x++)
            {
                var cell = cells[y, x];
                // The comparison is by reference, so a 48;2 colour with the same RGB as the
                // default is a different brush and still gets painted.
                if (!ReferenceEquals(cell.Bg, TerminalEmulator.DefaultBg))
                    dc.DrawRectangle(cell.Bg, null, new Rect(x * _cellW, py, _cellW, _cellH));
            }

            // Text, one run per contiguous colour/weight span.
            var x0 = 0;
            while (x0 < cols)
            {
                var fg = cells[y, x0].Fg;
                var bold = cells[y, x0].Bold;
                var sb = new StringBuilder();
                var x = x0;
                // A run continues while the foreground is the same brush instance and the weight
                // matches; "ab" in red followed by "cd" in the default colour gives two runs,
                // drawn at x = 0 and x = 2 × cell width.
                while (x < cols && ReferenceEquals(cells[y, x].Fg, fg) && cells[y, x].Bold == bold)
                {
                    sb.Append(cells[y, x].Ch == '\0' ? ' ' : cells[y, x].Ch);
                    x++;
                }

                var text = sb.ToString();
                // Runs made only of spaces are skipped, since their backgrounds are already
                // painted.
                if (text.TrimEnd().Length > 0)
                {
                    var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        bold ? _bold : _typeface, _fontSize, fg, _pixelsPerDip);
                    dc.DrawText(ft, new Point(x0 * _cellW, py));
                }
                x0 = x;
            }
        }

        // Cursor (simple filled block at the emulator's cursor position).
        if (IsFocused)
        {
            // Drawn only while focused; the focus handlers invalidate the control so the cursor
            // appears and disappears.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x88, 0xCC, 0xCC, 0xCC)), null,
                new Rect(_emu.CursorX * _cellW, _emu.CursorY * _cellH, _cellW, _cellH));
        }
    }

    // ---------------------------------------------------------------- input

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Text))
        {
            // Typed text, including characters composed by an input method, is sent as UTF-8 to
            // the shell.
            Write(e.Text);
            e.Handled = true;
        }
        base.OnTextInput(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Keys that produce no text are translated here: Backspace sends DEL (0x7F), and the
        // arrows, Home and End use CSI forms. Keys mapped to null continue through normal
        // handling.
        string? seq = e.Key switch
        {
            Key.Enter => "\r",
            Key.Back => "\x7f",
            Key.Tab => "\t",
            Key.Escape => "\x1b",
            Key.Up => "\x1b[A",
            Key.Down => "\x1b[B",
            Key.Right => "\x1b[C",
            Key.Left => "\x1b[D",
            Key.Home => "\x1b[H",
            Key.End => "\x1b[F",
            Key.Delete => "\x1b[3~",
            Key.PageUp => "\x1b[5~",
            Key.PageDown => "\x1b[6~",
            _ => null
        };

        // Relies on Key.A through Key.Z being consecutive enum values, so Ctrl+A gives 1 and
        // Ctrl+Z gives 26; this replaces any sequence chosen above.
        if (ctrl && e.Key >= Key.A && e.Key <= Key.Z)
        {
            // Ctrl+letter → control character (Ctrl+C = ETX, etc.).
            seq = ((char)(e.Key - Key.A + 1)).ToString();
        }

        if (seq != null)
        {
            Write(seq);
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Clicking gives keyboard focus, which routes keystrokes here and shows the cursor.
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    /// <summary>Current screen contents, for the "Copy as Text" command.</summary>
    public string GetText() => _emu?.GetText() ?? "";

    /// <summary>
    /// Disposal errors are swallowed. The emulator is kept, so GetText still returns the last
    /// screen, and clearing _started lets a later Start create a fresh session.
    /// </summary>
    public void Shutdown()
    {
        try { _session?.Dispose(); } catch { }
        _session = null;
        _started = false;
    }
}
