/*
 * Routes game events to the plug-in through Harmony patches: session start and end (new game,
 * loaded save, return to menu), planet changes, the blueprint paste closing, full-screen and
 * galaxy views, player death and the UI root's destruction. Loading a save is bracketed, so the
 * old session ends in a prefix before the load and a new one begins in the postfix after it.
 * ArrivePlanet and LeavePlanet only invalidate, in prefixes, before the switch happens. Arrival
 * itself is reported later, from PrepareFactory's postfix, once the planet's factory exists.
 */
using HarmonyLib;
using DSP.ShieldPlanner.UI;

namespace DSP.ShieldPlanner {
    /// <summary>
    /// 游戏生命周期钩子（Plugin.Awake 以 PatchAll(typeof(GameLifecycleHooks)) 应用）：
    /// 每个游戏事件一个补丁，转给 Plugin / ShieldPlannerUI 的对应处理。
    /// </summary>
    internal static class GameLifecycleHooks {
        /// <summary>
        /// As a postfix this runs after GameMain.End has finished.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameMain), nameof(GameMain.End))]
        private static void GameMainEnd_Postfix() {
            Plugin.OnGameSessionEnded("返回主菜单");
        }

        /// <summary>载入存档：先结束当前对局（前缀），载入完成后开始新对局（后缀）。</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
        private static void LoadCurrentGame_Prefix() {
            Plugin.OnGameSessionEnded("载入存档");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
        private static void LoadCurrentGame_Postfix() {
            Plugin.OnGameSessionBegan();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(DSPGame), nameof(DSPGame.StartGame))]
        private static void StartGame_Postfix() {
            // A new game and a loaded save both begin a session only after the game has finished
            // setting it up.
            Plugin.OnGameSessionBegan();
        }

        // 离开目标星球须在切换前失效：降落与起飞都用前缀
        [HarmonyPrefix, HarmonyPatch(typeof(global::GameData), nameof(global::GameData.ArrivePlanet))]
        private static void ArrivePlanet_Prefix() {
            Plugin.OnLeavePlanet();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(global::GameData), nameof(global::GameData.LeavePlanet))]
        private static void LeavePlanet_Prefix() {
            Plugin.OnLeavePlanet();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.PrepareFactory))]
        private static void PrepareFactory_Postfix(PlanetFactory __instance) {
            // Harmony fills __instance with the factory that was just prepared; its planet is
            // passed on as the arrived planet.
            Plugin.OnArrivePlanet(__instance.planet);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BlueprintData), nameof(BlueprintData.OnPasteClosed))]
        private static void OnPasteClosed_Postfix() {
            Plugin.OnBlueprintPasteClosed();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UISwitch), nameof(UISwitch.OnFullscreenUI))]
        private static void OnFullscreenUI_Postfix() {
            Plugin.OnEnterFullScreenUI();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIRoot), nameof(UIRoot.OpenMilkyWayImmediately))]
        private static void OpenMilkyWayImmediately_Postfix() {
            Plugin.OnEnterMilkyWay();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.KillPlayerImmediately))]
        private static void KillPlayerImmediately_Postfix() {
            Plugin.OnPlayerKilled();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIRoot), nameof(UIRoot.OnDestroy))]
        private static void UIRootOnDestroy_Postfix() {
            ShieldPlannerUI.OnUIRootDestroy();
        }
    }
}
