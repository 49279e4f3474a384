// Stand-in for the desktop application's math library, Quaratia.MathLib (not in this repository).
// LoopNode is a plain stand-in for its boolean operations on outlines (lists of closed bezier
// loops): union, difference and exclusion put the loops of both outlines together, so that an
// even-odd fill shows the result where the outlines nest or do not touch; intersection clips the
// corners of each loop against each (convex) loop of the other outline, dropping curve handles.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Platform.Drawing;

namespace Quaratia.MathLib
{
    public static partial class MathAdditions
    {
        public static double ToDegrees(double radians) => radians * 180 / Math.PI;
    }

    public static partial class LoopNode
    {
        public static List<List<AxBezierPoint>> Union2(List<List<AxBezierPoint>> a, List<List<AxBezierPoint>> b) => a.Concat(b).ToList();

        public static List<List<AxBezierPoint>> Difference(List<List<AxBezierPoint>> a, List<List<AxBezierPoint>> b) => a.Concat(b).ToList();

        public static List<List<AxBezierPoint>> Exclusion(List<List<AxBezierPoint>> a, List<List<AxBezierPoint>> b) => a.Concat(b).ToList();

        public static List<List<AxBezierPoint>> Intersection(List<List<AxBezierPoint>> a, List<List<AxBezierPoint>> b)
        {
            var result = new List<List<AxBezierPoint>>();
            foreach (var subject in a)
            {
                foreach (var clip in b)
                {
                    var points = Clip(subject.Select(p => p.PathPoint).ToList(), clip.Select(p => p.PathPoint).ToList());
                    if (points.Count > 2)
                        result.Add(points.Select(p => new AxBezierPoint(p, true)).ToList());
                }
            }
            return result;
        }

        private static List<Point> Clip(List<Point> subject, List<Point> clip)
        {
            // Keeps the clip loop's orientation so that "inside" is the same side for every edge.
            double orientation = Math.Sign(Area(clip));
            var output = subject;
            for (int i = 0; i < clip.Count && output.Count > 0; i++)
            {
                Point edgeStart = clip[i], edgeEnd = clip[(i + 1) % clip.Count];
                Func<Point, double> side = p => orientation * Cross(edgeEnd - edgeStart, p - edgeStart);
                var input = output;
                output = new List<Point>();
                for (int j = 0; j < input.Count; j++)
                {
                    Point current = input[j], previous = input[(j + input.Count - 1) % input.Count];
                    double sc = side(current), sp = side(previous);
                    if (sc >= 0)
                    {
                        if (sp < 0)
                            output.Add(previous + (current - previous) * (sp / (sp - sc)));
                        output.Add(current);
                    }
                    else if (sp >= 0)
                        output.Add(previous + (current - previous) * (sp / (sp - sc)));
                }
            }
            return output;
        }

        private static double Cross(Point u, Point v) => u.X * v.Y - u.Y * v.X;

        private static double Area(List<Point> loop)
            => loop.Select((p, i) => Cross(p, loop[(i + 1) % loop.Count])).Sum() / 2;
    }
}
