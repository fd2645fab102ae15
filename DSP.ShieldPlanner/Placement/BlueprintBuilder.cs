/*
 * Turns directions on the planet sphere into a shield blueprint. Build fills fixed header fields,
 * seven fixed latitude bands and one building per direction, then returns the BlueprintData.
 * Existing shield directions are written first and new ones after them, all through the local
 * AddBuilding. AddBuilding maps latitude to a band and a row, and longitude to a column. SvDirExt
 * supplies latitude and longitude in degrees, with Z as the polar axis and longitude measured from
 * X toward Y.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DSP.ShieldPlanner.Solver;

namespace DSP.ShieldPlanner.Placement;

// 把球面方向转成蓝图建筑（7 个纬度区）
public static class BlueprintBuilder
{
    // existingDirs：游戏里已经建好的护盾，蓝图里也要带上它们
    public static BlueprintData Build(PlanetData planet, List<SVec3> dirs, List<SVec3> existingDirs = null)
    {
        // An empty dirs list yields null even when existingDirs has entries, so no blueprint is
        // made from old shields alone.
        if (dirs.Count == 0)
        {
            return null;
        }
        BlueprintData bp = BlueprintData.CreateNew();
        bp.shortDesc = $"护盾×{dirs.Count} (DSP ShieldPlanner)";
        bp.author = "DSP ShieldPlanner";
        bp.desc = "自动生成：全球护盾放置（DSP ShieldPlanner）";
        bp.icon0 = ShieldPlannerRunner.ShieldProtoId;
        bp.layout = EIconLayout.Layout_10;
        bp.cursorOffset_x = 478;
        bp.cursorOffset_y = 80;
        bp.dragBoxSize_x = 956;
        bp.dragBoxSize_y = 315;
        bp.cursorTargetArea = 3;
        // Band 3 is the only area with parentIndex -1, and both the cursor area and the primary
        // area point at it. The other bands chain outward from it: 0→1→2→3 below and 6→5→4→3
        // above.
        bp.primaryAreaIdx = 3;

        // 7 个纬度区照搬游戏护盾蓝图结构：
        bp.areas = new BlueprintArea[]
        {
            new BlueprintArea { index = 0, parentIndex = 1, tropicAnchor = 3, areaSegments = 100, anchorLocalOffsetX = 3,  anchorLocalOffsetY = -2,  width = 479, height = 2   },  // -59.7°
            new BlueprintArea { index = 1, parentIndex = 2, tropicAnchor = 0, areaSegments = 120, anchorLocalOffsetX = 0,  anchorLocalOffsetY = -25, width = 574, height = 25  },  // -58.9°
            new BlueprintArea { index = 2, parentIndex = 3, tropicAnchor = 0, areaSegments = 160, anchorLocalOffsetX = 0,  anchorLocalOffsetY = -50, width = 765, height = 50  },  // -49.4°
            new BlueprintArea { index = 3, parentIndex = -1, tropicAnchor = 0, areaSegments = 200, anchorLocalOffsetX = 0, anchorLocalOffsetY = 0,   width = 956, height = 161 },  // -30.4° ~ +30.8° 赤道带
            new BlueprintArea { index = 4, parentIndex = 3, tropicAnchor = 0, areaSegments = 160, anchorLocalOffsetX = 0,  anchorLocalOffsetY = 161, width = 765, height = 50  },  // +49.8°
            new BlueprintArea { index = 5, parentIndex = 4, tropicAnchor = 0, areaSegments = 120, anchorLocalOffsetX = 0,  anchorLocalOffsetY = 50,  width = 574, height = 25  },  // +59.3°
            new BlueprintArea { index = 6, parentIndex = 5, tropicAnchor = 3, areaSegments = 100, anchorLocalOffsetX = 3,  anchorLocalOffsetY = 25,  width = 479, height = 2   },  // +59.7°
        };

        // The model index is looked up once and shared by every building.
        short model = ShieldModels.GetModelIndex(planet.factory, ShieldPlannerRunner.ShieldProtoId);
        int bi = 0;
        int existingCount = existingDirs?.Count ?? 0;
        // The array is sized exactly for both lists, and bi fills it in call order, so existing
        // shields take the first existingCount slots.
        bp.buildings = new BlueprintBuilding[existingCount + dirs.Count];
        // Each anchor is the latitude of row 0 in the band with the same index, and areaH holds
        // that band's height in rows, matching the heights in bp.areas.
        var anchorLat = new[] { -59.7, -58.9, -49.4, -30.4, 30.8, 49.8, 59.3 };   // 各区锚点纬度
        var areaH = new[] { 2, 25, 50, 161, 50, 25, 2 };
        void AddBuilding(SVec3 v)
        {
            double lat = v.LatitudeDeg();
            double lon = v.LongitudeDeg();
            if (lon < 0)
            {
                lon += 360;
            }
            // Each threshold is the next band's anchor latitude, so a point goes to the highest
            // band whose anchor it reaches. Anything below -58.9° falls in band 0.
            int a;   // 按纬度选区
            if (lat < -58.9)
            {
                a = 0;
            }
            else if (lat < -49.4)
            {
                a = 1;
            }
            else if (lat < -30.4)
            {
                a = 2;
            }
            else if (lat < 30.8)
            {
                a = 3;
            }
            else if (lat < 49.8)
            {
                a = 4;
            }
            else if (lat < 59.3)
            {
                a = 5;
            }
            else
            {
                a = 6;
            }
            // 行 = (纬度差)/0.38°，夹在区高度内
            double vv = (lat - anchorLat[a]) / 0.38;
            // Rows are 0.38° apart and are clamped to [0, height - 0.5]. For example, latitude 10°
            // falls in band 3 at row (10 + 30.4) / 0.38 ≈ 106.3. Latitude -80° in band 0 gives a
            // negative row, which is clamped to 0.
            vv = Math.Max(0, Math.Min(areaH[a] - 0.5, vv));
            // Longitude scales linearly across the band's width. For example, 90° in band 3 gives
            // 90 / 360 × 956 = 239.
            double u = lon / 360.0 * bp.areas[a].width;
            // Buildings in bands 5 and 6 get yaw 180°, all others get 0°. Pitch, tilt and the
            // second offset stay zero.
            bp.buildings[bi] = new BlueprintBuilding
            {
                index = bi,
                areaIndex = (sbyte)a,
                localOffset_x = (float)u, localOffset_y = (float)vv, localOffset_z = 0f,
                localOffset_x2 = 0, localOffset_y2 = 0, localOffset_z2 = 0f,
                pitch = 0f, yaw = a >= 5 ? 180f : 0f, tilt = 0f,
                itemId = ShieldPlannerRunner.ShieldProtoId, modelIndex = model,
            };
            bi++;
        }
        if (existingDirs != null)
        {
            foreach (var e in existingDirs)
            {
                AddBuilding(e);
            }
        }
        for (int i = 0; i < dirs.Count; i++)
        {
            AddBuilding(dirs[i]);
        }

        // Reform data is an empty rect array rather than null.
        bp.reformData = new BPReformData { rects = Array.Empty<BPReformRect>() };
        return bp;
    }
}

internal static class SvDirExt
{
    public static double LatitudeDeg(this SVec3 v)
    {
        // The ratio Z over length is clamped to [-1, 1] so rounding cannot push it outside the
        // domain of asin.
        return System.Math.Asin(Mathf.Clamp(v.Z / v.Length(), -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static double LongitudeDeg(this SVec3 v)
    {
        double d = System.Math.Atan2(v.Y, v.X) * Mathf.Rad2Deg;
        // Atan2 returns (-180°, 180°], so negative values are shifted by 360 to give [0°, 360°).
        return d < 0 ? d + 360.0 : d;
    }
}
