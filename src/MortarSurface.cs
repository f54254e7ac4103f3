/*
 * Finds the surface height at a point: solid ground, or water if that lies higher. Water comes
 * from the water volumes whose XZ bounds contain the point; if none applies, it falls back to
 * liquid probes and then to sea level.
 */
using UnityEngine;

namespace MortarMod;

internal static class MortarSurface
{
    internal static float GetWaterHeight(Vector3 point, bool visual = false)
    {
        // Values above -9999 mark a volume hit; -10000 means none.
        float water = -10000f;
        foreach (WaterVolume volume in WaterVolume.Instances)
        {
            if (!volume)
            {
                continue;
            }

            Collider collider = volume.GetComponent<Collider>();
            if (!collider)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            // Only the XZ bounds are checked, so a point above or below a volume still counts.
            if (point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z)
            {
                continue;
            }

            float surface = volume.GetWaterSurface(point, 1f);
            // In visual mode the wave height is recomputed from the material's own time, matching
            // the drawn surface rather than the physics surface.
            if (visual && volume.m_waterSurface && volume.m_useGlobalWind)
            {
                // Mirrors WaterVolume.UpdateMesh()/SetValuesForMaterial() without
                // changing the SEA's GameObject or its shared material state.
                Material material = volume.m_waterSurface.sharedMaterial;
                if (material)
                {
                    float wave = volume.CalcWave(
                        point, volume.Depth(point), material.GetFloat("_WaterTime"),
                        1f, 1f - (float)WorldGenerator.DeepNorthWaveFade(point.x, point.z));
                    surface = volume.transform.position.y + volume.m_surfaceOffset + wave;
                    // More than 10500 units from the origin in XZ, the surface is dropped by 100.
                    if (volume.m_forceDepth < 0f && Utils.LengthXZ(point) > 10500f)
                    {
                        surface -= 100f;
                    }
                }
            }

            water = Mathf.Max(water, surface);
        }

        if (water > -9999f)
        {
            return water;
        }

        // The point is probed at its own height and again just below sea level, so a point high
        // above water still finds it.
        Vector3 overlapPoint = point;
        if (ZoneSystem.instance)
        {
            overlapPoint.y = ZoneSystem.instance.m_waterLevel - 0.5f;
        }

        water = Mathf.Max(Floating.GetLiquidLevel(overlapPoint, 1f, LiquidType.Water),
            Floating.GetLiquidLevel(point, 1f, LiquidType.Water));
        // If both probes miss and the point is below sea level, sea level is used, with the same
        // 100-unit drop past 10500.
        if (water < -9999f && ZoneSystem.instance && point.y < ZoneSystem.instance.m_waterLevel)
        {
            water = ZoneSystem.instance.m_waterLevel - (Utils.LengthXZ(point) > 10500f ? 100f : 0f);
        }
        return water;
    }

    /// <summary>
    /// Uses the solid height, or the generator's terrain height if there is none. It then takes
    /// whichever is higher, that ground or the water surface measured at it.
    /// </summary>
    internal static float GetHeight(Vector3 point, bool visual = false)
    {
        float ground = point.y;
        if (ZoneSystem.instance &&
            !ZoneSystem.instance.GetSolidHeight(point, out ground))
        {
            ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point) : point.y;
        }

        return Mathf.Max(ground, GetWaterHeight(new Vector3(point.x, ground, point.z), visual));
    }
}
