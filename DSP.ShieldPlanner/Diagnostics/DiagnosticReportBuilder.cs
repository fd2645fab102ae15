/*
 * Builds three tiers of shield-planner diagnostics from a live PlanetATField: a one-line reading
 * that is only logged, a compact Markdown report placed on the clipboard, and a .zip written under
 * the BepInEx root that holds the report and a gzip JSON planning snapshot. Every tier starts with
 * Read, which samples the field through ShieldInfo and moves the caller's lastFill/lastCount
 * baseline by ref, so each call reports the change since the previous call, whichever tier ran.
 * BuildReport assembles the Markdown from planet and factory counters, a fresh building, vein and
 * dark-fog scan, current PluginConfig values, the UI status text and the last solve record. Its
 * full flag adds the existing-shield directions and a rerun section.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using DSP.ShieldPlanner.GameData;
using DSP.ShieldPlanner.Placement;
using UnityEngine;

namespace DSP.ShieldPlanner.Diagnostics
{
    /// <summary>
    /// 诊断与排障报告：轻量诊断（只读状态栏/日志）、紧凑摘要（剪贴板）、完整包（.zip 写盘）。
    /// </summary>
    internal static class DiagnosticReportBuilder
    {
        /// <summary>快照 JSON 的序列化设置（字段 + 枚举名），导出与离线复跑共用。</summary>
        internal static readonly JsonSerializerOptions SnapshotJson = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>一次场状态读取（经 ShieldInfo）。</summary>
        private sealed class FieldReading
        {
            /// <summary>
            /// Fill and Defence are ratios that are printed ×100 as percentages; Alpha is in
            /// degrees and is null when ShieldInfo gives no estimate.
            /// </summary>
            public double Fill;
            public double Defence;
            public int Count;
            public string Stage;
            public double? Alpha;
            /// <summary>
            /// Empty unless a baseline existed, so ReadingSummary can append it without a check.
            /// </summary>
            public string Change = "";
        }

        /// <summary>轻量实测诊断：不写文件、不动剪贴板。</summary>
        public static DiagnosticResult RunLightDiagnostic(PlanetData planet, PlanetATField field, ref double lastFill, ref int lastCount)
        {
            // Read also advances the caller's baseline, so even this log-only check resets what
            // the next summary or bundle compares against.
            FieldReading r = Read(field, ref lastFill, ref lastCount);
            var result = new DiagnosticResult { Summary = ReadingSummary(r) };
            Plugin.Log.LogInfo($"[ShieldPlanner] {planet.displayName} {result.Summary}");
            return result;
        }

        /// <summary>紧凑 Markdown 摘要（约 1.5~3 KB）写入剪贴板，不写盘。</summary>
        public static DiagnosticResult CopyCompactSummary(PlanetData planet, PlanetATField field, LastSolveRecord lastSolve, ref double lastFill, ref int lastCount)
        {
            FieldReading r = Read(field, ref lastFill, ref lastCount);
            string report = BuildReport(planet, field, lastSolve, r, false);
            // Unity's clipboard; the whole report replaces whatever was there before.
            GUIUtility.systemCopyBuffer = report;
            var result = new DiagnosticResult
            {
                CopiedToClipboard = true,
                ByteSize = Encoding.UTF8.GetByteCount(report)
            };
            // ByteSize counts UTF-8 bytes, where each Chinese character takes three, so 2048 bytes
            // shows as "2.0 KB".
            result.Summary = $"已复制诊断摘要到剪贴板（{result.ByteSize / 1024.0:F1} KB）：{ReadingSummary(r)}";
            Plugin.Log.LogInfo("[ShieldPlanner] " + result.Summary);
            return result;
        }

        /// <summary>完整排障包：report.md + snapshot.json.gz 打成一个 .zip，写入 BepInEx 根目录；不动剪贴板。</summary>
        public static DiagnosticResult ExportFullBundle(PlanetData planet, PlanetATField field, LastSolveRecord lastSolve, ref double lastFill, ref int lastCount)
        {
            FieldReading r = Read(field, ref lastFill, ref lastCount);
            string report = BuildReport(planet, field, lastSolve, r, true);
            // 快照与「计划」按钮同一套当前设置，可直接交给 ShieldPlannerRunner.Compute 离线复跑
            PlanSnapshot snap = ShieldPlannerRunner.Snapshot(Plugin.CurrentPlannerOptions());
            var result = new DiagnosticResult();
            try
            {
                // The file name carries a local time stamp to the second; a second export within
                // the same second gets the same name, and File.Create overwrites the earlier zip.
                string path = Path.Combine(Paths.BepInExRootPath, $"ShieldPlanner-diag-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                Directory.CreateDirectory(Paths.BepInExRootPath);
                // The archive owns the FileStream and closes it when disposed; the zip's central
                // directory is written at that point.
                using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                {
                    // UTF8Encoding(false) writes no byte-order mark.
                    using (var w = new StreamWriter(zip.CreateEntry("report.md").Open(), new UTF8Encoding(false)))
                    {
                        w.Write(report);
                    }
                    // When Snapshot returns null the zip holds only report.md.
                    if (snap != null)
                    {
                        // 已 gzip 的快照不再二次压缩
                        using (var gz = new GZipStream(zip.CreateEntry("snapshot.json.gz", CompressionLevel.NoCompression).Open(), CompressionLevel.Optimal))
                        {
                            // Serializing straight into the gzip stream avoids building the JSON
                            // string in memory; disposing that stream flushes the gzip trailer
                            // before the entry closes.
                            JsonSerializer.Serialize(gz, snap, SnapshotJson);
                        }
                    }
                }
                result.SavedPath = path;
                // The length is read only after the using block has disposed the archive, so it is
                // the size of the finished file.
                result.ByteSize = (int)new FileInfo(path).Length;
                result.Summary = $"已导出完整排障包（{result.ByteSize / 1024.0:F1} KB）：{path}";
                Plugin.Log.LogInfo("[ShieldPlanner] " + result.Summary);
            }
            catch (Exception e)
            {
                // Any IO or zip failure, such as an unwritable folder, ends up in Summary and the
                // error log instead of being thrown, and SavedPath stays unset.
                result.Summary = "导出完整排障包失败：" + e.Message;
                Plugin.Log.LogError("[ShieldPlanner] " + result.Summary);
            }
            return result;
        }

        /// <summary>
        /// 完整包大小预估（KB），每帧调用，只读计数：快照里每个方向 gzip 后约 16 字节，报告约 3 KB。
        /// </summary>
        public static int EstimateFullBundleKB(PlanetData planet)
        {
            // A planet without a factory estimates 0 KB.
            PlanetFactory factory = planet?.factory;
            if (factory == null)
            {
                return 0;
            }
            // The raw cursors are summed here without the -1 that BuildReport subtracts, and no
            // pool is walked, which keeps this cheap enough to run every frame.
            long dirs = factory.entityCursor + factory.prebuildCursor + factory.veinCursor + factory.enemyCursor
                + (factory.planetATField?.physicsMeshVertsOriginal?.Length ?? 0);
            // Worked example: 5000 entities, 1000 prebuilds, 500 veins, 0 enemies and 2562 mesh
            // vertices make 9062 directions; 9062 × 16 / 1024 = 141 in integer math, and adding 3
            // KB for the report gives 144. Multiplying before dividing keeps small counts from
            // rounding to zero.
            return (int)(3 + dirs * 16 / 1024);
        }

        /// <summary>
        /// Samples the field once, classifies the charging stage, and formats the change against
        /// the old baseline before overwriting that baseline with this reading. The check is &gt;=
        /// 0, so any negative value, not only -1, suppresses the change text.
        /// </summary>
        private static FieldReading Read(PlanetATField field, ref double lastFill, ref int lastCount)
        {
            // Count decides the no-shield stage before Fill is looked at. The 0.9999 cut lets a
            // fill of 0.99995 read as 已充满 despite rounding, while a fill of exactly 0 with
            // generators present reads as not yet formed.
            var r = new FieldReading
            {
                Fill = ShieldInfo.GetGlobeFillRatio(field),
                Defence = ShieldInfo.GetGlobeDefenceCoverageRatio(field),
                Count = ShieldInfo.GetGenerators(field).Count,
                Alpha = ShieldInfo.EstimateAlpha(field)
            };
            // 充能阶段：塔建成后球壳随充能逐步成形，完整度到 100% 即充满
            r.Stage = r.Count == 0 ? "无护盾"
                : r.Fill <= 0.0 ? "未成形（充能初期）"
                : r.Fill < 0.9999 ? "充能中"
                : "已充满";
            // -1 表示尚无基线（首次诊断或换星后），此时不报变化
            if (lastFill >= 0 && lastCount >= 0)
            {
                // The section formats force a sign: a fill going from 0.25 to 0.30 prints +5.00%,
                // losing one generator prints -1, and no change prints 0.00 and 0 with no sign.
                r.Change = $"；较上次：完整度 {(r.Fill - lastFill) * 100:+0.00;-0.00;0.00}%，护盾 {r.Count - lastCount:+0;-0;0}";
            }
            lastFill = r.Fill;
            lastCount = r.Count;
            return r;
        }

        private static string ReadingSummary(FieldReading r)
        {
            // A null estimate prints as a dash.
            string alpha = r.Alpha.HasValue ? $"{r.Alpha.Value:F1}°" : "—";
            return $"诊断：球壳完整度(满盾) {r.Fill * 100:F2}%，防降落覆盖 {r.Defence * 100:F2}%，护盾 {r.Count} 个（{r.Stage}），估算 α {alpha}{r.Change}";
        }

        /// <summary>
        /// Both the clipboard summary and the full report come from here. The full flag adds only
        /// the title word, the existing-shield coordinate list and the rerun section; new-shield
        /// coordinates appear in both.
        /// </summary>
        private static string BuildReport(PlanetData planet, PlanetATField field, LastSolveRecord s, FieldReading r, bool full)
        {
            var sb = new StringBuilder();
            PlanetFactory f = planet.factory;
            sb.AppendLine($"# DSP ShieldPlanner 排障{(full ? "报告" : "摘要")}");
            sb.AppendLine();
            sb.AppendLine($"- 版本：0.7.0，时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"- 星球：{planet.displayName}（{planet.type}），realRadius {planet.realRadius:F1}m，scale {planet.scale:F3}，满盾 α(理论) {ShieldPlannerRunner.ComputeFullAlpha(planet):F2}°");
            if (f != null)
            {
                // The vein, dark-fog and ruin figures are cursor minus one, while the entity and
                // prebuild figures are the raw cursors.
                sb.AppendLine($"- 工厂：实体游标 {f.entityCursor}，预建造游标 {f.prebuildCursor}，矿脉 {f.veinCursor - 1}，黑雾单位 {f.enemyCursor - 1}，遗迹 {f.ruinCursor - 1}，已加载 {planet.factoryLoaded}");
            }
            // Only the vertex count is null-checked; a null field prints 0 vertices.
            sb.AppendLine($"- 场：_K {ShieldInfo.GetK(field):F2}，网格顶点 {field?.physicsMeshVertsOriginal?.Length ?? 0}");
            sb.AppendLine($"- 运行环境：{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}，{Environment.OSVersion}");
            if (f != null)
            {
                // 与求解快照同一套扫描（只读），便于核对禁点来源
                DarkFogScanResult df = FactoryScanner.ScanDarkFog(f, PluginConfig.DarkFogMode.Value, PluginConfig.DarkFogAggroMarginM.Value);
                sb.AppendLine();
                sb.AppendLine("## 星球扫描");
                sb.AppendLine();
                // The shield proto id is excluded from the building count, so existing and
                // prebuilt shields are counted only once, by ScanExistingShields.
                sb.AppendLine($"- 建筑（不含盾）{FactoryScanner.ScanBuildings(f, 1, new System.Collections.Generic.HashSet<int> { ShieldPlannerRunner.ShieldProtoId }).Count}，矿脉 {FactoryScanner.ScanVeins(f).Count}，已有/预建护盾 {FactoryScanner.ScanExistingShields(f, ShieldPlannerRunner.ShieldProtoId).Count}");
                sb.AppendLine($"- 黑雾（{PluginConfig.DarkFogMode.Value}）：活跃基地 {df.ActiveBases}，地热坑 {df.Craters}，地面建筑 {df.Buildings}，警戒/射程圈 {df.AggroZones}，避让区 {df.Zones.Count}，最大半径 {df.MaxRadiusM:F1}m");
            }
            sb.AppendLine();
            sb.AppendLine("## 实测状态");
            sb.AppendLine();
            sb.AppendLine(ReadingSummary(r));
            sb.AppendLine();
            sb.AppendLine("## 设置");
            sb.AppendLine();
            sb.AppendLine("| 项 | 值 |");
            sb.AppendLine("|---|---|");
            sb.AppendLine($"| 满盾模式 | {PluginConfig.FullShield.Value} |");
            sb.AppendLine($"| 自动 α / 手动 α | {PluginConfig.AlphaAuto.Value} / {PluginConfig.AlphaDeg.Value:F2}° |");
            sb.AppendLine($"| 建筑避让缓冲 | {PluginConfig.BlockInflateDeg.Value:F1}° |");
            sb.AppendLine($"| 避开矿脉 / 缓冲 | {PluginConfig.BlockVeins.Value} / {PluginConfig.VeinInflateDeg.Value:F1}° |");
            sb.AppendLine($"| 候选网格 | {PluginConfig.GridDeg.Value:F1}° |");
            sb.AppendLine($"| 黑雾避让 / 余量 | {PluginConfig.DarkFogMode.Value} / {PluginConfig.DarkFogAggroMarginM.Value:F0}m |");
            // A shortcut whose main key is None prints as 未绑定 instead of going through ToString.
            sb.AppendLine($"| 热键 计划/代拍/蓝图/诊断 | {string.Join(" / ", new[] { PluginConfig.HotkeyPlan, PluginConfig.HotkeyPlace, PluginConfig.HotkeyBlueprint, PluginConfig.HotkeyDiagnostic }.Select(k => k.Value.MainKey == KeyCode.None ? "未绑定" : k.Value.ToString()))} |");
            sb.AppendLine();
            // Copies the planner UI's current status line as the user sees it.
            sb.AppendLine(DSP.ShieldPlanner.UI.ShieldPlannerUI.StatusText);
            sb.AppendLine();
            sb.AppendLine("## 最近一次求解");
            sb.AppendLine();
            if (s == null)
            {
                sb.AppendLine("（无记录：勾选「调试记录」后执行 计划/代拍/蓝图）");
            }
            else
            {
                // The planet is compared by reference; a record made on another planet is still
                // reported, only tagged 其他星球.
                sb.AppendLine($"- 动作：{s.ActionName}，{(s.FullShield ? "满盾" : "防降落")}，α {s.Alpha:F2}°，耗时 {s.ElapsedSec:F1}s" + (s.Planet != planet ? "（其他星球）" : ""));
                // FinalNewCount is taken from the record as it is and is not recomputed from the
                // other counts.
                sb.AppendLine($"- 候选 {s.CandidateCount}，已有盾 {s.ExistingCount}，基础 {s.PlanACount}，+{s.AddedCount} 补洞 / -{s.PrunedCount} 剪枝，最终新增 {s.FinalNewCount}");
                sb.AppendLine($"- 预测：满盾 {s.PredictedFill * 100:F2}%，防降落 {s.PredictedDef * 100:F2}%");
                if (s.HasPlacement)
                {
                    sb.AppendLine($"- 代拍：成功 {s.PlacedOk}，失败 {s.PlacedFail}，需补地基 {s.WaterCount}");
                }
                // Existing directions are left out of the clipboard variant, which keeps it near
                // its intended size.
                if (full)
                {
                    AppendDirs(sb, "已有护盾", s.ExistingDirs);
                }
                AppendDirs(sb, "新增护盾", s.NewDirs.ToArray());
            }
            sb.AppendLine();
            sb.AppendLine("## 问题描述");
            sb.AppendLine();
            sb.AppendLine("（请在此描述遇到的问题、预期结果与复现步骤）");
            if (full)
            {
                sb.AppendLine();
                sb.AppendLine("## 复跑");
                sb.AppendLine();
                sb.AppendLine("snapshot.json.gz 为当前设置下的规划快照（求解坐标系 +Z 为极），反序列化为 PlanSnapshot 后可交给 ShieldPlannerRunner.Compute 离线复跑。");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Numbers directions from 1 and prints each one as latitude and longitude in degrees to
        /// two decimals; an empty array still writes the heading with a count of 0.
        /// </summary>
        private static void AppendDirs(StringBuilder sb, string title, SVec3[] dirs)
        {
            sb.AppendLine();
            sb.AppendLine($"### {title}（{dirs.Length}，纬度°, 经度°）");
            sb.AppendLine();
            for (int i = 0; i < dirs.Length; i++)
            {
                var (lat, lon) = GridSnapper.ToLatLon(new Vector3(dirs[i].X, dirs[i].Y, dirs[i].Z));
                sb.AppendLine($"{i + 1}. ({lat:F2}, {lon:F2})");
            }
        }
    }
}
