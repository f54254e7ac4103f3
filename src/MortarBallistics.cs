/*
 * Computes launch velocities for an arc that always peaks 12 units above the higher of its two end
 * points. Flight time is the rise to that apex plus the fall from it. CoordinateVelocity adds a
 * small upward correction on top of this for stepped physics.
 */
using UnityEngine;

namespace MortarMod;

internal static class MortarBallistics
{
    internal const float ArcHeight = 12f;

    internal static float Gravity(Projectile projectile) =>
        Mathf.Max(0.01f, projectile && projectile.m_gravity > 0.01f ? projectile.m_gravity : Mathf.Abs(Physics.gravity.y));

    internal static Vector3 Velocity(Vector3 start, Vector3 impact, float gravity, out float flightTime)
    {
        // Gravity is clamped to at least 0.01, so the square roots and divisions below never see
        // zero.
        gravity = Mathf.Max(0.01f, gravity);
        float apex = Mathf.Max(start.y, impact.y) + ArcHeight;
        // Example: both ends at y 0 and g 9.81 give an apex of 12, a rise of 1.564 s, a flight of
        // 3.128 s and an upward speed of 15.34.
        float rise = Mathf.Sqrt(2f * (apex - start.y) / gravity);
        flightTime = rise + Mathf.Sqrt(2f * (apex - impact.y) / gravity);
        Vector3 planar = impact - start;
        planar.y = 0f;
        return planar / flightTime + Vector3.up * (gravity * rise);
    }

    internal static Vector3 CoordinateVelocity(Vector3 start, Vector3 impact, float gravity,
        float fixedStep, out float flightTime)
    {
        Vector3 velocity = Velocity(start, impact, gravity, out flightTime);
        if (fixedStep <= 0f)
        {
            return velocity;
        }

        // Adds gravity times a delay to the upward speed. The delay is half a step plus a term
        // that is zero for a whole number of steps and largest at a half step. For a 0.02 step and
        // a 3.128 s flight: 156.4 steps, fraction 0.4, delay about 0.010015.
        float position = flightTime / fixedStep;
        float fraction = position - (int)position;
        float delay = fixedStep * 0.5f +
                      fixedStep * fixedStep * fraction * (1f - fraction) / (2f * flightTime);
        return velocity + Vector3.up * (Mathf.Max(0.01f, gravity) * delay);
    }
}
