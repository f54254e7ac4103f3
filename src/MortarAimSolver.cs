/*
 * Finds the yaw and pitch that make the muzzle's launch direction match the ballistic velocity
 * needed to reach a target. Because the muzzle moves as the barrel turns, Solve repeats: get the
 * velocity from the current muzzle point, turn it into angles, then move the muzzle with Muzzle
 * and try again.
 */
using UnityEngine;

namespace MortarMod;

internal static class MortarAimSolver
{
    internal static Vector3 Solve(
        MortarAimFrame frame,
        Vector3 start,
        Vector3 target,
        float gravity,
        float previousYaw)
    {
        Vector3 angles = new(previousYaw, 0f, 0f);
        // Twelve fixed passes; each pass starts from the muzzle point that the previous pass's
        // angles produce.
        for (int iteration = 0; iteration < 12; iteration++)
        {
            Vector3 velocity = MortarBallistics.Velocity(start, target, gravity, out _);
            Vector3 local = new(
                Vector3.Dot(velocity, frame.Right),
                Vector3.Dot(velocity, frame.Up),
                Vector3.Dot(velocity, frame.Forward));
            float horizontal = Mathf.Sqrt(local.x * local.x + local.z * local.z);
            // For a near-vertical shot the yaw is undefined, so the previous yaw is kept, starting
            // from previousYaw.
            float yaw = horizontal > 0.001f
                ? Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - 90f
                : angles.x;
            float pitch = Mathf.Atan2(local.y, horizontal) * Mathf.Rad2Deg - 80f;
            angles = new Vector3(yaw, pitch, 0f);
            start = Muzzle(frame, angles);
        }

        return angles;
    }

    /// <summary>
    /// Mirrors Apply: the neutral muzzle offset is rotated about local Z by pitch and shifted by
    /// the pitch hinge, then rotated about Y by yaw, then placed in the world from the hinge along
    /// scaled axes.
    /// </summary>
    internal static Vector3 Muzzle(MortarAimFrame frame, Vector3 angles)
    {
        float yaw = angles.x * Mathf.Deg2Rad;
        float pitch = angles.y * Mathf.Deg2Rad;
        float pitchedX = frame.PitchHingeOffset.x + Mathf.Cos(pitch) * frame.Offset.x -
                         Mathf.Sin(pitch) * frame.Offset.y;
        float pitchedY = frame.PitchHingeOffset.y + Mathf.Sin(pitch) * frame.Offset.x +
                         Mathf.Cos(pitch) * frame.Offset.y;
        float pitchedZ = frame.PitchHingeOffset.z + frame.Offset.z;
        float localX = Mathf.Cos(yaw) * pitchedX + Mathf.Sin(yaw) * pitchedZ;
        float localZ = -Mathf.Sin(yaw) * pitchedX + Mathf.Cos(yaw) * pitchedZ;
        return frame.Hinge + frame.ScaledRight * localX + frame.ScaledUp * pitchedY +
               frame.ScaledForward * localZ;
    }
}
