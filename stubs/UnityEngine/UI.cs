// Stand-in for Unity's UnityEngine.UI components: plain data, a rough text measure, and the click
// and value-change events the plug-in relies on; not Unity's code. Nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI;

public abstract class Graphic : Behaviour
{
    public Color color { get; set; } = Color.white;

    public Material material { get; set; }

    public bool raycastTarget { get; set; } = true;

    /// <summary>The GameObject's RectTransform, or null when it has a plain Transform.</summary>
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
}

/// <summary>
/// preferredWidth and preferredHeight are estimates from the text and fontSize: full-width (CJK)
/// characters are fontSize wide, others 0.55 × fontSize, and a line is 1.15 × fontSize high.
/// </summary>
public class Text : Graphic
{
    private const float NarrowWidth = 0.55f;
    private const float LineHeight = 1.15f;

    private string _text = "";

    /// <summary>Null is stored as "".</summary>
    public string text
    {
        get
        {
            return _text;
        }
        set
        {
            _text = value ?? "";
        }
    }

    public Font font { get; set; }

    public int fontSize { get; set; } = 14;

    public FontStyle fontStyle { get; set; }

    public TextAnchor alignment { get; set; }

    public HorizontalWrapMode horizontalOverflow { get; set; }

    public VerticalWrapMode verticalOverflow { get; set; }

    /// <summary>Width of the widest line, without wrapping.</summary>
    public float preferredWidth
    {
        get
        {
            float widest = 0f;
            float line = 0f;
            foreach (char c in _text)
            {
                if (c == '\n')
                {
                    widest = Mathf.Max(widest, line);
                    line = 0f;
                }
                else
                {
                    line += CharWidth(c);
                }
            }
            return Mathf.Max(widest, line);
        }
    }

    /// <summary>
    /// Lines × line height. Lines are split at '\n' and, when horizontalOverflow is Wrap and the
    /// rect has a positive width, wherever the next character would pass that width.
    /// </summary>
    public float preferredHeight
    {
        get
        {
            RectTransform rect = rectTransform;
            float wrapWidth = horizontalOverflow == HorizontalWrapMode.Wrap && rect is not null ? rect.Width : 0f;
            int lines = 1;
            float line = 0f;
            foreach (char c in _text)
            {
                if (c == '\n')
                {
                    lines++;
                    line = 0f;
                    continue;
                }
                float w = CharWidth(c);
                if (wrapWidth > 0f && line > 0f && line + w > wrapWidth + 0.001f)
                {
                    lines++;
                    line = 0f;
                }
                line += w;
            }
            return lines * fontSize * LineHeight;
        }
    }

    private float CharWidth(char c)
    {
        if (char.IsLowSurrogate(c))
        {
            // The pair was already counted at its high surrogate.
            return 0f;
        }
        return IsFullWidth(c) ? fontSize : fontSize * NarrowWidth;
    }

    private static bool IsFullWidth(char c)
    {
        return (c >= '\u1100' && c <= '\u115F')     // Hangul Jamo
            || (c >= '\u2E80' && c <= '\uA4CF')     // CJK radicals and punctuation through Yi
            || (c >= '\uAC00' && c <= '\uD7A3')     // Hangul syllables
            || (c >= '\uF900' && c <= '\uFAFF')     // CJK compatibility ideographs
            || (c >= '\uFE30' && c <= '\uFE4F')     // CJK compatibility forms
            || (c >= '\uFF00' && c <= '\uFF60')     // full-width forms
            || (c >= '\uFFE0' && c <= '\uFFE6')
            || char.IsHighSurrogate(c);             // emoji and other astral characters
    }
}

public class Selectable : Behaviour
{
    public enum Transition
    {
        None,
        ColorTint,
        SpriteSwap,
        Animation,
    }

    public bool interactable { get; set; } = true;

    public Transition transition { get; set; } = Transition.ColorTint;
}

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent
    {
    }

    public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

    /// <summary>
    /// Stands in for the event system's click: invokes onClick only while the button is active,
    /// enabled and interactable, so a click on a disabled button does nothing.
    /// </summary>
    public void OnPointerClick()
    {
        if (isActiveAndEnabled && interactable)
        {
            onClick.Invoke();
        }
    }
}

/// <summary>
/// value is kept within [minValue, maxValue] and rounded when wholeNumbers is set; changing the
/// range or wholeNumbers re-applies that. onValueChanged fires with the new value whenever the
/// stored value actually changes.
/// </summary>
public class Slider : Selectable
{
    public class SliderEvent : UnityEvent<float>
    {
    }

    private float _minValue;
    private float _maxValue = 1f;
    private bool _wholeNumbers;
    private float _value;

    public float minValue
    {
        get
        {
            return _minValue;
        }
        set
        {
            _minValue = value;
            Set(_value);
        }
    }

    public float maxValue
    {
        get
        {
            return _maxValue;
        }
        set
        {
            _maxValue = value;
            Set(_value);
        }
    }

    public bool wholeNumbers
    {
        get
        {
            return _wholeNumbers;
        }
        set
        {
            _wholeNumbers = value;
            Set(_value);
        }
    }

    public float value
    {
        get
        {
            return _value;
        }
        set
        {
            Set(value);
        }
    }

    public SliderEvent onValueChanged { get; } = new SliderEvent();

    public RectTransform handleRect { get; set; }

    public RectTransform fillRect { get; set; }

    private void Set(float input)
    {
        float v = Mathf.Clamp(input, _minValue, _maxValue);
        if (_wholeNumbers)
        {
            v = MathF.Round(v);
        }
        if (v == _value)
        {
            return;
        }
        _value = v;
        onValueChanged.Invoke(v);
    }
}

public class Shadow : Behaviour
{
}

public class Outline : Shadow
{
}

public class PositionAsUV1 : Behaviour
{
}

public abstract class LayoutGroup : Behaviour
{
}

public class VerticalLayoutGroup : LayoutGroup
{
}

public class AspectRatioFitter : Behaviour
{
}
