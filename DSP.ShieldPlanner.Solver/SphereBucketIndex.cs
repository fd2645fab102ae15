using System;
using System.Collections.Generic;

namespace DSP.ShieldPlanner.Solver
{
    /// <summary>
    /// Buckets unit directions on a cube map with resolution × resolution cells per face.
    /// Each bucket keeps a centre and the angular radius of its points, so a cap query
    /// skips whole buckets and tests only the points of buckets the cap can reach.
    /// </summary>
    public sealed class SphereBucketIndex
    {
        private struct Bucket
        {
            public double X, Y, Z;          // centre (unit)
            public double Rad, Cos, Sin;    // angular radius of its points, padded
            public int Start, End;          // range in _pts
        }

        private struct Point
        {
            public double X, Y, Z;
            public int Index;
        }

        // Non-empty buckets only, and the points sorted by bucket.
        private readonly Bucket[] _buckets;
        private readonly Point[] _pts;

        public SphereBucketIndex(SVec3[] points, int resolution)
        {
            int res = Math.Max(1, resolution);
            int cells = 6 * res * res;
            int n = points?.Length ?? 0;

            // Bucket of every usable point; zero or NaN vectors are left out (-1).
            var cellOf = new int[n];
            var counts = new int[cells + 1];
            for (int i = 0; i < n; i++)
            {
                cellOf[i] = CellOf(points[i], res);
                if (cellOf[i] >= 0) counts[cellOf[i] + 1]++;
            }
            for (int c = 0; c < cells; c++) counts[c + 1] += counts[c];

            _pts = new Point[counts[cells]];
            var fill = (int[])counts.Clone();
            for (int i = 0; i < n; i++)
            {
                int c = cellOf[i];
                if (c < 0) continue;
                SVec3 p = points[i];
                double l = Math.Sqrt((double)p.X * p.X + (double)p.Y * p.Y + (double)p.Z * p.Z);
                _pts[fill[c]++] = new Point { X = p.X / l, Y = p.Y / l, Z = p.Z / l, Index = i };
            }

            var buckets = new List<Bucket>();
            for (int c = 0; c < cells; c++)
            {
                int s = counts[c], e = counts[c + 1];
                if (e <= s) continue;
                // Centre = normalised mean; radius = farthest point from it, padded a little.
                double mx = 0, my = 0, mz = 0;
                for (int k = s; k < e; k++) { mx += _pts[k].X; my += _pts[k].Y; mz += _pts[k].Z; }
                double ml = Math.Sqrt(mx * mx + my * my + mz * mz);
                if (ml > 0) { mx /= ml; my /= ml; mz /= ml; } else { mx = _pts[s].X; my = _pts[s].Y; mz = _pts[s].Z; }
                double minDot = 1.0;
                for (int k = s; k < e; k++)
                    minDot = Math.Min(minDot, mx * _pts[k].X + my * _pts[k].Y + mz * _pts[k].Z);
                double rb = Math.Acos(Math.Max(-1.0, Math.Min(1.0, minDot))) + 1e-6;
                buckets.Add(new Bucket { X = mx, Y = my, Z = mz, Rad = rb, Cos = Math.Cos(rb), Sin = Math.Sin(rb), Start = s, End = e });
            }
            _buckets = buckets.ToArray();
        }

        /// <summary>
        /// Indices of the points within radiusDeg of dir (inclusive), grouped by bucket.
        /// Any radius from 0 to 180° works; 180° or more returns every point.
        /// </summary>
        public List<int> Query(SVec3 dir, double radiusDeg)
        {
            var result = new List<int>();
            if (!(radiusDeg >= 0.0)) return result;
            double dl = Math.Sqrt((double)dir.X * dir.X + (double)dir.Y * dir.Y + (double)dir.Z * dir.Z);
            if (!(dl > 0.0)) return result;
            double dx = dir.X / dl, dy = dir.Y / dl, dz = dir.Z / dl;

            double r = Math.Min(radiusDeg, 180.0) * Math.PI / 180.0;
            double cosR = Math.Cos(r), sinR = Math.Sin(r);
            // Room for the cap's share of the points, so the list rarely regrows.
            result.Capacity = (int)(_pts.Length * (1.0 - cosR) * 0.6) + 16;
            Bucket[] buckets = _buckets;
            Point[] pts = _pts;
            for (int b = 0; b < buckets.Length; b++)
            {
                ref Bucket bk = ref buckets[b];
                double d = dx * bk.X + dy * bk.Y + dz * bk.Z;
                // The cap reaches the bucket iff angle(dir, centre) <= r + rb, i.e. the dot is
                // at least cos(r + rb) = cosR·cosRb − sinR·sinRb (always true past 180°).
                if (r + bk.Rad < Math.PI && d < cosR * bk.Cos - sinR * bk.Sin - 1e-9) continue;
                // Whole bucket inside the cap: angle(dir, centre) <= r − rb, with margin to spare.
                if (radiusDeg >= 180.0 || (r > bk.Rad && d > cosR * bk.Cos + sinR * bk.Sin + 1e-9))
                {
                    for (int k = bk.Start; k < bk.End; k++) result.Add(pts[k].Index);
                    continue;
                }
                for (int k = bk.Start; k < bk.End; k++)
                {
                    ref Point p = ref pts[k];
                    if (dx * p.X + dy * p.Y + dz * p.Z >= cosR) result.Add(p.Index);
                }
            }
            return result;
        }

        // Cube-map cell of a direction: face by the largest axis, then a res × res grid on it.
        private static int CellOf(SVec3 p, int res)
        {
            double x = p.X, y = p.Y, z = p.Z;
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            double m = Math.Max(ax, Math.Max(ay, az));
            if (!(m > 0.0) || double.IsInfinity(m)) return -1;
            int face;
            double u, v;
            if (ax >= ay && ax >= az) { face = x > 0 ? 0 : 1; u = y / ax; v = z / ax; }
            else if (ay >= az) { face = y > 0 ? 2 : 3; u = x / ay; v = z / ay; }
            else { face = z > 0 ? 4 : 5; u = x / az; v = y / az; }
            int iu = Math.Min(res - 1, Math.Max(0, (int)((u + 1.0) * 0.5 * res)));
            int iv = Math.Min(res - 1, Math.Max(0, (int)((v + 1.0) * 0.5 * res)));
            return (face * res + iu) * res + iv;
        }
    }
}
