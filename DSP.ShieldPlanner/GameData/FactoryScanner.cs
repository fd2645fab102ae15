/*
 * Reads a planet factory's pools and turns game objects into unit directions from the planet
 * centre, some paired with avoidance radii in meters. ScanDarkFog walks enemy bases, crater ruins,
 * ground Dark Fog buildings and turrets according to the avoid mode, and collects every zone in a
 * DarkFogScanResult through AddZoneClamped. AddColliderZones breaks long capsules and boxes into
 * chains of smaller zones. ScanBuildings, ScanVeins and ScanExistingShields return plain direction
 * lists and skip positions near the planet centre. OverlapsCollider and
 * OverlapsEnemyBuildColliders test a point against the same linked build colliders, and
 * MetersToAngleDeg turns surface distances into central angles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSP.ShieldPlanner.GameData
{
    public static class FactoryScanner
    {
        /// <summary>
        /// Radii in meters: the core clearance is used for base cores and craters, and the shield
        /// half radius is the clearance added around each building collider.
        /// </summary>
        public const float DarkFogCoreClearanceM = 14.25f;
        public const float DarkFogBuildingClearanceM = 3.5f;
        public const float ShieldHalfRadiusM = 2.8f;

        /// <summary>地表距离(米)->球心夹角(度)</summary>
        public static double MetersToAngleDeg(double meters, double planetRadius)
        {
            // Non-positive distances and radii of 0.1 or less give 0 degrees rather than a
            // division by a near-zero radius.
            if (meters <= 0 || planetRadius <= 0.1) return 0;
            // Meters are treated as a chord, so angle = 2·asin(m / 2R). For R = 200 and m = 20 the
            // ratio is 0.05, giving about 5.73°. Clamping the ratio to 1 keeps Asin defined and
            // caps the result at 180°.
            double ratio = Math.Min(1.0, meters / (2.0 * planetRadius));
            return 2.0 * Math.Asin(ratio) * 180.0 / Math.PI;
        }

        /// <summary>
        /// 地面黑雾建筑：非太空、非动态，且属于基地/连接器/复制器/炮塔/护盾/建造者之一；
        /// 排除 unitId 与 dfRelayId 的实体。
        /// </summary>
        internal static bool IsGroundDarkFogBuilding(in EnemyData e)
        {
            // Space entities, dynamic entities, units and relays are rejected first, so only
            // static ground structures with one of the listed component ids pass.
            if (e.isSpace || e.dynamic || e.unitId > 0 || e.dfRelayId > 0) return false;
            return e.dfGBaseId > 0 || e.dfGConnectorId > 0 || e.dfGReplicatorId > 0 ||
                   e.dfGTurretId > 0 || e.dfGShieldId > 0 || e.builderId > 0;
        }

        /// <summary>碰撞器处理点在 clearanceM 内（球/盒/胶囊）。</summary>
        public static bool OverlapsCollider(in ColliderData cd, Vector3 point, float clearanceM)
        {
            // Every branch compares squared distances with a strict '<', so a point exactly at the
            // clearance distance does not count as overlapping.
            switch (cd.shape)
            {
                case EColliderShape.Sphere:
                {
                    float r = cd.radius + clearanceM;
                    return (point - cd.pos).sqrMagnitude < r * r;
                }
                case EColliderShape.Capsule:
                {
                    // The capsule core is the segment from pos−ext to pos+ext. The point is
                    // projected onto it, and t is clamped to 0..1 so the nearest point stays on
                    // the segment. A near-zero segment uses its start.
                    Vector3 w1 = cd.pos - cd.ext, w2 = cd.pos + cd.ext;
                    Vector3 seg = w2 - w1;
                    float ss = seg.sqrMagnitude;
                    float t = ss > 1e-6f ? Mathf.Clamp01(Vector3.Dot(point - w1, seg) / ss) : 0f;
                    Vector3 cp = w1 + seg * t;
                    float r = cd.radius + clearanceM;
                    return (point - cp).sqrMagnitude < r * r;
                }
                case EColliderShape.Box:
                {
                    // The point is rotated into the box's local frame and clamped to the
                    // half-extents to find the nearest box point. A point inside the box has
                    // distance 0, so it overlaps whenever clearanceM is positive.
                    Vector3 lp = Quaternion.Inverse(cd.q) * (point - cd.pos);
                    Vector3 cp = new Vector3(Mathf.Clamp(lp.x, -cd.ext.x, cd.ext.x),
                                             Mathf.Clamp(lp.y, -cd.ext.y, cd.ext.y),
                                             Mathf.Clamp(lp.z, -cd.ext.z, cd.ext.z));
                    return (lp - cp).sqrMagnitude < clearanceM * clearanceM;
                }
                // Any other shape is treated as a single point at cd.pos with only the clearance
                // as radius.
                default:
                    return (point - cd.pos).sqrMagnitude < clearanceM * clearanceM;
            }
        }

        /// <summary>点是否落在敌方建筑任一建造碰撞器的 clearanceM 内；checkedAny 表示是否判定过至少一个碰撞器。</summary>
        public static bool OverlapsEnemyBuildColliders(PlanetPhysics physics, int colliderId, Vector3 point,
                                                       float clearanceM, out bool checkedAny)
        {
            // checkedAny tells callers whether any build collider was actually tested, so "no
            // overlap" can be told apart from "nothing to test".
            checkedAny = false;
            if (physics == null || colliderId <= 0) return false;
            int id = colliderId, safety = 0;
            // Colliders form a chain through cd.link. The walk stops at a non-positive link or
            // after 32 steps, which bounds it even if links loop.
            while (id > 0 && safety++ < 32)
            {
                ColliderData cd = physics.GetColliderData(id);
                // The next link is read before the filter so that the 'continue' below still
                // advances along the chain.
                id = cd.link;
                if (cd.idType == 0 || !cd.isForBuild) continue;
                checkedAny = true;
                if (OverlapsCollider(in cd, point, clearanceM)) return true;
            }
            return false;
        }

        /// <summary>实体无逐个搜索区半径：需同时考虑碰撞器本身与 2.8m 盾体在地表的接触半径。
        /// 有界碰撞器用网格采样化为一簇搜索点，按形状判定——薄型/偏心的碰撞器
        /// 不会被最宽处半径假性覆盖。</summary>
        private static void AddZoneClamped(DarkFogScanResult res, Vector3 dir, float radiusM, bool isAggro)
        {
            // Near-zero vectors are dropped. Otherwise the direction is normalized and stored with
            // its radius in meters. Aggro zones are counted, and MaxRadiusM keeps the largest
            // radius seen.
            if (dir.sqrMagnitude <= 0.01f) return;
            res.Zones.Add((dir.normalized, radiusM));
            if (isAggro) res.AggroZones++;
            if (radiusM > res.MaxRadiusM) res.MaxRadiusM = radiusM;
        }

        /// <summary>
        /// Walks the same build-collider chain as OverlapsEnemyBuildColliders, with the same
        /// 32-step cap, and turns each collider into one or more zones whose radius includes
        /// clearanceM.
        /// </summary>
        private static void AddColliderZones(PlanetPhysics physics, int colliderId, float clearanceM,
                                             DarkFogScanResult res)
        {
            int id = colliderId, safety = 0;
            while (id > 0 && safety++ < 32)
            {
                ColliderData cd = physics.GetColliderData(id);
                id = cd.link;
                if (cd.idType == 0 || !cd.isForBuild) continue;
                // A collider at the planet centre has no usable direction, so it is skipped.
                if (cd.pos.sqrMagnitude <= 0.01f) continue; // 地心奇点兜底
                switch (cd.shape)
                {
                    case EColliderShape.Sphere:
                    {
                        AddZoneClamped(res, cd.pos, cd.radius + clearanceM, false);
                        break;
                    }
                    case EColliderShape.Capsule:
                    {
                        float halfLen = cd.ext.magnitude;
                        // A capsule with a half length of 2.5 m or less gets one zone whose radius
                        // covers its full length plus its own radius and the clearance.
                        if (halfLen <= 2.5f) { AddZoneClamped(res, cd.pos, halfLen + cd.radius + clearanceM, false); break; }
                        // Longer capsules are sampled with N intervals and N+1 points, spaced at
                        // most 2.5 m apart. With halfLen 6, 12/2.5 = 4.8 gives N = 5: six points
                        // 2.4 m apart, each with radius cd.radius + clearance.
                        int N = Mathf.Max(2, Mathf.CeilToInt(2f * halfLen / 2.5f));
                        Vector3 a = cd.pos - cd.ext, b = cd.pos + cd.ext;
                        float r = cd.radius + clearanceM;
                        for (int k = 0; k <= N; k++)
                            AddZoneClamped(res, Vector3.Lerp(a, b, (float)k / N), r, false);
                        break;
                    }
                    case EColliderShape.Box:
                    {
                        float hx = Mathf.Abs(cd.ext.x), hy = Mathf.Abs(cd.ext.y), hz = Mathf.Abs(cd.ext.z);
                        float max, cross1, cross2;
                        Vector3 along;
                        // Picks the longest half-extent as the sampling axis. Ties go to x, then
                        // y. The other two half-extents become the cross sizes.
                        if (hx >= hy && hx >= hz) { max = hx; along = Vector3.right; cross1 = hy; cross2 = hz; }
                        else if (hy >= hx && hy >= hz) { max = hy; along = Vector3.up; cross1 = hx; cross2 = hz; }
                        else { max = hz; along = Vector3.forward; cross1 = hx; cross2 = hy; }
                        // Boxes whose longest half-extent is at most 3 m get one zone sized from
                        // the x and z half-extents plus clearance.
                        if (max <= 3f)
                        {
                            float r = Mathf.Sqrt(hx * hx + hz * hz) + clearanceM;
                            AddZoneClamped(res, cd.pos, r, false);
                        }
                        else
                        {
                            // Longer boxes use the larger cross half-extent plus clearance and
                            // sample along the long axis. With max = 5, N = ceil(4) = 4, so t runs
                            // through −5, −2.5, 0, 2.5 and 5.
                            float r = Mathf.Max(cross1, cross2) + clearanceM;
                            int N = Mathf.Max(2, Mathf.CeilToInt(2f * max / 2.5f));
                            for (int k = 0; k <= N; k++)
                            {
                                float t = -max + 2f * max * k / N;
                                // The local offset along the chosen axis is rotated by cd.q into
                                // world space before being added to the box centre.
                                Vector3 e = cd.pos + (cd.q * (along * t));
                                AddZoneClamped(res, e, r, false);
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 扫描星球上所有黑雾结构。
        /// 基地：核心按 DarkFogCoreClearanceM 避让；AggroRange 模式下再加区域传感器半径（无值时取 60）+ 余量。
        /// 陨坑：按核心半径避让。
        /// 地面建筑：记录方向，并按自身碰撞器形状 + 盾半径避让。
        /// 旋转炮（仅 AggroRange）：max(sensorRange, realAttactRange) + 余量。
        /// </summary>
        public static DarkFogScanResult ScanDarkFog(PlanetFactory factory, DarkFogAvoidMode mode,
                                                    float aggroMarginM = 8f)
        {
            DarkFogScanResult res = new DarkFogScanResult();
            // Ignore returns an empty result. Every other mode records base cores and craters.
            if (mode == DarkFogAvoidMode.Ignore) return res;
            // The aggro margin is held to 0..40 m, so callers cannot create negative or very large
            // padding.
            float margin = Mathf.Clamp(aggroMarginM, 0f, 40f);

            EnemyData[] enemies = factory.enemyPool;
            DFGBaseComponent[] bases = factory.enemySystem?.bases?.buffer;
            if (bases != null && enemies != null)
            {
                // Slots run from 1 up to the cursor. A slot is used only if its id matches its
                // index and its enemyId lies inside the enemy pool, so freed or stale slots are
                // skipped.
                int bc = factory.enemySystem.bases.cursor;
                for (int i = 1; i < bc; i++)
                {
                    DFGBaseComponent b = bases[i];
                    if (b == null || b.id != i || b.enemyId <= 0 || b.enemyId >= factory.enemyCursor) continue;
                    ref EnemyData e = ref enemies[b.enemyId];
                    // The enemy slot must still hold the same id; otherwise the base refers to an
                    // entity that no longer exists.
                    if (e.id != b.enemyId) continue;

                    Vector3 p = new Vector3((float)e.pos.x, (float)e.pos.y, (float)e.pos.z);
                    if (p.sqrMagnitude <= 0.01f) continue;
                    Vector3 dir = p.normalized;

                    res.ActiveBases++;
                    AddZoneClamped(res, dir, DarkFogCoreClearanceM, false); // 结构核心必须避让
                    if (mode == DarkFogAvoidMode.AggroRange)
                    {
                        // A base with no sensor range falls back to 60 m. With the default margin
                        // of 8 that gives a 68 m aggro zone in the same direction as the core
                        // zone.
                        float r = b.currentSensorRange > 0.1f ? b.currentSensorRange : 60f;
                        AddZoneClamped(res, dir, r + margin, true);
                    }
                }
            }

            RuinData[] ruins = factory.ruinPool;
            if (ruins != null)
            {
                int rc = factory.ruinCursor;
                for (int i = 1; i < rc; i++)
                {
                    ref RuinData ru = ref ruins[i];
                    // Only live ruins whose modelIndex is 406 and that lie away from the centre
                    // are counted as craters.
                    if (ru.id != i || ru.modelIndex != 406 || ru.pos.sqrMagnitude <= 0.01f) continue;
                    res.Craters++;
                    AddZoneClamped(res, ru.pos.normalized, DarkFogCoreClearanceM, false); // 陨坑按核心半径避让
                }
            }

            // 地面黑雾建筑：逐个记录方向
            if (mode == DarkFogAvoidMode.Buildings || mode == DarkFogAvoidMode.AggroRange)
            {
                // Both the Buildings and AggroRange modes record each ground building's direction.
                if (enemies != null)
                {
                    PlanetPhysics physics = factory.planet?.physics;
                    int ec = factory.enemyCursor;
                    for (int i = 1; i < ec; i++)
                    {
                        ref EnemyData e = ref enemies[i];
                        if (e.id != i || !IsGroundDarkFogBuilding(in e)) continue;
                        Vector3 p = new Vector3((float)e.pos.x, (float)e.pos.y, (float)e.pos.z);
                        if (p.sqrMagnitude <= 0.01f) continue;
                        // The direction is kept even when no collider zones can be added, i.e.
                        // when physics is missing or colliderId is 0.
                        res.BuildingDirs.Add(p.normalized);
                        res.Buildings++;
                        // 按结构自身碰撞器形状加盾半径避让
                        if (physics != null && e.colliderId > 0)
                            AddColliderZones(physics, e.colliderId, ShieldHalfRadiusM, res);
                    }
                }
            }

            // 旋转炮独立威胁源——不绑基地结构。
            // 范围 = max(sensorRange, realAttactRange)，无有效范围的炮不计入。
            DataPool<DFGTurretComponent> turrets = factory.enemySystem?.turrets;
            if (mode == DarkFogAvoidMode.AggroRange && turrets != null)
            {
                int tc = turrets.cursor;
                for (int i = 1; i < tc; i++)
                {
                    // The turret's stored muzzle position is the default. If the owning enemy slot
                    // is valid and still matches, that entity's position replaces it.
                    ref DFGTurretComponent tt = ref turrets.buffer[i];
                    if (tt.id != i) continue;
                    Vector3 muzzle = tt.muzzleWPos;
                    if (enemies != null && tt.enemyId > 0 && tt.enemyId < factory.enemyCursor)
                    {
                        ref EnemyData tn = ref enemies[tt.enemyId];
                        if (tn.id == tt.enemyId)
                            muzzle = new Vector3((float)tn.pos.x, (float)tn.pos.y, (float)tn.pos.z);
                    }
                    if (muzzle.sqrMagnitude <= 0.01f) continue;
                    // The larger of the two ranges is used. With sensorRange 30, realAttactRange
                    // 40 and margin 8, the zone radius is 48 m. Turrets at 0.1 m or below are
                    // skipped.
                    float range = Mathf.Max(tt.sensorRange, tt.realAttactRange);
                    if (range <= 0.1f) continue;
                    AddZoneClamped(res, muzzle.normalized, range + margin, true);
                }
            }

            return res;
        }

        /// <summary>
        /// 建筑扫描：由 EntityData 与 PrebuildData 驱动，可按尺寸与原型 ID 过滤。
        /// </summary>
        public static List<Vector3> ScanBuildings(PlanetFactory factory, int minBuildSize = 2,
                                                  HashSet<int> excludeProtoIds = null)
        {
            // Collects directions from both placed entities and prebuilds. Slots with non-positive
            // protoId count as empty, and excluded prototype ids are dropped.
            List<Vector3> buildingPoints = new List<Vector3>();

            EntityData[] pool = factory.entityPool;
            int count = factory.entityCursor;
            for (int i = 1; i < count; i++)
            {
                EntityData e = pool[i];
                if (e.protoId <= 0) continue;
                if (excludeProtoIds != null && excludeProtoIds.Contains(e.protoId)) continue;
                // A minBuildSize of 1 or less skips the size lookup entirely. Otherwise unknown
                // prototypes, which GetBuildSize reports as 1, are filtered out.
                if (minBuildSize > 1 && GetBuildSize(e.protoId) < minBuildSize) continue;

                if (e.pos.sqrMagnitude <= 0.01f) continue;
                buildingPoints.Add(e.pos.normalized);
            }

            PrebuildData[] prebuilds = factory.prebuildPool;
            count = factory.prebuildCursor;
            for (int i = 1; i < count; i++)
            {
                PrebuildData pb = prebuilds[i];
                if (pb.protoId <= 0) continue;
                if (excludeProtoIds != null && excludeProtoIds.Contains(pb.protoId)) continue;
                if (minBuildSize > 1 && GetBuildSize(pb.protoId) < minBuildSize) continue;

                if (pb.pos.sqrMagnitude <= 0.01f) continue;
                buildingPoints.Add(pb.pos.normalized);
            }

            return buildingPoints;
        }

        public static List<Vector3> ScanVeins(PlanetFactory factory)
        {
            List<Vector3> veinPoints = new List<Vector3>();
            VeinData[] pool = factory.veinPool;
            int count = factory.veinCursor;
            for (int i = 1; i < count; i++)
            {
                VeinData vein = pool[i];
                // Only live vein slots, where the id matches the index and a product is set,
                // become directions.
                if (vein.id != i || vein.productId <= 0) continue;
                if (vein.pos.sqrMagnitude <= 0.01f) continue;
                veinPoints.Add(vein.pos.normalized);
            }
            return veinPoints;
        }

        /// <summary>
        /// Matches entities and prebuilds by exact prototype id and returns their unit directions.
        /// </summary>
        public static List<Vector3> ScanExistingShields(PlanetFactory factory, int shieldProtoId)
        {
            var existing = new List<Vector3>();
            EntityData[] pool = factory.entityPool;
            int count = factory.entityCursor;
            for (int i = 1; i < count; i++)
            {
                EntityData e = pool[i];
                if (e.protoId != shieldProtoId) continue;
                if (e.pos.sqrMagnitude <= 0.01f) continue;
                existing.Add(e.pos.normalized);
            }
            // 预建中的盾也算在内，避免重复消耗
            PrebuildData[] prebuilds = factory.prebuildPool;
            count = factory.prebuildCursor;
            for (int i = 1; i < count; i++)
            {
                PrebuildData pb = prebuilds[i];
                if (pb.protoId != shieldProtoId) continue;
                if (pb.pos.sqrMagnitude <= 0.01f) continue;
                existing.Add(pb.pos.normalized);
            }
            return existing;
        }

        /// <summary>
        /// Returns the larger blueprint box side, rounded, so (3.2, 5.6) gives 6. A missing item or
        /// prefab, or any exception during lookup, gives 1.
        /// </summary>
        public static int GetBuildSize(int protoId)
        {
            try
            {
                ItemProto ip = LDB.items.Select(protoId);
                if (ip?.prefabDesc != null)
                {
                    Vector2 size = ip.prefabDesc.blueprintBoxSize;
                    return size.x > size.y ? Mathf.RoundToInt(size.x) : Mathf.RoundToInt(size.y);
                }
            }
            catch { }
            return 1;
        }
    }
}
