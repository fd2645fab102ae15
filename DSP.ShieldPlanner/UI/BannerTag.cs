namespace DSP.ShieldPlanner.UI
{
    /// <summary>横幅通道：HideBannerIf 只收回属于该通道的横幅。</summary>
    public enum BannerTag
    {
        General,            // 一般提示
        Solving,            // 求解中
        PendingBlueprint,   // 蓝图已就绪，等待退出建造模式
        BlueprintPaste      // 蓝图粘贴操作提示
    }
}
