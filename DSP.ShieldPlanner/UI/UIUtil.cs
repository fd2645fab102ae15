/*
 * Builds the mod's UI pieces by cloning game widgets and reshaping them. AddText copies the
 * assembler window's state text, and AddButton copies a performance-panel button. Both destroy the
 * clone's Localizer, strip text effects, assign a cached OS font and set the content and size.
 * Each widget is placed with NormalizeTopLeft, which uses top-left coordinates with y growing
 * downward. FontCache is shared static state keyed by font size, so each size creates its dynamic
 * font once and reuses it afterward.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP.ShieldPlanner.UI;

public static class UIUtil
{
    private static readonly System.Collections.Generic.Dictionary<int, Font> FontCache
        = new System.Collections.Generic.Dictionary<int, Font>();

    internal static void ApplyTextFont(Text text, int fontSize)
    {
        // The font is created on the first request for a size and reused afterward. The text's
        // material is taken from that font so the two match.
        if (!FontCache.TryGetValue(fontSize, out Font font))
        {
            // 动态字体兜底（游戏的 statText 在 details/blueprint 面板被绑成资源包字体，切场景后显示叉叉）
            font = Font.CreateDynamicFontFromOSFont("Microsoft YaHei", fontSize);
            FontCache.Add(fontSize, font);
        }
        text.font = font;
        text.material = font.material;
    }

    internal static void StripTextFx(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        // Shadow, Outline and PositionAsUV1 components are destroyed at once rather than at frame
        // end, so they are gone before the caller edits or measures the text. A null object is
        // ignored.
        foreach (var shadow in go.GetComponents<Shadow>())
        {
            Object.DestroyImmediate(shadow);
        }
        foreach (var outline in go.GetComponents<Outline>())
        {
            Object.DestroyImmediate(outline);
        }
        foreach (var mod in go.GetComponents<PositionAsUV1>())
        {
            Object.DestroyImmediate(mod);
        }
    }

    // 归一化 RectTransform：anchor 顶左、pivot 左上，anchoredPosition 用标准 UI 坐标（原点左上+y 向下）
    public static RectTransform NormalizeTopLeft(this Component cmp, float left, float top, Transform parent = null)
    {
        var rect = cmp.transform as RectTransform;
        if (rect == null)
        {
            return null;
        }
        if (parent != null)
        {
            // With worldPositionStays false the rect keeps its local values, so the anchors set
            // next apply in the parent's space.
            rect.SetParent(parent, false);
        }
        rect.anchorMax = new Vector2(0f, 1f);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // Top is negated because positive anchoredPosition y points up. For example, left 10 and
        // top 20 give (10, -20).
        rect.anchoredPosition3D = new Vector3(left, -top, 0f);
        return rect;
    }

    public static Text AddText(float x, float y, RectTransform parent, string label, int fontSize = 14, float maxWidth = 0f, float height = 0f, TextAnchor alignment = TextAnchor.MiddleLeft)
    {
        Text text = Object.Instantiate(UIRoot.instance.uiGame.assemblerWindow.stateText);
        text.gameObject.name = "sp-label";
        Localizer loc = text.GetComponent<Localizer>();
        if (loc != null)
        {
            Object.DestroyImmediate(loc);
        }
        StripTextFx(text.gameObject);
        // Font, text and size are all set before preferredWidth and preferredHeight are read,
        // since those values depend on them.
        ApplyTextFont(text, fontSize);
        text.text = label;
        text.color = new Color(0.9f, 0.9f, 0.9f, 0.78f);
        text.alignment = alignment;
        text.fontSize = fontSize;
        // With a maxWidth the text wraps at that width, and its height is the given height or
        // preferred height + 6. Without one, the width is preferred width + 8 and the height is
        // the given height or preferred height + 4.
        if (maxWidth > 0f)
        {
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.rectTransform.sizeDelta = new Vector2(maxWidth, height > 0f ? height : text.preferredHeight + 6f);
        }
        else
        {
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            float w = text.preferredWidth + 8f;
            text.rectTransform.sizeDelta = new Vector2(w, height > 0f ? height : text.preferredHeight + 4f);
        }
        NormalizeTopLeft(text, x, y, parent);
        return text;
    }

    // 返回 UIButton（含 tip 气泡，否则下拉鼠标划过触发 NullReference → 卡死）
    public static UIButton AddButton(float x, float y, float width, RectTransform parent, string text, int fontSize = 16, UnityAction onClick = null, float height = 34f, string tipTitle = null, string tipText = null)
    {
        UIButton button = Object.Instantiate(UIRoot.instance.uiGame.statWindow.performancePanelUI.cpuActiveButton);
        button.gameObject.name = "sp-button";
        // The button is placed first; its size and label are set afterward on the same rect.
        RectTransform rect = NormalizeTopLeft(button, x, y, parent);
        rect.sizeDelta = new Vector2(width, height);
        var bt = button.transform.Find("button-text");
        Localizer loc = bt?.GetComponent<Localizer>();
        if (loc != null)
        {
            Object.DestroyImmediate(loc);
        }
        if (bt?.GetComponent<Text>() is { } txt)
        {
            StripTextFx(txt.gameObject);
            ApplyTextFont(txt, fontSize);
            txt.text = text;
            txt.fontSize = fontSize;
            txt.color = new Color(1f, 1f, 1f, 0.9f);
            txt.fontStyle = FontStyle.Normal;
            txt.alignment = TextAnchor.MiddleCenter;
        }
        // Tips are reset to default and filled only when a title or text is given. A missing title
        // falls back to the button label, and missing text falls back to an empty string.
        button.tips = default;
        if (!string.IsNullOrEmpty(tipTitle) || !string.IsNullOrEmpty(tipText))
        {
            button.tips.topLevel = true;
            button.tips.corner = 2;
            button.tips.width = 280;
            button.tips.delay = 0.2f;
            button.tips.offset = new Vector2(0, 10);
            button.tips.tipTitle = tipTitle ?? text;
            button.tips.tipText = tipText ?? "";
            button.UpdateTip();
        }
        // Listeners are removed before onClick is added, so a null onClick leaves the button with
        // no handler added by this method.
        button.button.onClick.RemoveAllListeners();
        if (onClick != null)
        {
            button.button.onClick.AddListener(onClick);
        }
        return button;
    }
}
