// Stand-in for the game's planet types: the planet with its grid, terrain and physics, the factory
// with its entity, prebuild, vein, enemy and ruin pools, dark fog components and the shield field.
// Plain data plus the bookkeeping callers rely on; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EPlanetType
{
    None,
    Vocano,
    Ocean,
    Desert,
    Ice,
    Gas
}

public enum EColliderShape
{
    Sphere,
    Capsule,
    Box
}

public struct EntityData
{
    public int id;
    public int protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Vector3 pos2;
    public Quaternion rot;
    public Quaternion rot2;
}

public struct VeinData
{
    public int id;
    public int productId;
    public Vector3 pos;
}

public struct EnemyData
{
    public int id;
    public bool isSpace;
    public bool dynamic;
    public int unitId;
    public int dfRelayId;
    public int dfGBaseId;
    public int dfGConnectorId;
    public int dfGReplicatorId;
    public int dfGTurretId;
    public int dfGShieldId;
    public int builderId;
    public int colliderId;
    public VectorLF3 pos;
}

public struct RuinData
{
    public int id;
    public int modelIndex;
    public Vector3 pos;
}

public class DFGBaseComponent
{
    public int id;
    public int enemyId;
    public float currentSensorRange;
}

public struct DFGTurretComponent
{
    public int id;
    public int enemyId;
    public Vector3 muzzleWPos;
    public float sensorRange;
    public float realAttactRange;
}

public class EnemyDFGroundSystem
{
    public DataPool<DFGBaseComponent> bases = new DataPool<DFGBaseComponent>();
    public DataPool<DFGTurretComponent> turrets = new DataPool<DFGTurretComponent>();
}

public struct ColliderData
{
    public int idType;
    public bool isForBuild;
    public EColliderShape shape;
    public Vector3 pos;
    public Vector3 ext;
    public Quaternion q;
    public float radius;
    /// <summary>The next collider of the same object, 0 at the end of the chain.</summary>
    public int link;
}

public class PlanetPhysics
{
    internal readonly List<ColliderData> colliders = new List<ColliderData> { default };

    public ColliderData GetColliderData(int id) => id > 0 && id < colliders.Count ? colliders[id] : default;
}

public struct FieldGeneratorComponent
{
    public int id;
    public int entityId;
    /// <summary>xyz: the generator's position.</summary>
    public Vector4 holder;
}

public class DefenseSystem
{
    public DataPool<FieldGeneratorComponent> fieldGenerators = new DataPool<FieldGeneratorComponent>();
}

/// <summary>The planet's shield field as the game reports it.</summary>
public class PlanetATField
{
    public Material displayMaterial;
    public float[] physicsArgs = new float[4];
    public float globeFillRatio;
    public float globeDefenceCoveryRatio;
    public DefenseSystem defense = new DefenseSystem();
    public int generatorCount;
    public Vector3[] physicsMeshVertsOriginal;
}

/// <summary>The planet's latitude/longitude build grid.</summary>
public class PlanetGrid
{
    /// <summary>Grid step in degrees of latitude.</summary>
    public float latitudeStepDeg;

    /// <summary>Snaps a direction to the nearest grid point and returns it as a unit direction.</summary>
    public Vector3 SnapTo(Vector3 dir)
    {
        Vector3 n = dir.normalized;
        double step = latitudeStepDeg;
        double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, n.y))) * 180.0 / Math.PI;
        double lon = Math.Atan2(n.x, -n.z) * 180.0 / Math.PI;
        lat = Math.Round(lat / step) * step;
        // Each latitude ring holds as many cells as fit its circumference.
        int cells = Math.Max(1, (int)Math.Round(360.0 * Math.Cos(lat * Math.PI / 180.0) / step));
        double lonStep = 360.0 / cells;
        lon = Math.Round(lon / lonStep) * lonStep;
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0;
        return new Vector3((float)(Math.Cos(la) * Math.Sin(lo)), (float)Math.Sin(la), (float)(-Math.Cos(la) * Math.Cos(lo)));
    }
}

public class PlanetAuxData
{
    public PlanetGrid mainGrid = new PlanetGrid();
}

/// <summary>Terrain heights: smooth hills and basins around the radius; basins under it hold water.</summary>
public class PlanetRawData
{
    internal float radius;
    internal float phase;

    public float QueryModifiedHeight(Vector3 pos)
    {
        Vector3 n = pos.normalized;
        float h = Mathf.Sin(3f * n.x + phase) * Mathf.Cos(2f * n.z - phase) + 0.5f * Mathf.Sin(5f * n.y + 2f * phase);
        return radius + 1.2f * h;
    }
}

public class PlanetData
{
    public int id;
    public string displayName;
    public EPlanetType type;
    public float radius = 200f;
    public float realRadius = 200f;
    public float scale = 1f;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public PlanetAuxData aux = new PlanetAuxData();
    public PlanetRawData data = new PlanetRawData();
    public PlanetPhysics physics = new PlanetPhysics();
}

public class PlanetFactory
{
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public VeinData[] veinPool = new VeinData[16];
    public int veinCursor = 1;
    public EnemyData[] enemyPool = new EnemyData[16];
    public int enemyCursor = 1;
    public RuinData[] ruinPool = new RuinData[16];
    public int ruinCursor = 1;
    public EnemyDFGroundSystem enemySystem = new EnemyDFGroundSystem();
    public PlanetATField planetATField;

    /// <summary>The planet view has loaded: the factory is ready for use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareFactory()
    {
        planet.factoryLoaded = true;
    }

    /// <summary>Adds a prebuild for the drones to build and returns its id.</summary>
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        int id = Append(ref prebuildPool, ref prebuildCursor);
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }

    /// <summary>Stand-in bookkeeping: adds a built entity and returns its id.</summary>
    public int AddEntity(int protoId, Vector3 pos)
    {
        int id = Append(ref entityPool, ref entityCursor);
        ItemProto item = LDB.items.Select(protoId);
        entityPool[id] = new EntityData
        {
            id = id,
            protoId = protoId,
            modelIndex = (short)(item?.ModelIndex ?? 0),
            pos = pos,
            rot = Quaternion.FromToRotation(Vector3.up, pos.normalized)
        };
        // A built shield generator joins the planet's field.
        if (protoId == 3008 && planetATField != null)
        {
            var pool = planetATField.defense.fieldGenerators;
            int slot = pool.cursor;
            pool.Add(new FieldGeneratorComponent { id = slot, entityId = id, holder = new Vector4(pos.x, pos.y, pos.z, 0f) });
            planetATField.generatorCount++;
        }
        return id;
    }

    /// <summary>Finishes a prebuild as the drones would: it becomes an entity. Returns the entity id, or 0.</summary>
    public int BuildPrebuild(int prebuildId)
    {
        PrebuildData pb = prebuildPool[prebuildId];
        if (pb.id != prebuildId || pb.protoId <= 0)
        {
            return 0;
        }
        prebuildPool[prebuildId] = default;
        return AddEntity(pb.protoId, pb.pos);
    }

    internal static int Append<T>(ref T[] pool, ref int cursor)
    {
        if (cursor >= pool.Length)
        {
            Array.Resize(ref pool, pool.Length * 2);
        }
        return cursor++;
    }
}
