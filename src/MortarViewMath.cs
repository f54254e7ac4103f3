using UnityEngine;

namespace MortarMod {
    /// <summary>Small shared geometry helpers for the HUD and target map.</summary>
    internal static class MortarViewMath {
        /// <summary>Returns the horizontal extent of the locked-range circle at one map row.</summary>
        internal static void RangeSpan(float row, Vector2 center, float radius, float min, float max,
                                       out float left, out float right) {
            float vertical = row - center.y;
            // Rows outside the circle clamp to zero width, so left and right meet at the centre x
            // instead of giving NaN.
            float horizontal = Mathf.Sqrt(Mathf.Max(0f, radius * radius - vertical * vertical));
            left = Mathf.Clamp(center.x - horizontal, min, max);
            right = Mathf.Clamp(center.x + horizontal, min, max);
        }

        internal static bool IsFinite(Vector3 value) {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Turns the previous horizontal heading toward the map offset at a bounded angular rate.
        /// The vertical term is excluded, and a near target keeps the previous direction.
        /// </summary>
        internal static Vector3 Heading(Vector3 previous, Vector3 offset, float deltaTime) {
            previous.y = offset.y = 0f;
            // A zero or invalid previous heading falls back to world forward, which keeps
            // normalisation from producing NaN.
            if (!IsFinite(previous) || previous.sqrMagnitude < 0.001f)
                previous = Vector3.forward;
            previous = previous.normalized;
            // A target within 8 m (squared length 64) keeps the current heading, because direction
            // is unstable that close.
            if (!IsFinite(offset) || offset.sqrMagnitude <= 64f)
                return previous;
            float from = Mathf.Atan2(previous.x, previous.z) * Mathf.Rad2Deg;
            float to = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // The turn is capped at 90 degrees per second, and a negative deltaTime is treated as
            // no turn at all.
            float angle = Mathf.MoveTowardsAngle(from, to, 90f * Mathf.Max(0f, deltaTime))
                * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// Project a world position onto the square minimap. Height above the baseline is drawn
        /// as an upward offset so the graphic can show a trajectory.
        /// </summary>
        internal static Vector2 MapPoint(Vector3 position, Vector3 center, float baseline, float scale) {
            float rise = Mathf.Max(0f, position.y - baseline);
            // Height is drawn three times larger than ground distance so even shallow arcs stand
            // out on the map.
            float projectedHeight = rise * scale * 3f;
            return new Vector2((position.x - center.x) * scale,
                (position.z - center.z) * scale + projectedHeight);
        }
    }
}
