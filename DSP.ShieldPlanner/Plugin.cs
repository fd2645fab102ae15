/*
 * Runs a shield-placement solve on a background task and lands its result on the main thread. A
 * hotkey or panel call enters TryTrigger, which checks the game state, snapshots the planet
 * through ShieldPlannerRunner.Snapshot, fills the _task* fields, and starts
 * ShieldPlannerRunner.Compute with a cancellation token. Update polls each frame: it cancels on
 * planet change or mech death, defers while paused or blocked, then calls LandResult. LandResult
 * either finalizes the result as a plan or placement, or opens a paste blueprint, which waits as
 * pending while the player is in build mode. Static hooks called from GameLifecycleHooks patches
 * run CancelActiveTask, ClearPendingBlueprint and ResetDiagnosticCache at session and planet
 * transitions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using DSP.ShieldPlanner.Diagnostics;
using DSP.ShieldPlanner.Placement;
using DSP.ShieldPlanner.Solver;
using DSP.ShieldPlanner.UI;
using UnityEngine;

namespace DSP.ShieldPlanner {
    /// <summary>
    /// These attributes make BepInEx load this plugin after CommonAPI and request the key-bind and
    /// localization submodules that Awake uses.
    /// </summary>
    [BepInDependency(CommonAPIPlugin.GUID)]
    [CommonAPISubmoduleDependency(nameof(CustomKeyBindSystem), nameof(LocalizationModule))]
    [BepInPlugin("dsp.shieldplanner", "DSP ShieldPlanner", "0.7.0")]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Static so that the static hook and UI entry points can log; it is set in Awake before
        /// anything else runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Every static hook returns early while this is null, so hooks fired before Awake do
        /// nothing.
        /// </summary>
        public static Plugin Instance;
        /// <summary>上次求解/放置使用的最优帽角（度），诊断报告参考用。</summary>
        public static double LastSolveAlpha = -1;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;
        /// <summary>面板快捷键：CommonAPI 键位系统（设置→按键，可改键/冲突分组）。</summary>
        private static CommonAPI.Systems.PressKeyBind _togglePanelKey;
        /// <summary>
        /// Non-null means a solve is in flight. Update, TryTrigger and TryGetDiagnosticTarget all
        /// check this field. The task yields null when the solver stops at a cancellation point.
        /// </summary>
        private Task<PlanOutcome> _task;
        /// <summary>
        /// Set to null before it is cancelled. The continuation attached in TryTrigger disposes it
        /// once the task ends, so a later Cancel may hit an already disposed source.
        /// </summary>
        private CancellationTokenSource _taskCts;
        /// <summary>
        /// Update compares this each frame with GameMain.localPlanet, and OnArrivePlanet uses it to
        /// keep a solve alive when the player returns to the same planet.
        /// </summary>
        private PlanetData _taskPlanet;
        /// <summary>
        /// Copied into LandResult. The blueprint flag also makes Update defer landing while a
        /// full-screen UI is open.
        /// </summary>
        private bool _taskPlace, _taskAsBlueprint;
        /// <summary>
        /// A copy of snap.InitialShields taken in TryTrigger. Shields added or removed during the
        /// solve do not change it, and it is passed to OpenPasteBlueprint as reference shields.
        /// </summary>
        private List<SVec3> _taskExisting;      // 求解快照的已有盾（Finalize 用，防求解期间新增/拆除）
        private PlanSnapshot _taskSnap;          // 求解依据的完整快照（记录 EntityCursor/PrebuildCursor 以检测求解期间的建造变化）
        /// <summary>
        /// Passed by ref into DiagnosticReportBuilder, which updates it as the baseline for the
        /// next run; -1 means no baseline yet.
        /// </summary>
        private double _lastFill = -1;          // 诊断缓存：上次填充率（据此推断前后一次覆盖变化）
        private int _lastCount = -1;            // 诊断缓存：上次有效薄膜护盾数
        private bool _pausedLogged;             // 求解完成但因暂停顺延时，仅记一次日志
        /// <summary>
        /// Set together with _pendingPlanet and _pendingExisting in LandResult and cleared together
        /// in ClearPendingBlueprint. A non-null value is the only flag Update checks.
        /// </summary>
        private List<SVec3> _pendingBlueprint;  // 蓝图已就绪，等玩家退出建造模式后再弹出粘贴预览
        private PlanetData _pendingPlanet;
        private List<SVec3> _pendingExisting;
        /// <summary>
        /// Starts at 0, so the first Update call writes the config immediately; after that it moves
        /// forward 2 seconds per save.
        /// </summary>
        private float _configSaveAt;            // 配置文件定期回写（SaveOnConfigSet=false 后改为周期落盘兜底）
        private double _taskStartRealtime;      // 求解启动时的 realtime（用于诊断报告计时）
        /// <summary>
        /// Null whenever DebugRecord is off, because RecordLastSolve clears it in that case.
        /// </summary>
        private LastSolveRecord _lastSolve;     // 最近一次求解的完整记录（供排障报告，由开关控制收集）

        /// <summary>
        /// Log and Instance are assigned first, so the later registration steps and any hook can
        /// already log. The config is initialized before automatic saving is switched off.
        /// </summary>
        void Awake() {
            Log = Logger;
            Instance = this;
            PluginConfig.Init(this.Config);
            // 运行时改配置不即时落盘（避免滑块拖动时反复同步写文件）；由 UI/按键改值后调 MarkDirty，
            // 并在 Update 里约每 2s 统一回写。
            this.Config.SaveOnConfigSet = false;

            // 注册面板快捷键到 CommonAPI 键位系统（出现在 设置→按键，可改键）
            CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation(
                "KEYToggleShieldPlannerPanel",
                "[ShieldPlanner] Toggle ShieldPlanner Panel",
                "[ShieldPlanner] 打开/关闭护盾规划面板",
                "[ShieldPlanner] Toggle ShieldPlanner Panel");
            // Reuses a key bind that already exists under this id, for example when the plugin is
            // loaded again; otherwise it registers one whose default key is built from F8.
            // canOverride lets the player rebind it in the key settings.
            _togglePanelKey = CustomKeyBindSystem.HasKeyBind("ToggleShieldPlannerPanel")
                ? CustomKeyBindSystem.GetKeyBind("ToggleShieldPlannerPanel")
                : CustomKeyBindSystem.RegisterKeyBindWithReturn<CommonAPI.Systems.PressKeyBind>(
                    new BuiltinKey { name = "ToggleShieldPlannerPanel", key = new CombineKey((int)KeyCode.F8, 3, ECombineKeyAction.OnceClick, false), conflictGroup = 2821, canOverride = true });
            Log.LogInfo($"[ShieldPlanner] 已通过 CommonAPI 注册面板快捷键：id={_togglePanelKey.defaultBind.id}，默认={_togglePanelKey.defaultBind.key}");

            // PatchAll is given only the GameLifecycleHooks type, so only the patches declared
            // there are applied.
            _harmony = new Harmony("dsp.shieldplanner");
            _harmony.PatchAll(typeof(GameLifecycleHooks));
            Log.LogInfo("[DSP ShieldPlanner] 加载成功 v0.7.0（可在「设置 → 按键」自定义面板快捷键）");
        }

        /// <summary>
        /// Unpatches first so game events stop reaching the hooks, then drops the task, the pending
        /// blueprint and the diagnostic baselines. Any result still computing is abandoned, not
        /// awaited.
        /// </summary>
        void OnDestroy() {
            _harmony?.UnpatchSelf();
            _harmony = null;
            _togglePanelKey = null;
            CancelActiveTask("mod 卸载");
            ClearPendingBlueprint();
            ResetDiagnosticCache();
            ShieldPlannerUI.OnModDestroy();
            Log.LogInfo("[ShieldPlanner] mod 卸载：未完成的结果已丢弃");
        }

        /// <summary>面板快捷键键盘状态（CommonAPI 键位系统；含冲突过滤），每帧即时刷新。</summary>
        private static bool IsTogglePanelKeyDown() {
            // Null after OnDestroy, so no key reads as pressed.
            return _togglePanelKey != null && _togglePanelKey.keyValue;
        }

        /// <summary>玩家当前确实在可游玩的星球视野中（世界已加载、未处于主界面演示）。</summary>
        internal static bool IsInPlayableGame() {
            // While the game is loading, has ended, or shows the menu demo, this returns false and
            // Update treats the frame as out of game.
            if (!GameMain.isRunning || GameMain.isEnded || GameMain.isLoading || DSPGame.IsMenuDemo) {
                return false;
            }
            // While the galaxy overview is active this also returns false, so Update cancels any
            // solve and drops a pending blueprint there.
            if (UIRoot.instance != null && UIRoot.instance.uiMilkyWay != null && UIRoot.instance.uiMilkyWay.active) {
                return false;
            }
            return GameMain.instance != null && !GameMain.instance.isMenuDemo && GameMain.data != null && GameMain.mainPlayer != null;
        }

        /// <summary>是否有全屏模态 UI 盖住游戏视野（菜单/工厂面板等）。</summary>
        internal static bool IsInBlockingUI() {
            // With no game UI at all, this reports blocked, so callers take no action.
            UIGame game = UIRoot.instance?.uiGame;
            if (game == null) {
                return true;
            }
            return (game.escMenu != null && game.escMenu.active)
                || (game.starmap != null && game.starmap.active)
                || (game.techTree != null && game.techTree.active)
                || (game.dysonEditor != null && game.dysonEditor.active)
                || (game.dashboard != null && game.dashboard.active)
                || (game.zScreen != null && game.zScreen.active)
                || VFInput.inFullscreenGUI;
        }

        /// <summary>
        /// 终止后台求解（取消 token，后台线程在求解器埋点处抛 OperationCanceledException 退出）。
        /// 设为 Cancelled 并丢弃结果；任何清理场景（换星/离开/摧毁/切存档）都必须先调它。
        /// </summary>
        /// <returns>是否确实存在正在进行的求解。</returns>
        private bool CancelActiveTask(string reason, bool showBanner = false, string bannerText = null) {
            // Returns false and does nothing when no solve exists, so every cleanup path can call
            // it repeatedly.
            if (_task == null && _taskCts == null) {
                return false;
            }
            // The fields are cleared before Cancel, so no later frame sees the task. Its result is
            // never read, because LandResult only runs while _task is set.
            var cts = _taskCts;
            _taskCts = null;
            _task = null;
            _taskPlanet = null;
            _taskExisting = null;
            _taskSnap = null;
            _pausedLogged = false;
            // Wrapped in try/catch because the disposal continuation may already have disposed the
            // source, and Cancel on a disposed source throws ObjectDisposedException.
            try { cts?.Cancel(); } catch { }
            ShieldPlannerUI.SetBusy(false);
            ShieldPlannerUI.HideBannerIf(BannerTag.Solving);
            Log.LogInfo($"[ShieldPlanner] 已终止后台求解：{reason}");
            // A banner appears only when the caller asks for one, supplies text, and the player is
            // in a playable game.
            if (showBanner && IsInPlayableGame() && !string.IsNullOrEmpty(bannerText)) {
                ShieldPlannerUI.ShowBanner(bannerText, 4f, BannerTag.General);
            }
            return true;
        }

        /// <summary>丢弃“蓝图已就绪等玩家退出建造模式”的待处理蓝图。返回是否确实丢弃了（原本存在）。</summary>
        private bool ClearPendingBlueprint(bool hideBanner = false) {
            // Returns false without touching the UI when nothing is pending. SetBusy(false) only
            // runs when a pending blueprint was actually dropped.
            if (_pendingBlueprint == null) {
                return false;
            }
            _pendingBlueprint = null;
            _pendingPlanet = null;
            _pendingExisting = null;
            if (hideBanner) {
                ShieldPlannerUI.HideBannerIf(BannerTag.PendingBlueprint);
            }
            ShieldPlannerUI.SetBusy(false);
            return true;
        }

        /// <summary>重置诊断缓存（换星球/存档后"状态变化覆盖率"的基线失效）。</summary>
        private void ResetDiagnosticCache() {
            // Resets to the same -1 sentinels the fields start with, so the next diagnostic has no
            // previous fill or count to compare against.
            _lastFill = -1;
            _lastCount = -1;
            _lastSolve = null;
            LastSolveAlpha = -1;
        }

        // ================ 游戏生命周期钩子（由 GameLifecycleHooks 调用） ================

        /// <summary>离开对局（返回主菜单 / 换存档）：终止后台求解，丢弃全部待处理状态。 / MainMenu LoadAll / LoadFromFile。</summary>
        internal static void OnGameSessionEnded(string reason) {
            // Static because the Harmony patches call it. It runs the same cleanup sequence as
            // OnDestroy, without unpatching.
            var plugin = Instance;
            if (plugin == null) {
                return;
            }
            plugin.CancelActiveTask(reason);
            plugin.ClearPendingBlueprint();
            plugin.ResetDiagnosticCache();
            ShieldPlannerUI.ResetSessionUI();
        }

        /// <summary>进入新对局（存档载入 / 新对局创建后）。 / GameSave.LoadCurrentGame / StartGame。</summary>
        internal static void OnGameSessionBegan() {
            var plugin = Instance;
            if (plugin == null) {
                return;
            }
            // Repeats the session-end cleanup and also refreshes the panel for the current planet,
            // so a session that starts without a preceding end hook still starts clean.
            plugin.CancelActiveTask("进入新对局清理");
            plugin.ClearPendingBlueprint();
            plugin.ResetDiagnosticCache();
            ShieldPlannerUI.ResetSessionUI();
            ShieldPlannerUI.OnPlanetChanged();
        }

        /// <summary>
        /// 玩家离开可规划目标星球（landing 降落成功 / takeoff 起飞齐备）。
        /// 场景：LDB.planets 会保留上一颗星球对象 → GameMain.localPlanet 不回 null，但 factory/星系已继续切换；
        /// 必须依赖这两个游戏真实事件，在切换前/切换中立即失效，而不能等 Update 轮询。
        /// </summary>
        internal static void OnLeavePlanet() {
            var plugin = Instance;
            if (plugin == null) {
                return;
            }
            // 离开目标星球时后台求解无结果可落 → 应立即终止（否则求解器仍密集读目标星球数据）
            bool canceled = plugin.CancelActiveTask("离开目标星球");
            // Both return values are kept so that exactly one banner can report what was dropped.
            bool discarded = plugin.ClearPendingBlueprint();
            plugin.ResetDiagnosticCache();
            ShieldPlannerUI.HideBanner();
            ShieldPlannerUI.ResetStatus();
            ShieldPlannerUI.OnPlanetChanged();
            // A cancelled solve takes priority over a discarded blueprint; when both happen, only
            // the solve message is shown.
            if (canceled && IsInPlayableGame()) {
                ShieldPlannerUI.ShowBanner("已离开目标星球，护盾计算已取消", 4f, BannerTag.General);
            } else if (discarded && IsInPlayableGame()) {
                ShieldPlannerUI.ShowBanner("已离开目标星球，待打开的蓝图已取消", 4f, BannerTag.General);
            }
        }

        /// <summary>游戏实际切换到某颗星球（星球视图加载完成后触发）：立即按"当前星球"重置面板语义。 / PlanetFactory.PrepareFactory。</summary>
        internal static void OnArrivePlanet(PlanetData planet) {
            var plugin = Instance;
            if (plugin == null) {
                return;
            }
            // A solve survives only when the arriving planet is the one it was started on; any
            // other planet cancels it.
            if (plugin._task != null && plugin._taskPlanet != planet) {
                // 不是返回同一颗星球 → 进行中的求解属于旧星球，终止之（同星球回切时保留）
                plugin.CancelActiveTask("切换至其他星球");
            }
            // A pending blueprint follows the same rule and is dropped, with its banner, when its
            // planet differs.
            if (plugin._pendingBlueprint != null && plugin._pendingPlanet != planet) {
                plugin.ClearPendingBlueprint(hideBanner: true);
            }
            // The diagnostic baselines reset on every arrival, including a return to the same
            // planet.
            plugin.ResetDiagnosticCache();
            ShieldPlannerUI.HideBanner();
            ShieldPlannerUI.ResetStatus();
            ShieldPlannerUI.OnPlanetChanged();
        }

        /// <summary>自建复制粘贴被关闭（游戏 BlueprintData.OnPasteClosed）：清掉”等待蓝图粘贴”硬提示。 / BlueprintData.OnPasteClosed。</summary>
        internal static void OnBlueprintPasteClosed() {
            // Hides only a banner tagged BlueprintPaste; banners with other tags stay.
            ShieldPlannerUI.HideBannerIf(BannerTag.BlueprintPaste);
        }

        // ============ 全屏模态 UI 生命周期（关面板 + 清粘贴横幅；全屏预览不依赖本插件 UI 状态） ============

        /// <summary>进入科技树/星图/ESC 菜单等全屏模态：关掉 ShieldPlanner 浮窗，避免切换界面后仍覆盖星图/科技树。 / UISwitch.On*。</summary>
        internal static void OnEnterFullScreenUI() {
            // Only the panel and the paste banner are affected; a running solve and a pending
            // blueprint are kept.
            ShieldPlannerUI.Close();
            ShieldPlannerUI.HideBannerIf(BannerTag.BlueprintPaste);
        }

        /// <summary>进入银河系总览（UIRoot.OpenMilkyWayImmediately）：截断星球语境，关面板并清掉横幅。
        /// 后台求解本身不因此终止，落地环节会再验证目标星球 + 工厂语境。</summary>
        internal static void OnEnterMilkyWay() {
            // Hides every banner, not only tagged ones.
            ShieldPlannerUI.Close();
            ShieldPlannerUI.HideBanner();
        }

        /// <summary>玩家机甲被摧毁（Player.KillPlayerImmediately）：关浮窗、清横幅、中止后台求解。</summary>
        internal static void OnPlayerKilled() {
            var plugin = Instance;
            if (plugin == null) {
                return;
            }
            // Unlike OnLeavePlanet, no banner explains what was dropped; the status is reset only
            // when a solve or blueprint actually existed.
            ShieldPlannerUI.Close();
            bool canceled = plugin.CancelActiveTask("机甲已被摧毁");
            bool discarded = plugin.ClearPendingBlueprint();
            ShieldPlannerUI.HideBanner();
            if (canceled || discarded) {
                ShieldPlannerUI.ResetStatus();
            }
        }

        /// <summary>
        /// The order matters. Config saving runs first, even out of game. Out-of-game cleanup
        /// returns early. Then the in-flight solve is handled, then a pending blueprint, and only
        /// then are new hotkeys read, so one frame never starts a solve while another is still
        /// tracked.
        /// </summary>
        void Update() {
            // 配置文件定期持久化（SaveOnConfigSet=false 后改为滑块落入内存、约 2s 统一写盘一次）
            if (Time.time >= _configSaveAt) {
                // Because automatic saving is off, this periodic Save is what persists values
                // changed through MarkDirty.
                _configSaveAt = Time.time + 2f;
                this.Config.Save();
            }

            // This also covers the galaxy overview, so entering it drops the solve and the pending
            // blueprint here.
            if (!IsInPlayableGame()) {
                // 回到主菜单/存档未载入：后台求解无处可用，丢弃结果，彻底清空 UI
                CancelActiveTask("已离开对局");
                ClearPendingBlueprint(hideBanner: true);
                ShieldPlannerUI.Close();
                ShieldPlannerUI.HideBanner();
                return;
            }

            // Tick runs before any task handling, so the UI keeps updating while a solve is in
            // flight.
            ShieldPlannerUI.Tick();

            if (_task != null) {
                // 求解在途：
                // 1) 持续监听"星球是否变化"（独立于 Unity 暂停），移动到其它星球即取消并丢弃结果
                if (GameMain.localPlanet != _taskPlanet || !GameMain.mainPlayer.isAlive) {
                    if (CancelActiveTask("目标星球变化或机甲已摧毁")) {
                        ShieldPlannerUI.ResetStatus();
                    }
                    return;
                }
                // 2) 求解完成：若游戏暂停（科技树/星图/ESC 菜单）或落地蓝图粘贴时有全屏模态盖住视野，则顺延落地。
                //    蓝图生成不受影响。
                if (_task.IsCompleted
                    && (GameMain.isPaused || (_taskAsBlueprint && IsInBlockingUI()))) {
                    if (!_pausedLogged) {
                        _pausedLogged = true;
                        Log.LogInfo("[ShieldPlanner] 游戏暂停或全屏界面打开中，求解结果等待恢复后落地");
                    }
                    return;
                }
                // 3) 落地结果
                if (_task.IsCompleted) {
                    _pausedLogged = false;
                    LandResult();
                    return;
                }
                // 4) 仍在求解中：空闲且无全屏 UI 时允许触发：面板/热键召唤模态面板（其代拍等会被禁用），让"关面板再求解"的用户体验连续；诊断热键不受影响照常可用
                if (!VFInput.inputing && !IsInBlockingUI()) {
                    if (IsTogglePanelKeyDown()) {
                        ShieldPlannerUI.Toggle();
                        // Toggle 会 HideBanner 清掉"求解中"提示 → 立即重建；下一帧 SetBusy(true)
                        return;
                    }
                    // During a solve the diagnostic hotkey only logs, matching the refusal in
                    // TryGetDiagnosticTarget.
                    if (PluginConfig.HotkeyDiagnostic.Value.IsDown()) {
                        Log.LogInfo("[ShieldPlanner] 求解中，诊断热键暂不可用（完成后即可）");
                    }
                }
                // 面板工具栏把状态锁为忙碌；求解中触发/诊断热键被禁用（求解中再触发只会产生覆盖/抛弃冲突）
                ShieldPlannerUI.SetBusy(true);
                return;
            }

            // 无求解在途：先处理"蓝图已就绪，等玩家退出建造模式"的待打开预览
            if (_pendingBlueprint != null) {
                if (_pendingPlanet == null || GameMain.localPlanet != _pendingPlanet || !GameMain.mainPlayer.isAlive) {
                    ClearPendingBlueprint(hideBanner: true);
                    ShieldPlannerUI.ResetStatus();
                } else if (!PlayerInBuildMode()) {
                    // 仅在 Unity 真暂停或有全屏 UI 时延后（科技树等非模态窗口不参与）
                    if (GameMain.isPaused || IsInBlockingUI()) {
                        ShieldPlannerUI.SetBusy(true);
                        return;
                    }
                    // Copied to locals first, because ClearPendingBlueprint sets these fields to
                    // null.
                    var dirs = _pendingBlueprint;
                    var planet = _pendingPlanet;
                    var existing = _pendingExisting;
                    ClearPendingBlueprint(hideBanner: true);
                    // After opening, the code falls through to SetBusy(false) and hotkey handling
                    // in the same frame.
                    OpenPasteBlueprint(planet, dirs, existing);
                } else {
                    // 仍在建造/粘贴模式：继续锁按钮直到玩家退出
                    ShieldPlannerUI.SetBusy(true);
                    return;
                }
            }

            ShieldPlannerUI.SetBusy(false);
            // Typing in a text field, a full-screen UI, or a dead mech suppresses all hotkeys.
            if (VFInput.inputing || IsInBlockingUI() || !GameMain.mainPlayer.isAlive) {
                return;
            }
            if (GameMain.localPlanet == null) {
                // 管理室等"无本地星球"状态：面板若开着按原快捷键关掉，避免残留面板没有关闭途径（遮挡临近工业星球着陆）
                if (ShieldPlannerUI.IsOpen && IsTogglePanelKeyDown()) {
                    ShieldPlannerUI.Toggle();
                }
                return;
            }

            // 面板快捷键：切换护盾规划面板（CommonAPI 键位系统，可在「设置 → 按键」改键/避让冲突）
            if (IsTogglePanelKeyDown()) {
                ShieldPlannerUI.Toggle();
                return;   // Toggle 本帧不再触发规划/诊断，避免键位冲突
            }

            // All three are read before deciding. For example, only the plan key gives
            // TryTrigger(false, false), which computes without placing; the place key gives
            // TryTrigger(true, false).
            bool planKey = PluginConfig.HotkeyPlan.Value.IsDown();
            bool placeKey = PluginConfig.HotkeyPlace.Value.IsDown();
            bool blueprintKey = PluginConfig.HotkeyBlueprint.Value.IsDown();
            if (planKey | placeKey | blueprintKey) {
                TryTrigger(placeKey, blueprintKey);
                return;
            }
            // Reached only when none of the three solve keys was pressed this frame, so a solve
            // key wins over diagnostics.
            if (PluginConfig.HotkeyDiagnostic.Value.IsDown()) {
                RunDiagnostic();
            }
        }

        /// <summary>
        /// 只读环境诊断（面板"诊断"按钮与诊断热键共用）：
        /// 在当前 localPlanet 跑 DiagnosticReportBuilder.RunLightDiagnostic；更新面板状态条与横幅。
        /// </summary>
        internal static void RunDiagnostic() {
            // Passes false, so the light diagnostic works without DebugRecord.
            if (!TryGetDiagnosticTarget(false, out PlanetData planet)) {
                return;
            }
            var atField = DSP.ShieldPlanner.GameData.ShieldInfo.GetATField();
            var plugin = Instance;
            // The ref fields are overwritten with this run's fill and count, which become the
            // baseline for the next comparison.
            var result = DiagnosticReportBuilder.RunLightDiagnostic(planet, atField, ref plugin._lastFill, ref plugin._lastCount);
            ShieldPlannerUI.SetStatus(result.Summary);
            ShieldPlannerUI.ShowBanner(result.Summary, 7f, BannerTag.General);
        }

        /// <summary>复制当前诊断摘要至剪贴板（与面板按钮同逻辑）。</summary>
        internal static void RunCopyDiagnosticSummary() {
            // Requires DebugRecord. _lastSolve may still be null when no solve was recorded since
            // the last reset.
            if (!TryGetDiagnosticTarget(true, out PlanetData planet)) {
                return;
            }
            var atField = DSP.ShieldPlanner.GameData.ShieldInfo.GetATField();
            var plugin = Instance;
            var result = DiagnosticReportBuilder.CopyCompactSummary(planet, atField, plugin._lastSolve, ref plugin._lastFill, ref plugin._lastCount);
            ShieldPlannerUI.SetStatus(result.Summary);
            ShieldPlannerUI.ShowBanner(result.Summary, 7f, BannerTag.General);
        }

        /// <summary>导出完整排障报告（面板按钮）。</summary>
        internal static void RunExportFullDiagnosticBundle() {
            if (!TryGetDiagnosticTarget(true, out PlanetData planet)) {
                return;
            }
            var atField = DSP.ShieldPlanner.GameData.ShieldInfo.GetATField();
            var plugin = Instance;
            var result = DiagnosticReportBuilder.ExportFullBundle(planet, atField, plugin._lastSolve, ref plugin._lastFill, ref plugin._lastCount);
            ShieldPlannerUI.SetStatus(result.Summary);
            ShieldPlannerUI.ShowBanner(result.Summary, 8f, BannerTag.General);
        }

        /// <summary>
        /// The checks run in a fixed order: playable game, no solve in flight, DebugRecord when
        /// required, then a non-gas local planet. Each rejection after the first shows its own
        /// banner. Instance is assumed non-null here.
        /// </summary>
        private static bool TryGetDiagnosticTarget(bool requireDebugRecord, out PlanetData planet) {
            planet = null;
            if (!IsInPlayableGame()) {
                Log.LogWarning("[ShieldPlanner] 未处于有效对局中，不可执行诊断");
                return false;
            }
            if (Instance._task != null) {
                Log.LogInfo("[ShieldPlanner] 求解中，暂不可诊断（完成后即可）");
                ShieldPlannerUI.ShowBanner("求解中，请等待完成后再诊断", 5f, BannerTag.General);
                return false;
            }
            if (requireDebugRecord && !PluginConfig.DebugRecord.Value) {
                Log.LogWarning("[ShieldPlanner] 请先勾选面板「调试记录」后再导出排障报告");
                ShieldPlannerUI.ShowBanner("请先勾选「调试记录」再导出排障报告", 5f, BannerTag.General);
                return false;
            }
            var p = GameMain.localPlanet;
            // A null planet and a gas giant share one path; only the message text differs.
            if (p == null || p.type == EPlanetType.Gas) {
                string m = p == null ? "需在星球上执行诊断" : "气态行星无护盾系统";
                Log.LogWarning($"[ShieldPlanner] 诊断：{m}");
                ShieldPlannerUI.ShowBanner($"ShieldPlanner：{m}", 5f, BannerTag.General);
                ShieldPlannerUI.SetStatus($"状态：{m}");
                return false;
            }
            planet = p;
            return true;
        }

        /// <summary>触发求解/放置（供面板按钮与全屏预览的退回调用）。</summary>
        internal static void TryTrigger(bool place, bool asBlueprint) {
            // The checks run from general to specific; each rejection logs, and all except the
            // first also show a banner. No task state is touched until every check has passed.
            if (!IsInPlayableGame()) {
                Log.LogWarning("[ShieldPlanner] 未处于有效对局中，不可触发");
                return;
            }
            if (!GameMain.mainPlayer.isAlive) {
                Log.LogWarning("[ShieldPlanner] 机甲已被摧毁，无法规划");
                ShieldPlannerUI.ShowBanner("ShieldPlanner：机甲已被摧毁，无法规划", 5f, BannerTag.General);
                return;
            }
            var plugin = Instance;
            if (plugin._task != null) {
                Log.LogWarning("[ShieldPlanner] 求解中，已忽略本次触发（完成后可再次操作）");
                ShieldPlannerUI.ShowBanner("求解中，请等待完成后再操作", 5f, BannerTag.General);
                return;
            }
            PlanetData planet = GameMain.localPlanet;
            if (planet == null) {
                Log.LogWarning("[ShieldPlanner] 需在星球上触发（星系视图/太空不可用）");
                ShieldPlannerUI.ShowBanner("ShieldPlanner：需在星球上触发", 5f, BannerTag.General);
                return;
            }
            if (planet.type == EPlanetType.Gas) {
                Log.LogWarning("[ShieldPlanner] 气态星无法放置护盾");
                ShieldPlannerUI.ShowBanner("ShieldPlanner：气态星无法放置护盾", 5f, BannerTag.General);
                return;
            }
            if (planet.factory == null || !planet.factoryLoaded) {
                Log.LogWarning("[ShieldPlanner] 当前星球工厂尚未加载完成");
                ShieldPlannerUI.ShowBanner("ShieldPlanner：当前星球工厂尚未加载完成", 5f, BannerTag.General);
                return;
            }

            Log.LogInfo($"[ShieldPlanner] {(place ? "代拍" : asBlueprint ? "蓝图" : "计划")}：{(place ? "计算并放置" : asBlueprint ? "计算并生成粘贴蓝图" : "计算计划")}…");
            var opts = CurrentPlannerOptions();
            // A null snapshot ends the call silently, with no task started and no busy state set.
            PlanSnapshot snap = ShieldPlannerRunner.Snapshot(opts);
            if (snap == null) {
                return;
            }
            LastSolveAlpha = snap.Alpha;
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            plugin._taskPlanet = planet;
            plugin._taskPlace = place;
            plugin._taskAsBlueprint = asBlueprint;
            // The snapshot's shields are copied into a new list, so LandResult and the pending
            // blueprint use the state from solve start.
            plugin._taskExisting = new List<SVec3>(snap.InitialShields);
            plugin._taskSnap = snap;
            plugin._taskCts = cts;
            plugin._taskStartRealtime = Time.realtimeSinceStartup;
            // The token is passed to Task.Run as well; if it is cancelled before the work starts,
            // the task ends Canceled without running, which LandResult checks first.
            plugin._task = Task.Run(() => {
                try {
                    return ShieldPlannerRunner.Compute(snap, token);
                } catch (OperationCanceledException) {
                    return null;   // 求解器在埋点处抛出的取消：作为正常返回值被 _task（Task<PlanOutcome>）捕获
                }
            }, token);
            // 求解结束后释放 CancellationTokenSource
            plugin._task.ContinueWith(t => cts.Dispose(), TaskScheduler.Default);
            // The banner is tagged Solving so that LandResult and CancelActiveTask can hide
            // exactly this banner later.
            ShieldPlannerUI.SetBusy(true);
            ShieldPlannerUI.ShowBanner(place ? "ShieldPlanner 求解中…（完成自动放置）" : asBlueprint ? "ShieldPlanner 求解中…（完成后打开蓝图粘贴）" : "ShieldPlanner 求解中…（仅计算，不放置）", 5f, BannerTag.Solving);
            Log.LogInfo("[ShieldPlanner] 后台计算中…（游戏不卡，完成后自动落地；求解中触发键已禁用）");
        }

        /// <summary>按当前配置生成规划选项（求解与诊断导出共用）。</summary>
        internal static PlannerOptions CurrentPlannerOptions() {
            // AlphaDeg is null when AlphaAuto is on, otherwise the configured degrees. Every other
            // field is copied straight from the config.
            return new PlannerOptions {
                FullShield = PluginConfig.FullShield.Value,
                AlphaDeg = PluginConfig.AlphaAuto.Value ? (double?)null : PluginConfig.AlphaDeg.Value,
                BlockVeins = PluginConfig.BlockVeins.Value,
                VeinInflateDeg = PluginConfig.VeinInflateDeg.Value,
                GridDeg = PluginConfig.GridDeg.Value,
                BlockInflateDeg = PluginConfig.BlockInflateDeg.Value,
                DarkFogMode = PluginConfig.DarkFogMode.Value,
                DarkFogAggroMarginM = PluginConfig.DarkFogAggroMarginM.Value
            };
        }

        /// <summary>
        /// The task fields are copied to locals up front. The finally block clears them on every
        /// exit path, including early returns and exceptions, so each completed task is landed
        /// once.
        /// </summary>
        private void LandResult() {
            Task<PlanOutcome> t = _task;
            PlanetData planet = _taskPlanet;
            bool place = _taskPlace;
            bool asBlueprint = _taskAsBlueprint;
            List<SVec3> existingSnapshot = _taskExisting;   // 求解启动瞬间的已有盾（Finalize 用）
            PlanSnapshot snap = _taskSnap;
            try {
                // 横幅已被玩家关闭 / 切星被 ResetStatus 等覆盖时不打"结果出来了"的虚假通知
                ShieldPlannerUI.HideBannerIf(BannerTag.Solving);
                // Canceled only happens when the token fired before the lambda ran; a cancellation
                // inside the solver comes back as a null result instead.
                if (t.IsCanceled) {
                    return;
                }
                // GetAwaiter().GetResult() rethrows a solver failure as the original exception,
                // not an AggregateException, so the catch blocks below see it directly.
                PlanOutcome outcome = t.GetAwaiter().GetResult();
                if (outcome == null) {
                    return;   // 求解器内部取消（正常）：token 与本 Runner 的取消一致
                }
                List<SVec3> dirs = outcome.Dirs;

                // 关键守卫：求解期间玩家切走/飞离了目标星球（含同名重建）→ 丢弃结果，绝不落地；
                // 具体清理（待粘贴蓝图 / 状态条 / 关浮窗）统一交给各生命周期钩子
                if (!IsInPlayableGame() || GameMain.localPlanet != planet || planet.factory == null) {
                    Log.LogWarning("[ShieldPlanner] 求解结果已丢弃：已离开目标星球（或切换存档）");
                    ShieldPlannerUI.SetStatus("状态：求解结果已丢弃（已离开目标星球）");
                    ShieldPlannerUI.ShowBanner("求解结果已丢弃：已离开目标星球", 6f, BannerTag.General);
                    return;
                }

                // 求解期间星球建造状况变化（Ctrl+Z/Z 撤销等改了实体/预注册）→ 只警告；
                // 单点冲突由 AddPrebuildData 在真实状态中拒绝（计入"预注册写入失败"），明显点位已由快照内过滤保护
                if (snap != null && planet.factory != null) {
                    var lf = planet.factory;
                    // Any entity or prebuild added during the solve moves these cursors, which
                    // only produces a warning. For example, snapshot entity cursor 120 against a
                    // current 125 is logged as 120→125.
                    if (lf.entityCursor != snap.EntityCursor || lf.prebuildCursor != snap.PrebuildCursor) {
                        Log.LogWarning($"[ShieldPlanner] 求解期间星球建造有变化（实体 {snap.EntityCursor}→{lf.entityCursor}），" +
                            "结果基于旧快照；冲突点会被自动跳过（AddPrebuildData 失败计数见落地日志）");
                    }
                }

                // An empty result means two different things: a CandidateCount of 0 means nothing
                // could be placed; any other count means the existing shields already reach the
                // target.
                if (dirs.Count == 0) {
                    if (outcome.CandidateCount == 0) {
                        Log.LogWarning("[ShieldPlanner] 无可用候选点（请调小建筑/矿脉避让缓冲后重试）");
                        ShieldPlannerUI.SetStatus("状态：无可用候选点（请调小建筑/矿脉避让缓冲后重试）");
                        ShieldPlannerUI.ShowBanner("无可用候选点：请调小建筑/矿脉避让缓冲后重试", 7f, BannerTag.General);
                    } else {
                        Log.LogInfo("[ShieldPlanner] 当前已有护盾已满足目标覆盖，无需新增护盾");
                        ShieldPlannerUI.SetStatus("状态：当前已有护盾已满足覆盖，无需新增");
                        ShieldPlannerUI.ShowBanner("当前已有护盾已满足覆盖，无需新增", 6f, BannerTag.General);
                    }
                    return;
                }

                // When asBlueprint is set, this branch runs whatever place says, and Finalize is
                // not called.
                if (asBlueprint) {
                    // Recorded before the preview opens or is parked, so the report exists even if
                    // the paste never happens.
                    RecordLastSolve(planet, "蓝图", snap, outcome);
                    if (PlayerInBuildMode()) {
                        // 求解耗时可能超过玩家当前的建造操作（拆/建盾、拖蓝图）：不直接开粘贴预览抢焦点/抢输入，
                        // 暂存结果，由 Update 在玩家退出建造模式后再打开
                        _pendingBlueprint = dirs;
                        _pendingPlanet = planet;
                        _pendingExisting = existingSnapshot;
                        Log.LogInfo("[ShieldPlanner] 玩家正处建造/粘贴模式：蓝图已就绪，退出模式后自动打开粘贴预览");
                        ShieldPlannerUI.SetStatus($"状态：蓝图已就绪（{dirs.Count} 盾），退出建造模式后自动打开");
                        ShieldPlannerUI.ShowBanner("蓝图已就绪：退出建造/粘贴模式后自动打开", 8f, BannerTag.PendingBlueprint);
                    } else {
                        OpenPasteBlueprint(planet, dirs, existingSnapshot);
                    }
                } else {
                    int added, failed, waterCount;
                    // The dark fog settings come from the snapshot when it exists, so config
                    // changes made during the solve do not affect landing.
                    ShieldPlannerRunner.Finalize(planet, dirs, place, out added, out failed, out waterCount,
                        snap != null ? snap.DarkFogMode : PluginConfig.DarkFogMode.Value,
                        snap != null ? snap.DarkFogAggroMarginM : PluginConfig.DarkFogAggroMarginM.Value);
                    RecordLastSolve(planet, place ? "代拍" : "计划", snap, outcome, place, added, failed, waterCount);
                    // 求解快照没有建完后的"状态变化覆盖率"（没有对比基线），报告里仅列预测指标
                    string fillText = outcome.FullShield ? $"预测满盾 {outcome.ExactFillRatio * 100:F2}%" : $"预测防降落 {outcome.ExactDefenceRatio * 100:F2}%";
                    // fillText is the ratio times 100 with two decimals; for example, an
                    // ExactFillRatio of 0.98765 becomes "预测满盾 98.77%".
                    if (place) {
                        string waterNote = waterCount > 0 ? $"（{waterCount} 处位于水面/低地需补地基）" : "";
                        ShieldPlannerUI.SetStatus($"代拍完成：成功 {added}，失败 {failed}{waterNote} | {fillText}");
                        ShieldPlannerUI.ShowBanner($"代拍完成：成功 {added}，失败 {failed}{waterNote} | {fillText}（充能后点「诊断」核验）", 8f, BannerTag.General);
                    } else {
                        // 报告拆分：已有盾计入候选 → 「基础新增 X + 补漏 Y − 精简 Z」便于核对求解行为
                        string planInfo = outcome.AddedCount > 0 || outcome.PrunedCount > 0
                            ? $"（基础 {outcome.PlanACount}，+{outcome.AddedCount}/-{outcome.PrunedCount}）" : "";
                        // planInfo is empty unless something was added or pruned; for example,
                        // PlanACount 40, AddedCount 3 and PrunedCount 1 give "（基础 40，+3/-1）".
                        ShieldPlannerUI.SetStatus($"计划完成：建议新增 {dirs.Count} 盾{planInfo} | {fillText}");
                        ShieldPlannerUI.ShowBanner($"计划完成：建议新增 {dirs.Count} 盾{planInfo}，{fillText}（坐标已写入日志）", 8f, BannerTag.General);
                    }
                }
            } catch (OperationCanceledException) {
                // 取消是正常流程（离开星球/摧毁/切存档触发取消）：不当错误报
                Log.LogInfo("[ShieldPlanner] 后台求解已取消");
            } catch (Exception e) {
                // This catches failures from the solver, rethrown by GetResult, and from Finalize;
                // only the message reaches the status bar.
                Log.LogError("[ShieldPlanner] 求解失败: " + e.Message + "\n" + e.StackTrace);
                ShieldPlannerUI.SetStatus("状态：求解出错（" + e.Message + "）");
                ShieldPlannerUI.ShowBanner("求解出错，请查看 BepInEx 日志", 6f, BannerTag.General);
            } finally {
                // Mirrors the clearing in CancelActiveTask. The CancellationTokenSource is not
                // disposed here, because the continuation in TryTrigger owns that.
                _task = null;
                _taskCts = null;
                _taskPlanet = null;
                _taskExisting = null;
                _taskSnap = null;
                _pausedLogged = false;
                ShieldPlannerUI.SetBusy(false);
            }
        }

        /// <summary>
        /// Stores a record only while DebugRecord is on; otherwise it clears the previous record,
        /// so diagnostic exports never mix in an older solve.
        /// </summary>
        private void RecordLastSolve(PlanetData planet, string actionName, PlanSnapshot snap, PlanOutcome outcome, bool hasPlacement = false, int placedOk = 0, int placedFail = 0, int waterCount = 0) {
            if (!PluginConfig.DebugRecord.Value) {
                _lastSolve = null;
                return;
            }
            // With no snapshot or no existing shields, it uses the shared empty array; otherwise
            // each shield is converted from solver coordinates with SolverToGameSv.
            var existingDirs = snap == null || snap.InitialShields.Length == 0 ? Array.Empty<SVec3>() : new SVec3[snap.InitialShields.Length];
            if (snap != null) {
                for (int i = 0; i < snap.InitialShields.Length; i++) {
                    existingDirs[i] = ShieldPlannerRunner.SolverToGameSv(snap.InitialShields[i]);
                }
            }
            var newDirs = new List<SVec3>(outcome.Dirs.Count);
            foreach (var sv in outcome.Dirs) {
                newDirs.Add(ShieldPlannerRunner.SolverToGameSv(sv));
            }
            // ElapsedSec is measured when the result lands, so it includes any time spent waiting
            // for an unpause. It is clamped to be non-negative.
            _lastSolve = new LastSolveRecord {
                Planet = planet,
                ActionName = actionName,
                FullShield = outcome.FullShield,
                Alpha = outcome.Alpha,
                ElapsedSec = Math.Max(0, Time.realtimeSinceStartup - _taskStartRealtime),
                CandidateCount = outcome.CandidateCount,
                ExistingCount = outcome.ExistingCount,
                PlanACount = outcome.PlanACount,
                AddedCount = outcome.AddedCount,
                PrunedCount = outcome.PrunedCount,
                FinalNewCount = outcome.Dirs.Count,
                PredictedFill = outcome.ExactFillRatio,
                PredictedDef = outcome.ExactDefenceRatio,
                HasPlacement = hasPlacement,
                PlacedOk = placedOk,
                PlacedFail = placedFail,
                WaterCount = waterCount,
                ExistingDirs = existingDirs,
                NewDirs = newDirs
            };
        }

        /// <summary>玩家是否处于建造/粘贴模式（activeTool 非空且非默认的 none 工具）。</summary>
        private static bool PlayerInBuildMode() {
            // The null-conditional chain returns false when the player or controller is missing.
            var atool = GameMain.mainPlayer?.controller?.actionBuild;
            return atool != null && atool.activeTool != null && atool.activeTool != atool.noneTool;
        }

        /// <summary>从当前星球的护盾方向 + 已有盾生成自建蓝图并进入游戏自带的粘贴预览。</summary>
        private static void OpenPasteBlueprint(PlanetData planet, List<SVec3> dirs, List<SVec3> existing) {
            // Returns silently without a player or controller; the pending blueprint was already
            // cleared by the caller.
            var player = GameMain.mainPlayer;
            if (player == null || player.controller == null) {
                return;
            }
            // Existing shields are passed in as well, so the blueprint can include them as
            // reference.
            BlueprintData bp = BlueprintBuilder.Build(planet, dirs, existing);
            if (bp == null) {
                Log.LogWarning("[ShieldPlanner] 无护盾点，无法生成蓝图");
                return;
            }
            // 使用游戏自带粘贴预览
            player.controller.OpenBlueprintPasteMode(bp, "", true);
            // 检查一次是否真正进入了粘贴模式，避免报假成功
            var bmode = player.controller.actionBuild;
            // Checked after the call because OpenBlueprintPasteMode gives no result; only Paste
            // mode counts as success.
            if (bmode == null || bmode.blueprintMode != EBlueprintMode.Paste) {
                Log.LogWarning("[ShieldPlanner] 未能进入蓝图粘贴模式（可能尚未解锁蓝图科技）");
                ShieldPlannerUI.SetStatus("状态：未能进入蓝图粘贴模式（请确认已解锁蓝图科技，或改用「代拍」）");
                ShieldPlannerUI.ShowBanner("无法打开蓝图粘贴（请确认已解锁蓝图科技，或改用「代拍」）", 6f, BannerTag.General);
                return;
            }
            // A non-zero existing count selects the reference-shield messages; null and empty
            // lists both take the full-planet branch.
            int existingCount = existing?.Count ?? 0;
            if (existingCount > 0) {
                Log.LogInfo($"[ShieldPlanner] 已打开粘贴预览：{bp.buildings.Length} 个护盾（含 {existingCount} 个已有盾作参考）。" +
                    "注意：多 area 全球蓝图经度相位跟随光标，无法与已有盾精确对齐——补洞请改用面板「代拍」按钮；若仍需粘贴蓝图，请将光标放在赤道附近并保持 0° 旋转（勿按 R），地基由游戏提示后按 Shift+F 补。");
                ShieldPlannerUI.SetStatus($"蓝图已打开：{dirs.Count} 新盾 + {existingCount} 已有参考（补洞建议改用「代拍」）");
                ShieldPlannerUI.ShowBanner("已有盾补洞请改用「代拍」；蓝图需赤道附近 + 0° 旋转（勿按 R）", 8f, BannerTag.BlueprintPaste);
            } else {
                Log.LogInfo($"[ShieldPlanner] 已打开全球蓝图粘贴：{bp.buildings.Length} 个护盾。" +
                    "请将光标放赤道（0° 纬线）附近 + 保持 0° 旋转（勿按 R），否则提示\"蓝图子区域被分割\"；地基由游戏提示后按 Shift+F 补。");
                ShieldPlannerUI.SetStatus($"全球蓝图已打开：共 {dirs.Count} 盾（赤道附近 + 0° 旋转粘贴，Shift+F 补地基）");
                ShieldPlannerUI.ShowBanner("全球蓝图粘贴：光标放赤道附近 + 保持 0° 旋转（勿按 R），地基按 Shift+F", 10f, BannerTag.BlueprintPaste);
            }
        }
    }
}
