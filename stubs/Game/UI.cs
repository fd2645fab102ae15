// Stand-in for the game's UI: the window base class, the UI root with the game's windows, and the
// few templates the plug-in clones (a state text, a button, a slider, the inserter window).
// Built from the stand-in engine's objects; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A window whose life the game drives by hand: _Create, _Init, _Open, _Close, _Update.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active;

    public void _Create()
    {
        _OnCreate();
    }

    public void _Init(object data)
    {
        _OnInit();
    }

    public void _Open()
    {
        if (active)
        {
            return;
        }
        active = true;
        gameObject.SetActive(true);
        _OnOpen();
    }

    public void _Close()
    {
        if (!active)
        {
            return;
        }
        active = false;
        gameObject.SetActive(false);
        _OnClose();
    }

    public void _Update()
    {
        if (active)
        {
            _OnUpdate();
        }
    }

    protected virtual void _OnCreate()
    {
    }

    protected virtual bool _OnInit()
    {
        return true;
    }

    protected virtual void _OnOpen()
    {
    }

    protected virtual void _OnClose()
    {
    }

    protected virtual void _OnUpdate()
    {
    }
}

/// <summary>Replaces a text with its translation; the stand-in holds none.</summary>
public class Localizer : MonoBehaviour
{
}

public class UIButton : MonoBehaviour
{
    public struct TipSettings
    {
        public bool topLevel;
        public int corner;
        public int width;
        public float delay;
        public Vector2 offset;
        public string tipTitle;
        public string tipText;
    }

    public Button button;
    public TipSettings tips;
    public bool highlighted;

    /// <summary>Rebuilds the hover tip from tips; the stand-in draws no tip.</summary>
    public void UpdateTip()
    {
    }

    public void RefreshTransitionsImmediately()
    {
        var image = GetComponent<Image>();
        if (image != null)
        {
            image.color = highlighted ? new Color(1f, 0.8f, 0.4f, 0.6f) : new Color(1f, 1f, 1f, 0.2f);
        }
    }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public Text stateText;
}

public class UIPerformancePanel : MonoBehaviour
{
    public UIButton cpuActiveButton;
}

public class UIStatisticsWindow : ManualBehaviour
{
    public UIPerformancePanel performancePanelUI;
}

public class UIInserterWindow : ManualBehaviour
{
}

public class UIOptionWindow : ManualBehaviour
{
    public Slider audioVolumeComp;
}

public class UIGame : ManualBehaviour
{
    public ManualBehaviour escMenu;
    public ManualBehaviour starmap;
    public ManualBehaviour techTree;
    public ManualBehaviour dysonEditor;
    public ManualBehaviour dashboard;
    public ManualBehaviour zScreen;
    public UIAssemblerWindow assemblerWindow;
    public UIStatisticsWindow statWindow;
    public UIInserterWindow inserterWindow;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;

    public UIGame uiGame;
    public ManualBehaviour uiMilkyWay;
    public UIOptionWindow optionWindow;

    /// <summary>Opens the galaxy overview.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenMilkyWayImmediately()
    {
        uiMilkyWay._Open();
    }

    /// <summary>The UI root is being destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Builds the UI root with the game's windows and the templates the plug-in clones.</summary>
    internal static UIRoot Create()
    {
        var rootObject = new GameObject("UI Root", typeof(RectTransform));
        instance = rootObject.AddComponent<UIRoot>();
        var canvas = Child(rootObject.transform, "Overlay Canvas").transform;
        var game = Child(canvas, "In Game");
        instance.uiGame = game.AddComponent<UIGame>();
        UIGame ui = instance.uiGame;
        ui.escMenu = Window<ManualBehaviour>(game.transform, "Esc Menu");
        ui.starmap = Window<ManualBehaviour>(game.transform, "Starmap");
        ui.techTree = Window<ManualBehaviour>(game.transform, "Tech Tree");
        ui.dysonEditor = Window<ManualBehaviour>(game.transform, "Dyson Editor");
        ui.dashboard = Window<ManualBehaviour>(game.transform, "Dashboard");
        ui.zScreen = Window<ManualBehaviour>(game.transform, "Z Screen");
        instance.uiMilkyWay = Window<ManualBehaviour>(canvas, "Milky Way");

        ui.assemblerWindow = Window<UIAssemblerWindow>(game.transform, "Assembler Window");
        ui.assemblerWindow.stateText = TextObject(ui.assemblerWindow.transform, "state-text");
        ui.assemblerWindow.stateText.gameObject.AddComponent<Shadow>();
        ui.assemblerWindow.stateText.gameObject.AddComponent<Outline>();

        ui.statWindow = Window<UIStatisticsWindow>(game.transform, "Statistics Window");
        var panel = Child(ui.statWindow.transform, "performance-panel");
        ui.statWindow.performancePanelUI = panel.AddComponent<UIPerformancePanel>();
        var buttonObject = new GameObject("cpu-active-button", typeof(RectTransform), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(panel.transform, false);
        var uiButton = buttonObject.AddComponent<UIButton>();
        uiButton.button = buttonObject.GetComponent<Button>();
        TextObject(buttonObject.transform, "button-text");
        ui.statWindow.performancePanelUI.cpuActiveButton = uiButton;

        ui.inserterWindow = Window<UIInserterWindow>(game.transform, "Inserter Window");
        var inserter = ui.inserterWindow.gameObject;
        inserter.AddComponent<Localizer>();
        inserter.AddComponent<VerticalLayoutGroup>();
        inserter.AddComponent<AspectRatioFitter>();
        var panelBg = Child(inserter.transform, "panel-bg");
        panelBg.AddComponent<Image>();
        TextObject(panelBg.transform, "title-text").text = "分拣器";
        var closeButton = new GameObject("close-btn", typeof(RectTransform), typeof(Image), typeof(Button));
        closeButton.transform.SetParent(Child(panelBg.transform, "btn-box").transform, false);
        closeButton.GetComponent<Button>().onClick.AddListener(ui.inserterWindow._Close);
        foreach (var name in new[] { "filter-back", "take-back", "state" })
        {
            Child(panelBg.transform, name);
        }
        Child(inserter.transform, "shadow").AddComponent<Image>();
        Child(inserter.transform, "inserter-content");

        instance.optionWindow = Window<UIOptionWindow>(canvas, "Option Window");
        var sliderObject = new GameObject("audio-volume", typeof(RectTransform), typeof(Slider));
        sliderObject.transform.SetParent(instance.optionWindow.transform, false);
        Child(sliderObject.transform, "Background").AddComponent<Image>();
        var fill = Child(Child(sliderObject.transform, "Fill Area").transform, "Fill");
        fill.AddComponent<Image>();
        var handle = Child(Child(sliderObject.transform, "Handle Slide Area").transform, "Handle");
        handle.AddComponent<Image>();
        TextObject(handle.transform, "Text");
        var slider = sliderObject.GetComponent<Slider>();
        slider.fillRect = (RectTransform)fill.transform;
        slider.handleRect = (RectTransform)handle.transform;
        slider.maxValue = 1f;
        instance.optionWindow.audioVolumeComp = slider;
        return instance;
    }

    private static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>A closed window of the game.</summary>
    private static T Window<T>(Transform parent, string name) where T : ManualBehaviour
    {
        var window = Child(parent, name);
        window.SetActive(false);
        return window.AddComponent<T>();
    }

    private static Text TextObject(Transform parent, string name)
    {
        var textObject = Child(parent, name);
        var text = textObject.AddComponent<Text>();
        textObject.AddComponent<Localizer>();
        return text;
    }
}

/// <summary>Switches the game's full-screen screens.</summary>
public static class UISwitch
{
    /// <summary>Opens a full-screen screen such as the tech tree.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnFullscreenUI(ManualBehaviour screen)
    {
        screen._Open();
        VFInput.inFullscreenGUI = true;
    }
}
