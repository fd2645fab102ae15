/*
 * Reads shield-field data for the current local planet: the shader constant _K, the field's
 * coverage ratios, live generator holders, and an estimate of each generator's angular radius.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSP.ShieldPlanner.GameData
{
    public static class ShieldInfo
    {
        /// <summary>
        /// Returns null when there is no local planet, factory or field.
        /// </summary>
        public static PlanetATField GetATField()
        {
            PlanetData planet = GameMain.localPlanet;
            return planet?.factory?.planetATField;
        }

        /// <summary>
        /// Tries the field's display material first, then the planet-atfield-proto resource. A _K
        /// of 0 is treated as absent, and exceptions from the resource load are swallowed, so the
        /// result is 0 when neither gives a value.
        /// </summary>
        public static float GetK(PlanetATField field)
        {
            Material mat = field?.displayMaterial;
            if (mat != null)
            {
                float k = mat.GetFloat("_K");
                if (k != 0f) return k;
            }
            try
            {
                Material res = Resources.Load<Material>("planet-atfield-proto");
                if (res != null)
                {
                    float k = res.GetFloat("_K");
                    if (k != 0f) return k;
                }
            }
            catch (Exception) { }
            return 0f;
        }

        /// <summary>
        /// 读取护盾场的 globeFillRatio；场或物理参数缺失时返回 0。
        /// </summary>
        public static double GetGlobeFillRatio(PlanetATField field)
        {
            if (field == null || field.physicsArgs == null) return 0.0;
            return field.globeFillRatio;
        }

        /// <summary>覆盖率——官方的盾覆盖度量；场或物理参数缺失时返回 0。</summary>
        public static double GetGlobeDefenceCoverageRatio(PlanetATField field)
        {
            if (field == null || field.physicsArgs == null) return 0.0;
            return field.globeDefenceCoveryRatio;
        }

        /// <summary>
        /// Returns each live generator's holder vector, where a slot is live if its id equals its
        /// index. A null field or defense gives an empty list.
        /// </summary>
        public static List<Vector4> GetGenerators(PlanetATField field)
        {
            List<Vector4> gens = new List<Vector4>();
            if (field == null || field.defense == null) return gens;

            DataPool<FieldGeneratorComponent> pool = field.defense.fieldGenerators;
            FieldGeneratorComponent[] buffer = pool.buffer;
            int cursor = pool.cursor;

            for (int i = 1; i < cursor; i++)
            {
                if (buffer[i].id == i)
                {
                    gens.Add(buffer[i].holder);
                }
            }
            return gens;
        }

        /// <summary>
        /// 通过 globeDefenceCoveryRatio = n × (1 − cos α)/2 反解 α。
        /// 返回度——若发生器数为 0 或数据无效则返回 null。
        /// </summary>
        public static double? EstimateAlpha(PlanetATField field)
        {
            // Each generator is assumed to cover a cap of (1 − cos α)/2 of the sphere. With
            // coverage 0.5 and n = 4, each share is 0.125, so cos α = 0.75 and α ≈ 41.41°. Shares
            // outside (0, 1) return null.
            if (field == null || field.physicsArgs == null) return null;
            int n = field.generatorCount;
            if (n <= 0) return null;
            double gen = field.globeDefenceCoveryRatio / n;
            if (gen <= 0.0 || gen >= 1.0) return null;
            double cosA = 1.0 - 2.0 * gen;
            if (cosA < -1.0 || cosA > 1.0) return null;
            return Math.Acos(cosA) * 180.0 / Math.PI;
        }
    }
}
