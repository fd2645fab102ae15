// What a plan comes to when nothing can or need be added, and the triggers the plug-in refuses.
using DSP.ShieldPlanner.UI;
using UnityEngine;
using Xunit;

namespace DSP.ShieldPlanner.Test;

/// <summary>
/// Covers plans that end with nothing to add and triggers that are refused or ignored. Each test
/// sets up a world through GameDesc or config text, triggers, and checks the status, banner, log
/// and busy flag.
/// </summary>
public class RuleTests : HostTest
{
    [Fact]
    public void NoCandidateLeft_AsksForSmallerBuffers()
    {
        // 40000 buildings plus widened block and vein buffers leave no free candidate cell, which
        // produces the request for smaller buffers.
        Start(new GameDesc { buildings = 40000 }, "[Block]\nBlockInflateDeg = 4\nVeinInflateDeg = 5\n");
        Click("计划");
        WaitIdle();
        Assert.StartsWith("状态：无可用候选点", Status);
        Assert.StartsWith("无可用候选点", Banner);
    }

    [Fact]
    public void ExistingShieldsAlreadyEnough_NeedNoMore()
    {
        // Sixty existing shields already give full coverage, so placement reports that none are
        // needed and queues nothing.
        Start(new GameDesc { shields = 60 });
        Click("代拍");
        WaitIdle();
        Assert.Equal("状态：当前已有护盾已满足覆盖，无需新增", Status);
        Assert.Equal(0, ShieldPrebuilds());
    }

    [Theory]
    [InlineData("gas giant", "气态星无法放置护盾")]
    [InlineData("off planet", "需在星球上触发")]
    [InlineData("factory loading", "工厂尚未加载完成")]
    public void TriggerIsRefused(string situation, string message)
    {
        // Only the gas-giant case changes the generated world; the other two cases change state
        // after start.
        Start(new GameDesc { gasGiant = situation == "gas giant" });
        if (situation == "off planet") GameMain.data.LeavePlanet();
        if (situation == "factory loading") GameMain.localPlanet.factoryLoaded = false;
        // One frame lets the plug-in observe the changed planet state before the trigger.
        Host.RunFrame();

        Plugin.TryTrigger(false, false);
        Assert.Contains(message, Banner);
        Assert.Contains(message, Log);
        Assert.False(ShieldPlannerUI.IsBusy);
    }

    [Fact]
    public void TriggerWhileSolving_IsIgnored_AndTheFirstSolveLands()
    {
        Start();
        Click("代拍");
        // A second trigger during the first solve is logged and told to wait but changes nothing.
        Plugin.TryTrigger(false, true);
        Assert.Contains("求解中，已忽略本次触发", Log);
        Assert.Equal("求解中，请等待完成后再操作", Banner);

        WaitIdle();
        Assert.StartsWith("代拍完成", Status);
        // The ignored second trigger leaves blueprint mode off, so only the first solve's
        // placement result lands.
        Assert.Equal(EBlueprintMode.None, Build.blueprintMode);
    }
}
