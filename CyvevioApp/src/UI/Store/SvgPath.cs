/*
 * Turns an SVG path-data string into a WinUI PathGeometry. Tokenize first splits the string into
 * command letters and numbers. Parse then walks those tokens with a shared ParseState cursor: Num
 * reads numbers, Pt resolves relative coordinates against the current point, and Fig supplies the
 * open figure that segments are appended to. A number token with no command in front repeats the
 * previous command, and a missing number reads as 0 instead of failing.
 */
namespace Cyvevio.App.UI.Store;

using Microsoft.UI.Xaml.Media;

using Windows.Foundation;

using static System.Globalization.CultureInfo;
using static System.Globalization.NumberStyles;
using static System.Math;
using static System.StringComparison;

///<summary>
/// Minimal SVG path data parser -> Microsoft.UI.Xaml.Media.PathGeometry
/// -- enough for clean-iconset style path icons (M/L/H/V/C/S/Q/A/Z,
/// absolute + relative, implicit command repetition). WinUI 3 has no
/// built-in SVG-path -> geometry parser. Arcs are
/// translated into a single ArcSegment (enough for clean icon slabs).
///</summary>
internal static partial class SvgPath
{
    public static PathGeometry Parse(string d)
    {
        // ParseState holds the token cursor, current point, open figure and result together, so
        // the static local helpers can share and advance them by ref.
        ParseState state = default;
        state.geo = new();
        state.fig = null;
        state.tokens = Tokenize(d);
        state.i = 0;
        char cmd = 'M';
        state.cur = new();
        Point subStart = new();
        // lastControl is the second control point of the previous C or S, and haveControl says
        // whether it may be reflected. Every other command clears haveControl.
        Point lastControl = default;
        bool haveControl = false;

        while (state.i < state.tokens.Count)
        {
            // Only a command token is consumed here. When the token is a number, cmd keeps its
            // last value, so "L1 2 3 4" gives two line segments.
            if (state.tokens[state.i].Cmd is char c) { cmd = c; state.i++; }
            // Lowercase commands are relative. Pt offsets them from state.cur, which each case
            // updates only after reading all of its points, so every point of one segment uses the
            // same origin.
            CommandState cs = new() { rel = char.IsLower(cmd) };
            char up = char.ToUpperInvariant(cmd);

            switch (up)
            {
                case 'M': // moveto: further pairs are implicit linetos
                    state.cur = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    subStart = state.cur;
                    state.fig = new PathFigure { StartPoint = state.cur, IsClosed = false, IsFilled = true };
                    state.geo.Figures.Add(state.fig);
                    // Switching cmd to L/l sends any extra coordinate pairs after a moveto through
                    // the lineto case on later passes.
                    cmd = cs.rel ? 'l' : 'L';
                    haveControl = false;
                    break;

                case 'L':
                    state.cur = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Fig(ref state).Segments.Add(new LineSegment { Point = state.cur });
                    haveControl = false;
                    break;

                case 'H':
                {
                    double x = Num(ref state);
                    state.cur = new Point(cs.rel ? state.cur.X + x : x, state.cur.Y);
                    Fig(ref state).Segments.Add(new LineSegment { Point = state.cur });
                    haveControl = false;
                    break;
                }

                case 'V':
                {
                    double y = Num(ref state);
                    state.cur = new Point(state.cur.X, cs.rel ? state.cur.Y + y : y);
                    Fig(ref state).Segments.Add(new LineSegment { Point = state.cur });
                    haveControl = false;
                    break;
                }

                case 'C':
                {
                    // All three points are read relative to the segment's start point, as SVG
                    // requires, because state.cur is updated only on the following line.
                    Point p1 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Point p2 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Point p3 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Fig(ref state).Segments.Add(new BezierSegment { Point1 = p1, Point2 = p2, Point3 = p3 });
                    state.cur = p3; lastControl = p2; haveControl = true;
                    break;
                }

                case 'S':
                {
                    Point p2 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Point p3 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    // The first control point mirrors the last one through the current point: cur
                    // (10,10) with lastControl (8,6) gives (12,14). Without a preceding C or S it
                    // collapses onto cur.
                    Point p1 = haveControl ? new Point(2 * state.cur.X - lastControl.X, 2 * state.cur.Y - lastControl.Y) : state.cur;
                    Fig(ref state).Segments.Add(new BezierSegment { Point1 = p1, Point2 = p2, Point3 = p3 });
                    state.cur = p3; lastControl = p2; haveControl = true;
                    break;
                }

                case 'Q':
                {
                    Point p1 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Point p2 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Fig(ref state).Segments.Add(new QuadraticBezierSegment { Point1 = p1, Point2 = p2 });
                    // A quadratic control point is not kept, so an S straight after a Q starts its
                    // curve from the current point.
                    state.cur = p2; haveControl = false;
                    break;
                }

                case 'A':
                {
                    double rx = Num(ref state), ry = Num(ref state), rot = Num(ref state);
                    // Any nonzero flag value counts as set. Sweep 1 maps to Clockwise and 0 to
                    // Counterclockwise.
                    bool big = Num(ref state) != 0, sweep = Num(ref state) != 0;
                    Point p3 = Pt(Num(ref state), Num(ref state), ref state, ref cs);
                    Fig(ref state).Segments.Add(new ArcSegment
                    {
                        Point = p3,
                        Size = new Size(Abs(rx), Abs(ry)),
                        RotationAngle = rot,
                        IsLargeArc = big,
                        SweepDirection = sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    });
                    state.cur = p3; haveControl = false;
                    break;
                }

                case 'Z':
                    if (state.fig is not null)
                        state.fig.IsClosed = true;
                    // Dropping the figure makes the next drawing command open a new one through
                    // Fig, starting at subStart, the point that closepath returns to.
                    state.fig = null;
                    state.cur = subStart;
                    haveControl = false;
                    AtNumber(ref state);
                    break;

                default:
                    state.i++; // unknown command: skip one token
                    break;
            }
        }

        return state.geo;

        // -- tokenizer ---------------------------------------------------
        // Icons are clean hand-authored paths: tokens are just command
        // letters and numbers separated by spaces/commas, per the SVG
        // path grammar. A tiny scanner suffices (no regex, no deps);
        // numbers are collected char by char and parsed invariantly.
        static List<Token> Tokenize(string d)
        {
            // argIndex counts the numbers emitted since the last command letter, so the arc-flag
            // rule can find positions 3 and 4 of each 7-number arc group.
            List<Token> output = [];
            string buf = "";
            int argIndex = 0;

            void Flush()
            {
                // A buffer that does not parse, such as an empty one after two separators, is
                // dropped without adding a token.
                if (double.TryParse(buf, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n))
                {
                    output.Add(new Token(default, n));
                    argIndex++;
                }
                buf = "";
            }

            char cmd = 'M';
            for (int i = 0; i < d.Length; i++)
            {
                char ch = d[i];

                // Any letter other than 'e' is a command, so 'e' can stay inside a number as its
                // exponent.
                if (char.IsLetter(ch) && ch != 'e') // scientific exponents are lowercase e
                {
                    Flush();
                    output.Add(new Token(ch, null));
                    cmd = ch;
                    argIndex = 0;
                    continue;
                }

                if (ch == ' ' || ch == ',')
                {
                    Flush();
                    continue;
                }

                // a '-' mid-buffer (not an exponent sign) starts
                // a new number:  "10-20" -> [10,-20]
                if (ch == '-' && buf.Length > 0 &&
                    buf[^1] != 'e')
                {
                    Flush();
                    buf = ch.ToString();
                    continue;
                }

                // second '.' starts a new number:  "0.5.6" -> [0.5, .6]
                if (ch == '.' && buf.Contains('.'))
                {
                    Flush();
                    buf = ".";
                    continue;
                }

                // large-arc/sweep flags are 0/1 and may be packed adjacent
                // (e.g. "a5 5 0 0110 10") -- a flag is a single digit and
                // never runs on into the next number:
                if (char.ToUpperInvariant(cmd) == 'A' && buf.Length == 0 &&
                    (argIndex % 7 == 3 || argIndex % 7 == 4) &&
                    (ch == '0' || ch == '1'))
                {
                    buf = ch.ToString();
                    Flush();
                    continue;
                }

                buf += ch;
            }
            Flush();

            return output;
        }

        // -- path building ---------------------------------------------
        static double Num(ref ParseState s)
        {
            // A command token or the end of the list yields 0 and leaves the cursor where it is.
            // Otherwise the tuple advances i and returns n, so "L20" at the end of the data gives
            // the point (20,0).
            return s.i < s.tokens.Count && s.tokens[s.i].Num is double n ? (s.i++, n).n : 0;
        }

        static PathFigure Fig(ref ParseState s)
        {
            // A figure is created on demand, at the current point, when a drawing command arrives
            // with none open, for example at the start of the data or after Z.
            if (s.fig is null)
            {
                s.fig = new PathFigure { StartPoint = s.cur, IsClosed = false, IsFilled = true };
                s.geo.Figures.Add(s.fig);
            }
            return s.fig;
        }

        static Point Pt(double x, double y, ref ParseState s, ref CommandState cs)
        {
            return cs.rel ? new Point(s.cur.X + x, s.cur.Y + y) : new Point(x, y);
        }
    }

    /// <summary>
    /// Exactly one field is set on each token: Cmd for a command letter, Num for a number.
    /// </summary>
    readonly record struct Token(char? Cmd, double? Num);

    struct ParseState { public int i; public List<Token> tokens; public PathFigure? fig; public Point cur; public PathGeometry geo; }
    struct CommandState { public bool rel; }
}
