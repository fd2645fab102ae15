// Stand-in for Unity's UnityEngine Material, Font, Resources and GUIUtility: plain storage for what
// the plug-in reads and writes; not Unity's code. No assets exist here.
using System.Collections.Generic;

namespace UnityEngine;

public class Material : Object
{
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

    public Material()
    {
    }

    /// <summary>0 for a property that was never set.</summary>
    public float GetFloat(string name)
    {
        return _floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public void SetFloat(string name, float value)
    {
        _floats[name] = value;
    }
}

public class Font : Object
{
    private Font()
    {
    }

    public Material material { get; set; }

    /// <summary>A font named fontName with its own material; size is not kept.</summary>
    public static Font CreateDynamicFontFromOSFont(string fontName, int size)
    {
        return new Font { name = fontName, material = new Material { name = "Font Material" } };
    }
}

public static class Resources
{
    /// <summary>Always null: the stand-in holds no assets.</summary>
    public static T Load<T>(string path) where T : Object
    {
        return null;
    }
}

public static class GUIUtility
{
    /// <summary>Plain storage standing in for the system clipboard; Host.Reset empties it.</summary>
    public static string systemCopyBuffer { get; set; } = "";
}
