/*
 * Shows a temporary status message in a line of text near the top of the screen, built from a copy
 * of the game's assembler window state text. Create builds the banner hidden. Show sets the
 * message, its tag and a deadline, then makes the banner visible. Once the banner is active,
 * Update hides it when the deadline passes or the player is no longer in a playable game.
 * IsShowingTag lets a caller check whether its own message is still on screen.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DSP.ShieldPlanner.UI
{
    // 屏幕顶部状态横幅：定时自动隐藏；离开对局时强制隐藏。
    public class Banner : MonoBehaviour
    {
        private Text _text;
        /// <summary>
        /// Absolute deadline on the realtimeSinceStartup clock, so time scaling or pausing does not
        /// stretch it.
        /// </summary>
        private float _until;
        private BannerTag _tag;

        public bool IsShowingTag(BannerTag tag)
        {
            // A hidden banner matches no tag, even though Hide leaves _tag at General.
            return gameObject.activeSelf && _tag == tag;
        }

        public static Banner Create()
        {
            var baseText = UnityEngine.Object.Instantiate(UIRoot.instance.uiGame.assemblerWindow.stateText);
            baseText.gameObject.name = "sp-banner";
            var localizer = baseText.GetComponent<Localizer>();
            if (localizer != null)
            {
                // The copied Localizer is removed before any text is assigned, so only the text
                // set here is shown.
                UnityEngine.Object.DestroyImmediate(localizer);
            }
            UIUtil.StripTextFx(baseText.gameObject);
            UIUtil.ApplyTextFont(baseText, 24);
            baseText.text = "";
            baseText.fontSize = 24;
            baseText.color = new Color(1f, 0.85f, 0.5f, 1f);
            baseText.alignment = TextAnchor.UpperCenter;
            baseText.horizontalOverflow = HorizontalWrapMode.Wrap;
            baseText.verticalOverflow = VerticalWrapMode.Overflow;
            var rt = baseText.rectTransform;
            // Hangs under the parent of the game UI and is anchored to the top centre. It is
            // pinned 70 units below the top edge in a 1200 by 80 box, and wraps long messages
            // horizontally.
            rt.SetParent(UIRoot.instance.uiGame.transform.parent, false);
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -70f);
            rt.sizeDelta = new Vector2(1200f, 80f);
            var banner = baseText.gameObject.AddComponent<Banner>();
            banner._text = baseText;
            // Starts inactive; Unity does not call Update on an inactive object, so the timeout
            // only runs after Show.
            baseText.gameObject.SetActive(false);
            return banner;
        }

        public void Show(string text, float seconds, BannerTag tag)
        {
            _tag = tag;
            _text.text = text;
            // Example: Show(text, 3, tag) at realtime 100 sets the deadline to 103, and the first
            // frame at or after 103 hides the banner.
            _until = Time.realtimeSinceStartup + seconds;
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            _tag = BannerTag.General;
            if (_text != null)
            {
                _text.text = "";
            }
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            // 不在对局中或显示时间已到：隐藏横幅
            if (!Plugin.IsInPlayableGame() || Time.realtimeSinceStartup >= _until)
            {
                Hide();
            }
        }
    }
}
