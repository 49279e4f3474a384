// Stand-in for the desktop application's SVG path reading (not in this repository): reads the
// move, line, horizontal, vertical, cubic and close commands of SVG path data (absolute and
// relative) into loops of bezier points in the path's own coordinates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Quaratia.Platform.Drawing
{
    public partial class PathSvg
    {
        public PathSvg(double opacity, Fill fill, Fill stroke, string transform, FillRuleSvg fillRule)
        {
        }

        public List<List<AxBezierPoint>> BezierShape { get; } = new List<List<AxBezierPoint>>();

        /// <summary>No transform is kept, so path coordinates are already user-space coordinates.</summary>
        public void ToUserSpaceShape()
        {
        }

        /// <summary>The loops are read as bezier points already.</summary>
        public void ToBezierShape(bool dropEmptyLoops)
        {
            if (dropEmptyLoops)
                BezierShape.RemoveAll(loop => loop.Count == 0);
        }
    }

    public static partial class SvgReader
    {
        public static void ReadPath(PathSvg path, string data)
        {
            List<AxBezierPoint> loop = null;
            Point current = Point.EMPTY, start = Point.EMPTY;
            foreach (Match command in Regex.Matches(data ?? "", @"([MmLlHhVvCcZz])([^MmLlHhVvCcZz]*)"))
            {
                char c = command.Groups[1].Value[0];
                bool relative = char.IsLower(c);
                var n = new List<double>();
                foreach (Match number in Regex.Matches(command.Groups[2].Value, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?"))
                    n.Add(double.Parse(number.Value, CultureInfo.InvariantCulture));
                Func<int, Point> at = i => new Point(n[i], n[i + 1]) + (relative ? current : Point.EMPTY);
                switch (char.ToUpperInvariant(c))
                {
                    case 'M':
                        current = start = at(0);
                        loop = new List<AxBezierPoint> { new AxBezierPoint(current, false) };
                        path.BezierShape.Add(loop);
                        // Further coordinate pairs after a move are lines.
                        for (int i = 2; i + 1 < n.Count; i += 2)
                            LineTo(loop, current = at(i));
                        break;
                    case 'L':
                        for (int i = 0; i + 1 < n.Count; i += 2)
                            LineTo(loop, current = at(i));
                        break;
                    case 'H':
                        foreach (double x in n)
                            LineTo(loop, current = new Point(relative ? current.X + x : x, current.Y));
                        break;
                    case 'V':
                        foreach (double y in n)
                            LineTo(loop, current = new Point(current.X, relative ? current.Y + y : y));
                        break;
                    case 'C':
                        for (int i = 0; i + 5 < n.Count; i += 6)
                        {
                            Point c1 = at(i), c2 = at(i + 2), to = at(i + 4);
                            var last = loop[loop.Count - 1];
                            loop[loop.Count - 1] = new AxBezierPoint(last.PathPoint, last.LowerHandle, c1, true);
                            loop.Add(new AxBezierPoint(to, c2, Point.INVALID, false));
                            current = to;
                        }
                        break;
                    case 'Z':
                        // The closing segment runs from the last point back to the first.
                        var end = loop[loop.Count - 1];
                        if (loop.Count > 1 && end.PathPoint == start && end.HigherHandle.IsInvalid)
                        {
                            loop.RemoveAt(loop.Count - 1);
                            var first = loop[0];
                            loop[0] = new AxBezierPoint(first.PathPoint, end.LowerHandle, first.HigherHandle, true);
                            end = loop[loop.Count - 1];
                        }
                        loop[loop.Count - 1] = new AxBezierPoint(end.PathPoint, end.LowerHandle, end.HigherHandle, true);
                        current = start;
                        break;
                }
            }
        }

        private static void LineTo(List<AxBezierPoint> loop, Point to)
        {
            var last = loop[loop.Count - 1];
            loop[loop.Count - 1] = new AxBezierPoint(last.PathPoint, last.LowerHandle, last.HigherHandle, true);
            loop.Add(new AxBezierPoint(to, false));
        }
    }
}
