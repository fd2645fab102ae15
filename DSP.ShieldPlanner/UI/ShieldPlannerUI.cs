/*
 * Acts as the static entry point to the planner's in-game UI and owns at most one panel window and
 * one centred banner. Each is created lazily, and only inside a playable game scene. Status text
 * and the busy flag live in static fields, so they persist while the window is closed or not yet
 * built; each change is pushed to the window through RefreshState. Session reset only hides and
 * resets, UI-root teardown only forgets references, and mod unload destroys the objects and both
 * templates.
 */
using DSP.ShieldPlanner.GameData;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DSP.ShieldPlanner.UI
{
    /// <summary>
    /// 游戏内面板 UI。
    /// </summary>
    public static class ShieldPlannerUI
    {
        private static ShieldPlannerWindow _win;
        private static Banner _banner;
        private const string DefaultStatusText = "状态：空闲（点击下方按钮开始规划或诊断）";
        private static string _statusText = DefaultStatusText;
        private static bool _busy;
        private static float _busyStart;

        public static bool IsOpen => _win != null && _win.active;

        public static bool IsBusy => _busy;

        public static float BusyStart => _busyStart;

        public static string StatusText => _statusText;

        private static bool CanInit => UIRoot.instance != null && UIRoot.instance.uiGame != null;

        public static void Toggle()
        {
            if (!Plugin.IsInPlayableGame() || !CanInit)
            {
                Plugin.Log.LogWarning("[ShieldPlanner] 游戏 UI 未就绪（面板需在游戏场景内打开）");
                return;
            }
            // Both templates are set up before the window is built, so any slider created for it
            // has something to clone.
            if (_win == null)
            {
                ShieldPlannerWindow.InitBaseObject();
                MySlider.InitBaseObject();
                _win = ShieldPlannerWindow.Create();
            }
            if (IsOpen) _win.Close(); else _win.Open();
        }

        public static void Close()
        {
            if (_win != null && _win.active) _win.Close();
        }

        public static void Tick()
        {
            if (_win != null && _win.active) _win._Update();
        }

        public static void SetBusy(bool busy)
        {
            // The start time is taken only on the idle-to-busy transition, so repeated
            // SetBusy(true) calls keep the first timestamp. realtimeSinceStartup keeps counting
            // while the game is paused or time-scaled.
            if (busy && !_busy)
            {
                _busyStart = Time.realtimeSinceStartup;
            }
            _busy = busy;
            _win?.RefreshState();
        }

        public static void SetStatus(string text)
        {
            _statusText = text;
            _win?.RefreshState();
        }

        public static void ResetStatus()
        {
            _statusText = DefaultStatusText;
            _win?.RefreshState();
        }

        /// <summary>
        /// 居中横幅提示；<see cref="BannerTag"/> 区分回收/自检/求解通道，供面板结果抑制检测。
        /// </summary>
        public static void ShowBanner(string text, float seconds = 8f, BannerTag tag = BannerTag.General)
        {
            if (!Plugin.IsInPlayableGame() || !CanInit) return;
            if (_banner == null)
            {
                _banner = Banner.Create();
                // If Create returns null, the text is dropped silently and creation is tried again
                // on the next call.
                if (_banner == null) return;
            }
            _banner.Show(text, seconds, tag);
        }

        public static void HideBanner() => _banner?.Hide();

        public static void HideBannerIf(BannerTag tag)
        {
            // Only a banner showing this tag is hidden, so one channel cannot clear another
            // channel's message.
            if (_banner != null && _banner.IsShowingTag(tag))
            {
                _banner.Hide();
            }
        }

        public static void OnPlanetChanged() => _win?.OnPlanetChanged();

        /// <summary>游戏 UI 被销毁时丢弃本地窗口引用（避免悬空）。</summary>
        public static void OnUIRootDestroy()
        {
            // These references are dropped, not destroyed; the next Toggle or ShowBanner builds
            // new objects.
            _win = null;
            _banner = null;
        }

        public static void ResetSessionUI()
        {
            Close();
            HideBanner();
            ResetStatus();
            SetBusy(false);
        }

        public static void OnModDestroy()
        {
            if (_win != null) { UnityEngine.Object.Destroy(_win.gameObject); _win = null; }
            if (_banner != null) { UnityEngine.Object.Destroy(_banner.gameObject); _banner = null; }
            ShieldPlannerWindow.DestroyBaseObject();
            MySlider.DestroyBaseObject();
        }
    }
}
