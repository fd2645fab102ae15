/*
 * Creates sliders by cloning the game's own audio-volume option control and restyling it, with a
 * numeric readout to the right of the track. InitBaseObject must run before CreateSlider: it keeps
 * one inactive clone as a shared template, and each slider is a fresh copy of that template. The
 * readout is refreshed by the Value setter, by the slider's change event and by SetOverrideText.
 * SetEnable greys the track, the readout and an optional caller-supplied label together.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace DSP.ShieldPlanner.UI
{
    public class MySlider : MonoBehaviour
    {
        public RectTransform rectTrans;
        /// <summary>
        /// This is the shared template for every slider; it stays inactive so it never shows on its
        /// own.
        /// </summary>
        private static GameObject _baseObject;
        public Slider slider;
        public Text valueText;
        public string labelFormat  = "G";
        public string suffix       = "";
        private Image _bgImage;
        private Image _fillImage;
        private Image _handleImage;
        private Text _linkedLabel;
        private string _overrideText;

        public static void InitBaseObject()
        {
            // Unity's object truth test treats a destroyed template as missing, so a new clone is
            // made in that case; otherwise repeat calls reuse the existing template.
            if (_baseObject)
            {
                return;
            }
            _baseObject = Instantiate(UIRoot.instance.optionWindow.audioVolumeComp.gameObject);
            _baseObject.name = "sp-slider-base";
            _baseObject.SetActive(false);
        }

        internal static void DestroyBaseObject()
        {
            if (_baseObject != null)
            {
                UnityEngine.Object.Destroy(_baseObject);
                _baseObject = null;
            }
        }

        public static MySlider CreateSlider(
            float x, float y, RectTransform parent,
            float value, float minValue, float maxValue,
            string format = "G",
            float width = 280f,
            bool wholeNumbers = false,
            string suffix = "",
            float valueWidth = 90f,
            Text labelObj = null)
        {
            // Instantiating a null template throws, so InitBaseObject must have run first.
            var newObject = Instantiate(_baseObject);
            newObject.name = "sp-slider";
            // The copy comes from an inactive template, so it has to be activated explicitly.
            newObject.SetActive(true);
            var slider = newObject.AddComponent<MySlider>();
            var rect = slider.NormalizeTopLeft(x, y, parent);
            slider.rectTrans = rect;
            rect.sizeDelta = new Vector2(width, 20f);

            slider.slider = newObject.GetComponent<Slider>();
            slider.slider.wholeNumbers = wholeNumbers;
            // The range is set before Value is assigned below, so the clamp in the Value setter
            // uses the caller's range rather than the template's.
            slider.slider.minValue = minValue;
            slider.slider.maxValue = maxValue;
            slider.slider.onValueChanged.RemoveAllListeners();
            slider.slider.onValueChanged.AddListener(_ => slider.UpdateLabel());
            slider.labelFormat = format;
            slider.suffix = suffix;
            slider._linkedLabel = labelObj;

            // The template's handle may carry its own text child. It is blanked and hidden so that
            // only valueText shows the number.
            var handleText = slider.slider.handleRect?.Find("Text");
            if (handleText != null)
            {
                var handleLabel = handleText.GetComponent<Text>();
                if (handleLabel != null)
                {
                    handleLabel.text = "";
                }
                handleText.gameObject.SetActive(false);
            }

            // The readout starts 10 units past the track's right end, at x = 290 for the default
            // width of 280. It overflows horizontally instead of wrapping.
            slider.valueText = UIUtil.AddText(rect.sizeDelta.x + 10f, -4f, rect,
                label: "",
                fontSize: 15,
                maxWidth: valueWidth,
                height: 28f,
                alignment: TextAnchor.MiddleRight);
            slider.valueText.horizontalOverflow = HorizontalWrapMode.Overflow;
            slider.valueText.color = new Color(0.92f, 0.92f, 0.92f, 0.92f);

            slider._bgImage = slider.slider.transform.Find("Background")?.GetComponent<Image>();
            if (slider._bgImage != null)
            {
                slider._bgImage.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            }
            slider._fillImage = slider.slider.fillRect != null ? slider.slider.fillRect.GetComponent<Image>() : null;
            if (slider._fillImage != null)
            {
                slider._fillImage.color = new Color(1f, 1f, 1f, 0.28f);
            }
            slider._handleImage = slider.slider.handleRect != null ? slider.slider.handleRect.GetComponent<Image>() : null;
            slider.Value = value;
            return slider;
        }

        public float Value
        {
            get => slider.value;
            set
            {
                // The value is clamped to [minValue, maxValue]. UpdateLabel is also called
                // directly because Unity's Slider raises no onValueChanged when the value does not
                // change.
                slider.value = Mathf.Clamp(value, slider.minValue, slider.maxValue);
                UpdateLabel();
            }
        }

        /// <summary>
        /// A non-null text replaces the numeric readout until null is passed again.
        /// </summary>
        public void SetOverrideText(string text)
        {
            _overrideText = text;
            UpdateLabel();
        }

        public void UpdateLabel()
        {
            if (valueText != null)
            {
                // For example, format "F1", suffix "°" and value 1.5 give "1.5°".
                valueText.text = _overrideText ?? (slider.value.ToString(labelFormat) + suffix);
            }
        }

        public void SetEnable(bool on)
        {
            if (slider)
            {
                slider.interactable = on;
            }
            if (_bgImage != null)
            {
                _bgImage.color = on
                    ? new Color(0.5f, 0.5f, 0.5f, 0.5f)
                    : new Color(0.35f, 0.35f, 0.35f, 0.25f);
            }
            if (_fillImage != null)
            {
                _fillImage.color = on
                    ? new Color(1f, 1f, 1f, 0.28f)
                    : new Color(0.6f, 0.6f, 0.6f, 0.12f);
            }
            if (_handleImage != null)
            {
                _handleImage.color = on ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.45f);
            }
            if (valueText != null)
            {
                valueText.color = on
                    ? new Color(0.92f, 0.92f, 0.92f, 0.92f)
                    : new Color(0.65f, 0.72f, 0.78f, 0.65f);
            }
            // _linkedLabel is the optional labelObj passed to CreateSlider, so that text greys out
            // together with the slider.
            if (_linkedLabel != null)
            {
                _linkedLabel.color = on
                    ? new Color(0.9f, 0.9f, 0.9f, 0.78f)
                    : new Color(0.6f, 0.6f, 0.6f, 0.42f);
            }
        }
    }
}
