// Stand-in for Unity's UnityEngine Time and Input, plus Host, a stand-in-only driver that runs
// frames and presses keys in place of the engine's player loop; not Unity's code.
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine;

public static class Time
{
    private static readonly Stopwatch Clock;

    // An explicit static constructor starts the clock when Time is first touched.
    static Time()
    {
        Clock = Stopwatch.StartNew();
    }

    /// <summary>Sum of the deltas of every frame run so far.</summary>
    public static float time { get; internal set; }

    /// <summary>Delta of the current (or last) frame; 0 before the first one.</summary>
    public static float deltaTime { get; internal set; }

    /// <summary>Number of frames started; the first frame is 1.</summary>
    public static int frameCount { get; internal set; }

    /// <summary>Real seconds elapsed, independent of frames.</summary>
    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
}

/// <summary>Key state as Host sets it for the current frame.</summary>
public static class Input
{
    internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key)
    {
        return Held.Contains(key);
    }

    public static bool GetKeyDown(KeyCode key)
    {
        return Down.Contains(key);
    }

    public static bool GetKeyUp(KeyCode key)
    {
        return Up.Contains(key);
    }
}

/// <summary>
/// Drives the stand-in engine. Everything runs on the caller's thread; the engine state is global,
/// so callers must not run frames from several threads at once.
/// </summary>
public static class Host
{
    private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> Released = new HashSet<KeyCode>();

    /// <summary>
    /// The keys go down on the next RunFrame (GetKeyDown and GetKey true during it), are released
    /// when it ends, and report GetKeyUp during the frame after.
    /// </summary>
    public static void PressKeys(params KeyCode[] keys)
    {
        Pressed.UnionWith(keys);
    }

    /// <summary>
    /// Advances Time, applies the pressed keys, then calls Update once on every live MonoBehaviour
    /// that is enabled with its GameObject active in the hierarchy, in creation order. Behaviours
    /// added during the frame wait for the next one; ones destroyed meanwhile are skipped.
    /// Exceptions from Update propagate; keys are released either way.
    /// </summary>
    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Time.frameCount++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Input.Up.UnionWith(Released);
        Input.Down.UnionWith(Pressed);
        Input.Held.UnionWith(Pressed);
        Released.Clear();
        Pressed.Clear();
        try
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Messages.Send(behaviour, "Update");
                }
            }
        }
        finally
        {
            Released.UnionWith(Input.Held);
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Up.Clear();
        }
    }

    /// <summary>
    /// Destroys every live GameObject (OnDestroy runs), and clears key state and the clipboard.
    /// Time keeps running.
    /// </summary>
    public static void Reset()
    {
        Pressed.Clear();
        Released.Clear();
        Input.Held.Clear();
        Input.Down.Clear();
        Input.Up.Clear();
        GUIUtility.systemCopyBuffer = "";
        foreach (GameObject go in GameObject.Live.ToArray())
        {
            if (go.transform.parent is null)
            {
                Object.DestroyImmediate(go);
            }
        }
        foreach (GameObject go in GameObject.Live.ToArray())
        {
            Object.DestroyImmediate(go);
        }
    }
}
