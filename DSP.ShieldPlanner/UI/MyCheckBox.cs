/*
 * Builds a checkbox row entirely in code: a transparent clickable root, a square box, a smaller
 * check mark inside the box, and a label to its right. CreateCheckBox assembles this hierarchy and
 * wires the Button so each click flips Checked and then raises OnClicked. SetLabelText resizes the
 * row to fit its text. SetEnable dims every part and blocks clicks.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace DSP.ShieldPlanner.UI
{
    public class MyCheckBox : MonoBehaviour
    {
        public RectTransform rectTrans;
        public Image checkImage;
        public Text labelText;
        private Button _button;
        private Image _boxImage;

        private const float BoxSize   = 20f;
        private const float CheckInset = 4f;
        private const float LabelGap  = 8f;
        private const float RowHeight = 26f;

        private static readonly Color BoxColor   = new Color(1f, 1f, 1f, 0.39215687f);
        private static readonly Color CheckColor = new Color(1f, 1f, 1f, 1f);
        private static readonly Color TextColor  = new Color(0.84313726f, 0.84313726f, 0.84313726f, 0.88235295f);
        private static readonly Color DimColor   = new Color(0.5f, 0.5f, 0.5f, 0.5f);

        /// <summary>
        /// This field holds the state; the check image's enabled flag only mirrors it, through the
        /// Checked setter.
        /// </summary>
        private bool _checked;

        public event Action OnClicked;

        public static MyCheckBox CreateCheckBox(
            float x, float y, RectTransform parent,
            string label = "", int fontSize = 15)
        {
            var holderObject = new GameObject("sp-checkbox", typeof(RectTransform), typeof(Image), typeof(Button));
            var cb = holderObject.AddComponent<MyCheckBox>();

            cb.rectTrans = cb.NormalizeTopLeft(x, y, parent);

            var holderImg = holderObject.GetComponent<Image>();
            // The root Image is clear but still receives raycasts, which gives the Button a hit
            // area over the whole row. The box, check mark and label turn raycasts off, so clicks
            // on them fall through to the root.
            holderImg.color = Color.clear;

            cb._button = holderObject.GetComponent<Button>();
            cb._button.transition = Selectable.Transition.None;

            var boxObject = new GameObject("box", typeof(RectTransform), typeof(Image));
            cb._boxImage = boxObject.GetComponent<Image>();
            cb._boxImage.color = BoxColor;
            cb._boxImage.raycastTarget = false;
            var boxTransform = cb._boxImage.NormalizeTopLeft(0f, CheckInset - 1f, cb.rectTrans);
            boxTransform.sizeDelta = new Vector2(BoxSize, BoxSize);

            var checkObject = new GameObject("checked", typeof(RectTransform), typeof(Image));
            cb.checkImage = checkObject.GetComponent<Image>();
            cb.checkImage.color = CheckColor;
            cb.checkImage.raycastTarget = false;
            // With BoxSize 20 and CheckInset 4, the mark is 12 by 12 and placed at offset (4, 4)
            // inside the box, leaving a 4-unit border on every side.
            var checkTransform = cb.checkImage.NormalizeTopLeft(CheckInset, CheckInset, boxTransform);
            checkTransform.sizeDelta = new Vector2(BoxSize - 2 * CheckInset, BoxSize - 2 * CheckInset);

            cb.labelText = UIUtil.AddText(BoxSize + LabelGap, 0f, cb.rectTrans,
                label: "",
                fontSize: fontSize,
                maxWidth: 0f,
                height: RowHeight,
                alignment: TextAnchor.MiddleLeft);
            cb.labelText.color = TextColor;
            cb.labelText.raycastTarget = false;

            cb._button.onClick.AddListener(() =>
            {
                // Checked is flipped before OnClicked runs, so handlers read the new state.
                cb.Checked = !cb.Checked;
                cb.OnClicked?.Invoke();
            });

            // The initial state and label go through the setters, so the check image's visibility
            // and the row width are set from the start.
            cb.Checked = false;
            cb.SetLabelText(label);
            return cb;
        }

        private void UpdateLabelTextWidth()
        {
            // Row width is box plus gap plus label. For example, a preferred text width of 60
            // gives a 64-wide label and a 92-wide row (20 + 8 + 64), all 26 high.
            var w = labelText.preferredWidth + CheckInset;
            labelText.rectTransform.sizeDelta = new Vector2(w, RowHeight);
            rectTrans.sizeDelta = new Vector2(BoxSize + LabelGap + w, RowHeight);
        }

        public bool Checked
        {
            get => _checked;
            set
            {
                _checked = value;
                checkImage.enabled = value;
            }
        }

        public void SetLabelText(string val)
        {
            labelText.text = val;
            UpdateLabelTextWidth();
        }

        /// <summary>
        /// Disabling only recolours the parts and stops clicks; the mark keeps its visibility, so a
        /// disabled checked box still shows the mark in grey.
        /// </summary>
        public void SetEnable(bool on)
        {
            _button.interactable = on;
            _boxImage.color = on ? BoxColor : DimColor;
            checkImage.color = on ? CheckColor : DimColor;
            labelText.color = on ? TextColor : DimColor;
        }
    }
}
