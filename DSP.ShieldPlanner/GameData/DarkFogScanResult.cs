/*
 * Holds what a dark fog scan returns: counts for the log, unit-ish directions of live dark fog
 * buildings to avoid as points, and circular zones given as direction plus radius in meters.
 */
using System.Collections.Generic;

namespace DSP.ShieldPlanner.GameData
{
    /// <summary>
    /// 黑雾扫描结果：营地中心方向 + 半径（米）。
    /// </summary>
    public sealed class DarkFogScanResult
    {
        public int ActiveBases;   // 活跃基地数
        public int Craters;       // 地热坑数
        public int Buildings;     // 活跃建筑数
        public int AggroZones;    // 最终警戒/射程圈数
        public float MaxRadiusM;  // 最大圈半径（米）
        public List<UnityEngine.Vector3> BuildingDirs = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Each radius here is in meters; the planner converts it to an angle using the planet
        /// radius before the solver sees it.
        /// </summary>
        public List<(UnityEngine.Vector3 dir, float radiusM)> Zones = new List<(UnityEngine.Vector3 dir, float radiusM)>();
    }
}
