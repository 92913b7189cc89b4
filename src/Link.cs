using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace LuaMechanic;

/// Reads what the in-game bridge draws as a grid of coloured squares in the game
/// window, and hands on the records it carries.
/// <remarks>Each cell is one of four levels per colour channel, so six bits. The first
/// row starts with fixed cells that give the levels to compare with, then the
/// sequence number, the length and a Fletcher checksum, then the data, three bytes
/// to four cells. Below the grid a yellow, magenta, cyan mark at each end lets the
/// grid be found and its square size be measured.</remarks>
internal sealed class Link : IDisposable
{
    public const int Cols = 64;
    public const int Rows = 16;
    /// The first cell of the data.
    public const int Header = 14;
    /// How many squares below the grid's top the marks are.
    public const int MarkRow = 18;
    /// How many squares right of the left mark the right one is.
    public const int MarkRight = 61;
    public const int RecPart = 30;
    public const int RecCount = 31;
    /// How many squares down the grid is looked for while its marks have not been found.
    private const int DefaultY = 20;
    private const int PollMs = 66;

    private readonly System.Threading.Timer _timer;
    private int _busy;
    private nint _window;
    private Point? _box;
    private Bitmap _small, _big;
    private DateTime _lastSeqAt;

    /// A whole report, as its key=value lines.
    public event Action<Dictionary<string, string>> Report;
    /// An error's id and how many times it has happened now.
    public event Action<string, int> Count;
    /// A report's id, how many of its parts are here, and out of how many.
    public event Action<string, int, int> PartSeen;
    public bool GameOpen => _window != IntPtr.Zero;

    private DateTime _nextFindWindow = DateTime.MinValue;
    private DateTime _nextLook = DateTime.MinValue;
    private int _sq = 2;      // the size the scan settled on
    private int[] _px = [];   // one array each, so the timer callback allocates nothing
    private int[] _bigPx = [];
    private readonly Parts _parts = new();
    private int _lastSeq = -1;

    /// When a grid was last read whole.
    public DateTime LastSeen { get; private set; } = DateTime.MinValue;

    public Link() => _timer = new System.Threading.Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    public void Start() => _timer.Change(300, PollMs);

    /// <summary>
    /// Runs on a timer thread every PollMs. Every step bails out quietly and waits for the next
    /// tick.
    /// </summary>
    private void Poll()
    {
        // A slow poll can overlap the next tick, and the later one returns at once.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (DateTime.UtcNow >= _nextFindWindow)
            {
                // Looking up processes is costly, so the window is looked up at most every two
                // seconds.
                _nextFindWindow = DateTime.UtcNow.AddSeconds(2);
                _window = Game.FindWindow();
            }
            if (_window == IntPtr.Zero || Game.IsIconic(_window)) return;
            var origin = new Game.POINT();
            // A failing ClientToScreen means the window is gone. Polling pauses until the next
            // lookup.
            if (!Game.ClientToScreen(_window, ref origin)) { _window = IntPtr.Zero; return; }

            // Once a second the whole window is searched for the marks.
            if (DateTime.UtcNow >= _nextLook)
            {
                _nextLook = DateTime.UtcNow.AddSeconds(1);
                // The cap bounds the full-window capture. 3840×2160 is 8,294,400 pixels, well
                // under it.
                if (Game.GetClientRect(_window, out var rc) && rc.Right > 0 && rc.Bottom > 0 && rc.Right * rc.Bottom < 40_000_000)
                {
                    _big = Capture(_big, ref _bigPx, origin.X, origin.Y, rc.Right, rc.Bottom);
                    // Logs only when the box moved or the square size changed.
                    if (_big != null && FindBox(_bigPx, rc.Right, rc.Bottom) is { } found
                        && (found.At != _box || found.Sq != _sq))
                    {
                        _box = found.At;
                        _sq = found.Sq;
                        Log.Write($"link box found at {found.At.X},{found.At.Y}, squares of {found.Sq} px");
                    }
                }
            }

            // Until the marks are found, the grid is taken to be at the left edge, DefaultY
            // squares down: 20×2 = 40 px.
            Point at = _box ?? new Point(0, DefaultY * _sq);
            // Fits the largest square with the largest offset: 64×8+2 = 514 ≤ 520 wide and 16×8+2
            // = 130 ≤ 136 high.
            const int w = 520, h = 136;
            _small = Capture(_small, ref _px, origin.X + at.X, origin.Y + at.Y, w, h);
            if (_small == null) return;
            var got = ReadAny(_px, w, h, _sq);
            if (got == null) return;
            LastSeen = DateTime.UtcNow;
            // The same sequence number within 3 s is the same grid drawn again. After that, it is
            // handled again, since a one-cell sequence runs only 0–63.
            if (got.Value.Seq == _lastSeq && DateTime.UtcNow - _lastSeqAt < TimeSpan.FromSeconds(3)) return;
            _lastSeq = got.Value.Seq;
            _lastSeqAt = DateTime.UtcNow;
            Handle(got.Value.Data);
        }
        catch (Exception e)
        {
            Log.Write("link: " + e.Message);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// One record read off the screen.
    internal void Handle(byte[] data)
    {
        // A record needs its type byte and at least one more.
        if (data.Length < 2) return;
        if (data[0] == RecPart)
        {
            if (Parts.Parse(data) is not { } p) return;
            // Reports one more than already held, never more than the total.
            PartSeen?.Invoke(p.Id, Math.Min(p.Of, _parts.Have(p.Id) + 1), p.Of);
            byte[] whole = _parts.Add(p.Id, p.N, p.Of, p.Body);
            if (whole != null) Report?.Invoke(ParseReport(Encoding.UTF8.GetString(whole)));
        }
        else if (data[0] == RecCount)
        {
            string[] f = Encoding.UTF8.GetString(data, 1, data.Length - 1).Split('|');
            // Accepted only as exactly three fields starting with LM1, with a whole number last.
            if (f.Length == 3 && f[0] == "LM1" && int.TryParse(f[2], out int n)) Count?.Invoke(f[1], n);
        }
    }

    /// key=value lines, with \n and \x escapes in the values.
    internal static Dictionary<string, string> ParseReport(string body) {
        var o = new Dictionary<string, string>();
        foreach (string line in body.Split('\n')) {
            int eq = line.IndexOf('=');
            // Lines without a key before "=" are skipped. A later duplicate key overwrites an
            // earlier one.
            if (eq > 0) o[line[..eq]] = Unescape(line[(eq + 1)..]);
        }
        return o;
    }

    private static string Unescape(string s) {
        if (!s.Contains('\\')) return s;
        var r = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '\\' && i + 1 < s.Length) { r.Append(s[i + 1] == 'n' ? '\n' : s[i + 1]); i++; }
            else r.Append(s[i]);
        return r.ToString();
    }

    /// Copies a piece of the screen into the bitmap and its pixels into px, making
    /// both anew when the size changed. On failure the bitmap is let go and null is returned,
    /// so that stale pixels are never read as a new capture.
    private static Bitmap Capture(Bitmap bmp, ref int[] px, int x, int y, int w, int h)
    {
        try
        {
            if (bmp == null || bmp.Width != w || bmp.Height != h)
            {
                bmp?.Dispose();
                bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                // px is only remade with the bitmap, so its length always matches the bitmap's
                // w×h.
                px = new int[w * h];
            }
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(x, y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { Marshal.Copy(data.Scan0, px, 0, px.Length); }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
        catch (Exception)
        {
            bmp?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Format32bppArgb pixels as ints: red in bits 16–23, green 8–15, blue 0–7. Alpha is ignored.
    /// </summary>
    private static bool Yellow(int c) => (c >> 16 & 255) > 200 && (c >> 8 & 255) > 200 && (c & 255) < 60;
    private static bool Magenta(int c) => (c >> 16 & 255) > 200 && (c >> 8 & 255) < 60 && (c & 255) > 200;
    private static bool Cyan(int c) => (c >> 16 & 255) < 60 && (c >> 8 & 255) > 200 && (c & 255) > 200;

    /// The grid's top left and its square size, from the two marks below it.
    internal static (Point At, int Sq)? FindBox(int[] px, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                if (!Yellow(px[row + x])) continue;
                // Only the top left corner of a yellow square.
                if (x > 0 && Yellow(px[row + x - 1])) continue;
                if (y > 0 && Yellow(px[row - w + x])) continue;
                int sq = 1;
                while (x + sq < w && sq < 9 && Yellow(px[row + x + sq])) sq++;
                // The right mark lies MarkRight squares on, e.g. 61×3 = 183 px for 3 px squares.
                if (sq >= 2 && sq <= 8 && Mark(px, w, h, x, y, sq) && Mark(px, w, h, x + MarkRight * sq, y, sq))
                {
                    // With 3 px squares the grid's top is 18×3 = 54 px above the marks.
                    int top = y - MarkRow * sq;
                    if (top >= 0) return (new Point(x, top), sq);
                }
            }
        }
        return null;
    }

    /// Yellow, magenta and cyan squares side by side, sampled at their middles.
    private static bool Mark(int[] px, int w, int h, int x, int y, int sq)
    {
        int half = sq / 2;
        if (x + 3 * sq > w || y + sq > h) return false;
        int row = (y + half) * w;
        return Yellow(px[row + x + half]) && Magenta(px[row + x + sq + half]) && Cyan(px[row + x + 2 * sq + half]);
    }

    /// Reads the grid at the size the scan found, and if that fails at the other
    /// sizes and at small offsets.
    internal static (int Seq, byte[] Data)? ReadAny(int[] px, int w, int h, int sq)
    {
        var r = Read(px, w, h, sq, 0, 0);
        if (r != null) return r;
        // Offsets run to min(s,3)−1: 0–1 for 2 px squares and 0–2 for larger ones.
        foreach (int s in new[] { 2, 3, 4, 5, 6, 8 })
            for (int dy = 0; dy < Math.Min(s, 3); dy++)
                for (int dx = 0; dx < Math.Min(s, 3); dx++)
                {
                    if (s == sq && dx == 0 && dy == 0) continue;
                    r = Read(px, w, h, s, dx, dy);
                    if (r != null) return r;
                }
        return null;
    }

    /// The average colour in the middle of cell i, or -1s when it is off the picture.
    private static (int R, int G, int B) Sample(int[] px, int w, int h, int sq, int dx, int dy, int i)
    {
        int x0 = dx + i % Cols * sq, y0 = dy + i / Cols * sq;
        // Keeps to the middle of the cell. A 2 px cell gives one pixel, and a 4 or 8 px cell a 2×2
        // block.
        int lo = sq >= 4 ? sq / 2 - 1 : sq / 2, hi = sq / 2;
        int r = 0, g = 0, b = 0, n = 0;
        for (int y = y0 + lo; y <= y0 + hi; y++)
            for (int x = x0 + lo; x <= x0 + hi; x++)
            {
                // Only the right and bottom are checked, since offsets are never negative.
                if (x >= w || y >= h) return (-1, -1, -1);
                int c = px[y * w + x];
                r += c >> 16 & 255;
                g += c >> 8 & 255;
                b += c & 255;
                n++;
            }
        return (r / n, g / n, b / n);
    }

    /// The sequence number and data of a grid, or null if it does not check out.
    internal static (int Seq, byte[] Data)? Read(int[] px, int w, int h, int sq, int dx, int dy)
    {
        // Only the first row has to fit here. Cells further down that fall off the picture read as
        // −1.
        if (dx + Cols * sq > w || dy + 2 * sq > h) return null;
        var dark = Sample(px, w, h, sq, dx, dy, 2);
        var light = Sample(px, w, h, sq, dx, dy, 3);
        // Cells 2 and 3 must be near black and near white before any level is trusted.
        if (dark.R < 0 || dark.R > 90 || dark.G > 90 || dark.B > 90
            || light.R < 160 || light.G < 160 || light.B < 160) return null;
        var low = Sample(px, w, h, sq, dx, dy, 4);
        var high = Sample(px, w, h, sq, dx, dy, 5);
        // The four levels of each channel, as this grid draws them.
        int[][] levels =
        {
            new[] { dark.R, low.R, high.R, light.R },
            new[] { dark.G, low.G, high.G, light.G },
            new[] { dark.B, low.B, high.B, light.B },
        };
        int Level(int ch, int v)
        {
            int[] l = levels[ch];
            int best = 0;
            for (int k = 1; k < 4; k++)
                if (Math.Abs(v - l[k]) < Math.Abs(v - l[best])) best = k;
            return best;
        }
        int Cell(int i)
        {
            var (r, g, b) = Sample(px, w, h, sq, dx, dy, i);
            if (r < 0) return -1;
            // Each channel gives 0–3, so a cell is 0–63, e.g. (3,0,3) → 51.
            return Level(0, r) * 16 + Level(1, g) * 4 + Level(2, b);
        }
        int sumA = 0, sumB = 0;
        void Add(int v)
        {
            sumA = (sumA + v) % 255;
            sumB = (sumB + sumA) % 255;
        }

        foreach (int[] l in levels)
            if (l[0] + 20 >= l[1] || l[1] + 20 >= l[2] || l[2] + 20 >= l[3]) return null;
        for (int i = 0; i < Magic.Length; i++)
            if (Cell(i) != Magic[i].R * 16 + Magic[i].G * 4 + Magic[i].B) return null;

        int seq = Cell(8);
        // 756 bytes is 252 groups of four cells: 1008 of the 1010 cells after the header.
        int len = Cell(9) * 64 + Cell(10);
        // Eighteen bits hold the largest checksum, 254×256+254.
        int sum = Cell(11) * 4096 + Cell(12) * 64 + Cell(13);
        // seq < 0 also catches a header cell off the picture.
        if (seq < 0 || len <= 0 || len > 756) return null;

        var data = new byte[len];
        for (int at = 0, cell = Header; at < len; at += 3, cell += 4)
        {
            int c0 = Cell(cell), c1 = Cell(cell + 1), c2 = Cell(cell + 2), c3 = Cell(cell + 3);
            if (c0 < 0 || c1 < 0 || c2 < 0 || c3 < 0) return null;
            // Four 6-bit cells make 24 bits, three bytes: cells 1,0,0,0 give v = 262144, which is
            // bytes 4,0,0.
            int v = c0 * 262144 + c1 * 4096 + c2 * 64 + c3;
            data[at] = (byte)(v >> 16);
            // Bits left over in the last group when len is not a multiple of 3 are dropped.
            if (at + 1 < len) data[at + 1] = (byte)(v >> 8);
            if (at + 2 < len) data[at + 2] = (byte)v;
        }

        // Fletcher modulo 255 over seq, the two length bytes and the data, in that order, matching
        // how the sender must compute it.
        Add(seq);
        Add(len >> 8);
        Add(len & 255);
        foreach (byte b in data) Add(b);
        // sumB is the high byte and sumA the low.
        if (sum != sumB * 256 + sumA) return null;
        return (seq, data);
    }

    public void Dispose() { _timer.Dispose(); _small?.Dispose(); _big?.Dispose(); }

    /// The fixed cells at the start of the first row, as levels per channel.
    private static readonly (int R, int G, int B)[] Magic = [
        (3, 0, 3), (0, 3, 0), (0, 0, 0), (3, 3, 3),
        (1, 1, 1), (2, 2, 2), (3, 0, 3), (0, 3, 0)];
}
