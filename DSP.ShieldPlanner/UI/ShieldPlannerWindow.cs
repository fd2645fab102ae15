/*
 * Builds and runs the settings window for shield planning. InitBaseObject turns a one-time copy of
 * the game's inserter window into a stripped template, and Create must come after it because it
 * clones that template. After cloning, Create wires the close button, sets the title and builds
 * the controls. Each control is filled from PluginConfig and then writes every change straight
 * back to it. While the window is open, the per-frame update closes it outside a playable game or
 * on Escape. It also refreshes the status line and button states, based on whether a solve is
 * running, the local planet and the debug-record setting.
 */
using System;
using DSP.ShieldPlanner;
using DSP.ShieldPlanner.Placement;
using UnityEngine;
using UnityEngine.UI;

namespace DSP.ShieldPlanner.UI
{
    public class ShieldPlannerWindow : ManualBehaviour
    {
        /// <summary>
        /// Shared template, built once and cloned by every Create until DestroyBaseObject clears
        /// it.
        /// </summary>
        private static GameObject _baseObject;
        /// <summary>
        /// Layout constants: ContentWidth is WinWidth minus both paddings (620 - 2*28 = 564), and
        /// SliderX leaves an 8-unit gap after the label column (28 + 176 + 8 = 212).
        /// </summary>
        private const float WinWidth = 620f;
        private const float WinHeight = 662f;
        private const float PadX = 28f;
        private const float ContentWidth = 564f;
        private const float LabelWidth = 176f;
        private const float SliderX = 212f;
        private const float SliderWidth = 280f;

        private Text _statusText;
        private Text _modeHint;
        private Text _darkFogHint;
        /// <summary>
        /// Last size estimate written onto the export button, so its label and tooltip are only
        /// rewritten when the estimate changes. It starts at -2, which differs from the 0 used when
        /// there is no valid planet, so the first refresh writes them.
        /// </summary>
        private int _lastEstKB = -2;
        private UIButton _planBtn;
        private UIButton _placeBtn;
        private UIButton _blueprintBtn;
        private UIButton _diagBtn;
        private UIButton _copySummaryBtn;
        private UIButton _exportBundleBtn;
        /// <summary>
        /// One button per dark fog mode. UpdateDarkFogUI highlights the button whose index equals
        /// (int)mode, so the order of dfModes must follow the enum's integer values.
        /// </summary>
        private UIButton[] _dfModeBtns;
        private MyCheckBox _fullCb, _alphaAutoCb, _veinsCb, _debugCb;
        private MySlider _alphaSlider, _blockInflateSlider, _veinInflateSlider, _dfMarginSlider;

        public static void InitBaseObject()
        {
            // Only the first call builds the template; later calls keep the existing one.
            if (_baseObject)
            {
                return;
            }
            var baseObject = GameObject.Instantiate(UIRoot.instance.uiGame.inserterWindow.gameObject);
            baseObject.SetActive(false);
            baseObject.name = "sp-window-base";
            // The game's window logic and localizer are removed, along with any layout groups or
            // aspect fitters, so the fixed positions and sizes set later are not recalculated by
            // automatic layout.
            GameObject.DestroyImmediate(baseObject.GetComponent<UIInserterWindow>());
            GameObject.DestroyImmediate(baseObject.GetComponent<Localizer>());
            foreach (var component in baseObject.GetComponents<LayoutGroup>())
            {
                GameObject.DestroyImmediate(component);
            }
            foreach (var component in baseObject.GetComponents<AspectRatioFitter>())
            {
                GameObject.DestroyImmediate(component);
            }
            // Walks backwards because DestroyImmediate removes a child at once and shifts the
            // indices of the ones after it.
            for (var i = baseObject.transform.childCount - 1; i >= 0; i--)
            {
                var child = baseObject.transform.GetChild(i).gameObject;
                if (child.name != "panel-bg" && child.name != "shadow")
                {
                    GameObject.DestroyImmediate(child);
                }
            }
            // panel-bg child holds close button, title etc.; keep, remove others
            var panelBg = baseObject.transform.Find("panel-bg");
            if (panelBg != null)
            {
                // remove filter/back artifacts, keep title + close
                foreach (var childName in new[] { "filter-back", "take-back", "state" })
                {
                    var child = panelBg.Find(childName);
                    if (child != null)
                    {
                        GameObject.DestroyImmediate(child.gameObject);
                    }
                }
            }
            var panel = baseObject.transform.Find("panel-bg")?.GetComponent<RectTransform>();
            var shadow = baseObject.transform.Find("shadow")?.GetComponent<RectTransform>();
            // Panel and shadow are stretched to the full window with zero offsets, so they follow
            // whatever size ApplyWindowRect gives the root.
            if (panel != null)
            {
                panel.anchorMin = Vector2.zero;
                panel.anchorMax = Vector2.one;
                panel.pivot = new Vector2(0.5f, 0.5f);
                panel.offsetMin = Vector2.zero;
                panel.offsetMax = Vector2.zero;
            }
            if (shadow != null)
            {
                shadow.anchorMin = Vector2.zero;
                shadow.anchorMax = Vector2.one;
                shadow.pivot = new Vector2(0.5f, 0.5f);
                shadow.offsetMin = Vector2.zero;
                shadow.offsetMax = Vector2.zero;
            }
            _baseObject = baseObject;
        }

        public static ShieldPlannerWindow Create()
        {
            // Needs InitBaseObject to have run first, since _baseObject is cloned here.
            var baseObject = GameObject.Instantiate(_baseObject, UIRoot.instance.uiGame.transform.parent);
            baseObject.name = "sp-config-window";
            baseObject.SetActive(false);
            var inst = baseObject.AddComponent<ShieldPlannerWindow>();
            // The first Button found under panel-bg is taken as the close button; its inherited
            // listeners are replaced so it calls Close on this instance.
            var closeButton = baseObject.transform.Find("panel-bg")?.gameObject.GetComponentInChildren<Button>();
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(inst.Close);
            }
            inst.SetTitle("DSP ShieldPlanner 护盾规划");
            // Runs the create step, which builds all controls in _OnCreate, and then the init
            // step, both before the window is first opened.
            inst._Create();
            inst._Init(null);
            return inst;
        }

        public void Open()
        {
            _Open();
            // Moving it to the last sibling draws it above the other UI under the same parent.
            transform.SetAsLastSibling();
        }

        public void Close()
        {
            _Close();
        }

        private void SetTitle(string title)
        {
            var text = transform.Find("panel-bg/title-text")?.gameObject.GetComponent<Text>();
            if (text != null)
            {
                // The title's Localizer is removed before the title is assigned. Overflow is
                // allowed both ways so the longer title is neither wrapped nor clipped.
                var localizer = text.GetComponent<Localizer>();
                if (localizer != null)
                {
                    GameObject.DestroyImmediate(localizer);
                }
                UIUtil.ApplyTextFont(text, text.fontSize);
                UIUtil.StripTextFx(text.gameObject);
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.text = title;
            }
        }

        private void ApplyWindowRect()
        {
            // Centres the window and forces the fixed 620 by 662 size. It is reapplied on create,
            // init and open, and _OnUpdate restores the size if anything changes it.
            if (transform is RectTransform rt)
            {
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(WinWidth, WinHeight);
            }
        }

        protected override void _OnOpen()
        {
            base._OnOpen();
            // Hints and the auto alpha depend on config and on the current planet, which may have
            // changed while the window was closed, so they are recomputed on every open.
            ApplyWindowRect();
            UpdateModeHint();
            UpdateAlphaDisplay();
            UpdateDarkFogUI();
            RefreshState();
        }

        protected override bool _OnInit()
        {
            if (!base._OnInit())
            {
                return false;
            }
            ApplyWindowRect();
            return true;
        }

        protected override void _OnCreate()
        {
            base._OnCreate();
            ApplyWindowRect();
            var rt = (RectTransform)transform;

            _statusText = UIUtil.AddText(PadX, 56f, rt, ShieldPlannerUI.StatusText, 15, ContentWidth, 40f, TextAnchor.UpperLeft);
            _statusText.color = new Color(1f, 0.9f, 0.65f, 0.95f);

            var overrideHint = UIUtil.AddText(PadX, 104f, rt, "—— 覆盖模式 ——", 15, ContentWidth, 22f, TextAnchor.MiddleLeft);
            overrideHint.color = new Color(0.68f, 0.85f, 1f, 0.92f);
            _fullCb = MyCheckBox.CreateCheckBox(PadX, 132f, rt, "满盾模式（100% 覆盖；取消勾选 = 防降落 7 盾）", 15);
            _modeHint = UIUtil.AddText(PadX, 162f, rt, "", 13, ContentWidth, 34f, TextAnchor.UpperLeft);
            _modeHint.color = new Color(0.75f, 0.78f, 0.82f, 0.82f);
            _alphaAutoCb = MyCheckBox.CreateCheckBox(PadX, 202f, rt, "自动计算覆盖角 α（推荐，按星球半径适配）", 15);

            var alphaLabel = UIUtil.AddText(PadX, 234f, rt, "手动覆盖角 α", 15, LabelWidth, 28f, TextAnchor.MiddleLeft);
            // Range is 30–60° with two decimals; the 38.05 start value is replaced by the stored
            // config in LoadFromConfig, as with every slider here.
            _alphaSlider = MySlider.CreateSlider(SliderX, 238f, rt, 38.05f, 30f, 60f, "F2", SliderWidth, false, suffix: "°", labelObj: alphaLabel);

            var avoidHint = UIUtil.AddText(PadX, 274f, rt, "—— 避让设置 ——", 15, ContentWidth, 22f, TextAnchor.MiddleLeft);
            avoidHint.color = new Color(0.68f, 0.85f, 1f, 0.92f);

            var blockLabel = UIUtil.AddText(PadX, 302f, rt, "建筑避让缓冲", 15, LabelWidth, 28f, TextAnchor.MiddleLeft);
            _blockInflateSlider = MySlider.CreateSlider(SliderX, 306f, rt, 1.5f, 0.5f, 4f, "F1", SliderWidth, false, suffix: "°", labelObj: blockLabel);
            _veinsCb = MyCheckBox.CreateCheckBox(PadX, 338f, rt, "避开矿脉（不把护盾压在矿簇上）", 15);
            var veinLabel = UIUtil.AddText(PadX, 370f, rt, "矿脉避让缓冲", 15, LabelWidth, 28f, TextAnchor.MiddleLeft);
            _veinInflateSlider = MySlider.CreateSlider(SliderX, 374f, rt, 1.5f, 0.5f, 5f, "F1", SliderWidth, false, suffix: "°", labelObj: veinLabel);

            UIUtil.AddText(PadX, 406f, rt, "黑雾避让", 15, LabelWidth, 26f, TextAnchor.MiddleLeft);
            var dfNames = new[] { "无视", "仅地热坑", "黑雾建筑", "引怪范围" };
            var dfModes = new[]
            {
                GameData.DarkFogAvoidMode.Ignore,
                GameData.DarkFogAvoidMode.CoreOnly,
                GameData.DarkFogAvoidMode.Buildings,
                GameData.DarkFogAvoidMode.AggroRange
            };
            var dfTips = new[]
            {
                ("无视黑雾", "求解与代拍均不避开黑雾建筑或地热坑，适合先拆光再铺或纯理论规划。"),
                ("仅避核心/地热坑", "只避开黑雾基地核心与未填埋基地坑（为地热发电站留位），外围建筑不挡路。"),
                ("避开黑雾建筑（默认）", "避开全部黑雾地面建筑与基地坑，求解与代拍均不重叠，允许贴近外围建盾。"),
                ("避开引怪/射程范围", "避开基地实时警戒圈与炮塔射程并叠加安全余量，安全不引怪。")
            };
            _dfModeBtns = new UIButton[4];
            // Four buttons start at x = 212 + i*92 and are 86 wide (212, 304, 396, 488). mode is
            // copied into a loop-local variable so each click lambda keeps its own value. A click
            // stores the mode in config and re-highlights the buttons.
            for (var i = 0; i < 4; i++)
            {
                var mode = dfModes[i];
                var bx = SliderX + i * 92f;
                _dfModeBtns[i] = UIUtil.AddButton(bx, 406f, 86f, rt, dfNames[i], 13, () =>
                {
                    PluginConfig.DarkFogMode.Value = mode;
                    UpdateDarkFogUI();
                }, 26f, dfTips[i].Item1, dfTips[i].Item2);
            }
            _darkFogHint = UIUtil.AddText(PadX, 436f, rt, "", 13, ContentWidth, 22f, TextAnchor.UpperLeft);
            _darkFogHint.color = new Color(0.75f, 0.78f, 0.82f, 0.85f);
            var dfMarginLabel = UIUtil.AddText(PadX, 462f, rt, "引怪安全余量", 15, LabelWidth, 28f, TextAnchor.MiddleLeft);
            // Margin runs from 0 to 40 m in whole metres; UpdateDarkFogUI enables it only in
            // AggroRange mode.
            _dfMarginSlider = MySlider.CreateSlider(SliderX, 466f, rt, 8f, 0f, 40f, "F0", SliderWidth, false, suffix: "m", labelObj: dfMarginLabel);

            // 底部三个主功能按钮收敛为单行，避免文字换行 / 按钮挤压在一起
            _planBtn = UIUtil.AddButton(PadX, 520f, 180f, rt, "计划", 17, () => Plugin.TryTrigger(false, false), 34f, "仅计算计划", "只计算推荐护盾数量与坐标并写入日志，不在星球放置任何建筑。");
            _placeBtn = UIUtil.AddButton(220f, 520f, 180f, rt, "代拍", 17, () => Plugin.TryTrigger(true, false), 34f, "计算并代拍（推荐补洞）", "按绝对坐标将护盾加入无人机预建造队列，已有护盾会自动避让计入。");
            _blueprintBtn = UIUtil.AddButton(412f, 520f, 180f, rt, "蓝图", 17, () => Plugin.TryTrigger(false, true), 34f, "生成全球粘贴蓝图（仅全新铺设）", "打开游戏蓝图粘贴预览：请将光标放在赤道附近并保持 0° 旋转（勿按 R）。");
            _diagBtn = UIUtil.AddButton(PadX, 564f, 80f, rt, "诊断", 14, () => Plugin.RunDiagnostic(), 28f, "轻量实测诊断", "仅读取当前星球官方覆盖率、充能阶段与塔数摘要并显示在状态栏/日志；不修改剪贴板，不写入文件。");

            _debugCb = MyCheckBox.CreateCheckBox(120f, 565f, rt, "调试记录", 14);

            _copySummaryBtn = UIUtil.AddButton(224f, 564f, 176f, rt, "复制摘要 ~2KB", 13, () => Plugin.RunCopyDiagnosticSummary(), 28f, "复制紧凑排障摘要（会覆盖剪贴板）", "注意：点击后会直接覆盖系统剪贴板！生成约 1.5~3 KB 的紧凑 Markdown 报告，可直接 Ctrl+V 贴入 GitHub Issue；不写入磁盘文件。需先勾选「调试记录」。");
            _exportBundleBtn = UIUtil.AddButton(412f, 564f, 180f, rt, "导出完整包 ~20KB", 13, () => Plugin.RunExportFullDiagnosticBundle(), 28f, "导出完整复现包 (.zip，不改剪贴板)", "仅写入磁盘，不修改系统剪贴板。将 report.md 与压缩禁点快照 snapshot.json.gz 打包为单个 .zip，可直接拖拽上传 Issue 或供离线复跑。需先勾选「调试记录」。");

            var hint = UIUtil.AddText(PadX, 602f, rt, "补洞请用「代拍」（蓝图仅适合空星赤道 0° 旋转）。悬停按钮可看详细提示；勾选「调试记录」可在求解时采集轨迹并解锁摘要/完整包导出。", 13, ContentWidth, 44f, TextAnchor.UpperLeft);
            hint.color = new Color(0.7f, 0.72f, 0.76f, 0.75f);

            // Controls must exist before config is loaded into them. RefreshState then sets the
            // initial status and button states.
            LoadFromConfig();
            RefreshState();
        }

        private void LoadFromConfig()
        {
            // Values are assigned before any handler is attached, so loading them does not write
            // back to config or trigger hint updates.
            _fullCb.Checked = PluginConfig.FullShield.Value;
            _alphaAutoCb.Checked = PluginConfig.AlphaAuto.Value;
            _alphaSlider.Value = PluginConfig.AlphaDeg.Value;
            _blockInflateSlider.Value = PluginConfig.BlockInflateDeg.Value;
            _veinsCb.Checked = PluginConfig.BlockVeins.Value;
            _veinInflateSlider.Value = PluginConfig.VeinInflateDeg.Value;
            _dfMarginSlider.Value = PluginConfig.DarkFogAggroMarginM.Value;
            _debugCb.Checked = PluginConfig.DebugRecord.Value;

            _fullCb.OnClicked += () =>
            {
                PluginConfig.FullShield.Value = _fullCb.Checked;
                UpdateModeHint();
                UpdateAlphaDisplay();
            };
            _alphaAutoCb.OnClicked += () =>
            {
                PluginConfig.AlphaAuto.Value = _alphaAutoCb.Checked;
                UpdateModeHint();
                UpdateAlphaDisplay();
            };
            // Each slider writes its own Value to config on every change; the event's argument is
            // ignored.
            _alphaSlider.slider.onValueChanged.AddListener(_ => PluginConfig.AlphaDeg.Value = _alphaSlider.Value);
            _blockInflateSlider.slider.onValueChanged.AddListener(_ => PluginConfig.BlockInflateDeg.Value = _blockInflateSlider.Value);
            _veinsCb.OnClicked += () =>
            {
                PluginConfig.BlockVeins.Value = _veinsCb.Checked;
                // The vein buffer slider is enabled only while vein avoidance is checked.
                _veinInflateSlider.SetEnable(_veinsCb.Checked);
            };
            _veinInflateSlider.slider.onValueChanged.AddListener(_ => PluginConfig.VeinInflateDeg.Value = _veinInflateSlider.Value);
            _dfMarginSlider.slider.onValueChanged.AddListener(_ =>
            {
                PluginConfig.DarkFogAggroMarginM.Value = _dfMarginSlider.Value;
                UpdateDarkFogUI();
            });
            _debugCb.OnClicked += () =>
            {
                PluginConfig.DebugRecord.Value = _debugCb.Checked;
                // Refreshing here enables or disables the two export buttons as soon as debug
                // recording is toggled.
                RefreshState();
            };
            // Repeats the handlers' side effects once, so the initial enabled states and hints
            // match the loaded config.
            _veinInflateSlider.SetEnable(_veinsCb.Checked);
            UpdateModeHint();
            UpdateAlphaDisplay();
            UpdateDarkFogUI();
        }

        private void UpdateDarkFogUI()
        {
            // Returns quietly if called before _OnCreate has built these controls.
            if (_dfModeBtns == null || _darkFogHint == null || _dfMarginSlider == null)
            {
                return;
            }
            var mode = PluginConfig.DarkFogMode.Value;
            var curIndex = (int)mode;

            // 模式按钮高亮：当前项使用选中配色（金色文字 + highlighted 状态），避免纯色被误认为禁用
            for (var i = 0; i < _dfModeBtns.Length; i++)
            {
                var btn = _dfModeBtns[i];
                if (btn == null)
                {
                    continue;
                }
                var sel = i == curIndex;
                // The selected button is marked highlighted and its transition is applied at once.
                // Its label turns gold, and the other labels are dimmed but stay readable.
                btn.highlighted = sel;
                btn.RefreshTransitionsImmediately();
                var txt = btn.transform.Find("button-text")?.GetComponent<UnityEngine.UI.Text>();
                if (txt != null)
                {
                    txt.color = sel
                        ? new UnityEngine.Color(1f, 0.88f, 0.45f, 1f)
                        : new UnityEngine.Color(0.72f, 0.76f, 0.82f, 0.78f);
                }
            }

            // 安全余量滑块仅在「引怪范围」模式下可用（与按钮配对）
            var aggroEnabled = mode == GameData.DarkFogAvoidMode.AggroRange;
            _dfMarginSlider.SetEnable(aggroEnabled);
            // When disabled, the slider shows the override text instead of its value; passing null
            // restores the number.
            _dfMarginSlider.SetOverrideText(aggroEnabled ? null : "仅引怪模式");

            // Only the AggroRange hint includes the margin, rounded to whole metres (8.4 shows as
            // "8m"). An unlisted value clears the hint.
            _darkFogHint.text = mode switch
            {
                GameData.DarkFogAvoidMode.Ignore => "当前状态：无视黑雾（允许叠放，适合先清理黑雾后再建造）",
                GameData.DarkFogAvoidMode.CoreOnly => "当前状态：仅避基地核心与地热坑（保留地热发电站位置，外围不挡路）",
                GameData.DarkFogAvoidMode.Buildings => "当前状态：避开全部黑雾建筑与地热坑（防重叠，允许贴外围建盾）",
                GameData.DarkFogAvoidMode.AggroRange => $"当前状态：避开基地警戒与炮塔射程 + {PluginConfig.DarkFogAggroMarginM.Value:F0}m 安全余量",
                _ => ""
            };
        }

        private void UpdateAlphaDisplay()
        {
            if (_alphaSlider == null)
            {
                return;
            }
            // In auto mode the slider is locked and shows the alpha the solver would use. Full
            // shield mode computes it from the local planet, while the 7-shield mode uses a fixed
            // 52, shown as "自动 52.00°".
            if (_alphaAutoCb.Checked)
            {
                _alphaSlider.SetEnable(false);
                double alpha = _fullCb.Checked
                    ? ShieldPlannerRunner.ComputeFullAlpha(GameMain.localPlanet)
                    : 52.0;
                _alphaSlider.SetOverrideText($"自动 {alpha:F2}°");
            }
            else
            {
                _alphaSlider.SetEnable(true);
                _alphaSlider.SetOverrideText(null);
            }
        }

        private void UpdateModeHint()
        {
            if (_modeHint == null)
            {
                return;
            }
            // Manual alpha takes precedence: the full-shield checkbox then only changes the hint
            // about the initial layout.
            if (!_alphaAutoCb.Checked)
            {
                _modeHint.text = "手动 α 已接管覆盖角；上方勾选仅决定初始布局种子（20/7），已有盾覆盖会自动计入。";
                return;
            }
            if (_fullCb.Checked)
            {
                _modeHint.text = "满盾模式：已有 N 个护盾时新盾约 20-N 个；已有护盾覆盖会自动计入并避开。";
            }
            else
            {
                _modeHint.text = "防降落模式：7 盾为数学下限，已有盾靠近两极/赤道圈才能省盾，否则按需补洞。";
            }
        }

        internal static void DestroyBaseObject()
        {
            // Destroy is deferred by Unity, but the field is cleared at once, so a later
            // InitBaseObject builds a new template.
            if (_baseObject != null)
            {
                UnityEngine.Object.Destroy(_baseObject);
                _baseObject = null;
            }
        }

        public void OnPlanetChanged()
        {
            // Auto alpha and the status checks both read GameMain.localPlanet, so both are redone
            // when the planet changes.
            UpdateAlphaDisplay();
            RefreshState();
        }

        protected override void _OnUpdate()
        {
            base._OnUpdate();
            // Leaving a playable game closes the window instead of updating it.
            if (!Plugin.IsInPlayableGame())
            {
                _Close();
                return;
            }
            if (transform is RectTransform rt && rt.sizeDelta != new Vector2(WinWidth, WinHeight))
            {
                rt.sizeDelta = new Vector2(WinWidth, WinHeight);
            }
            // Escape closes the window only when no text input is active. The press is marked as
            // used before closing.
            if (VFInput.escape && !VFInput.inputing)
            {
                VFInput.UseEscape();
                _Close();
                return;
            }
            // Refreshed every frame so the elapsed-time counter keeps counting during a solve.
            RefreshState();
        }

        public void RefreshState()
        {
            // Checks run in a fixed order: busy, then no local planet, then gas giant; only a
            // planet that passes all three enables the main buttons. While busy, the elapsed time
            // is rounded to whole seconds, so a solve that began 12.6 s ago shows "13s".
            if (ShieldPlannerUI.IsBusy)
            {
                _statusText.text = $"状态：求解中… {Time.realtimeSinceStartup - ShieldPlannerUI.BusyStart:F0}s（游戏可正常操作）";
                SetPrimaryButtonsEnabled(false);
                RefreshExportButtons(false, false);
                return;
            }
            var planet = GameMain.localPlanet;
            if (planet == null)
            {
                _statusText.text = "状态：当前位于太空/星系视图，操作按钮已禁用";
                SetPrimaryButtonsEnabled(false);
                RefreshExportButtons(false, false);
                return;
            }
            if (planet.type == EPlanetType.Gas)
            {
                _statusText.text = "状态：气态行星无法放置护盾，操作按钮已禁用";
                SetPrimaryButtonsEnabled(false);
                RefreshExportButtons(false, false);
                return;
            }
            _statusText.text = ShieldPlannerUI.StatusText;
            SetPrimaryButtonsEnabled(true);
            // The export buttons also need debug recording to be on.
            RefreshExportButtons(true, PluginConfig.DebugRecord.Value);
        }

        private void RefreshExportButtons(bool planetValid, bool debugEnabled)
        {
            // The estimate is 0 when there is no valid planet; a 0 or negative estimate drops the
            // size from the label and tooltip.
            int est = planetValid ? DSP.ShieldPlanner.Diagnostics.DiagnosticReportBuilder.EstimateFullBundleKB(GameMain.localPlanet) : 0;
            if (est != _lastEstKB)
            {
                _lastEstKB = est;
                var t = _exportBundleBtn.transform.Find("button-text")?.GetComponent<Text>();
                if (t != null)
                {
                    t.text = est > 0 ? $"导出完整包 ~{est}KB" : "导出完整包";
                }
                _exportBundleBtn.tips.tipText = "仅写入磁盘，不修改系统剪贴板。将 report.md 与压缩禁点快照 snapshot.json.gz 打包为单个 .zip" + (est > 0 ? $"（当前星球预估约 {est} KB）" : "") + "，可直接拖拽上传 Issue 或供离线复跑。需先勾选「调试记录」。";
                _exportBundleBtn.UpdateTip();
            }
            // Both export buttons are usable only with a valid planet and debug recording on.
            bool hasSnapshot = planetValid && debugEnabled;
            SetButtonEnabled(_copySummaryBtn, hasSnapshot);
            SetButtonEnabled(_exportBundleBtn, hasSnapshot);
        }

        private void SetPrimaryButtonsEnabled(bool on)
        {
            SetButtonEnabled(_planBtn, on);
            SetButtonEnabled(_placeBtn, on);
            SetButtonEnabled(_blueprintBtn, on);
            SetButtonEnabled(_diagBtn, on);
        }

        private static void SetButtonEnabled(UIButton btn, bool on)
        {
            // The UIButton component itself stays enabled; only the inner Button's interactable
            // flag changes. Its label is dimmed to grey at alpha 0.45 when the button is off.
            btn.enabled = true;
            btn.button.interactable = on;
            var text = btn.transform.Find("button-text")?.GetComponent<Text>();
            if (text != null)
            {
                text.color = on ? new Color(1f, 1f, 1f, 0.9f) : new Color(0.6f, 0.6f, 0.6f, 0.45f);
            }
        }
    }
}
