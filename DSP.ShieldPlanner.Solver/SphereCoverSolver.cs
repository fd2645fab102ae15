using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DSP.ShieldPlanner.Solver
{
    /// <summary>
    /// Angular set cover: pick candidate sites so every sample lies within α of a site.
    /// Seeds from a known good layout first, then greedy on the remaining samples.
    /// </summary>
    public static class SphereCoverSolver
    {
        private const int BucketResolution = 16;

        /// <summary>
        /// Candidate sites on a Fibonacci grid of about gridDeg spacing (one site per
        /// gridDeg² of sphere area), minus every site near a blocked site, a vein or a zone.
        /// </summary>
        public static SVec3[] BuildCandidates(double gridDeg, SVec3[] blocked, double blockInflateDeg,
            SVec3[] veinBlocked, double veinInflateDeg, BlockedZone[] darkFogZones, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            double g = gridDeg > 0.05 ? gridDeg : 0.05;
            double sphereDeg2 = 4.0 * Math.PI * (180.0 / Math.PI) * (180.0 / Math.PI);
            int n = (int)Math.Round(sphereDeg2 / (g * g));
            SVec3[] grid = SphereMath.FibSphere(Math.Max(1, n));

            var index = new SphereBucketIndex(grid, BucketResolution);
            var removed = new bool[grid.Length];
            MarkNear(index, blocked, blockInflateDeg, removed, ct);
            MarkNear(index, veinBlocked, veinInflateDeg, removed, ct);
            if (darkFogZones != null)
            {
                for (int i = 0; i < darkFogZones.Length; i++)
                {
                    if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
                    foreach (int c in index.Query(darkFogZones[i].Dir, darkFogZones[i].RadiusDeg)) removed[c] = true;
                }
            }

            var kept = new List<SVec3>(grid.Length);
            for (int i = 0; i < grid.Length; i++)
                if (!removed[i]) kept.Add(grid[i]);
            return kept.ToArray();
        }

        /// <summary>
        /// Seeds the named layout ("20": dodecahedron vertices, "7": poles plus five on the
        /// equator) on the nearest candidates, then greedily adds the candidate covering the
        /// most uncovered samples until none covers any.
        /// </summary>
        public static CoverResult Solve(SVec3[] cands, SVec3[] samples, double alphaDeg, string seed,
            double seedDeg, SVec3[] initialShields, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            cands = cands ?? Array.Empty<SVec3>();
            samples = samples ?? Array.Empty<SVec3>();
            initialShields = initialShields ?? Array.Empty<SVec3>();
            var result = new CoverResult();

            var sampleIndex = new SphereBucketIndex(samples, BucketResolution);
            var candIndex = new SphereBucketIndex(cands, BucketResolution);
            var covered = new bool[samples.Length];
            var taken = new bool[cands.Length];
            int coveredCount = 0;

            // Existing shields count towards coverage from the start.
            for (int i = 0; i < initialShields.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                coveredCount += Cover(sampleIndex, initialShields[i], alphaDeg, covered);
            }

            // Seeds: skip one next to an existing shield or with no candidate close enough.
            foreach (SVec3 s in SeedDirs(seed))
            {
                ct.ThrowIfCancellationRequested();
                bool nearExisting = false;
                for (int i = 0; i < initialShields.Length && !nearExisting; i++)
                    nearExisting = SphereMath.AngleDeg(s, initialShields[i]) <= seedDeg;
                int best = nearExisting ? -1 : Nearest(cands, candIndex.Query(s, seedDeg), s);
                if (best < 0) { result.DebugSkippedSeeds++; continue; }
                if (taken[best]) continue;
                taken[best] = true;
                result.Chosen.Add(best);
                result.ChosenDirs.Add(cands[best]);
                coveredCount += Cover(sampleIndex, cands[best], alphaDeg, covered);
            }

            // Gain of every candidate = uncovered samples within α, counted from the uncovered
            // samples' side, so seeds that already cover most of the sphere leave little work.
            var gain = new int[cands.Length];
            var fresh = new List<int>();
            for (int i = 0; i < samples.Length; i++)
                if (!covered[i]) fresh.Add(i);
            if (cands.Length > 0) AddGain(candIndex, samples, fresh, alphaDeg, gain, +1, ct);

            // Greedy: take the best candidate; the samples it newly covers are taken back off
            // the gains around them, so gains stay exact without per-candidate lists.
            while (coveredCount < samples.Length)
            {
                ct.ThrowIfCancellationRequested();
                int best = -1, bestGain = 0;
                for (int c = 0; c < gain.Length; c++)
                    if (gain[c] > bestGain && !taken[c]) { bestGain = gain[c]; best = c; }
                if (best < 0) break;

                taken[best] = true;
                result.Chosen.Add(best);
                result.ChosenDirs.Add(cands[best]);
                fresh.Clear();
                foreach (int s in sampleIndex.Query(cands[best], alphaDeg))
                    if (!covered[s]) { covered[s] = true; fresh.Add(s); }
                coveredCount += fresh.Count;
                AddGain(candIndex, samples, fresh, alphaDeg, gain, -1, ct);
            }

            result.Coverage = samples.Length == 0 ? 1.0 : (double)coveredCount / samples.Length;
            var holes = new List<SVec3>(samples.Length - coveredCount);
            for (int i = 0; i < samples.Length; i++)
                if (!covered[i]) holes.Add(samples[i]);
            result.DebugHoles = holes.ToArray();
            return result;
        }

        /// <summary>
        /// Share of FibSphere(n) directions within alphaDeg of some dir.
        /// </summary>
        public static double Verify(SVec3[] dirs, double alphaDeg, int n, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            SVec3[] pts = SphereMath.FibSphere(n);
            if (pts.Length == 0) return 1.0;
            var index = new SphereBucketIndex(pts, BucketResolution);
            var covered = new bool[pts.Length];
            int count = 0;
            if (dirs != null)
            {
                foreach (SVec3 d in dirs)
                {
                    ct.ThrowIfCancellationRequested();
                    count += Cover(index, d, alphaDeg, covered);
                }
            }
            return (double)count / pts.Length;
        }

        // Adds delta to the gain of every candidate within α of each listed sample. Large
        // lists run on all cores, each worker into its own array, merged at the end.
        private static void AddGain(SphereBucketIndex candIndex, SVec3[] samples, List<int> which,
            double alphaDeg, int[] gain, int delta, CancellationToken ct)
        {
            if (which.Count < 256)
            {
                foreach (int s in which)
                    foreach (int c in candIndex.Query(samples[s], alphaDeg)) gain[c] += delta;
                return;
            }
            var gate = new object();
            var po = new ParallelOptions { CancellationToken = ct };
            Parallel.For(0, which.Count, po, () => new int[gain.Length], (i, state, local) =>
            {
                foreach (int c in candIndex.Query(samples[which[i]], alphaDeg)) local[c] += delta;
                return local;
            }, local =>
            {
                lock (gate)
                {
                    for (int c = 0; c < gain.Length; c++) gain[c] += local[c];
                }
            });
        }

        // Marks the points within radius of dir covered; returns how many were new.
        private static int Cover(SphereBucketIndex index, SVec3 dir, double radiusDeg, bool[] covered)
        {
            int added = 0;
            foreach (int s in index.Query(dir, radiusDeg))
                if (!covered[s]) { covered[s] = true; added++; }
            return added;
        }

        private static void MarkNear(SphereBucketIndex index, SVec3[] dirs, double radiusDeg, bool[] removed,
            CancellationToken ct)
        {
            if (dirs == null) return;
            for (int i = 0; i < dirs.Length; i++)
            {
                if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
                foreach (int c in index.Query(dirs[i], radiusDeg)) removed[c] = true;
            }
        }

        // Closest of the listed candidates to dir (lowest index on ties), or -1.
        private static int Nearest(SVec3[] cands, List<int> near, SVec3 dir)
        {
            int best = -1;
            double bestAng = double.MaxValue;
            foreach (int c in near)
            {
                double a = SphereMath.AngleDeg(cands[c], dir);
                if (a < bestAng || (a == bestAng && c < best)) { bestAng = a; best = c; }
            }
            return best;
        }

        // Starting layouts in the solver frame (+Z pole).
        private static SVec3[] SeedDirs(string seed)
        {
            if (seed == "7")
            {
                var d = new SVec3[7];
                d[0] = new SVec3(0f, 0f, 1f);
                d[1] = new SVec3(0f, 0f, -1f);
                for (int i = 0; i < 5; i++)
                {
                    double lon = 2.0 * Math.PI * i / 5.0;
                    d[2 + i] = new SVec3((float)Math.Cos(lon), (float)Math.Sin(lon), 0f);
                }
                return d;
            }
            if (seed == "20")
            {
                // Dodecahedron: the cube corners (±1,±1,±1) plus cyclic (0, ±1/φ, ±φ).
                float phi = (float)((1.0 + Math.Sqrt(5.0)) / 2.0), ip = 1f / phi;
                var d = new List<SVec3>(20);
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2) d.Add(new SVec3(sx, sy, sz));
                        d.Add(new SVec3(0f, sx * ip, sy * phi));
                        d.Add(new SVec3(sx * ip, sy * phi, 0f));
                        d.Add(new SVec3(sx * phi, 0f, sy * ip));
                    }
                for (int i = 0; i < d.Count; i++) d[i] = SVec3.Normalize(d[i]);
                return d.ToArray();
            }
            return Array.Empty<SVec3>();
        }
    }
}
