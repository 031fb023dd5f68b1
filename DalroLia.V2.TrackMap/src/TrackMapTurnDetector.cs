/*
 * Finds corner apexes on a closed loop of points and returns their indices in ascending order.
 * Each index is scored by the turning angle between the chord arriving from `window` points back
 * and the chord leaving to `window` points ahead; all index arithmetic wraps around the loop. With
 * a positive expected count, the highest-scoring indices are taken greedily, subject to a minimum
 * circular spacing. Without one, only local maxima above a fixed angle threshold are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DalroLia.V2.TrackMap
{
    public static class TrackMapTurnDetector
    {
        public static IList<int> Detect(IList<PointF> points, int expectedCount)
        {
            var result = new List<int>();
            // Fewer than 12 points yields an empty list.
            if (points == null || points.Count < 12) return result;
            int count = points.Count;
            // The window grows with the point count, e.g. 600 points gives a window of 5, and it
            // never drops below 2.
            int window = Math.Max(2, count / 120);
            var scored = new List<KeyValuePair<int, double>>(count);
            for (int i = 0; i < count; i++)
            {
                // The double-width angle, scaled by .82, lets a bend spread over more points
                // outscore its narrower reading.
                double heading = Math.Max(HeadingChange(points, i, window), HeadingChange(points, i, window * 2) * .82);
                scored.Add(new KeyValuePair<int, double>(i, heading));
            }
            if (expectedCount <= 0) return DetectGeneric(scored, count);
            // Allow very tight chicanes while still suppressing shoulders around the same apex.
            int spacing = Math.Max(2, (int)Math.Floor(count / (Math.Max(1, expectedCount) * 2.4)));
            var selected = new List<int>();
            foreach (var candidate in scored.OrderByDescending(item => item.Value))
            {
                if (selected.All(existing => CircularDistance(existing, candidate.Key, count) >= spacing)) selected.Add(candidate.Key);
                if (selected.Count == expectedCount) break;
            }
            // If spacing blocked enough picks, the list is topped up by scanning from index 0 with
            // half the spacing (at least 1), ignoring scores.
            if (selected.Count < expectedCount)
                for (int index = 0; index < count && selected.Count < expectedCount; index++)
                    if (selected.All(existing => CircularDistance(existing, index, count) >= Math.Max(1, spacing / 2))) selected.Add(index);
            selected.Sort();
            return selected;
        }

        private static IList<int> DetectGeneric(IList<KeyValuePair<int, double>> scored, int count)
        {
            var result = new List<int>();
            int spacing = Math.Max(3, count / 55);
            // 0.20 rad is about 11.5 degrees; weaker bends are never candidates.
            foreach (var candidate in scored.Where(item => item.Value >= .20).OrderByDescending(item => item.Value))
            {
                int before = (candidate.Key - 1 + count) % count;
                int after = (candidate.Key + 1) % count;
                // Only local peaks survive; a tie with a neighbour still counts as a peak.
                if (candidate.Value < scored[before].Value || candidate.Value < scored[after].Value) continue;
                if (result.All(existing => CircularDistance(existing, candidate.Key, count) >= spacing)) result.Add(candidate.Key);
                // At most 40 apexes are returned.
                if (result.Count >= 40) break;
            }
            result.Sort();
            return result;
        }

        private static double HeadingChange(IList<PointF> points, int center, int window)
        {
            int count = points.Count;
            var previous = points[(center - window + count) % count];
            var current = points[center];
            var next = points[(center + window) % count];
            double ax = current.X - previous.X, ay = current.Y - previous.Y;
            double bx = next.X - current.X, by = next.Y - current.Y;
            double al = Math.Sqrt(ax * ax + ay * ay), bl = Math.Sqrt(bx * bx + by * by);
            // Coincident or near-duplicate points make a chord too short to define a direction, so
            // they score 0.
            if (al < .001 || bl < .001) return 0;
            double cosine = (ax * bx + ay * by) / (al * bl);
            // Rounding can push the cosine slightly outside [-1, 1], where Acos returns NaN; the
            // result is in radians from 0 to pi.
            cosine = cosine < -1 ? -1 : cosine > 1 ? 1 : cosine;
            return Math.Acos(cosine);
        }

        private static int CircularDistance(int a, int b, int count)
        {
            int direct = Math.Abs(a - b);
            // Example: with 100 points, indices 2 and 97 are 5 apart, not 95.
            return Math.Min(direct, count - direct);
        }
    }
}
