/*
 * Places shield prebuilds on a planet factory and answers the placement checks around them.
 * IsClearForShield first rejects a point near any live entity or prebuild. Unless dark fog is
 * ignored, it then rejects points near dark fog bases, certain ruins and ground dark fog
 * buildings. In AggroRange mode it also rejects points inside base sensor ranges and turret
 * ranges. NeedsFoundation compares the terrain height under a point with the planet radius, and
 * PlaceShield builds the prebuild record and hands it to the factory. The methods share no state
 * and read the factory pools or planet data at call time.
 */
using UnityEngine;
using DSP.ShieldPlanner;
using DSP.ShieldPlanner.Solver;

namespace DSP.ShieldPlanner.Placement;

// 放置护盾预建造
public static class PrebuildPlacer
{
    // 检查球面点周围是否空旷（无实体、无其它预建造、按模式避开黑雾）
    public static bool IsClearForShield(PlanetFactory factory, Vector3 gridPos, float minDist = 2.6f,
        GameData.DarkFogAvoidMode darkFogMode = GameData.DarkFogAvoidMode.Ignore,
        float darkFogAggroMarginM = 8f)
    {
        // Every distance test compares squared lengths; the default 2.6 m gives 6.76.
        float minDistSq = minDist * minDist;
        EntityData[] entityPool = factory.entityPool;
        // Pool scans start at index 1, and a slot counts only when its protoId is positive.
        for (int j = 1; j < factory.entityCursor; j++)
        {
            var e = entityPool[j];
            if (e.protoId > 0 && (e.pos - gridPos).sqrMagnitude < minDistSq)
            {
                return false;
            }
        }
        PrebuildData[] prebuildPool = factory.prebuildPool;
        for (int j = 1; j < factory.prebuildCursor; j++)
        {
            var b = prebuildPool[j];
            if (b.protoId > 0 && (b.pos - gridPos).sqrMagnitude < minDistSq)
            {
                return false;
            }
        }
        // Ignore mode returns here, so the ruin check and every dark fog check below are skipped.
        if (darkFogMode == GameData.DarkFogAvoidMode.Ignore)
        {
            return true;
        }

        // The margin is clamped to 0–40 m and affects only the AggroRange tests.
        float margin = Mathf.Clamp(darkFogAggroMarginM, 0f, 40f);
        // 黑雾基地与 modelIndex 406 的遗迹：14.25m 内不放
        const float buildingHazardMinDistSq = GameData.FactoryScanner.DarkFogCoreClearanceM * GameData.FactoryScanner.DarkFogCoreClearanceM;

        EnemyData[] enemyPool = factory.enemyPool;
        var bases = factory.enemySystem?.bases;
        if (bases != null && enemyPool != null)
        {
            for (int i = 1; i < bases.cursor; i++)
            {
                DFGBaseComponent br = bases.buffer[i];
                // A slot whose id differs from its index is treated as empty and skipped.
                if (br == null || br.id != i)
                {
                    continue;
                }
                int enemyId = br.enemyId;
                if (enemyId <= 0 || enemyId >= factory.enemyCursor)
                {
                    continue;
                }
                ref readonly EnemyData e = ref enemyPool[enemyId];
                if (e.id != enemyId)
                {
                    continue;
                }
                float dd = (new Vector3((float)e.pos.x, (float)e.pos.y, (float)e.pos.z) - gridPos).sqrMagnitude;
                if (dd < buildingHazardMinDistSq)
                {
                    return false;
                }
                if (darkFogMode == GameData.DarkFogAvoidMode.AggroRange)
                {
                    // A sensor range of 0.1 m or less falls back to 60 m. With the default 8 m
                    // margin that is a 68 m radius, or 4624 squared.
                    float sr = br.currentSensorRange > 0.1f ? br.currentSensorRange : 60f;
                    float er = sr + margin;
                    if (dd < er * er)
                    {
                        return false;
                    }
                }
            }
        }

        RuinData[] ruinPool = factory.ruinPool;
        if (ruinPool != null)
        {
            for (int j = 1; j < factory.ruinCursor; j++)
            {
                ref readonly RuinData r = ref ruinPool[j];
                if (r.id != j)
                {
                    continue;
                }
                if (r.modelIndex != 406)
                {
                    continue;
                }
                float dd = (r.pos - gridPos).sqrMagnitude;
                if (dd < buildingHazardMinDistSq)
                {
                    return false;
                }
            }
        }

        if (darkFogMode == GameData.DarkFogAvoidMode.Buildings ||
            darkFogMode == GameData.DarkFogAvoidMode.AggroRange)
        {
            if (enemyPool != null)
            {
                PlanetPhysics physics = factory.planet?.physics;
                // The collider probe radius is the larger of minDist and ShieldHalfRadiusM.
                float probe = Mathf.Max(minDist, GameData.FactoryScanner.ShieldHalfRadiusM);
                float idFallback = Mathf.Max(minDist, GameData.FactoryScanner.DarkFogBuildingClearanceM);
                float idFallbackSq = idFallback * idFallback;
                for (int i = 1; i < factory.enemyCursor; i++)
                {
                    ref readonly EnemyData enemy = ref enemyPool[i];
                    if (enemy.id != i || !GameData.FactoryScanner.IsGroundDarkFogBuilding(in enemy))
                    {
                        continue;
                    }
                    if (GameData.FactoryScanner.OverlapsEnemyBuildColliders(physics, enemy.colliderId, gridPos,
                            probe, out bool collidersChecked))
                    {
                        return false;
                    }
                    // When no colliders were checked, the centre distance against the larger of
                    // minDist and DarkFogBuildingClearanceM decides instead.
                    if (!collidersChecked &&
                        (new Vector3((float)enemy.pos.x, (float)enemy.pos.y, (float)enemy.pos.z) - gridPos).sqrMagnitude < idFallbackSq)
                    {
                        return false;
                    }
                }
            }
        }

        DataPool<DFGTurretComponent> turrets = factory.enemySystem?.turrets;
        if (darkFogMode == GameData.DarkFogAvoidMode.AggroRange && turrets != null)
        {
            for (int i = 1; i < turrets.cursor; i++)
            {
                ref readonly DFGTurretComponent t = ref turrets.buffer[i];
                if (t.id != i)
                {
                    continue;
                }
                Vector3 origin = t.muzzleWPos;
                // The muzzle position is the origin unless the turret's enemy slot is valid and
                // live, in which case that enemy's position replaces it.
                if (enemyPool != null && t.enemyId > 0 && t.enemyId < factory.enemyCursor)
                {
                    ref readonly EnemyData tEnemy = ref enemyPool[t.enemyId];
                    if (tEnemy.id == t.enemyId)
                    {
                        origin = new Vector3((float)tEnemy.pos.x, (float)tEnemy.pos.y, (float)tEnemy.pos.z);
                    }
                }
                // The larger of the sensor range and the attack range is used. A turret with both
                // at 0.1 m or less is skipped.
                float raw = Mathf.Max(t.sensorRange, t.realAttactRange);
                if (raw <= 0.1f)
                {
                    continue;
                }
                float er = raw + margin;
                if ((origin - gridPos).sqrMagnitude < er * er)
                {
                    return false;
                }
            }
        }
        return true;
    }

    // 球面点是否低于星球网格高度
    public static bool NeedsFoundation(PlanetData planet, Vector3 gridPos)
    {
        // Missing height data and any exception both count as not needing a foundation.
        try
        {
            if (planet.data == null)
            {
                return false;
            }
            float h = planet.data.QueryModifiedHeight(gridPos);
            // A point more than 0.15 m below the real radius needs one; on a 200 m planet the
            // cutoff is 199.85.
            return h < planet.realRadius - 0.15f;
        }
        catch
        {
            return false;
        }
    }

    // 在指定球面位置放一个护盾预建造
    public static int PlaceShield(PlanetFactory factory, Vector3 gridPos)
    {
        ItemProto shieldProto = LDB.items.Select(ShieldPlannerRunner.ShieldProtoId);
        // Returns -1 with a warning when the proto or its prefab is missing. Otherwise it returns
        // whatever AddPrebuildDataWithComponents returns.
        if (shieldProto == null || shieldProto.prefabDesc == null)
        {
            Plugin.Log.LogWarning("[ShieldPlanner] 未找到护盾原型 3008");
            return -1;
        }
        // The normalized position serves as the surface normal, so rot turns the model's up axis
        // to point away from the planet centre.
        Vector3 normal = gridPos.normalized;
        PrebuildData pb = new PrebuildData
        {
            protoId = ShieldPlannerRunner.ShieldProtoId,
            modelIndex = ShieldModels.GetModelIndex(factory, ShieldPlannerRunner.ShieldProtoId),
            pos = gridPos,
            pos2 = VectorLF3.zero,
            rot = Quaternion.FromToRotation(Vector3.up, normal),
            rot2 = Quaternion.identity,
        };
        return factory.AddPrebuildDataWithComponents(pb);
    }
}
