/*
 * Simulates shield coverage over a planet mesh. Each tower direction becomes a generator point
 * just above the surface. EvalPoint blends all generators into one smoothed value, and
 * EvaluateVertex samples that value at a vertex and four tangent neighbours to score fill and
 * defence from 0 to 1000. Evaluate sums these scores over the mesh into a SimReport.
 * RefineAndPrune calls it repeatedly to greedily add candidate towers near the worst vertex and
 * then drop added towers whose removal keeps the sums. FindRedundantTowers leaves out each tower
 * in turn and records the ratio drop. Initial directions are never added to or pruned; only the
 * chosen list changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("DSP.ShieldPlanner.Solver.Test")]

namespace DSP.ShieldPlanner.Solver
{
    /// <summary>
    /// Result of the C# reimplementation of ATFieldSOStaticBase.SimulateShieldIntegrity:
    /// per-vertex fill and defence values summed over the mesh, plus the worst and
    /// deficient vertices.
    /// </summary>
    public sealed class SimReport
    {
        /// <summary>
        /// FillSum divided by MaxSum; stays 0 when the mesh is empty or there are no towers.
        /// </summary>
        public double FillRatio;
        public double DefenceRatio;
        /// <summary>
        /// Sum of the per-vertex integer fill scores, each between 0 and 1000.
        /// </summary>
        public long FillSum;
        public long DefSum;
        /// <summary>
        /// Vertex count times 1000, the sum reached when every vertex scores a full 1000.
        /// </summary>
        public long MaxSum;
        /// <summary>
        /// Stays -1 unless some vertex scores strictly below 1, so a fully filled mesh reports no
        /// worst vertex.
        /// </summary>
        public int WorstFillIdx = -1;
        public float WorstFillVal = 1f;
        public int WorstDefIdx = -1;
        public float WorstDefVal = 1f;
        /// <summary>
        /// Indices of vertices whose integer score is below 1000, in ascending order.
        /// </summary>
        public List<int> DeficientFillIndices = new List<int>();
        public List<int> DeficientDefIndices = new List<int>();
    }

    /// <summary>
    /// Dirs holds only the refined non-initial directions, normalised; FinalReport is evaluated
    /// over the initial directions plus Dirs.
    /// </summary>
    public sealed class RefineResult
    {
        public List<SVec3> Dirs = new List<SVec3>();
        public SimReport FinalReport = new SimReport();
        public int AddedCount;
        public int PrunedCount;
    }

    /// <summary>
    /// Per-tower ratio drops indexed like the input directions, each clamped at zero.
    /// </summary>
    public sealed class RedundancyReport
    {
        public double[] FillDrops = Array.Empty<double>();
        public double[] DefDrops = Array.Empty<double>();
        public List<int> RedundantIndices = new List<int>();
    }

    public static class ATFieldSim
    {
        /// <summary>
        /// These three values enter the shaping: FieldAltitude scales the centre field into the
        /// defence height, TowerOffset lifts generators above planetRadius, and TangentStep is the
        /// distance of the four side samples.
        /// </summary>
        private const float FieldAltitude = 60.8f;
        private const float TowerOffset = 0.2f;
        private const float TangentStep = 12.5f;

        // ------------------------------------------------------------------
        // The real per-point field evaluation (ATFieldSOStaticBase.GenPointField)
        // ------------------------------------------------------------------
        public static float EvalPoint(float px, float py, float pz, SVec3[] genPositions, float invHalfR, float k)
        {
            // GenPointField: cascaded mix of the n giants in order (order-sensitive).
            float acc = 0f;
            // For each generator, t is its distance divided by half the planet radius. The falloff
            // mix2 works out to 1 − 2t² + t³ on [0,1] and to 1 − t beyond that, so t = 0 gives 1,
            // t = 0.5 gives 0.625, t = 1 gives 0 and t = 2 gives −1.
            for (int j = 0; j < genPositions.Length; j++)
            {
                SVec3 gen = genPositions[j];
                float dx = px - gen.X, dy = py - gen.Y, dz = pz - gen.Z;
                float t = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) * invHalfR;   // dist01 = Length × invHalfRadius
                float clampedT = t < 0f ? 0f : (t > 1f ? 1f : t);
                float mix2a = 1f - t * t;
                float mix2b = 1f - t;
                float mix2 = mix2a + clampedT * (mix2b - mix2a);                  // lerp
                // This is a smooth blend of the running value and this generator's falloff, with k
                // as the blend width. When mix2 exceeds acc by 2k or more, mix3 is 0 and acc
                // becomes mix2. Equal inputs give mix3 = 0.5 and add k/4. k must be nonzero; the
                // callers here replace k ≤ 0.01 with 2.1.
                float mix3 = 0.5f - 0.5f * (mix2 - acc) / k;
                if (mix3 < 0f) mix3 = 0f; else if (mix3 > 1f) mix3 = 1f;
                acc = mix2 + mix3 * (acc - mix2) + k * mix3 * (1f - mix3);          // outer MIX as float add
            }
            // With no generators acc stays 0 and the result is 0. For example, acc = 0.5 is
            // clamped, smoothstepped to 0.5 and cubed to 0.125.
            float t4 = acc < 0f ? 0f : (acc > 1f ? 1f : acc);
            t4 = t4 * t4 * (3f - 2f * t4);          // smoothstep
            return t4 * t4 * t4;                     // cubed
        }

        /// <summary>
        /// n is taken as a unit direction because it is scaled by planetRadius to the sampled
        /// surface point. The integer outputs are the float outputs times 1000, rounded half up.
        /// </summary>
        public static void EvaluateVertex(SVec3 n, SVec3[] genPositions, float planetRadius,
            float invHalfR, float k, out int fillInt, out int defInt, out float fillF0, out float defF)
        {
            float e1x, e1y, e1z;
            // e1 and e2 form a tangent basis perpendicular to n. Away from the poles e1 is
            // horizontal (y = 0). When |Y| is near 1 the horizontal length nears zero, so a z = 0
            // alternative is used instead.
            if (Math.Abs(n.Y) < 0.999999f)
            {
                // up = (0,1,0); e1 = normalize(up × n)
                float len = (float)Math.Sqrt(n.Z * n.Z + n.X * n.X);
                // The guard avoids a division by zero. A length of 1e-8 or less leaves il at 1 and
                // e1 near zero instead of infinite.
                float il = len > 1e-8f ? 1f / len : 1f;
                e1x = -n.Z * il; e1y = 0f; e1z = n.X * il;
            }
            else
            {
                // Fallback branch near the poles
                float len = (float)Math.Sqrt(n.Y * n.Y + n.X * n.X);
                float il = len > 1e-8f ? 1f / len : 1f;
                e1x = n.Y * il; e1y = -n.X * il; e1z = 0f;
            }
            // e2 = normalize(n × e1)
            float e2x = n.Y * e1z - n.Z * e1y;
            float e2y = n.Z * e1x - n.X * e1z;
            float e2z = n.X * e1y - n.Y * e1x;
            float el2 = (float)Math.Sqrt(e2x * e2x + e2y * e2y + e2z * e2z);
            if (el2 > 1e-8f) { float il2 = 1f / el2; e2x *= il2; e2y *= il2; e2z *= il2; }

            // The surface point sits at planetRadius, while generators sit TowerOffset higher, so
            // even a vertex directly under a tower has t slightly above 0.
            float px = n.X * planetRadius;
            float py = n.Y * planetRadius;
            float pz = n.Z * planetRadius;

            float vCenter = EvalPoint(px, py, pz, genPositions, invHalfR, k);
            // The four side samples lie TangentStep units along −e1, +e1, −e2 and +e2 from the
            // surface point.
            float vR = EvalPoint(px - TangentStep * e1x, py - TangentStep * e1y, pz - TangentStep * e1z, genPositions, invHalfR, k);
            float vL = EvalPoint(px + TangentStep * e1x, py + TangentStep * e1y, pz + TangentStep * e1z, genPositions, invHalfR, k);
            float vU = EvalPoint(px - TangentStep * e2x, py - TangentStep * e2y, pz - TangentStep * e2z, genPositions, invHalfR, k);
            float vD = EvalPoint(px + TangentStep * e2x, py + TangentStep * e2y, pz + TangentStep * e2z, genPositions, invHalfR, k);

            // Centre weighted 50%, each of the four tangent samples 12.5%.
            float sumF3 = 0.5f * vCenter + 0.125f * (vR + vL + vU + vD);

            // The slight stretch lets near-full sums reach 1: sumF3 = 1 gives 1.0025, clamped to
            // 1. A vertex scores 1000 once fillF0 ≥ 0.9995, for example at sumF3 = 0.9975, which
            // gives 0.99999.
            fillF0 = sumF3 * 1.005f - 0.0025f;
            if (fillF0 < 0f) fillF0 = 0f; else if (fillF0 > 1f) fillF0 = 1f;
            fillInt = (int)(fillF0 * 1000f + 0.5f);

            // Defence depends only on the centre sample. With R = 200, vCenter = 0.1 gives height
            // 206.08 and (206.08 − 195)/10 clamps to 1. A height below R + 4.5 is shrunk by 4%, so
            // vCenter = 0 gives 192 and then 0. Full defence needs vCenter ≥ 5/60.8, about 0.082.
            float topoHeightMod = planetRadius + FieldAltitude * vCenter;
            if (topoHeightMod < planetRadius + 4.5f) topoHeightMod *= 0.96f;
            defF = (topoHeightMod - (planetRadius - 5f)) * (1f / 10f);
            if (defF < 0f) defF = 0f; else if (defF > 1f) defF = 1f;
            defInt = (int)(defF * 1000f + 0.5f);
        }

        /// <summary>
        /// Each direction is normalised and scaled to genRadius. Input order is kept, which matters
        /// because EvalPoint depends on generator order.
        /// </summary>
        private static SVec3[] ToGenPositions(IReadOnlyList<SVec3> unitGameDirs, float genRadius)
        {
            var a = new SVec3[unitGameDirs.Count];
            for (int i = 0; i < unitGameDirs.Count; i++)
            {
                SVec3 u = SVec3.Normalize(unitGameDirs[i]);
                a[i] = new SVec3(u.X * genRadius, u.Y * genRadius, u.Z * genRadius);
            }
            return a;
        }

        // ------------------------------------------------------------------
        // Run the simulation over the vertex grid (SimulateShieldIntegrity).
        // ------------------------------------------------------------------
        public static SimReport Evaluate(IReadOnlyList<SVec3> unitGameDirs, SVec3[] meshGameVerts,
            float planetRadius = 200f, float k = 2.1f, CancellationToken ct = default)
        {
            // An empty mesh returns an untouched report with MaxSum 0, so no division by zero
            // happens.
            var report = new SimReport();
            if (meshGameVerts.Length == 0) return report;

            float genRadius = planetRadius + TowerOffset;       // gen position magnitude
            float invHalfR = 1f / (0.5f * planetRadius);
            // Non-positive or tiny k falls back to 2.1 because EvalPoint divides by it.
            float kk = k > 0.01f ? k : 2.1f;

            SVec3[] gens = ToGenPositions(unitGameDirs, genRadius);
            // long keeps the sums from overflowing on large meshes.
            long maxSum = meshGameVerts.Length * 1000L;
            report.MaxSum = maxSum;

            // With no towers, every vertex is deficient and vertex 0 is reported worst with value
            // 0. The sums and ratios stay 0.
            if (gens.Length == 0)
            {
                report.WorstFillIdx = 0; report.WorstFillVal = 0f;
                report.WorstDefIdx = 0; report.WorstDefVal = 0f;
                for (int i = 0; i < meshGameVerts.Length; i++)
                {
                    report.DeficientFillIndices.Add(i);
                    report.DeficientDefIndices.Add(i);
                }
                return report;
            }

            long fillSum = 0, defSum = 0;
            for (int v = 0; v < meshGameVerts.Length; v++)
            {
                // Cancellation is checked once every 256 vertices rather than on each vertex.
                if ((v & 255) == 0) ct.ThrowIfCancellationRequested();

                EvaluateVertex(meshGameVerts[v], gens, planetRadius, invHalfR, kk,
                    out int fillInt, out int defInt, out float fillF, out float defF);

                fillSum += fillInt;
                defSum += defInt;

                // The strict comparisons mean ties keep the earliest vertex as worst.
                if (fillInt < 1000) report.DeficientFillIndices.Add(v);
                if (defInt < 1000) report.DeficientDefIndices.Add(v);

                if (fillF < report.WorstFillVal) { report.WorstFillVal = fillF; report.WorstFillIdx = v; }
                if (defF < report.WorstDefVal) { report.WorstDefVal = defF; report.WorstDefIdx = v; }
            }

            report.FillSum = fillSum;
            report.DefSum = defSum;
            report.FillRatio = (double)fillSum / maxSum;
            report.DefenceRatio = (double)defSum / maxSum;
            return report;
        }

        /// <summary>
        /// The refine+prune loop. Greedy then adds the candidate that most improves
        /// simulated integrity over the deficient vertices, after which towers whose
        /// removal does not lower the simulated sums are pruned.
        /// </summary>
        public static RefineResult RefineAndPrune(List<SVec3> chosenGameDirs, SVec3[] initialGameDirs,
            SVec3[] candGameDirs, SVec3[] meshGameVerts, bool fullShield,
            float planetRadius = 200f, float k = 2.1f, int maxPatch = 12,
            CancellationToken ct = default)
        {
            // The input list is copied and normalised, so the caller's list is left unchanged.
            var chosen = new List<SVec3>(chosenGameDirs.Count);
            foreach (SVec3 d in chosenGameDirs) chosen.Add(SVec3.Normalize(d));

            if (meshGameVerts.Length == 0)
                return new RefineResult { Dirs = chosen, FinalReport = new SimReport() };

            float kk = k > 0.01f ? k : 2.1f;
            float genRadius = planetRadius + TowerOffset;
            float invHalfR = 1f / (0.5f * planetRadius);
            int addedCount = 0;

            // Greedy addition in pursuit of integrity. Each iteration adds the
            // candidate that most improves the *simulated* sum over the deficient
            // vertices (fill for a full shield, defence otherwise).
            SphereBucketIndex candIndex = candGameDirs.Length > 0
                ? new SphereBucketIndex(candGameDirs, 16) : null;

            // Each pass adds at most one tower, so at most maxPatch towers are added. With no
            // candidates the loop is skipped entirely.
            for (int patch = 0; patch < maxPatch && candIndex != null; patch++)
            {
                ct.ThrowIfCancellationRequested();

                // Index -1 skips nothing, so the list is the initial directions followed by every
                // chosen one.
                List<SVec3> cur = BuildChosenList(chosen, -1, initialGameDirs);
                SimReport cur0 = Evaluate(cur, meshGameVerts, planetRadius, kk, ct);
                // Refinement stops once the target sum (fill for a full shield, defence otherwise)
                // already equals MaxSum.
                bool prefilled = fullShield ? (cur0.FillSum >= cur0.MaxSum) : (cur0.DefSum >= cur0.MaxSum);
                if (prefilled) break;

                List<int> deficient = fullShield ? cur0.DeficientFillIndices : cur0.DeficientDefIndices;
                int worst = fullShield ? cur0.WorstFillIdx : cur0.WorstDefIdx;
                if (worst < 0 || deficient.Count == 0) break;

                SVec3 worstPos = meshGameVerts[worst];

                bool nextFound = false;
                SVec3 nextBest = default;

                // Only candidates returned by the bucket index within 42.0 of the worst vertex are
                // considered; if there are none, refinement ends.
                List<int> nbrs = candIndex.Query(worstPos, 42.0);
                if (nbrs.Count == 0) break;

                // Prioritize candidates closest to the worst point: their fields
                // dominate the worst vertex.
                var localCands = new List<(float, SVec3)>();
                foreach (int idx in nbrs)
                {
                    SVec3 c = candGameDirs[idx];
                    // A candidate within 3° of any initial or already chosen direction is skipped.
                    bool dup = false; // 3° angular dedup
                    for (int j = 0; j < initialGameDirs.Length; j++)
                        if (SphereMath.AngleDeg(c, initialGameDirs[j]) < 3.0) { dup = true; break; }
                    if (!dup)
                    {
                        for (int j = 0; j < chosen.Count; j++)
                            if (SphereMath.AngleDeg(c, chosen[j]) < 3.0) { dup = true; break; }
                    }
                    if (!dup) localCands.Add((SVec3.DistanceSquared(c, worstPos), c));
                }
                if (localCands.Count == 0) break;

                // The pool holds up to 48 candidates: the 24 nearest, then up to 24 more spread
                // evenly over the rest. With 60 local candidates, farSpan is 36 and the extra
                // picks are at indices 24, 25, 27, 28 and so on.
                localCands.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                List<SVec3> candPool = new List<SVec3>(48);
                int near = Math.Min(24, localCands.Count);
                for (int i = 0; i < near; i++) candPool.Add(localCands[i].Item2);
                if (localCands.Count > near)
                {
                    int farN = Math.Min(24, localCands.Count - near);
                    int farSpan = localCands.Count - near;
                    for (int i = 0; i < farN; i++)
                        candPool.Add(localCands[near + (int)((long)i * farSpan / farN)].Item2);
                }

                SVec3[] curGens = ToGenPositions(cur, genRadius);
                // The baseline is measured over the deficient vertices only. The integer sum is
                // the main score and the float sum breaks ties.
                long curSum = 0;
                double curAux = 0;
                foreach (int v in deficient)
                {
                    EvaluateVertex(meshGameVerts[v], curGens, planetRadius, invHalfR, kk,
                        out int fa, out int da, out float ff, out float df);
                    curSum += fullShield ? fa : da;
                    curAux += fullShield ? ff : df;
                }
                long bestSum = curSum;
                double bestAux = curAux;

                // The trial array reuses the current generators and puts the candidate in the last
                // slot, so it is blended after all existing towers.
                SVec3[] trial = new SVec3[curGens.Length + 1];
                Array.Copy(curGens, trial, curGens.Length);

                foreach (SVec3 candDir in candPool)
                {
                    ct.ThrowIfCancellationRequested();
                    SVec3 cd = SVec3.Normalize(candDir);
                    trial[curGens.Length] = new SVec3(cd.X * genRadius, cd.Y * genRadius, cd.Z * genRadius);

                    long sum = 0;
                    double aux = 0.0;
                    foreach (int v in deficient)
                    {
                        EvaluateVertex(meshGameVerts[v], trial, planetRadius, invHalfR, kk,
                            out int fa, out int da, out float ff, out float df);
                        sum += fullShield ? fa : da;
                        aux += fullShield ? ff : df;
                    }

                    // A candidate wins with a higher integer sum, or with an equal one and a float
                    // sum more than 1e-4 higher. Ties keep the earlier pool entry.
                    if (sum > bestSum || (sum == bestSum && aux > bestAux + 1e-4))
                    {
                        bestSum = sum;
                        bestAux = aux;
                        nextFound = true;
                        nextBest = cd;
                    }
                }

                // Refinement stops when no candidate beat the baseline.
                if (!nextFound || (bestSum <= curSum && bestAux <= curAux + 1e-4)) break;

                chosen.Add(nextBest);
                addedCount++;
            }

            // Pruning: drop any tower whose removal keeps the simulated sums at or
            // above the pre-prune baseline. Only repeat if we made progress!
            bool changed = true;
            int prunedCount = 0;

            // The baseline sums are taken once before pruning and not updated after removals, so
            // every removal is judged against this same baseline.
            SimReport curRep = Evaluate(BuildChosenList(chosen, -1, initialGameDirs), meshGameVerts, planetRadius, kk, ct);
            long curFillSum = curRep.FillSum;
            long curDefSum = curRep.DefSum;

            // Passes repeat until a whole pass removes nothing or no chosen towers remain.
            while (changed && chosen.Count > 0)
            {
                changed = false;

                // Walking backwards keeps RemoveAt from shifting indices that are still to be
                // visited. Only chosen towers are tried, never initial ones.
                for (int t = chosen.Count - 1; t >= 0; t--)
                {
                    ct.ThrowIfCancellationRequested();
                    SimReport trialRep = Evaluate(BuildChosenList(chosen, t, initialGameDirs), meshGameVerts, planetRadius, kk, ct);
                    
                    // A full shield must keep both fill and defence sums; otherwise only the
                    // defence sum is checked.
                    bool pruneable = fullShield
                        ? (trialRep.FillSum >= curFillSum && trialRep.DefSum >= curDefSum)
                        : (trialRep.DefSum >= curDefSum);

                    if (pruneable)
                    {
                        chosen.RemoveAt(t);
                        prunedCount++;
                        changed = true;
                    }
                }
            }

            // The final report is recomputed on the pruned set rather than reused from the loop.
            return new RefineResult
            {
                Dirs = chosen,
                FinalReport = Evaluate(BuildChosenList(chosen, -1, initialGameDirs), meshGameVerts, planetRadius, kk, ct),
                AddedCount = addedCount,
                PrunedCount = prunedCount
            };
        }

        /// <summary>
        /// Analysis tool only: determines which towers are technically redundant by
        /// testing their removal effect against the evaluator limit (1e-6). Read-only.
        /// </summary>
        public static RedundancyReport FindRedundantTowers(
            IReadOnlyList<SVec3> allGameDirs,
            SVec3[] meshGameVerts,
            float planetRadius = 200f,
            float k = 2.1f)
        {
            // The drop arrays are allocated before the early exit, so empty input still yields
            // arrays of length n filled with zeros.
            int n = allGameDirs.Count;
            var rep = new RedundancyReport
            {
                FillDrops = new double[n],
                DefDrops = new double[n]
            };

            if (n == 0 || meshGameVerts.Length == 0)
                return rep;

            // k is passed through unchanged; Evaluate itself replaces a value of 0.01 or less.
            SimReport baseRep = Evaluate(allGameDirs, meshGameVerts, planetRadius, k);

            // Each tower is left out once, so the method costs n + 1 full evaluations.
            var testDirs = new List<SVec3>(n - 1);
            for (int i = 0; i < n; i++)
            {
                testDirs.Clear();
                for (int j = 0; j < n; j++)
                {
                    if (j != i) testDirs.Add(allGameDirs[j]);
                }

                SimReport testRep = Evaluate(testDirs, meshGameVerts, planetRadius, k);

                // Clamping means a removal that raises a ratio is recorded as a drop of 0.
                double fillDrop = Math.Max(0.0, baseRep.FillRatio - testRep.FillRatio);
                double defDrop = Math.Max(0.0, baseRep.DefenceRatio - testRep.DefenceRatio);

                rep.FillDrops[i] = fillDrop;
                rep.DefDrops[i] = defDrop;

                // A tower counts as redundant only when both its fill and defence drops are at
                // most 1e-6.
                if (fillDrop <= 1e-6 && defDrop <= 1e-6)
                {
                    rep.RedundantIndices.Add(i);
                }
            }

            return rep;
        }

        /// <summary>
        /// Initial directions come first and chosen ones follow, in order. skipIdx leaves out that
        /// chosen entry, and -1 keeps all of them.
        /// </summary>
        private static List<SVec3> BuildChosenList(List<SVec3> curChosen, int skipIdx, SVec3[] initialGameDirs)
        {
            var dirs = new List<SVec3>(initialGameDirs.Length + curChosen.Count);
            for (int i = 0; i < initialGameDirs.Length; i++)
            {
                dirs.Add(initialGameDirs[i]);
            }
            for (int i = 0; i < curChosen.Count; i++)
            {
                if (i != skipIdx) dirs.Add(curChosen[i]);
            }
            return dirs;
        }
    }

/// <summary>
/// A direction with an angular radius in degrees. The attribute makes System.Text.Json build
/// instances through this constructor, matching parameters to members by name.
/// </summary>
public readonly struct BlockedZone
{
    public readonly SVec3 Dir;
    public readonly double RadiusDeg;
    [System.Text.Json.Serialization.JsonConstructor]
    public BlockedZone(SVec3 dir, double radiusDeg) { Dir = dir; RadiusDeg = radiusDeg; }
}

/// <summary>
/// Holds chosen indices and directions with a coverage value; the Debug members carry skipped seed
/// counts and hole directions.
/// </summary>
public sealed class CoverResult
{
    public List<int> Chosen = new List<int>();
    public List<SVec3> ChosenDirs = new List<SVec3>();
    public double Coverage;
    public int DebugSkippedSeeds;
    public SVec3[] DebugHoles = Array.Empty<SVec3>();
}
}
