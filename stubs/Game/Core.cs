// Stand-in for the game's own assembly (global namespace): double-precision vectors, data pools,
// the item table, input flags and key combinations. Plain data plus the bookkeeping callers use.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct VectorLF3
{
    public double x, y, z;

    public static readonly VectorLF3 zero = new VectorLF3(0, 0, 0);

    public VectorLF3(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
}

/// <summary>A pool of components: slot i is live when buffer[i].id == i; slot 0 is never used.</summary>
public class DataPool<T>
{
    public T[] buffer = new T[8];
    public int cursor = 1;

    /// <summary>Stand-in bookkeeping: appends an item and returns its slot.</summary>
    public int Add(T item)
    {
        if (cursor >= buffer.Length)
        {
            Array.Resize(ref buffer, buffer.Length * 2);
        }
        buffer[cursor] = item;
        return cursor++;
    }
}

public class PrefabDesc
{
    public Vector2 blueprintBoxSize;
}

public class ItemProto
{
    public int ID;
    public string Name;
    public int ModelIndex;
    public PrefabDesc prefabDesc;
}

public class ItemProtoSet
{
    private readonly Dictionary<int, ItemProto> _items = new Dictionary<int, ItemProto>();

    public ItemProto Select(int id) => _items.TryGetValue(id, out var item) ? item : null;

    internal void Add(int id, string name, int modelIndex, float boxSize)
    {
        _items[id] = new ItemProto
        {
            ID = id,
            Name = name,
            ModelIndex = modelIndex,
            prefabDesc = new PrefabDesc { blueprintBoxSize = new Vector2(boxSize, boxSize) }
        };
    }
}

/// <summary>The item table: the shield generator and the building kinds a planet holds.</summary>
public static class LDB
{
    public static readonly ItemProtoSet items = CreateItems();

    /// <summary>The building kinds the stand-in world places (not the shield generator).</summary>
    internal static readonly int[] BuildingIds = { 2001, 2101, 2201, 2303, 2302, 2203 };

    private static ItemProtoSet CreateItems()
    {
        var set = new ItemProtoSet();
        set.Add(3008, "行星护盾发生器", 453, 7f);
        set.Add(2001, "传送带", 35, 1f);
        set.Add(2101, "储物仓", 51, 3f);
        set.Add(2201, "电力感应塔", 44, 1f);
        set.Add(2303, "制造台", 65, 3f);
        set.Add(2302, "熔炉", 62, 3f);
        set.Add(2203, "风力涡轮机", 53, 3f);
        return set;
    }
}

public static class VFInput
{
    private static int _escapeUsedFrame = -1;

    public static bool inputing;
    public static bool inFullscreenGUI;

    /// <summary>Escape went down this frame and nothing has used it yet.</summary>
    public static bool escape => Input.GetKeyDown(KeyCode.Escape) && _escapeUsedFrame != Time.frameCount;

    public static void UseEscape()
    {
        _escapeUsedFrame = Time.frameCount;
    }
}

public enum ECombineKeyAction
{
    OnceClick,
    LongPress
}

/// <summary>A key with modifier bits: 1 Shift, 2 Ctrl, 4 Alt.</summary>
public struct CombineKey
{
    public int keyCode;
    public byte modifier;
    public ECombineKeyAction action;
    public bool noneKey;

    public CombineKey(int _keyCode, byte _modifier, ECombineKeyAction _action, bool _noneKey)
    {
        keyCode = _keyCode;
        modifier = _modifier;
        action = _action;
        noneKey = _noneKey;
    }

    /// <summary>True on the frame the key goes down while exactly these modifiers are held.</summary>
    public bool IsDown()
    {
        if (noneKey || !Input.GetKeyDown((KeyCode)keyCode))
        {
            return false;
        }
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        int held = (shift ? 1 : 0) | (ctrl ? 2 : 0) | (alt ? 4 : 0);
        return held == modifier;
    }

    public override string ToString()
    {
        if (noneKey)
        {
            return "None";
        }
        var parts = new List<string>();
        if ((modifier & 2) != 0) parts.Add("Ctrl");
        if ((modifier & 1) != 0) parts.Add("Shift");
        if ((modifier & 4) != 0) parts.Add("Alt");
        parts.Add(((KeyCode)keyCode).ToString());
        return string.Join(" + ", parts);
    }
}

public struct BuiltinKey
{
    public int id;
    public string name;
    public CombineKey key;
    public int conflictGroup;
    public bool canOverride;
}
