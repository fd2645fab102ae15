// The host's part, played by a console program: it starts the stand-in game on one planet,
// loads the plug-in the way BepInEx does, then runs frames between typed commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx;
using DSP.ShieldPlanner;
using DSP.ShieldPlanner.UI;
using UnityEngine;
using UnityEngine.UI;

// desc starts from GameDesc's defaults, and each flag below overrides one field.
var desc = new GameDesc();
string root = "BepInEx";
for (int i = 0; i < args.Length; i++)
{
    // value is the next argument, or empty at the end of the list. Flags that take a value skip
    // past it with i++, and --gas takes none. A missing or malformed number makes Parse throw.
    string value = i + 1 < args.Length ? args[i + 1] : "";
    switch (args[i])
    {
        // The radius is parsed with the invariant culture, so 200.5 reads the same under any
        // locale; the integer flags use the current culture.
        case "--radius": desc.planetRadius = float.Parse(value, CultureInfo.InvariantCulture); i++; break;
        case "--gas": desc.gasGiant = true; break;
        case "--buildings": desc.buildings = int.Parse(value); i++; break;
        case "--veins": desc.veins = int.Parse(value); i++; break;
        case "--shields": desc.shields = int.Parse(value); i++; break;
        case "--bases": desc.darkFogBases = int.Parse(value); i++; break;
        case "--seed": desc.seed = int.Parse(value); i++; break;
        case "--root": root = value; i++; break;
        // An unknown flag ends the program with exit code 2 before the game starts.
        default: Console.WriteLine($"未知参数 {args[i]}"); return 2;
    }
}

// BepInEx: the folders, then the plug-in on its manager object; then the game starts.
Paths.SetRootPath(root);
// The plug-in object must exist before StartGame so that its StartGame postfix is already applied.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
DSPGame.StartGame(desc);
Host.RunFrame();
PlanetData home = GameMain.localPlanet;
Console.WriteLine($"新游戏：{home.displayName}，半径 {home.realRadius}m，{home.type}；配置 {Paths.ConfigPath}");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits the line into at most two parts, the command word and the rest, so labels that
    // contain spaces stay whole.
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = words.Length > 1 ? words[1].Trim() : "";
    Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "key":
            // key takes names joined by +, such as LeftControl+F9, parsed without regard to case.
            // An unknown name throws and ends the program.
            Host.PressKeys(rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray());
            Host.RunFrame();
            break;
        case "click": Click(rest); break;
        case "set": Set(rest); break;
        case "wait": Wait(); break;
        case "frames":
            // A zero or negative count runs no frames.
            for (int n = int.Parse(rest); n > 0; n--) Host.RunFrame();
            break;
        case "panel": PrintPanel(); break;
        case "banner":
            Transform banner = Canvas()?.Find("sp-banner");
            Console.WriteLine(banner != null && banner.gameObject.activeSelf ? banner.GetComponent<Text>().text : "（无横幅）");
            break;
        case "clipboard": Console.WriteLine(GUIUtility.systemCopyBuffer); break;
        case "game": GameEvent(rest); Host.RunFrame(); break;
        case "build": Build(); Host.RunFrame(); break;
        case "field":
            string[] ratios = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            PlanetATField field = GameMain.localPlanet?.factory?.planetATField;
            if (field == null) { Console.WriteLine("此处没有护盾场"); break; }
            // field takes two percentages: "field 80 95" sets fill 0.8 and defence coverage 0.95.
            // Fewer than two numbers throws.
            field.globeFillRatio = float.Parse(ratios[0], CultureInfo.InvariantCulture) / 100f;
            field.globeDefenceCoveryRatio = float.Parse(ratios[1], CultureInfo.InvariantCulture) / 100f;
            break;
        case "quit": return 0;
        default: Console.WriteLine("命令：key click set wait frames panel banner clipboard game build field quit"); break;
    }
}
return 0;

// The canvas is uiGame's parent; this is null when there is no UI root.
static Transform Canvas() => UIRoot.instance?.uiGame.transform.parent;

static Transform Window()
{
    Transform window = Canvas()?.Find("sp-config-window");
    return window != null && window.gameObject.activeSelf ? window : null;
}

// The panel's controls in tree order; a control's own texts are not listed again.
static IEnumerable<Component> Controls(Transform t)
{
    // A checkbox, slider or UIButton is a leaf: it is yielded alone and its children, including
    // its own texts, are not walked. A plain Text is yielded and its children are still walked.
    Component control = (Component)t.GetComponent<MyCheckBox>() ?? (Component)t.GetComponent<MySlider>() ?? t.GetComponent<UIButton>();
    if (control != null || t.GetComponent<Text>() != null) yield return control ?? t.GetComponent<Text>();
    if (control != null) yield break;
    for (int i = 0; i < t.childCount; i++)
        foreach (Component c in Controls(t.GetChild(i))) yield return c;
}

static string ButtonText(UIButton b) => b.transform.Find("button-text").GetComponent<Text>().text;

static void PrintPanel()
{
    Transform window = Window();
    if (window == null) { Console.WriteLine("（面板未打开）"); return; }
    foreach (Component c in Controls(window))
    {
        switch (c)
        {
            case MyCheckBox cb: Console.WriteLine($"  [{(cb.Checked ? "x" : " ")}] {cb.labelText.text}"); break;
            case MySlider s: Console.WriteLine($"      滑块 {s.valueText.text}{(s.slider.interactable ? "" : "（禁用）")}"); break;
            case UIButton b: Console.WriteLine($"  <{ButtonText(b)}>{(b.button.interactable ? "" : "（禁用）")}"); break;
            // Empty texts are skipped.
            case Text t when t.text.Length > 0: Console.WriteLine("  " + t.text); break;
        }
    }
}

// A user's click: on the button or checkbox whose text starts with the label.
static void Click(string label)
{
    Transform window = Window();
    // The first control in tree order whose label starts with the given text wins, so a short
    // prefix picks the earliest match.
    Button target = window == null ? null : Controls(window).Select(c => c switch
    {
        MyCheckBox cb when cb.labelText.text.StartsWith(label) => cb.GetComponent<Button>(),
        UIButton b when ButtonText(b).StartsWith(label) => b.button,
        _ => null
    }).FirstOrDefault(b => b != null);
    if (target == null) { Console.WriteLine($"面板上没有「{label}」"); return; }
    target.OnPointerClick();
    Host.RunFrame();
}

// Moves the slider that stands beside the label, as a drag does.
static void Set(string rest)
{
    // The value is the last word: "set 候选网格 2.5" gives the label 候选网格 and the value 2.5. With no
    // space, space is -1 and the command is rejected below.
    int space = rest.LastIndexOf(' ');
    string label = space > 0 ? rest.Substring(0, space).Trim() : rest;
    Transform window = Window();
    List<Component> controls = window == null ? new List<Component>() : Controls(window).ToList();
    Text text = controls.OfType<Text>().FirstOrDefault(t => t.text == label);
    // The label must match exactly, unlike Click's prefix match. The slider chosen is the one
    // whose anchored y is nearest the label's, meaning the slider on the label's row.
    MySlider slider = text == null ? null : controls.OfType<MySlider>()
        .OrderBy(s => Mathf.Abs(s.rectTrans.anchoredPosition.y - text.rectTransform.anchoredPosition.y)).FirstOrDefault();
    if (slider == null || space < 0) { Console.WriteLine($"面板上没有「{label}」滑块"); return; }
    if (!slider.slider.interactable) { Console.WriteLine($"「{label}」已禁用"); return; }
    slider.slider.value = float.Parse(rest.Substring(space + 1), CultureInfo.InvariantCulture);
    Host.RunFrame();
}

// Runs frames with 5 ms sleeps until the planner is idle or 120 s have passed. The do-while always
// runs at least one frame, so work started by the last command gets polled.
static void Wait()
{
    var clock = Stopwatch.StartNew();
    do
    {
        Host.RunFrame();
        System.Threading.Thread.Sleep(5);
    } while (ShieldPlannerUI.IsBusy && clock.Elapsed.TotalSeconds < 120);
    if (ShieldPlannerUI.IsBusy) Console.WriteLine("（仍在忙碌）");
}

// What the game does on each event.
static void GameEvent(string name)
{
    GameData data = GameMain.data;
    PlayerAction_Build build = GameMain.mainPlayer?.controller.actionBuild;
    switch (name)
    {
        case "kill": GameMain.mainPlayer.KillPlayerImmediately(); break;
        case "takeoff": data.LeavePlanet(); break;
        case "land": data.ArrivePlanet(data.planets[0]); break;
        case "goto": data.ArrivePlanet(data.planets[1]); break;
        case "menu": GameMain.End(); break;
        case "load": GameSave.LoadCurrentGame("autosave"); break;
        case "galaxy": UIRoot.instance.OpenMilkyWayImmediately(); break;
        case "fullscreen": UISwitch.OnFullscreenUI(UIRoot.instance.uiGame.techTree); break;
        // Undoes galaxy and fullscreen by closing both views and clearing the full-screen flag
        // that UISwitch.OnFullscreenUI sets.
        case "back":
            UIRoot.instance.uiMilkyWay._Close();
            UIRoot.instance.uiGame.techTree._Close();
            VFInput.inFullscreenGUI = false;
            break;
        case "pause": GameMain.isPaused = true; break;
        case "resume": GameMain.isPaused = false; break;
        // Assumes a main player exists; with none, build is null and this throws.
        case "buildmode": build.activeTool = build.clickTool; break;
        case "exitbuild": build.Close(); break;
        case "closepaste": BlueprintData.OnPasteClosed(); break;
        default:
            Console.WriteLine("事件：kill takeoff land goto menu load galaxy fullscreen back pause resume buildmode exitbuild closepaste");
            break;
    }
}

// The drones finish the shield prebuilds: they become shield generators.
static void Build()
{
    PlanetFactory factory = GameMain.localPlanet?.factory;
    int built = 0;
    // Prebuild ids run from 1 to below prebuildCursor. Only prebuilds of proto 3008 are built, and
    // one is counted only when BuildPrebuild returns a positive value.
    for (int id = 1; factory != null && id < factory.prebuildCursor; id++)
    {
        if (factory.prebuildPool[id].protoId == 3008 && factory.BuildPrebuild(id) > 0) built++;
    }
    Console.WriteLine($"建成护盾 {built} 个");
}
