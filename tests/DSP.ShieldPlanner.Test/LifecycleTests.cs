// Game events reach the plug-in through its Harmony hooks: each check runs before the next frame,
// so it is the hook, not the per-frame Update, that has acted.
using DSP.ShieldPlanner.UI;
using Xunit;

namespace DSP.ShieldPlanner.Test;

/// <summary>
/// Fires real game events while a solve or the panel is active and checks what each hook resets. A
/// running solve is cancelled and its reason logged, full-screen views close the panel, and leaving
/// the session clears busy state, panel, banner and status together.
/// </summary>
public class LifecycleTests : HostTest
{
    /// <summary>
    /// Maps each test event name to the game call that raises it; an unknown name does nothing.
    /// </summary>
    private static void Fire(string gameEvent)
    {
        switch (gameEvent)
        {
            case "kill": GameMain.mainPlayer.KillPlayerImmediately(); break;
            case "takeoff": GameMain.data.LeavePlanet(); break;
            case "land elsewhere": GameMain.data.ArrivePlanet(GameMain.data.planets[1]); break;
            case "full-screen UI": UISwitch.OnFullscreenUI(UIRoot.instance.uiGame.techTree); break;
            case "galaxy view": UIRoot.instance.OpenMilkyWayImmediately(); break;
            case "main menu": GameMain.End(); break;
            case "load save": GameSave.LoadCurrentGame("autosave"); break;
        }
    }

    [Theory]
    [InlineData("kill", "机甲已被摧毁")]
    [InlineData("takeoff", "离开目标星球")]
    [InlineData("land elsewhere", "离开目标星球")]
    public void RunningSolveIsCancelled(string gameEvent, string reason)
    {
        Start();
        Click("代拍");
        Assert.True(ShieldPlannerUI.IsBusy);

        Fire(gameEvent);
        // Busy is already false right after the event, before any frame has run.
        Assert.False(ShieldPlannerUI.IsBusy);
        Assert.Contains("已终止后台求解：" + reason, Log);
        // After three more frames no shield prebuild has appeared, so the cancelled solve never
        // places anything late.
        Frames(3);
        Assert.Equal(0, ShieldPrebuilds());
    }

    [Theory]
    [InlineData("full-screen UI")]
    [InlineData("galaxy view")]
    public void FullScreenViewsCloseThePanel(string gameEvent)
    {
        Start();
        TogglePanel();
        Assert.True(ShieldPlannerUI.IsOpen);

        Fire(gameEvent);
        Assert.False(ShieldPlannerUI.IsOpen);
    }

    [Theory]
    [InlineData("main menu")]
    [InlineData("load save")]
    public void LeavingTheSessionResetsSolvePanelAndStatus(string gameEvent)
    {
        Start();
        Click("计划");
        Assert.True(ShieldPlannerUI.IsBusy);

        Fire(gameEvent);
        // One event must clear the solve, the panel, the banner and the status at the same time.
        Assert.False(ShieldPlannerUI.IsBusy);
        Assert.False(ShieldPlannerUI.IsOpen);
        Assert.Null(Banner);
        Assert.StartsWith("状态：空闲", Status);
    }
}
