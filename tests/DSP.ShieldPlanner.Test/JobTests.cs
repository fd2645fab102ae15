// Each job of the plug-in, driven as a player drives it: panel clicks, key presses, frames.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DSP.ShieldPlanner.Diagnostics;
using DSP.ShieldPlanner.GameData;
using DSP.ShieldPlanner.Placement;
using DSP.ShieldPlanner.UI;
using UnityEngine;
using Xunit;

namespace DSP.ShieldPlanner.Test;

/// <summary>
/// Drives each plug-in job through the test host's panel clicks, key presses and frames, then
/// checks the status line, banner, factory cursors, build tool, clipboard and files. Most tests
/// call Start, trigger a job, call WaitIdle so the background solve finishes, then assert on the
/// outcome. The replay test also reads back the exported zip through ExportedSnapshot and checks
/// that the snapshot solves again. Files under Root, the clipboard and the config file are checked
/// to show what each job writes and what it leaves untouched.
/// </summary>
public class JobTests : HostTest
{
    [Fact]
    public void Plan_SuggestsShieldsAndPlacesNothing()
    {
        Start();
        // The entity count is saved before the click so the last assert can show that planning
        // added no entity.
        int entities = Factory.entityCursor;
        Click("计划");
        WaitIdle();
        Assert.Matches(@"^计划完成：建议新增 [1-9]\d* 盾", Status);
        Assert.Contains("建议新增", Banner);
        // A prebuild cursor that must read 1, together with the unchanged entity cursor, shows
        // that the plan job writes nothing into the factory.
        Assert.Equal(1, Factory.prebuildCursor);
        Assert.Equal(entities, Factory.entityCursor);
    }

    [Fact]
    public void Place_QueuesShieldPrebuilds()
    {
        Start();
        Click("代拍");
        WaitIdle();
        Match done = Regex.Match(Status, @"^代拍完成：成功 (\d+)");
        Assert.True(done.Success, Status);
        Assert.True(ShieldPrebuilds() > 0);
        // The success count in the status text must equal the shield prebuilds actually queued,
        // not just be non-zero.
        Assert.Equal(int.Parse(done.Groups[1].Value), ShieldPrebuilds());
    }

    [Fact]
    public void Place_CountsFoundationsWhereTheShieldsLand_WhenTheirCellsAreTaken()
    {
        // On this world the cells the shields move to hold one more low spot than the planned ones.
        Start(new GameDesc { seed = 4 });
        PlanetData planet = GameMain.localPlanet;
        // The directions come from the same snapshot and solver the plug-in runs, so they are the
        // cells the triggered solve will pick.
        var dirs = ShieldPlannerRunner.Compute(ShieldPlannerRunner.Snapshot(Plugin.CurrentPlannerOptions())).Dirs;
        // This starts the solve before the blocking entities exist, so the solver works on the
        // empty cells and only the placement step meets them.
        Plugin.TryTrigger(true, false);
        // The player builds on every planned cell during the solve, so each shield lands on a neighbour.
        foreach (var d in dirs)
            Factory.AddEntity(2101, GridSnapper.SnapFromDir(planet, ShieldPlannerRunner.SolverToGame(d)));
        WaitIdle();
        // Only prebuilds with proto 3008 at positions that NeedsFoundation reports are counted,
        // giving the figure the status line must report for where the shields really landed.
        int water = Factory.prebuildPool.Take(Factory.prebuildCursor)
            .Count(p => p.protoId == 3008 && PrebuildPlacer.NeedsFoundation(planet, p.pos));
        Assert.Contains($"（{water} 处位于水面/低地需补地基）", Status);
    }

    [Fact]
    public void Blueprint_OpensPasteWithTheBuiltBlueprint_UntilPasteCloses()
    {
        Start();
        Click("蓝图");
        WaitIdle();
        Assert.Equal(EBlueprintMode.Paste, Build.blueprintMode);
        BlueprintBuilding[] shields = Build.blueprintPasteTool.blueprint.buildings;
        Assert.NotEmpty(shields);
        Assert.All(shields, b => Assert.Equal(3008, b.itemId));
        Assert.Contains($"共 {shields.Length} 盾", Status);
        Assert.NotNull(Banner);

        // Closing the paste tool is what clears the banner, so the banner lasts for the whole
        // paste.
        BlueprintData.OnPasteClosed();
        Assert.Null(Banner);
    }

    [Fact]
    public void Blueprint_WaitsWhileInBuildMode_AndOpensOnLeavingIt()
    {
        Start();
        // Making the click tool active puts the player in build mode, which holds the finished
        // blueprint back.
        Build.activeTool = Build.clickTool;
        Click("蓝图");
        WaitFor(() => Banner == "蓝图已就绪：退出建造/粘贴模式后自动打开", "the pending blueprint");
        Frames(10);
        Assert.Equal(EBlueprintMode.None, Build.blueprintMode);
        // The job stays busy while the blueprint waits, so other triggers stay blocked until it
        // opens.
        Assert.True(ShieldPlannerUI.IsBusy);

        Build.Close();
        // One frame after leaving build mode is enough for the waiting blueprint to open.
        Host.RunFrame();
        Assert.Equal(EBlueprintMode.Paste, Build.blueprintMode);
        Assert.NotEmpty(Build.blueprintPasteTool.blueprint.buildings);
    }

    [Fact]
    public void Diagnostic_ReportsTheChangeSinceTheLastRun_WithoutFileOrClipboard()
    {
        Start();
        // The clipboard is filled first so the final check can show that the diagnostic never
        // overwrites it.
        GUIUtility.systemCopyBuffer = "player's own text";
        Click("诊断");
        // The first run has nothing to compare with, so no change line may appear yet.
        Assert.StartsWith("诊断：球壳完整度(满盾) 0.00%", Status);
        Assert.DoesNotContain("较上次", Status);

        // Raising the fill ratio from 0 to 0.25 should show as +25.00% against the previous run,
        // and a coverage of 0.5 as 50.00%.
        Factory.planetATField.globeFillRatio = 0.25f;
        Factory.planetATField.globeDefenceCoveryRatio = 0.5f;
        Click("诊断");
        Assert.Contains("防降落覆盖 50.00%", Status);
        Assert.Contains("较上次：完整度 +25.00%", Status);
        Assert.Equal("player's own text", GUIUtility.systemCopyBuffer);
        // The only file under Root must be the config, so the diagnostic writes nothing to disk.
        Assert.Equal(new[] { ConfigPath }, Directory.GetFiles(Root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CopyAndExport_AreRefusedWithDebugRecordOff()
    {
        Start();
        // The panel is opened so the two buttons exist and their interactable state can be read.
        TogglePanel();
        Assert.False(ButtonFor("复制摘要").interactable);
        Assert.False(ButtonFor("导出完整包").interactable);

        // What the two buttons call, reached anyway.
        Plugin.RunCopyDiagnosticSummary();
        Plugin.RunExportFullDiagnosticBundle();
        Assert.Equal("请先勾选「调试记录」再导出排障报告", Banner);
        Assert.Equal("", GUIUtility.systemCopyBuffer);
        Assert.Empty(Directory.GetFiles(Root, "*.zip", SearchOption.AllDirectories));
    }

    [Fact]
    public void CopyAndExport_WithDebugRecordOn_GiveMarkdownAndAReplayableBundle()
    {
        Start();
        // Turning on the debug record is what unlocks the copy and export actions.
        Click("调试记录");
        Click("复制摘要");
        string summary = GUIUtility.systemCopyBuffer;
        Assert.StartsWith("# ", summary);
        Assert.Contains("## 实测状态", summary);

        Click("导出完整包");
        // Export also copies a summary equal to the one the copy button produced.
        Assert.Equal(summary, GUIUtility.systemCopyBuffer);
        // There must be exactly one archive, so export writes one zip and nothing else.
        string zip = Assert.Single(Directory.GetFiles(Root, "*.zip", SearchOption.AllDirectories));
        using ZipArchive archive = ZipFile.OpenRead(zip);
        using (var report = new StreamReader(archive.GetEntry("report.md").Open()))
            Assert.Contains("## 复跑", report.ReadToEnd());
        // The bundled snapshot must match a fresh live snapshot in its blocked cells, vein blocks,
        // mesh and dark-fog zones, and must still produce directions when solved again.
        PlanSnapshot snap = ExportedSnapshot(archive);
        PlanSnapshot live = ShieldPlannerRunner.Snapshot(Plugin.CurrentPlannerOptions());
        Assert.Equal(live.Blocked, snap.Blocked);
        Assert.Equal(live.VeinBlocked, snap.VeinBlocked);
        Assert.Equal(live.MeshVerts, snap.MeshVerts);
        Assert.NotEmpty(live.DarkFogZones);
        Assert.Equal(live.DarkFogZones, snap.DarkFogZones);
        Assert.NotEmpty(ShieldPlannerRunner.Compute(snap).Dirs);
    }

    private static PlanSnapshot ExportedSnapshot(ZipArchive archive)
    {
        // The snapshot entry is gzip-compressed JSON, read with the same serializer options the
        // report builder uses so that it parses the way it was written.
        using var gz = new GZipStream(archive.GetEntry("snapshot.json.gz").Open(), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<PlanSnapshot>(gz, DiagnosticReportBuilder.SnapshotJson);
    }

    [Fact]
    public void PanelKeyBind_TogglesThePanel_AndASettingReachesTheConfigFile()
    {
        Start();
        TogglePanel();
        Assert.True(ShieldPlannerUI.IsOpen);
        Click("无视");
        // Right after the click the file still holds the old value, because the setting is not
        // saved at once.
        Assert.Contains("DarkFogMode = Buildings", File.ReadAllText(ConfigPath));
        Frames(130);
        // After 130 frames the new value has reached the file, so the deferred save happens within
        // that many frames.
        Assert.Contains("DarkFogMode = Ignore", File.ReadAllText(ConfigPath));

        TogglePanel();
        // Toggling a second time destroys the window instead of only hiding it.
        Assert.Null(Window);
    }

    [Fact]
    public void HotkeyBoundInTheConfigFile_RunsAPlan()
    {
        // The plan hotkey comes only from the config text, so this checks the binding as read from
        // the file.
        Start(config: "[Hotkeys]\nPlan = LeftControl + LeftShift + F9\n");
        Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F9);
        // The job is already busy right after the key combination, without the panel ever being
        // opened.
        Assert.True(ShieldPlannerUI.IsBusy);
        WaitIdle();
        Assert.StartsWith("计划完成：建议新增", Status);
        Assert.Null(Window);
    }
}
