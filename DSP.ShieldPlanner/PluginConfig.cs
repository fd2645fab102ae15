/*
 * Holds the plugin's user settings as static BepInEx config entries, grouped into the Shield,
 * Block, Hotkeys and Debug sections. Init must run once with the plugin's ConfigFile before any
 * other code touches these fields. Until then each field is null, and reading its Value throws.
 * Afterwards other code reads the current setting through each entry's Value property.
 */
using BepInEx.Configuration;
using DSP.ShieldPlanner.GameData;

namespace DSP.ShieldPlanner
{
    public static class PluginConfig
    {
        public static ConfigEntry<bool>  FullShield;
        public static ConfigEntry<bool>  AlphaAuto;
        public static ConfigEntry<float> AlphaDeg;
        public static ConfigEntry<bool>  BlockVeins;
        public static ConfigEntry<float> VeinInflateDeg;
        public static ConfigEntry<float> BlockInflateDeg;
        public static ConfigEntry<float> GridDeg;
        public static ConfigEntry<DarkFogAvoidMode> DarkFogMode;
        public static ConfigEntry<float> DarkFogAggroMarginM;
        public static ConfigEntry<KeyboardShortcut> HotkeyPlan;
        public static ConfigEntry<KeyboardShortcut> HotkeyPlace;
        public static ConfigEntry<KeyboardShortcut> HotkeyBlueprint;
        public static ConfigEntry<KeyboardShortcut> HotkeyDiagnostic;
        public static ConfigEntry<bool>  DebugRecord;

        /// <summary>
        /// Each Bind looks up its section and key in the cfg file. It returns an entry holding the
        /// saved value, or the default given here when the key is absent. The section/key pair is
        /// the entry's identity, so renaming either leaves existing saved values unread.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            FullShield  = config.Bind("Shield", "FullShield", true,
                "满盾 100%（true）或防降落 7 盾（false）");
            AlphaAuto   = config.Bind("Shield", "AlphaAuto",  true,
                "α 覆盖角自动按星球半径计算（true）；false 用 AlphaDeg 手动值");
            AlphaDeg    = config.Bind("Shield", "AlphaDeg",   38.05f,
                "手动 α 覆盖角（度），AlphaAuto=false 时生效");
            BlockVeins  = config.Bind("Block",  "BlockVeins", true,
                "矿脉当禁点（默认开启：护盾不压矿脉，矿簇留待开采）");
            VeinInflateDeg = config.Bind("Block", "VeinInflateDeg", 1.5f,
                "矿脉禁点膨胀（度，有效范围 0.5°~5.0°）；矿簇由密集节点组成，膨胀圈互相叠成区域，1.5° 与建筑一致即可");
            BlockInflateDeg = config.Bind("Block", "BlockInflateDeg", 1.5f,
                "禁点膨胀（度，有效范围 0.5°~4.0°）");
            GridDeg     = config.Bind("Block",  "GridDeg",    1.0f,
                "候选网格间隔（度，仅高级 cfg 调整，建议保持 1.0°）");
            DarkFogMode = config.Bind("Block", "DarkFogMode", DarkFogAvoidMode.Buildings,
                "黑雾避让模式：Ignore=无视，CoreOnly=仅避核心/地热坑，Buildings=避开黑雾建筑（默认），AggroRange=避开引怪/射程范围");
            DarkFogAggroMarginM = config.Bind("Block", "DarkFogAggroMarginM", 8f,
                "引怪模式额外安全余量（米，有效范围 0~40m，仅 AggroRange 模式生效）");

            // Every hotkey defaults to KeyboardShortcut.Empty, so none of them is bound until the
            // user sets one in the cfg file.
            HotkeyPlan  = config.Bind("Hotkeys", "Plan",  KeyboardShortcut.Empty,
                "只计算计划（默认不绑定；格式如 LeftControl + LeftShift + F9，留空=不绑定）");
            HotkeyPlace = config.Bind("Hotkeys", "Place", KeyboardShortcut.Empty,
                "计算并代拍（默认不绑定；格式如 LeftControl + LeftShift + F10）");
            HotkeyBlueprint = config.Bind("Hotkeys", "Blueprint", KeyboardShortcut.Empty,
                "计算并生成全球蓝图（默认不绑定；格式如 LeftControl + LeftShift + F11）");
            HotkeyDiagnostic = config.Bind("Hotkeys", "Diagnostic", KeyboardShortcut.Empty,
                "实测诊断（默认不绑定；格式如 LeftControl + LeftShift + F12）");

            DebugRecord = config.Bind("Debug", "DebugRecord", false,
                    "开启调试记录：求解时额外采集轨迹，并解锁面板「复制摘要」与「导出完整包」按钮");
        }
    }
}
