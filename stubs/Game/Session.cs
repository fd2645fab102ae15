// Stand-in for the game's session types: the running game, its data, the player and build tools,
// blueprints, and the game events the plug-in hooks (start, load, end, landing, takeoff, death,
// paste closed). Each event method makes the state change the game makes; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What a new game holds: its first planet and what stands on it.</summary>
public class GameDesc
{
    public int seed = 1;
    public float planetRadius = 200f;
    public bool gasGiant;
    public int buildings = 300;
    public int veins = 120;
    public int shields;
    public int darkFogBases = 2;
}

public class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static bool isRunning;
    public static bool isEnded;
    public static bool isLoading;
    public static bool isPaused;

    public bool isMenuDemo;

    public static Player mainPlayer => data?.mainPlayer;
    public static PlanetData localPlanet => data?.localPlanet;

    /// <summary>Returns to the main menu: the session ends and its data goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void End()
    {
        isRunning = false;
        isEnded = true;
        isPaused = false;
        data = null;
        instance = null;
        DSPGame.IsMenuDemo = true;
    }

    internal static void Begin(GameDesc desc)
    {
        instance = new GameMain();
        data = new GameData(desc);
        GameSave.savedGame = desc;
        DSPGame.IsMenuDemo = false;
        isEnded = false;
        isLoading = false;
        isPaused = false;
        isRunning = true;
        if (UIRoot.instance == null)
        {
            UIRoot.Create();
        }
        // The player starts on the first planet.
        data.ArrivePlanet(data.planets[0]);
    }
}

public static class DSPGame
{
    public static bool IsMenuDemo = true;

    /// <summary>Starts a new game from its description.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame(GameDesc desc)
    {
        GameMain.Begin(desc);
    }
}

public static class GameSave
{
    /// <summary>The world the stand-in's save holds: the last game started.</summary>
    internal static GameDesc savedGame;

    /// <summary>Loads a save: the running session ends and the saved world, built anew, begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        GameDesc desc = savedGame ?? new GameDesc();
        GameMain.isLoading = true;
        GameMain.Begin(desc);
        return true;
    }
}

public class GameData
{
    public GameDesc gameDesc;
    public PlanetData[] planets;
    public PlanetData localPlanet;
    public Player mainPlayer = new Player();
    /// <summary>Whether the blueprint technology is researched.</summary>
    public bool blueprintUnlocked = true;

    public GameData(GameDesc desc)
    {
        gameDesc = desc;
        planets = StandInWorld.CreatePlanets(desc);
    }

    /// <summary>Lands on a planet: it becomes the local planet and its factory loads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ArrivePlanet(PlanetData planet)
    {
        localPlanet = planet;
        planet.factory?.PrepareFactory();
    }

    /// <summary>Takes off: the player is in space, with no local planet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeavePlanet()
    {
        localPlanet = null;
    }
}

public class Player
{
    public bool isAlive = true;
    public PlayerController controller = new PlayerController();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerImmediately()
    {
        isAlive = false;
        controller.actionBuild.Close();
    }
}

public class PlayerController
{
    public PlayerAction_Build actionBuild = new PlayerAction_Build();

    /// <summary>Enters blueprint paste mode with this blueprint, when blueprints are unlocked.</summary>
    public void OpenBlueprintPasteMode(BlueprintData blueprint, string blueprintPath, bool fromMod)
    {
        if (GameMain.data == null || !GameMain.data.blueprintUnlocked || blueprint == null)
        {
            return;
        }
        actionBuild.blueprintPasteTool.blueprint = blueprint;
        actionBuild.activeTool = actionBuild.blueprintPasteTool;
        actionBuild.blueprintMode = EBlueprintMode.Paste;
    }
}

public enum EBlueprintMode
{
    None,
    Copy,
    Paste
}

public class BuildTool
{
}

public class BuildTool_BlueprintPaste : BuildTool
{
    public BlueprintData blueprint;
}

public class PlayerAction_Build
{
    public BuildTool noneTool = new BuildTool();
    public BuildTool clickTool = new BuildTool();
    public BuildTool_BlueprintPaste blueprintPasteTool = new BuildTool_BlueprintPaste();
    public BuildTool activeTool;
    public EBlueprintMode blueprintMode;

    public PlayerAction_Build()
    {
        activeTool = noneTool;
    }

    /// <summary>Leaves build or paste mode.</summary>
    public void Close()
    {
        activeTool = noneTool;
        blueprintMode = EBlueprintMode.None;
        blueprintPasteTool.blueprint = null;
    }
}

public enum EIconLayout
{
    None,
    Layout_10 = 10
}

public class BlueprintArea
{
    public int index;
    public int parentIndex;
    public int tropicAnchor;
    public int areaSegments;
    public int anchorLocalOffsetX;
    public int anchorLocalOffsetY;
    public int width;
    public int height;
}

public class BlueprintBuilding
{
    public int index;
    public sbyte areaIndex;
    public float localOffset_x, localOffset_y, localOffset_z;
    public float localOffset_x2, localOffset_y2, localOffset_z2;
    public float pitch, yaw, tilt;
    public short itemId;
    public short modelIndex;
}

public struct BPReformRect
{
    public int areaIndex;
    public int x, y, w, h;
}

public class BPReformData
{
    public BPReformRect[] rects;
}

public class BlueprintData
{
    public string shortDesc = "";
    public string desc = "";
    public string author = "";
    public int icon0;
    public EIconLayout layout;
    public int cursorOffset_x, cursorOffset_y;
    public int cursorTargetArea;
    public int dragBoxSize_x, dragBoxSize_y;
    public int primaryAreaIdx;
    public BlueprintArea[] areas = Array.Empty<BlueprintArea>();
    public BlueprintBuilding[] buildings = Array.Empty<BlueprintBuilding>();
    public BPReformData reformData;

    public static BlueprintData CreateNew() => new BlueprintData();

    /// <summary>The player closed the blueprint paste: build mode ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPasteClosed()
    {
        GameMain.mainPlayer?.controller.actionBuild.Close();
    }
}
