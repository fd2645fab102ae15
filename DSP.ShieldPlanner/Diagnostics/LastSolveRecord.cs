/*
 * Holds the data exported by diagnostics: LastSolveRecord snapshots the scene and counts of the
 * latest solve together with existing and new shield directions, and DiagnosticResult reports
 * where and how an export went.
 */
using System.Collections.Generic;
using DSP.ShieldPlanner.Solver;

namespace DSP.ShieldPlanner.Diagnostics
{
    /// <summary>
    /// 最近一次求解的结果快照，供诊断导出使用。
    /// </summary>
    internal sealed class LastSolveRecord
    {
        // ---- 场景 ----
        public PlanetData Planet;
        public bool FullShield;
        public double Alpha;
        // ---- 结果 ----
        public double ElapsedSec;
        public int CandidateCount;
        public int ExistingCount;
        public int PlanACount;
        public int AddedCount;
        public int PrunedCount;
        public int FinalNewCount;
        public double PredictedFill;
        public double PredictedDef;
        public int PlacedOk;
        public int PlacedFail;
        public int WaterCount;
        public bool HasPlacement;
        public string ActionName = "";    // 触发本次求解的用户动作
        public SVec3[] ExistingDirs = System.Array.Empty<SVec3>();
        public List<SVec3> NewDirs = new List<SVec3>();
    }

    /// <summary>诊断导出结果；GUI 侧读取。</summary>
    internal sealed class DiagnosticResult
    {
        /// <summary>
        /// SavedPath has no initializer and stays null until set, while Summary starts as an empty
        /// string and ExistingDirs and NewDirs start empty.
        /// </summary>
        public string SavedPath;
        public bool CopiedToClipboard;
        public int ByteSize;
        public string Summary = "";
    }
}
