// Stand-in for the game's world generation: a new game's planets with their buildings, veins,
// shield generators, dark fog bases and field mesh, made from a seed. Not the game's code.
using System;
using UnityEngine;

/// <summary>
/// Builds two planets from a GameDesc with one System.Random seeded by desc.seed, so every draw
/// (phases, directions, building picks) follows from that seed and the order of calls. The first
/// planet takes the described radius and kind and is populated before the second, a plain
/// 200-radius ocean planet, is made. Populate clusters buildings around one district per 60
/// buildings (at least one) and lays veins in patches of ten that cycle through six product ids. It
/// also adds shield entities and dark fog bases, each registering a core, turret and connector as
/// enemies with matching colliders, plus a nearby ruin. Non-gas planets get a 2562-point
/// golden-angle field mesh 60 above the surface.
/// </summary>
internal static class StandInWorld
{
    /// <summary>The first planet as the description asks, and a plain second planet to travel to.</summary>
    internal static PlanetData[] CreatePlanets(GameDesc desc)
    {
        var rng = new System.Random(desc.seed);
        var first = CreatePlanet(1, "行星 1", desc.planetRadius, desc.gasGiant, rng);
        Populate(first, desc, rng);
        var second = CreatePlanet(2, "行星 2", 200f, false, rng);
        return new[] { first, second };
    }

    private static PlanetData CreatePlanet(int id, string name, float radius, bool gas, System.Random rng)
    {
        var planet = new PlanetData
        {
            id = id,
            displayName = name,
            type = gas ? EPlanetType.Gas : EPlanetType.Ocean,
            radius = radius,
            realRadius = radius,
            scale = gas ? 10f : 1f
        };
        planet.aux.mainGrid.latitudeStepDeg = 0.36f * 200f / radius;
        planet.data.radius = radius;
        planet.data.phase = (float)(rng.NextDouble() * Math.PI * 2);
        planet.factory = new PlanetFactory { planet = planet };
        if (!gas)
        {
            var material = new Material();
            material.SetFloat("_K", 2.1f);
            planet.factory.planetATField = new PlanetATField
            {
                displayMaterial = material,
                physicsMeshVertsOriginal = FieldMesh(2562, radius + 60f)
            };
        }
        return planet;
    }

    private static void Populate(PlanetData planet, GameDesc desc, System.Random rng)
    {
        PlanetFactory factory = planet.factory;
        float r = planet.realRadius;
        // Buildings stand in a few factory districts.
        Vector3[] districts = new Vector3[Math.Max(1, desc.buildings / 60)];
        for (int i = 0; i < districts.Length; i++) districts[i] = RandomDir(rng);
        for (int i = 0; i < desc.buildings; i++)
        {
            Vector3 dir = Near(districts[i % districts.Length], 12f, rng);
            factory.AddEntity(LDB.BuildingIds[rng.Next(LDB.BuildingIds.Length)], Snap(planet, dir));
        }
        // Veins lie in patches of about ten nodes.
        Vector3 patch = RandomDir(rng);
        for (int i = 0; i < desc.veins; i++)
        {
            if (i % 10 == 0) patch = RandomDir(rng);
            int id = PlanetFactory.Append(ref factory.veinPool, ref factory.veinCursor);
            factory.veinPool[id] = new VeinData { id = id, productId = 1001 + i / 10 % 6, pos = Near(patch, 2f, rng) * r };
        }
        for (int i = 0; i < desc.shields; i++)
        {
            factory.AddEntity(3008, Snap(planet, RandomDir(rng)));
        }
        for (int i = 0; i < desc.darkFogBases; i++)
        {
            AddDarkFogBase(planet, RandomDir(rng), rng);
        }
    }

    /// <summary>A base core with a turret and a connector beside it, and an old crater near it.</summary>
    private static void AddDarkFogBase(PlanetData planet, Vector3 dir, System.Random rng)
    {
        PlanetFactory factory = planet.factory;
        float r = planet.realRadius;
        int core = AddEnemy(planet, dir * r, EColliderShape.Sphere, new Vector3(0, 0, 0), 9f);
        factory.enemyPool[core].dfGBaseId = factory.enemySystem.bases.cursor;
        factory.enemySystem.bases.Add(new DFGBaseComponent
        {
            id = factory.enemySystem.bases.cursor,
            enemyId = core,
            currentSensorRange = 50f + (float)rng.NextDouble() * 30f
        });

        Vector3 turretPos = Near(dir, 5f, rng) * r;
        int turret = AddEnemy(planet, turretPos, EColliderShape.Box, new Vector3(2f, 3f, 2f), 0f);
        factory.enemyPool[turret].dfGTurretId = factory.enemySystem.turrets.cursor;
        factory.enemySystem.turrets.Add(new DFGTurretComponent
        {
            id = factory.enemySystem.turrets.cursor,
            enemyId = turret,
            muzzleWPos = turretPos * 1.02f,
            sensorRange = 40f,
            realAttactRange = 32f
        });

        int connector = AddEnemy(planet, Near(dir, 5f, rng) * r, EColliderShape.Capsule, new Vector3(4f, 0f, 0f), 1.5f);
        factory.enemyPool[connector].dfGConnectorId = connector;

        int ruin = PlanetFactory.Append(ref factory.ruinPool, ref factory.ruinCursor);
        factory.ruinPool[ruin] = new RuinData { id = ruin, modelIndex = 406, pos = Near(dir, 15f, rng) * r };
    }

    private static int AddEnemy(PlanetData planet, Vector3 pos, EColliderShape shape, Vector3 ext, float radius)
    {
        PlanetFactory factory = planet.factory;
        int id = PlanetFactory.Append(ref factory.enemyPool, ref factory.enemyCursor);
        planet.physics.colliders.Add(new ColliderData
        {
            idType = 1,
            isForBuild = true,
            shape = shape,
            pos = pos,
            ext = ext,
            q = Quaternion.FromToRotation(Vector3.up, pos.normalized),
            radius = radius
        });
        factory.enemyPool[id] = new EnemyData { id = id, pos = pos, colliderId = planet.physics.colliders.Count - 1 };
        return id;
    }

    private static Vector3 Snap(PlanetData planet, Vector3 dir) => planet.aux.mainGrid.SnapTo(dir) * planet.realRadius;

    private static Vector3 RandomDir(System.Random rng)
    {
        double z = rng.NextDouble() * 2 - 1, a = rng.NextDouble() * Math.PI * 2, s = Math.Sqrt(1 - z * z);
        return new Vector3((float)(s * Math.Cos(a)), (float)z, (float)(s * Math.Sin(a)));
    }

    /// <summary>A direction within about spreadDeg of centre.</summary>
    private static Vector3 Near(Vector3 centre, float spreadDeg, System.Random rng)
    {
        float t = spreadDeg * Mathf.Deg2Rad * (float)rng.NextDouble();
        Vector3 offset = RandomDir(rng);
        offset = (offset - Vector3.Dot(offset, centre) * centre).normalized;
        return (centre * Mathf.Cos(t) + offset * Mathf.Sin(t)).normalized;
    }

    /// <summary>The field's mesh: n points spread evenly over a sphere of this radius.</summary>
    private static Vector3[] FieldMesh(int n, float radius)
    {
        var verts = new Vector3[n];
        double golden = Math.PI * (3 - Math.Sqrt(5));
        for (int i = 0; i < n; i++)
        {
            double y = 1 - 2 * (i + 0.5) / n, s = Math.Sqrt(1 - y * y), a = golden * i;
            verts[i] = new Vector3((float)(s * Math.Cos(a)), (float)y, (float)(s * Math.Sin(a))) * radius;
        }
        return verts;
    }
}
