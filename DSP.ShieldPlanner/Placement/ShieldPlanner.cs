/*
 * Holds the planner's plain data types, none of which has behaviour. PlannerOptions carries the
 * settings a planning run starts from. PlanOutcome carries the chosen directions plus the counts
 * and ratios reported with them. PlanSnapshot is a copy of the planet data that planning works on.
 * The field defaults declared here are the values used when nothing else is assigned.
 */
namespace DSP.ShieldPlanner.Placement;

using System;
using System.Collections.Generic;
using UnityEngine;
using DSP.ShieldPlanner.GameData;
using DSP.ShieldPlanner.Solver;

// ---------- 公共 API ----------

/// <summary>规划选项。</summary>
public sealed class PlannerOptions
{
    /// <summary>指定的罩半径角度（度）。null=自动。</summary>
    public double? AlphaDeg;
    /// <summary>铺满地形（默认）。</summary>
    public bool FullShield = true;
    public bool BlockVeins = true;
    public double VeinInflateDeg = 1.5;
    public double GridDeg = 1.0;
    /// <summary>游戏现有建筑占位膨胀°（候选点离建筑至少此角度净空）。</summary>
    public double BlockInflateDeg = 1.5;
    /// <summary>黑雾避让模式（Ignore / Buildings / AggroRange；Buildings 为默认）。</summary>
    public DarkFogAvoidMode DarkFogMode = DarkFogAvoidMode.Buildings;
    /// <summary>AggroRange 时的边距（米）：避开 侦测半径 + 本边距。</summary>
    public double DarkFogAggroMarginM = 8;
}

/// <summary>规划结果。</summary>
public sealed class PlanOutcome
{
    /// <summary>
    /// Dirs starts as an empty list rather than null.
    /// </summary>
    public List<SVec3> Dirs = new List<SVec3>();
    public bool FullShield;
    public int ExistingCount;     // 游戏内已有护盾数
    public int CandidateCount;
    public int PlanACount;
    public int AddedCount;
    public int PrunedCount;
    public double VerifyCoverage;
    public double ExactFillRatio;
    public double ExactDefenceRatio;
    public double Alpha;
    public int HoleCount;
}

/// <summary>规划用的纯数据快照。</summary>
public sealed class PlanSnapshot
{
    public double Alpha;
    public bool FullShield;
    public double GridDeg;
    public double BlockInflateDeg;
    public double VeinInflateDeg;
    public double GlobeFillRatio;
    public double? EstimatedAlpha;   // 现有盾估出的半径
    public int EntityCursor;
    public int PrebuildCursor;
    /// <summary>
    /// Every array field starts as an empty array rather than null, so a fresh snapshot can be
    /// iterated without null checks.
    /// </summary>
    public SVec3[] Blocked = Array.Empty<SVec3>();
    public SVec3[] VeinBlocked = Array.Empty<SVec3>();
    public BlockedZone[] DarkFogZones = Array.Empty<BlockedZone>();
    public SVec3[] InitialShields = Array.Empty<SVec3>();
    public SVec3[] MeshVerts = Array.Empty<SVec3>();
    /// <summary>
    /// PlanetRadius defaults to 200 and FieldK to 2.1 when not assigned.
    /// </summary>
    public float PlanetRadius = 200f;
    public float FieldK = 2.1f;
    public DarkFogAvoidMode DarkFogMode = DarkFogAvoidMode.Buildings;
    public float DarkFogAggroMarginM = 8f;
}
