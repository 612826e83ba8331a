/*
 * Turns a stream of console output characters into a fixed grid of coloured cells that a view can
 * draw. Feed pushes each character through a small state machine with text, escape, CSI and OSC
 * states. Printable characters are written at the cursor in the current colours, and control
 * characters move the cursor. Completed CSI sequences move the cursor, erase regions or change the
 * current colours. The cursor, the current foreground, background and bold, and the parser state
 * all persist between Feed calls. Changed is raised once per Feed or Resize call, not once per
 * character.
 */
using System.Text;
using System.Windows.Media;

namespace Obbenex.Views.Terminal;

/// <summary>
/// Minimal VT/ANSI terminal emulator: a character grid plus just enough escape handling
/// (cursor movement, erase, SGR colours, scrolling) for cmd.exe, PowerShell and kubectl
/// output.
/// </summary>
public sealed class TerminalEmulator
{
    /// <summary>
    /// One screen position. Fg and Bg hold shared brush instances, and the view compares them by
    /// reference to decide whether to paint a background or start a new text run, so default
    /// colours must be the DefaultFg and DefaultBg objects themselves.
    /// </summary>
    public struct Cell
    {
        public char Ch;
        public Brush Fg;
        public Brush Bg;
        public bool Bold;
    }

    public static readonly Brush DefaultFg = Frozen(0xCC, 0xCC, 0xCC);
    /// <summary>
    /// The view skips painting any cell whose Bg is this exact instance, so cleared and defaulted
    /// cells must reuse it rather than a new brush of the same colour.
    /// </summary>
    public static readonly Brush DefaultBg = Frozen(0x1E, 0x1E, 0x1E);

    /// <summary>
    /// Indices 0–7 are the normal colours and 8–15 their bright forms; Ansi16 adds 8 for bright,
    /// and Ansi256 returns these entries directly for n below 16.
    /// </summary>
    private static readonly Brush[] Palette = {
        Frozen(30, 30, 30),     Frozen(205, 49, 49),   Frozen(13, 188, 121), Frozen(229, 229, 16),
        Frozen(36, 114, 200),   Frozen(188, 63, 188),  Frozen(17, 168, 205), Frozen(229, 229, 229),
        Frozen(102, 102, 102),  Frozen(241, 76, 76),   Frozen(35, 209, 139), Frozen(245, 245, 67),
        Frozen(59, 142, 234),   Frozen(214, 112, 214), Frozen(41, 184, 219), Frozen(255, 255, 255),
    };

    public int Cols { get; private set; }
    public int Rows { get; private set; }
    /// <summary>
    /// CursorX can equal Cols after a character is written into the last column; the wrap is
    /// deferred until the next printable character, so a line that fills the width exactly does not
    /// add a blank line.
    /// </summary>
    public int CursorX { get; private set; }
    public int CursorY { get; private set; }
    /// <summary>
    /// Indexed [row, column]. Resize replaces it with a new array rather than changing it in place.
    /// </summary>
    public Cell[,] Buffer { get; private set; } = new Cell[0, 0];

    public event Action? Changed;

    /// <summary>
    /// Current drawing attributes, applied to newly written and newly cleared cells; set by SGR and
    /// reset by HardReset.
    /// </summary>
    private Brush _fg = DefaultFg, _bg = DefaultBg;
    private bool _bold;

    // Lead-in sequences kubectl / PowerShell emit at startup:
    //   ESC ] 0 ; … BEL   OSC window-title        (and the ESC ] 9 ; 4 ; … ST progress form)
    //   ESC c             full reset (RIS)
    //   ESC [ ?25l        cursor hide               ESC [ ?25h   cursor show
    //   ESC [ ?2004h/l    bracketed-paste mode
    private enum State { Text, Esc, Csi, Osc }
    /// <summary>
    /// Kept across Feed calls, so an escape sequence split between two reads is still recognised.
    /// </summary>
    private State _state = State.Text;
    /// <summary>
    /// Set by a '?' right after ESC [, as in ESC [ ?25l; it only suppresses SGR, so private modes
    /// with other final characters fall into the ignored cases.
    /// </summary>
    private bool _csiPrivate;
    /// <summary>
    /// Collects the digits and semicolons of the current CSI sequence; cleared when a CSI or OSC
    /// sequence begins.
    /// </summary>
    private readonly StringBuilder _param = new();

    public TerminalEmulator(int cols, int rows)
    {
        Resize(cols, rows);
    }

    /// <summary>
    /// Copies the overlapping top-left block into the new grid, so existing text stays in place
    /// without reflow, and fills the other cells with blanks in the current colours. Sizes below 1
    /// are raised to 1, and the cursor is clamped into the new grid: shrinking to 40 columns with
    /// CursorX at 79 leaves it at 39.
    /// </summary>
    public void Resize(int cols, int rows)
    {
        cols = Math.Max(1, cols);
        rows = Math.Max(1, rows);

        var buffer = new Cell[rows, cols];
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < cols; x++)
                buffer[y, x] = new Cell { Ch = ' ', Fg = _fg, Bg = _bg };

        if (Buffer != null)
        {
            var copyRows = Math.Min(rows, Rows);
            var copyCols = Math.Min(cols, Cols);
            for (var y = 0; y < copyRows; y++)
                for (var x = 0; x < copyCols; x++)
                    buffer[y, x] = Buffer[y, x];
        }

        Buffer = buffer;
        Cols = cols;
        Rows = rows;
        CursorX = Math.Min(CursorX, cols - 1);
        CursorY = Math.Min(CursorY, rows - 1);
        Changed?.Invoke();
    }

    /// <summary>
    /// Changed is raised once after the whole string, so a large read produces one redraw request
    /// rather than one per character.
    /// </summary>
    public void Feed(string data)
    {
        foreach (var c in data)
            Process(c);
        Changed?.Invoke();
    }

    /// <summary>
    /// Trims trailing spaces from each row and drops trailing blank rows, so a screen holding only
    /// a prompt on row 0 yields that prompt followed by a single newline. Cells holding '\0' are
    /// shown as spaces.
    /// </summary>
    public string GetText()
    {
        var sb = new StringBuilder();
        for (var y = 0; y < Rows; y++)
        {
            var row = new StringBuilder();
            for (var x = 0; x < Cols; x++)
                row.Append(Buffer[y, x].Ch == '\0' ? ' ' : Buffer[y, x].Ch);
            sb.AppendLine(row.ToString().TrimEnd());
        }
        return sb.ToString().TrimEnd() + "\n";
    }

    // ------------------------------------------------------------------ parser

    private void Process(char c)
    {
        // Each character goes through exactly one state; an unfinished sequence leaves the parser
        // in Esc, Csi or Osc until its terminator arrives, possibly in a later Feed.
        switch (_state)
        {
            case State.Text:
                Text(c);
                break;

            case State.Esc:
                // The parameter buffer and the private flag are reset on ESC [, so leftovers from
                // the previous sequence cannot leak into this one.
                if (c == '[')
                {
                    _state = State.Csi;
                    _param.Clear();
                    _csiPrivate = false;
                }
                else if (c == ']')
                {
                    _state = State.Osc;
                    _param.Clear();
                }
                else if (c == 'c')
                {
                    // RIS — full reset: clear the screen and home the cursor.
                    HardReset();
                    _state = State.Text;
                }
                else
                {
                    // Unsupported escape (keypad mode, charset select …) — drop it.
                    _state = State.Text;
                }
                break;

            case State.Csi:
                // '?', digits and ';' are collected, and any other character is the final byte.
                // ESC [ ?25l sets the private flag, collects 25 and dispatches 'l', which has no
                // case and is dropped.
                if (c == '?')
                {
                    _csiPrivate = true;
                    break;
                }
                if (c is >= '0' and <= '9' or ';')
                {
                    _param.Append(c);
                    break;
                }
                Csi(c);
                _state = State.Text;
                break;

            case State.Osc:
                // Terminated by BEL, or by the '\' of ST (ESC \).  Anything else, ESC included, is payload.
                if (c == '\x07')
                    _state = State.Text;
                else if (c == '\\')
                    _state = State.Text;
                break;
        }
    }

    /// <summary>
    /// Handles one character outside any escape sequence; characters below space other than the
    /// listed controls are discarded.
    /// </summary>
    private void Text(char c)
    {
        switch (c)
        {
            case '\x1b':
                _state = State.Esc;
                break;

            case '\r':
                CursorX = 0;
                break;

            case '\n':
                LineFeed();
                break;

            case '\b':
                if (CursorX > 0) CursorX--;
                break;

            case '\t':
                // Moves to the next multiple of 8, e.g. from column 10 to 16, but never past the
                // last column, so a tab never sets up the deferred wrap.
                CursorX = Math.Min(Cols - 1, (CursorX / 8 + 1) * 8);
                break;

            case '\x07':
                break; // bell

            default:
                if (c >= ' ')
                {
                    // Performs the wrap left pending by a previous character written into the last
                    // column.
                    if (CursorX >= Cols)
                    {
                        CursorX = 0;
                        LineFeed();
                    }
                    Buffer[CursorY, CursorX] = new Cell { Ch = c, Fg = _fg, Bg = _bg, Bold = _bold };
                    CursorX++;
                }
                break;
        }
    }

    /// <summary>
    /// On the bottom row the screen scrolls instead of the cursor moving. The column is unchanged,
    /// so output needs "\r\n" to return to column 0.
    /// </summary>
    private void LineFeed()
    {
        if (CursorY >= Rows - 1)
            ScrollUp();
        else
            CursorY++;
    }

    /// <summary>
    /// Shifts every row up by one, discarding the top row with no scrollback, and fills the bottom
    /// row with blanks in the current colours.
    /// </summary>
    private void ScrollUp()
    {
        for (var y = 0; y < Rows - 1; y++)
            for (var x = 0; x < Cols; x++)
                Buffer[y, x] = Buffer[y + 1, x];
        for (var x = 0; x < Cols; x++)
            Buffer[Rows - 1, x] = new Cell { Ch = ' ', Fg = _fg, Bg = _bg };
    }

    /// <summary>
    /// Empty or unparsable fields become 0. An empty buffer still yields one element, so ESC [ m
    /// arrives as {0}, and "5;;3" arrives as {5, 0, 3}.
    /// </summary>
    private int[] Params()
    {
        var parts = _param.ToString().Split(';');
        var p = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            p[i] = int.TryParse(parts[i], out var n) ? n : 0;
        return p;
    }

    private void Csi(char final)
    {
        var p = Params();
        // Returns parameter i when it is present and positive, otherwise the default, so a 0 or
        // missing parameter means the default.
        int P(int i, int def = 0) => p.Length > i && p[i] > 0 ? p[i] : def;
        var n = P(0, 0);

        switch (final)
        {
            // Relative moves treat 0 as 1 and clamp at the screen edges; they never wrap or
            // scroll.
            case 'A': CursorY = Math.Max(0, CursorY - Math.Max(1, n)); break;            // up
            case 'B': CursorY = Math.Min(Rows - 1, CursorY + Math.Max(1, n)); break;     // down
            case 'C': CursorX = Math.Min(Cols - 1, CursorX + Math.Max(1, n)); break;     // forward
            case 'D': CursorX = Math.Max(0, CursorX - Math.Max(1, n)); break;            // back
            // G and d take 1-based positions, so ESC [ 5 G puts the cursor at column index 4.
            case 'G': CursorX = Math.Clamp((n == 0 ? 1 : n) - 1, 0, Cols - 1); break;    // column
            case 'd': CursorY = Math.Clamp((n == 0 ? 1 : n) - 1, 0, Rows - 1); break;    // row
            case 'H' or 'f':
                // ESC [ 5;10 H moves to row index 4, column index 9; ESC [ H with no parameters
                // goes to 0,0.
                CursorY = Math.Clamp(P(0, 1) - 1, 0, Rows - 1);
                CursorX = Math.Clamp(P(1, 1) - 1, 0, Cols - 1);
                break;
            case 'J': EraseDisplay(n); break;
            case 'K': EraseLine(n); break;
            case 'm': if (!_csiPrivate) Sgr(p); break;
            // 'E'/'F'/'I' — cursor down/up N lines, column 0, tab forward — are ignored.
        }
    }

    /// <summary>
    /// Mode 0 clears from the cursor to the end of the screen, and mode 1 from the start through
    /// the cursor. Modes 2 and 3 clear everything and also home the cursor, and other modes do
    /// nothing. Cleared cells take the current colours, not the defaults.
    /// </summary>
    private void EraseDisplay(int mode)
    {
        if (mode == 2 || mode == 3)
        {
            for (var y = 0; y < Rows; y++)
                for (var x = 0; x < Cols; x++)
                    Clear(y, x);
            CursorX = 0;
            CursorY = 0;
        }
        else if (mode == 0)
        {
            for (var x = CursorX; x < Cols; x++)
                Clear(CursorY, x);
            for (var y = CursorY + 1; y < Rows; y++)
                for (var x = 0; x < Cols; x++)
                    Clear(y, x);
        }
        else if (mode == 1)
        {
            for (var y = 0; y < CursorY; y++)
                for (var x = 0; x < Cols; x++)
                    Clear(y, x);
            // The x < Cols bound keeps the loop inside the row when CursorX equals Cols after a
            // write into the last column.
            for (var x = 0; x <= CursorX && x < Cols; x++)
                Clear(CursorY, x);
        }
    }

    /// <summary>
    /// Uses the same mode numbers as EraseDisplay, limited to the cursor row; the cursor does not
    /// move.
    /// </summary>
    private void EraseLine(int mode)
    {
        if (mode == 0)
        {
            for (var x = CursorX; x < Cols; x++)
                Clear(CursorY, x);
        }
        else if (mode == 1)
        {
            for (var x = 0; x <= CursorX && x < Cols; x++)
                Clear(CursorY, x);
        }
        else if (mode == 2)
        {
            for (var x = 0; x < Cols; x++)
                Clear(CursorY, x);
        }
    }

    private void Clear(int y, int x) => Buffer[y, x] = new Cell { Ch = ' ', Fg = _fg, Bg = _bg };

    /// <summary>
    /// Applies each parameter in order, so ESC [ 0;1;31 m resets, turns bold on, then takes red
    /// from the bright half of the palette because bold is already set. Extended colours consume
    /// their extra parameters by advancing i.
    /// </summary>
    private void Sgr(int[] p)
    {
        if (p.Length == 0)
        {
            _fg = DefaultFg;
            _bg = DefaultBg;
            _bold = false;
            return;
        }

        for (var i = 0; i < p.Length; i++)
        {
            var v = p[i];
            switch (v)
            {
                case 0: _fg = DefaultFg; _bg = DefaultBg; _bold = false; break;
                case 1: _bold = true; break;
                case 22: _bold = false; break;
                case 39: _fg = DefaultFg; break;
                case 49: _bg = DefaultBg; break;
                case 38 or 48:
                    // 38;5;n  /  38;2;r;g;b    (and the same shapes for 48)
                    if (i + 2 < p.Length && p[i + 1] == 5)
                    {
                        var color = Ansi256(p[i + 2]);
                        if (v == 38) _fg = color; else _bg = color;
                        i += 2;
                    }
                    else if (i + 4 < p.Length && p[i + 1] == 2)
                    {
                        var color = Frozen((byte)p[i + 2], (byte)p[i + 3], (byte)p[i + 4]);
                        if (v == 38) _fg = color; else _bg = color;
                        i += 4;
                    }
                    break;
                default:
                    // 30–37 pick the bright entry only when bold is already on, while 90–97 and
                    // 100–107 always pick bright and 40–47 always normal.
                    if (v is >= 30 and <= 37) _fg = Ansi16(v - 30, _bold);
                    else if (v is >= 90 and <= 97) _fg = Ansi16(v - 90, true);
                    else if (v is >= 40 and <= 47) _bg = Ansi16(v - 40, false);
                    else if (v is >= 100 and <= 107) _bg = Ansi16(v - 100, true);
                    break;
            }
        }
    }

    /// <summary>
    /// Clamping keeps idx in 0–7, so the index always lies inside Palette.
    /// </summary>
    private static Brush Ansi16(int idx, bool bright) => Palette[(bright ? 8 : 0) + Math.Clamp(idx, 0, 7)];

    /// <summary>
    /// Values 232–255 form a grey ramp starting at 8 and rising 10 per step (232 gives 8, 255 gives
    /// 238). Values 16–231 form a 6×6×6 cube where each level c maps to 0 or 55 + 40c. For 196: 196
    /// − 16 = 180, giving levels 5, 0 and 0, which is (255, 0, 0).
    /// </summary>
    private static Brush Ansi256(int n)
    {
        static byte L(int c) => (byte)(c == 0 ? 0 : 55 + c * 40);
        if (n < 16) return Palette[n];
        if (n >= 232)
        {
            var g = (byte)(8 + (n - 232) * 10);
            return Frozen(g, g, g);
        }
        n -= 16;
        return Frozen(L(n / 36), L(n / 6 % 6), L(n % 6));
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, which lets one instance be shared by many cells and
    /// used from any thread.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Attributes are reset before clearing, so the screen is blanked in the default colours rather
    /// than whatever SGR state was active.
    /// </summary>
    private void HardReset()
    {
        _fg = DefaultFg;
        _bg = DefaultBg;
        _bold = false;
        CursorX = 0;
        CursorY = 0;
        for (var y = 0; y < Rows; y++)
            for (var x = 0; x < Cols; x++)
                Clear(y, x);
    }
}
