namespace DSP.ShieldPlanner.GameData
{
    /// <summary>
    /// 黑雾避让模式。面板按钮 i 对应数值 i，配置文件按名称保存——顺序与名称都不可改。
    /// </summary>
    public enum DarkFogAvoidMode
    {
        Ignore,       // 无视黑雾
        CoreOnly,     // 仅避基地核心与地热坑
        Buildings,    // 避开全部黑雾地面建筑（默认）
        AggroRange    // 避开警戒圈与炮塔射程 + 余量
    }
}
