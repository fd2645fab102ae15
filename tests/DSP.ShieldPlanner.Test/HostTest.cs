// Plays the host's part for each test: a fresh stand-in host, a new BepInEx root, the plug-in
// loaded as the loader does, and a new game; then frames, key presses and panel clicks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using DSP.ShieldPlanner.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSP.ShieldPlanner.Test;

public abstract class HostTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _out;
    private readonly TextWriter _console = Console.Out;

    protected HostTest()
    {
        // The solver logs from its own thread: reads take the same lock as writes.
        _out = TextWriter.Synchronized(_log);
        Console.SetOut(_out);
    }

    public void Dispose()
    {
        Host.Reset();
        VFInput.inputing = false;
        VFInput.inFullscreenGUI = false;
        Console.SetOut(_console);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    protected string Log { get { lock (_out) return _log.ToString(); } }

    protected string ConfigPath => Path.Combine(Root, "config", "dsp.shieldplanner.cfg");

    /// <summary>The first planet's factory (the one the game starts on).</summary>
    protected static PlanetFactory Factory => GameMain.data.planets[0].factory;

    protected static PlayerAction_Build Build => GameMain.mainPlayer.controller.actionBuild;

    protected static string Status => ShieldPlannerUI.StatusText;

    /// <summary>Fresh host, root and plug-in (config text written first when given), then a new game.</summary>
    protected void Start(GameDesc desc = null, string config = null)
    {
        Host.Reset();
        VFInput.inputing = false;
        VFInput.inFullscreenGUI = false;
        Paths.SetRootPath(Root);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        DSPGame.StartGame(desc ?? new GameDesc());
        Host.RunFrame();
    }

    protected static void Frames(int n)
    {
        for (; n > 0; n--) Host.RunFrame();
    }

    protected static void Press(params KeyCode[] keys)
    {
        Host.PressKeys(keys);
        Host.RunFrame();
    }

    protected static void TogglePanel() => Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F8);

    protected static void WaitFor(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 30)
        {
            Host.RunFrame();
            Thread.Sleep(5);
        }
        Assert.True(done(), "timed out waiting for " + what);
    }

    protected static void WaitIdle() => WaitFor(() => !ShieldPlannerUI.IsBusy, "the solve");

    private static Transform Canvas => UIRoot.instance.uiGame.transform.parent;

    /// <summary>The open panel, or null.</summary>
    protected static Transform Window
    {
        get
        {
            Transform window = Canvas.Find("sp-config-window");
            return window != null && window.gameObject.activeSelf ? window : null;
        }
    }

    /// <summary>The banner's text, or null while it is hidden.</summary>
    protected static string Banner
    {
        get
        {
            Transform banner = Canvas.Find("sp-banner");
            return banner != null && banner.gameObject.activeSelf ? banner.GetComponent<Text>().text : null;
        }
    }

    /// <summary>The panel's button or checkbox whose text starts with the label.</summary>
    protected static Button ButtonFor(string label)
    {
        Assert.NotNull(Window);
        Button found = Tree(Window).Select(t =>
            t.GetComponent<MyCheckBox>() is MyCheckBox cb && cb.labelText.text.StartsWith(label) ? t.GetComponent<Button>()
            : t.GetComponent<UIButton>() is UIButton b && b.transform.Find("button-text").GetComponent<Text>().text.StartsWith(label) ? b.button
            : null).FirstOrDefault(b => b != null);
        Assert.True(found != null, "no control labelled " + label);
        return found;
    }

    /// <summary>Opens the panel and clicks a control, as a player does; one frame follows.</summary>
    protected static void Click(string label)
    {
        if (Window == null) TogglePanel();
        ButtonFor(label).OnPointerClick();
        Host.RunFrame();
    }

    protected static int ShieldPrebuilds() =>
        Factory.prebuildPool.Take(Factory.prebuildCursor).Count(p => p.id > 0 && p.protoId == 3008);

    private static IEnumerable<Transform> Tree(Transform t)
    {
        yield return t;
        for (int i = 0; i < t.childCount; i++)
            foreach (Transform c in Tree(t.GetChild(i))) yield return c;
    }
}
