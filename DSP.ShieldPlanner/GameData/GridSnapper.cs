/*
 * Converts between surface directions and planet grid positions and latitude/longitude.
 */
using UnityEngine;

namespace DSP.ShieldPlanner.GameData
{
    /// <summary>
    /// 星球经纬度网格吸附工具
    /// </summary>
    public static class GridSnapper
    {
        /// <summary>
        /// 方向向量 -> 网格吸附点(世界坐标)。
        /// </summary>
        public static Vector3 SnapFromDir(PlanetData planet, Vector3 dir)
        {
            // The planet's main grid snaps the direction to a grid point, which is then scaled by
            // realRadius to reach the surface.
            return planet.aux.mainGrid.SnapTo(dir) * planet.realRadius;
        }

        public static (double lat, double lon) ToLatLon(Vector3 pos)
        {
            // Latitude comes from the y share of the vector, clamped to keep Asin defined.
            // Longitude is measured with atan2(x, −z) and shifted into 0..360.
            double lat = Mathf.Asin(Mathf.Clamp(pos.y / pos.magnitude, -1f, 1f)) * Mathf.Rad2Deg;
            double lon = Mathf.Atan2(pos.x, -pos.z) * Mathf.Rad2Deg;
            if (lon < 0) lon += 360;
            return (lat, lon);
        }
    }
}
