using System;

namespace DSP.ShieldPlanner.Solver
{
    /// <summary>
    /// Small helpers for directions on the unit sphere.
    /// </summary>
    public static class SphereMath
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Angle in degrees between two directions. They need not be unit length; a zero
        /// vector counts as 180° away from everything.
        /// </summary>
        public static double AngleDeg(SVec3 a, SVec3 b)
        {
            double dot = (double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z;
            double la = Math.Sqrt((double)a.X * a.X + (double)a.Y * a.Y + (double)a.Z * a.Z);
            double lb = Math.Sqrt((double)b.X * b.X + (double)b.Y * b.Y + (double)b.Z * b.Z);
            double den = la * lb;
            if (!(den > 0.0)) return 180.0;
            double c = dot / den;
            // Rounding can push the cosine just past ±1, where Acos gives NaN.
            if (c > 1.0) c = 1.0; else if (c < -1.0) c = -1.0;
            return Math.Acos(c) * RadToDeg;
        }

        /// <summary>
        /// n unit directions on a Fibonacci (golden-angle) lattice: equal-area bands in z,
        /// each point turned by the golden angle from the last.
        /// </summary>
        public static SVec3[] FibSphere(int n)
        {
            if (n <= 0) return Array.Empty<SVec3>();
            var pts = new SVec3[n];
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < n; i++)
            {
                // Band centres, so no point sits exactly on a pole.
                double z = 1.0 - (2.0 * i + 1.0) / n;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                double phi = golden * i;
                pts[i] = new SVec3((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)z);
            }
            return pts;
        }

        /// <summary>
        /// Unit direction offsetDeg away from axis, turned bearingDeg around it. Bearing 0
        /// points towards +Z; for an axis near ±Z it points towards +X instead.
        /// </summary>
        public static SVec3 LatLonDir(double offsetDeg, double bearingDeg, SVec3 axis)
        {
            double ax = axis.X, ay = axis.Y, az = axis.Z;
            double len = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (!(len > 0.0)) { ax = 0.0; ay = 0.0; az = 1.0; }
            else { ax /= len; ay /= len; az /= len; }

            // Helper axis kept well away from the axis, so the frame never collapses.
            double hx = 0.0, hy = 0.0, hz = 1.0;
            if (Math.Abs(az) > 0.9) { hx = 1.0; hz = 0.0; }

            // e1 = helper projected onto the tangent plane; e2 = axis × e1.
            double hd = hx * ax + hy * ay + hz * az;
            double e1x = hx - hd * ax, e1y = hy - hd * ay, e1z = hz - hd * az;
            double l1 = Math.Sqrt(e1x * e1x + e1y * e1y + e1z * e1z);
            e1x /= l1; e1y /= l1; e1z /= l1;
            double e2x = ay * e1z - az * e1y;
            double e2y = az * e1x - ax * e1z;
            double e2z = ax * e1y - ay * e1x;

            double off = offsetDeg * DegToRad, brg = bearingDeg * DegToRad;
            double co = Math.Cos(off), so = Math.Sin(off);
            double cb = Math.Cos(brg), sb = Math.Sin(brg);
            double tx = cb * e1x + sb * e2x, ty = cb * e1y + sb * e2y, tz = cb * e1z + sb * e2z;
            return new SVec3((float)(co * ax + so * tx), (float)(co * ay + so * ty), (float)(co * az + so * tz));
        }
    }
}
