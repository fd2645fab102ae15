/*
 * Plans and places shield towers on the current planet in three stages. Snapshot runs on the main
 * thread and copies buildings, veins, existing shields, dark fog zones and the field mesh into a
 * PlanSnapshot in solver frame (+Z pole). Compute runs off the main thread on that snapshot only:
 * it builds candidates, runs a cover solve, then refines and prunes in game frame against the
 * field model and returns directions in solver frame. Finalize goes back on the main thread,
 * converts each direction to game frame, snaps it to the grid and places a prebuild or just logs
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DSP.ShieldPlanner.GameData;
using DSP.ShieldPlanner.Solver;
using UnityEngine;

namespace DSP.ShieldPlanner.Placement
{
    /// <summary>游戏逻辑在主线程抓取，求解交后台线程。</summary>
    public static class ShieldPlannerRunner
    {
        /// <summary>
        /// Prototype id of the shield building; used both to exclude shields from the building scan
        /// and to find existing shields.
        /// </summary>
        public const int ShieldProtoId = 3008;

        /// <summary>
        /// 游戏坐标（行星局部，+Y=极点）→ 求解坐标（+Z=极点）。
        /// </summary>
        internal static SVec3 GameToSolver(Vector3 g) => new SVec3(-g.z, g.x, g.y);
        /// <summary>
        /// Inverse of GameToSolver: game (a,b,c) becomes solver (-c,a,b) and comes back as (a,b,c);
        /// game pole (0,1,0) maps to solver (0,0,1).
        /// </summary>
        internal static Vector3 SolverToGame(SVec3 s) => new Vector3(s.Y, s.Z, -s.X);
        /// <summary>
        /// Same two mappings on SVec3, so Compute can switch frames without Unity vectors.
        /// </summary>
        internal static SVec3 GameToSolverSv(SVec3 g) => new SVec3(-g.Z, g.X, g.Y);
        internal static SVec3 SolverToGameSv(SVec3 s) => new SVec3(s.Y, s.Z, -s.X);

        /// <summary>主线程：抓取当前行星的规划输入。</summary>
        public static PlanSnapshot Snapshot(PlannerOptions opt)
        {
            var planet = GameMain.localPlanet;
            var factory = planet?.factory;
            if (factory == null || planet == null)
            {
                Plugin.Log.LogWarning("[ShieldPlanner] 未在星球上（无工厂），无法规划。");
                return null;
            }

            // 缓冲夹在 [0.5°, 10°]（剔除坏数据）
            double inflateB = Math.Max(0.5, Math.Min(10.0, opt.BlockInflateDeg));
            double inflateV = Math.Max(0.5, Math.Min(10.0, opt.VeinInflateDeg));
            double gridDeg = Math.Max(0.5, Math.Min(2.0, opt.GridDeg));
            double darkFogMargin = Math.Max(0.0, Math.Min(40.0, opt.DarkFogAggroMarginM));

            // 全程只回读本星数据并写独立快照——不向游戏加任何东西。
            var buildings = FactoryScanner.ScanBuildings(factory, 1, new HashSet<int> { ShieldProtoId });
            // Veins stay in their own list because they are inflated by VeinInflateDeg, while
            // everything in buildingsAndDarkFog shares BlockInflateDeg.
            var veins = opt.BlockVeins ? FactoryScanner.ScanVeins(factory) : new List<Vector3>();
            var existingShields = FactoryScanner.ScanExistingShields(factory, ShieldProtoId);
            var darkFog = FactoryScanner.ScanDarkFog(factory, opt.DarkFogMode, (float)darkFogMargin);
            var buildingsAndDarkFog = new List<Vector3>(buildings.Count + existingShields.Count + darkFog.BuildingDirs.Count);
            buildingsAndDarkFog.AddRange(buildings);
            buildingsAndDarkFog.AddRange(darkFog.BuildingDirs);
            // Existing shields are blocked points here, so no candidate lands on one, and again
            // below as InitialShields, so their coverage counts.
            buildingsAndDarkFog.AddRange(existingShields);
            Plugin.Log.LogInfo($"[ShieldPlanner] 禁点合计 {buildingsAndDarkFog.Count + veins.Count} 个：建筑 {buildings.Count}（不含盾）" +
                               $" + 黑雾建筑 {darkFog.Buildings} + 矿脉 {veins.Count}（膨胀 {inflateV:F1}°）" +
                               $" + 已有盾 {existingShields.Count}（膨胀 {inflateB:F1}°）");
            if (opt.DarkFogMode != DarkFogAvoidMode.Ignore)
            {
                Plugin.Log.LogInfo($"[ShieldPlanner] 黑雾避让（{opt.DarkFogMode}，余量 {darkFogMargin:F0}m）：" +
                                   $"活跃基地 {darkFog.ActiveBases}，地热坑 {darkFog.Craters}，警戒/射程圈 {darkFog.AggroZones}，最大半径 {darkFog.MaxRadiusM:F1}m");
            }

            // 诊断：只读取场状态与球壳完整度，不写游戏态。
            var atf = ShieldInfo.GetATField();
            double fillBefore = ShieldInfo.GetGlobeFillRatio(atf);
            double defBefore = ShieldInfo.GetGlobeDefenceCoverageRatio(atf);
            double? estAlpha = ShieldInfo.EstimateAlpha(atf);
            float fieldK = ShieldInfo.GetK(atf);
            Plugin.Log.LogInfo($"[ShieldPlanner] 诊断：球壳完整度(满盾) {fillBefore * 100:F2}%，防降落覆盖 {defBefore * 100:F2}%"
                + $"（场参数 _K={(fieldK > 0.01f ? fieldK : 2.1f):F2}）");

            // An explicit AlphaDeg always wins; otherwise full-shield mode derives α from the
            // radius and the other mode uses 52°.
            double alpha = opt.AlphaDeg
                ?? (opt.FullShield ? ComputeFullAlpha(planet) : 52.0);

            Plugin.Log.LogInfo($"[ShieldPlanner] 星球 realRadius={planet.realRadius:F1}m（sf={planet.scale:F3}），"
                + $"求解 α={alpha:F2}°");

            var snap = new PlanSnapshot
            {
                Alpha = alpha,
                FullShield = opt.FullShield,
                GridDeg = gridDeg,
                BlockInflateDeg = inflateB,
                VeinInflateDeg = inflateV,
                DarkFogMode = opt.DarkFogMode,
                DarkFogAggroMarginM = (float)darkFogMargin,
                PlanetRadius = planet.realRadius > 1f ? planet.realRadius : 200f,
                FieldK = fieldK > 0.01f ? fieldK : 2.1f,
                GlobeFillRatio = fillBefore,
                EstimatedAlpha = estAlpha,
                EntityCursor = factory.entityCursor,
                PrebuildCursor = factory.prebuildCursor,
            };
            // Every point is converted to solver frame here; Compute never touches game-frame data
            // until it converts back itself.
            var blocked = new SVec3[buildingsAndDarkFog.Count];
            for (int i = 0; i < buildingsAndDarkFog.Count; i++) blocked[i] = GameToSolver(buildingsAndDarkFog[i]);
            snap.Blocked = blocked;
            var veinBlocked = new SVec3[veins.Count];
            for (int i = 0; i < veins.Count; i++) veinBlocked[i] = GameToSolver(veins[i]);
            snap.VeinBlocked = veinBlocked;
            // DarkFogZones is only assigned when the scan found zones.
            if (darkFog.Zones.Count > 0)
            {
                var dz = new BlockedZone[darkFog.Zones.Count];
                for (int i = 0; i < darkFog.Zones.Count; i++)
                {
                    (Vector3 d, float r) = darkFog.Zones[i];
                    // Zone radii are turned from meters into angles on this planet, so the same
                    // meter radius blocks a wider angle on a smaller planet.
                    dz[i] = new BlockedZone(GameToSolver(d), FactoryScanner.MetersToAngleDeg(r, snap.PlanetRadius));
                }
                snap.DarkFogZones = dz;
            }
            var init = new SVec3[existingShields.Count];
            for (int i = 0; i < existingShields.Count; i++) init[i] = GameToSolver(existingShields[i]);
            snap.InitialShields = init;
            if (atf?.physicsMeshVertsOriginal != null)
            {
                // 直接复用游戏 PlanetATField 的网格顶点（标准化后即场的采样节点），纯只读。
                var verts = atf.physicsMeshVertsOriginal;
                var meshSv = new SVec3[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    // Only the direction matters to the solver, so each vertex is normalized
                    // before the frame change.
                    Vector3 n = verts[i].normalized;
                    meshSv[i] = GameToSolver(n);
                }
                snap.MeshVerts = meshSv;
            }

            return snap;
        }

        /// <summary>满盾模式 α：按星球半径由 (r+60.8)/(4r) 计算。</summary>
        public static double ComputeFullAlpha(PlanetData planet = null)
        {
            // With no planet the radius falls back to 200 m.
            double r = planet?.realRadius ?? 200.0;
            // Example r=200: v=(200+60.8)/800=0.326, asin ≈19.03°, so α ≈38.06°. The clamp applies
            // once r ≤ about 20.27 m, where 3r ≤ 60.8, giving α=180°.
            double v = (r + 60.8) / (4.0 * r);
            if (v > 1.0) v = 1.0;
            return 2.0 * Math.Asin(v) * 180.0 / Math.PI;
        }

        /// <summary>
        /// 逐点放置：原点不可用时在邻近格点小范围搜索。
        /// </summary>
        private static int PlaceWithFallback(PlanetFactory factory, PlanetData planet,
            Vector3 snap, DarkFogAvoidMode darkFogMode, float darkFogAggroMarginM)
        {
            // 先试原位置。
            if (PrebuildPlacer.IsClearForShield(factory, snap, 2.6f, darkFogMode, darkFogAggroMarginM))
            {
                int pidDirect = PrebuildPlacer.PlaceShield(factory, snap);
                if (pidDirect > 0)
                    return pidDirect;
            }

            // 邻近格搜索：按环逐步外扩，每环 12 个方向。
            Vector3 n0 = snap.normalized;
            // The offset search stays in game frame: n0 is built from game components and its
            // results go straight back to game-frame snapping.
            SVec3 n0Sv = new SVec3(n0.x, n0.y, n0.z);
            for (int ring = 1; ring <= 4; ring++)
            {
                // ring 1..4 步长 0.5°。
                double alphaBuf = 0.5 * ring;
                for (int k = 1; k <= 12; k++)
                {
                    // k runs 1..12, giving 30°, 60°, … 360° (which is 0°); with rings at 0.5°, 1°,
                    // 1.5° and 2° that is up to 48 tries after the direct one.
                    double lonOff = 360.0 * k / 12.0;
                    var offDir = SphereMath.LatLonDir(alphaBuf, lonOff, n0Sv);
                    // Each offset is snapped to the grid again, so several offsets can land on the
                    // same cell and be tried twice.
                    var offSnap = GridSnapper.SnapFromDir(planet, new Vector3(offDir.X, offDir.Y, offDir.Z));
                    if (PrebuildPlacer.IsClearForShield(factory, offSnap, 2.6f, darkFogMode, darkFogAggroMarginM))
                    {
                        int pid = PrebuildPlacer.PlaceShield(factory, offSnap);
                        if (pid > 0)
                            return pid;
                    }
                }
            }

            return -1;
        }

        /// <summary>后台：求解。</summary>
        public static PlanOutcome Compute(PlanSnapshot snap, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // 判定采样：20000 个球面均匀点，有游戏网格顶点时一并加入。
            var solverDirs = SphereMath.FibSphere(20000);
            if (snap.MeshVerts.Length > 0)
            {
                var combined = new SVec3[solverDirs.Length + snap.MeshVerts.Length];
                Array.Copy(solverDirs, combined, solverDirs.Length);
                Array.Copy(snap.MeshVerts, 0, combined, solverDirs.Length, snap.MeshVerts.Length);
                solverDirs = combined;
            }

            ct.ThrowIfCancellationRequested();
            var cands = SphereCoverSolver.BuildCandidates(snap.GridDeg, snap.Blocked, snap.BlockInflateDeg,
                snap.VeinBlocked, snap.VeinInflateDeg, snap.DarkFogZones, ct);
            Plugin.Log.LogInfo($"[ShieldPlanner] α={snap.Alpha:F1}° 候选 {cands.Length} 个（判定采样 {solverDirs.Length} 点，含游戏网格顶点 {snap.MeshVerts.Length}），后台求解中…");

            // With no candidates the outcome keeps the existing count but has no directions.
            if (cands.Length == 0)
            {
                string darkFogHint = snap.DarkFogZones.Length > 0 ? "/黑雾避让" : "";
                Plugin.Log.LogWarning("[ShieldPlanner] 无可用候选放置点（请调小建筑/矿脉" + darkFogHint + "缓冲后重试）");
                return new PlanOutcome { FullShield = snap.FullShield, ExistingCount = snap.InitialShields.Length, CandidateCount = 0, Alpha = snap.Alpha };
            }

            ct.ThrowIfCancellationRequested();
            var sol = SphereCoverSolver.Solve(cands, solverDirs, snap.Alpha,
                snap.FullShield ? "20" : "7", 8.0, snap.InitialShields, ct);

            // The first check covers the solver's picks together with the existing shields.
            var baseForVerify = new List<SVec3>(sol.ChosenDirs);
            baseForVerify.AddRange(snap.InitialShields);
            SphereCoverSolver.Verify(baseForVerify.ToArray(), snap.Alpha, 41000, ct);
            ct.ThrowIfCancellationRequested();

            // ---- 游戏 Shader 模型精修 ----
            // 判定点：游戏网格顶点（转回游戏坐标）；无游戏网格时退到 FibSphere(2617)。
            var meshGameVerts = snap.MeshVerts.Length > 0
                ? new SVec3[snap.MeshVerts.Length]
                : SphereMath.FibSphere(2617);
            if (snap.MeshVerts.Length > 0)
            {
                for (int i = 0; i < snap.MeshVerts.Length; i++)
                    meshGameVerts[i] = SolverToGameSv(snap.MeshVerts[i]);
            }
            var initialGameDirs = new SVec3[snap.InitialShields.Length];
            for (int i = 0; i < snap.InitialShields.Length; i++) initialGameDirs[i] = SolverToGameSv(snap.InitialShields[i]);
            var candGameDirs = new SVec3[cands.Length];
            for (int i = 0; i < cands.Length; i++) candGameDirs[i] = SolverToGameSv(cands[i]);
            var chosenGameDirs = new List<SVec3>(sol.ChosenDirs.Count);
            foreach (var d in sol.ChosenDirs)
                chosenGameDirs.Add(SolverToGameSv(d));

            // Scores existing plus chosen shields before refinement, only for the comparison line
            // in the log.
            var report = ATFieldSim.Evaluate(
                ConcatGameDirs(initialGameDirs, chosenGameDirs),
                meshGameVerts, snap.PlanetRadius, snap.FieldK, ct);
            // Candidates are passed as the pool from which refinement may add shields to fill
            // holes, while existing shields are kept fixed.
            var refined = ATFieldSim.RefineAndPrune(
                chosenGameDirs,
                initialGameDirs,
                candGameDirs,
                meshGameVerts,
                snap.FullShield,
                snap.PlanetRadius,
                snap.FieldK,
                12,
                ct);
            // Result goes back to solver frame, because PlanOutcome.Dirs is read by Finalize
            // through SolverToGame.
            var refinedDirsOut = new List<SVec3>(refined.Dirs.Count);
            foreach (var d in refined.Dirs)
                refinedDirsOut.Add(GameToSolverSv(d));
            var allForVerify = new List<SVec3>(refinedDirsOut);
            allForVerify.AddRange(snap.InitialShields);
            // Recheck of refined plus existing shields; its value is stored as VerifyCoverage.
            var verifyCov = SphereCoverSolver.Verify(allForVerify.ToArray(), snap.Alpha, 41000, ct);

            var finalReport = refined.FinalReport;

            Plugin.Log.LogInfo($"[ShieldPlanner] 方案对比：基础 {sol.ChosenDirs.Count} 盾"
                + $"（Shader 满盾 {report.FillRatio * 100:F2}% / 防降落 {report.DefenceRatio * 100:F2}%）→ "
                + $"Shader 精修（+{refined.AddedCount} 补洞 / -{refined.PrunedCount} 剪枝）"
                + $"{refinedDirsOut.Count} 盾（满盾 {finalReport.FillRatio * 100:F2}% / 防降落 {finalReport.DefenceRatio * 100:F2}%，数学复验 {verifyCov * 100:F4}%）");
            // Only the metric of the chosen mode is warned about, and only below 99.99% with a
            // known worst vertex.
            if (snap.FullShield && finalReport.FillRatio < 0.9999 && finalReport.WorstFillIdx >= 0)
            {
                // WorstFillIdx indexes meshGameVerts, which are in game frame, so +Y is the pole. Y
                // is clamped so rounding past ±1 cannot make Asin return NaN.
                var w = meshGameVerts[finalReport.WorstFillIdx];
                double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, w.Y))) * 180.0 / Math.PI;
                // Longitude 0 is game -Z and 90° is game +X; e.g. w=(1,0,0) gives lat 0°, lon 90°.
                double lon = Math.Atan2(w.X, -w.Z) * 180.0 / Math.PI; if (lon < 0) lon += 360.0;
                Plugin.Log.LogWarning($"[ShieldPlanner] 注意：精确 Shader 满盾完整度为 {finalReport.FillRatio * 100:F2}%（最大缺口在 ({lat:F1}°, {lon:F1}°) 填充 {finalReport.WorstFillVal * 100:F1}%）——"
                    + "通常因缺口附近被建筑/矿脉占满导致无法再补");
            }
            else if (!snap.FullShield && finalReport.DefenceRatio < 0.9999 && finalReport.WorstDefIdx >= 0)
            {
                // Same lat/lon readout as above, using the worst defence vertex instead.
                var w = meshGameVerts[finalReport.WorstDefIdx];
                double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, w.Y))) * 180.0 / Math.PI;
                double lon = Math.Atan2(w.X, -w.Z) * 180.0 / Math.PI; if (lon < 0) lon += 360.0;
                Plugin.Log.LogWarning($"[ShieldPlanner] 注意：精确 Shader 防降落覆盖为 {finalReport.DefenceRatio * 100:F2}%（最大缺口在 ({lat:F1}°, {lon:F1}°)）");
            }
            // 游戏单球护盾上限 80，超限时提示。
            int totalShields = snap.InitialShields.Length + refinedDirsOut.Count;
            // Existing shields count toward the limit; e.g. 30 existing plus 55 new gives 85 and
            // triggers the warning.
            if (totalShields > 80)
            {
                Plugin.Log.LogWarning($"[ShieldPlanner] 注意：已有 {snap.InitialShields.Length} + 新增 {refinedDirsOut.Count} = {totalShields} 个护盾，"
                    + $"超过游戏单球上限 80（generatorMatrix[80]）——超出部分无法生效，建议增大 α 或清理多余护盾后重算");
            }

            return new PlanOutcome { Dirs = refinedDirsOut, FullShield = snap.FullShield,
                ExistingCount = snap.InitialShields.Length,
                CandidateCount = cands.Length, PlanACount = sol.ChosenDirs.Count,
                AddedCount = refined.AddedCount, PrunedCount = refined.PrunedCount,
                VerifyCoverage = verifyCov,
                ExactFillRatio = finalReport.FillRatio,
                ExactDefenceRatio = finalReport.DefenceRatio,
                Alpha = snap.Alpha, HoleCount = sol.DebugHoles.Length };
        }

        /// <summary>
        /// Existing shields come first, then chosen ones.
        /// </summary>
        private static SVec3[] ConcatGameDirs(SVec3[] initialGame, List<SVec3> chosenGame)
        {
            var all = new SVec3[initialGame.Length + chosenGame.Count];
            for (int i = 0; i < initialGame.Length; i++) all[i] = initialGame[i];
            for (int i = 0; i < chosenGame.Count; i++) all[initialGame.Length + i] = chosenGame[i];
            return all;
        }

        /// <summary>主线程：落地所有护盾（代拍）。</summary>
        public static void Finalize(PlanetData planet, List<SVec3> dirs, bool place,
            out int ok, out int fail, out int waterCount,
            DarkFogAvoidMode darkFogMode = DarkFogAvoidMode.Ignore, float darkFogAggroMarginM = 8f)
        {
            // Counters are reset at the start so the out values reflect this call only.
            var factory = planet.factory;
            ok = 0; fail = 0; waterCount = 0;
            for (int i = 0; i < dirs.Count; i++)
            {
                // Dirs are in solver frame; each one is converted, snapped to the grid, and its
                // lat/lon taken from the snapped point for the logs.
                var gpos = SolverToGame(dirs[i]);
                var snapped = GridSnapper.SnapFromDir(planet, gpos);
                var (lat, lon) = GridSnapper.ToLatLon(snapped);

                if (place)
                {
                    int pid = PlaceWithFallback(factory, planet, snapped, darkFogMode, darkFogAggroMarginM);
                    if (pid > 0)
                    {
                        ok++;
                        // Only successful placements are checked for a missing foundation, at the
                        // cell the prebuild actually took, which may be a neighbour of snapped.
                        if (PrebuildPlacer.NeedsFoundation(planet, factory.prebuildPool[pid].pos)) waterCount++;
                    }
                    else
                    {
                        fail++;
                        Plugin.Log.LogWarning($"  [{i + 1}] 放置失败（含就近搜索）({lat:F2}°, {lon:F2}°)");
                    }
                }
                else
                {
                    Plugin.Log.LogInfo($"  {i + 1}. ({lat:F2}°, {lon:F2}°)");
                }
            }
            // Field ratios read right after placing do not yet include the new towers, which still
            // need to be built and charged.
            if (place)
            {
                // 诊断只读 ShieldInfo 场状态，不触发额外游戏逻辑。
                double fillAfter = ShieldInfo.GetGlobeFillRatio(ShieldInfo.GetATField());
                double defAfter = ShieldInfo.GetGlobeDefenceCoverageRatio(ShieldInfo.GetATField());
                string waterNote = waterCount > 0 ? $" | 其中 {waterCount} 处位于水面/低地需手动补地基" : "";
                Plugin.Log.LogInfo($"[ShieldPlanner] 代拍完成：成功 {ok}，失败 {fail}{waterNote} | "
                    + $"当前游戏防降落覆盖 {defAfter * 100:F2}% / 球壳完整度(满盾) {fillAfter * 100:F2}%（新塔建造充能后点「诊断」看最终）");
            }
            else
            {
                // With place false nothing is written to the game; the list above is the whole
                // result.
                Plugin.Log.LogInfo($"[ShieldPlanner] 计划 {dirs.Count} 个护盾（坐标见上）");
            }
        }
    }
}
