/*
 * xUnit tests for the shield planner's sphere-covering solver and field simulation. They share a
 * free candidate grid and 6000 Fibonacci-sphere samples, built once in static fields and reused by
 * most tests. The Jobs tests check that seeded layouts cover the sphere, that candidate building
 * drops sites near blocked directions, and that evaluation finds a hole which refinement then
 * closes. They also check that duplicate towers are reported and that cancellation throws. The
 * Rules tests pin down seed skipping, greedy ordering and stopping, the bucket index against brute
 * force, and LatLonDir geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DSP.ShieldPlanner.Solver;
using Xunit;

namespace DSP.ShieldPlanner.Solver.Test
{
    public class SolverTests
    {
        /// <summary>
        /// Shared empty list for the direction arguments, so calls passing None add no vein, shield
        /// or existing-tower constraint.
        /// </summary>
        private static readonly SVec3[] None = Array.Empty<SVec3>();
        /// <summary>
        /// Solve measures Coverage on these points, so 1.0 means every sample lies within alpha of
        /// a chosen site; tests recheck this with Verify at 20000 points.
        /// </summary>
        private static readonly SVec3[] Samples = SphereMath.FibSphere(6000);
        /// <summary>
        /// Zero radii with empty lists exclude nothing, so this is the whole 1° grid that other
        /// tests solve on or filter.
        /// </summary>
        private static readonly SVec3[] FreeGrid = SphereCoverSolver.BuildCandidates(
            1.0, None, 0, None, 0, Array.Empty<BlockedZone>(), default);
        private static readonly SVec3 PoleZ = new SVec3(0, 0, 1), AxisX = new SVec3(1, 0, 0), AxisY = new SVec3(0, 1, 0);

        /// <summary>
        /// The seed "20" layout at 38.05°, which Solve_SeedLayoutCoversWholeSphere proves complete;
        /// the Evaluate and redundancy tests start from it.
        /// </summary>
        private static List<SVec3> FullShield()
        {
            return SphereCoverSolver.Solve(FreeGrid, Samples, 38.05, "20", 8.0, None, default).ChosenDirs;
        }

        // ---- Jobs ----

        [Theory]
        [InlineData("20", 38.05, 20)]
        [InlineData("7", 52.0, 7)]
        public void Solve_SeedLayoutCoversWholeSphere(string seed, double alpha, int count)
        {
            // ChosenDirs must be the FreeGrid entries picked by the Chosen indices in the same
            // order, and full coverage on the samples must also hold at 20000 independent points.
            CoverResult r = SphereCoverSolver.Solve(FreeGrid, Samples, alpha, seed, 8.0, None, default);
            Assert.Equal(count, r.Chosen.Count);
            Assert.Equal(r.Chosen.Select(i => FreeGrid[i]), r.ChosenDirs);
            Assert.Equal(1.0, r.Coverage);
            Assert.Empty(r.DebugHoles);
            Assert.Equal(1.0, SphereCoverSolver.Verify(r.ChosenDirs.ToArray(), alpha, 20000, default));
        }

        [Fact]
        public void BuildCandidates_LeavesOutBlockedVeinAndZoneSites()
        {
            // About one site per square degree, spread so every point has one within 1°.
            Assert.InRange(FreeGrid.Length, 40000, 42500);
            Assert.Equal(1.0, SphereCoverSolver.Verify(FreeGrid, 1.0, 20000, default));

            SVec3[] got = SphereCoverSolver.BuildCandidates(1.0, new[] { AxisX }, 5.0, new[] { AxisY }, 3.0,
                new[] { new BlockedZone(PoleZ, 10.0) }, default);
            // Expected sites are the free grid minus those within 5° of +X, 3° of +Y or 10° of the
            // pole zone; the strict > drops a site exactly on a radius, and sequence equality also
            // requires the grid's order to be kept.
            IEnumerable<SVec3> expected = FreeGrid.Where(p => SphereMath.AngleDeg(p, AxisX) > 5.0
                && SphereMath.AngleDeg(p, AxisY) > 3.0 && SphereMath.AngleDeg(p, PoleZ) > 10.0);
            Assert.Equal(expected, got);
        }

        [Fact]
        public void Evaluate_AndRefine_FillCoveredLayoutAndPatchHole()
        {
            // The field is judged on its own 2617-point mesh, independent of the solver's samples.
            SVec3[] mesh = SphereMath.FibSphere(2617);
            List<SVec3> full = FullShield();
            SimReport ok = ATFieldSim.Evaluate(full, mesh);
            Assert.Equal(1.0, ok.FillRatio);
            Assert.Empty(ok.DeficientFillIndices);
            // -1 marks that no mesh point is deficient.
            Assert.Equal(-1, ok.WorstFillIdx);

            // Dropping the first tower of a complete layout must open a hole, and the worst point
            // reported must be one of the deficient ones.
            List<SVec3> holed = full.Skip(1).ToList();
            SimReport bad = ATFieldSim.Evaluate(holed, mesh);
            Assert.True(bad.FillRatio < 1.0);
            Assert.NotEmpty(bad.DeficientFillIndices);
            Assert.Contains(bad.WorstFillIdx, bad.DeficientFillIndices);

            // Refinement draws from 10000 fresh directions; the test needs only at least one added
            // tower and full fill afterwards.
            RefineResult fixedUp = ATFieldSim.RefineAndPrune(holed, None, SphereMath.FibSphere(10000), mesh, true);
            Assert.True(fixedUp.AddedCount >= 1);
            Assert.Equal(1.0, fixedUp.FinalReport.FillRatio);
        }

        [Fact]
        public void FindRedundantTowers_ListsDuplicatePair()
        {
            List<SVec3> dirs = FullShield();
            // The layout has 20 towers, so the copy lands at index 20 and duplicates tower 0;
            // either of the pair can go without loss, so both are listed.
            dirs.Add(dirs[0]);
            RedundancyReport rep = ATFieldSim.FindRedundantTowers(dirs, SphereMath.FibSphere(2617));
            Assert.Equal(new[] { 0, 20 }, rep.RedundantIndices);
        }

        [Fact]
        public void CancelledToken_Throws()
        {
            // A token created already cancelled: all three entry points must throw, and ThrowsAny
            // also accepts subclasses of OperationCanceledException.
            var ct = new CancellationToken(true);
            Assert.ThrowsAny<OperationCanceledException>(() => SphereCoverSolver.BuildCandidates(1.0, None, 1, None, 1, Array.Empty<BlockedZone>(), ct));
            Assert.ThrowsAny<OperationCanceledException>(() => SphereCoverSolver.Solve(FreeGrid, Samples, 38.05, "20", 8.0, None, ct));
            Assert.ThrowsAny<OperationCanceledException>(() => SphereCoverSolver.Verify(FreeGrid, 38.05, 1000, ct));
        }

        // ---- Rules ----

        [Fact]
        public void Solve_SkipsSeedsAtExistingShieldsOrWithoutCandidate()
        {
            // Existing shields on both poles replace those two seeds.
            CoverResult withPoles = SphereCoverSolver.Solve(FreeGrid, Samples, 52.0, "7", 8.0,
                new[] { PoleZ, -PoleZ }, default);
            // Seed "7" at 52° alone gives 7 towers (see the InlineData above); poles held by
            // existing shields skip 2 seeds, leaving 5 chosen, and those shields still count
            // toward full coverage.
            Assert.Equal(2, withPoles.DebugSkippedSeeds);
            Assert.Equal(5, withPoles.Chosen.Count);
            Assert.Equal(1.0, withPoles.Coverage);

            // No site near the north pole: that seed is skipped and greedy closes the hole.
            SVec3[] cands = SphereCoverSolver.BuildCandidates(1.0, None, 0, None, 0,
                new[] { new BlockedZone(PoleZ, 10.0) }, default);
            // With every site within 10° of +Z removed, that seed finds no candidate; greedy then
            // needs more than the remaining 6 towers to close the gap.
            CoverResult noSite = SphereCoverSolver.Solve(cands, Samples, 52.0, "7", 8.0, None, default);
            Assert.Equal(1, noSite.DebugSkippedSeeds);
            Assert.True(noSite.Chosen.Count > 6);
            Assert.Equal(1.0, noSite.Coverage);
        }

        [Fact]
        public void Solve_GreedyTakesLargestGainAndStopsWhenNoneHelps()
        {
            // Gains: +X 5, a site 8° off +X 3 (all shared with +X), -Y 2, +Y 1; -X is out of reach.
            var samples = new List<SVec3> { AxisY, -AxisX,
                SphereMath.LatLonDir(3.0, 0.0, -AxisY), SphereMath.LatLonDir(3.0, 180.0, -AxisY) };
            for (int b = 0; b < 5; b++) samples.Add(SphereMath.LatLonDir(3.0, 72.0 * b, AxisX));
            SVec3[] cands = { AxisY, AxisX, -AxisY, SphereMath.LatLonDir(8.0, 0.0, AxisX) };
            // The empty seed leaves the choice to greedy. At 10°, +X (index 1) gains 5 ring
            // samples and the 8° site then gains nothing new. -Y (index 2) gains its 2 samples and
            // +Y (index 0) gains 1. With no gain left, greedy stops.
            CoverResult r = SphereCoverSolver.Solve(cands, samples.ToArray(), 10.0, "", 8.0, None, default);
            Assert.Equal(new[] { 1, 2, 0 }, r.Chosen);
            // 8 of the 9 samples end up covered, compared to 9 decimal places; only -X is left.
            Assert.Equal(8.0 / 9.0, r.Coverage, 9);
            Assert.Equal(new[] { -AxisX }, r.DebugHoles);
        }

        [Fact]
        public void BucketQuery_MatchesBruteForce()
        {
            // Fixed seed 7 makes the 3000 points repeatable; the radii run from a tiny cap through
            // a hemisphere to 180°, where every point must be returned.
            var rnd = new Random(7);
            SVec3[] pts = Enumerable.Range(0, 3000).Select(_ => SVec3.Normalize(new SVec3(
                (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f))).ToArray();
            var index = new SphereBucketIndex(pts, 16);
            foreach (SVec3 dir in new[] { PoleZ, -AxisX, new SVec3(0.3f, -0.5f, 0.8f) })
            {
                foreach (double r in new[] { 1.0, 37.0, 90.0, 150.0, 180.0 })
                {
                    int[] brute = Enumerable.Range(0, pts.Length).Where(i => SphereMath.AngleDeg(pts[i], dir) <= r).ToArray();
                    // The test does not rely on Query's order, so results are sorted before
                    // comparing with the brute-force list in index order.
                    Assert.Equal(brute, index.Query(dir, r).OrderBy(i => i));
                }
            }
        }

        [Fact]
        public void LatLonDir_GivesRequestedOffsetAndBearing()
        {
            // The axes include both poles, one just off +Z and one not of unit length.
            foreach (SVec3 axis in new[] { PoleZ, -PoleZ, AxisY, new SVec3(0.001f, 0, 1), new SVec3(1, 2, 3) })
            {
                foreach (double off in new[] { 0.5, 30.0, 90.0 })
                {
                    SVec3 a = SphereMath.LatLonDir(off, 0.0, axis), b = SphereMath.LatLonDir(off, 200.0, axis);
                    Assert.Equal(1.0, a.Length(), 5);
                    Assert.Equal(off, SphereMath.AngleDeg(a, axis), 3);
                    // Spherical law of cosines: bearings 200° apart at the same offset.
                    double o = off * Math.PI / 180.0;
                    // Example: at 30° offset, cos = 0.75 + 0.25·cos 200° ≈ 0.5151, so a and b
                    // should lie about 59.0° apart.
                    double cos = Math.Cos(o) * Math.Cos(o) + Math.Sin(o) * Math.Sin(o) * Math.Cos(200.0 * Math.PI / 180.0);
                    Assert.Equal(Math.Acos(cos) * 180.0 / Math.PI, SphereMath.AngleDeg(a, b), 3);
                }
            }
        }
    }
}
