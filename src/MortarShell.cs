/*
 * Records the launch data of a mortar shell so its path can be predicted, and keeps a static list
 * of shells in flight. For a short time after launch, it also lets collisions with the launching
 * object be ignored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MortarMod;

public sealed class MortarShell : MonoBehaviour
{
    /// <summary>
    /// Shared by all shells; an entry is removed on hit or on destroy, whichever comes first.
    /// </summary>
    internal static readonly List<MortarShell> Flying = [];
    private Transform _source;
    private float _ignoreUntil;

    internal Transform Source => _source;
    internal Vector3 Start { get; private set; }
    internal Vector3 Impact { get; private set; }
    internal Vector3 Velocity { get; private set; }
    internal float Gravity { get; private set; }
    internal float FlightTime { get; private set; }
    internal float LaunchedAt { get; private set; }

    internal void Track(Projectile projectile, Vector3 start, Vector3 impact, Vector3 velocity, float gravity, float flightTime)
    {
        Start = start;
        Impact = impact;
        Velocity = velocity;
        Gravity = gravity;
        FlightTime = flightTime;
        LaunchedAt = Time.time;
        projectile.m_onHit += (_, _, _) => Flying.Remove(this);
        Flying.Add(this);
    }

    /// <summary>
    /// Closed-form parabola with time measured from launch, using the same gravity that solved the
    /// velocity.
    /// </summary>
    internal Vector3 PositionAt(float time) =>
        Start + Velocity * time - Vector3.up * (0.5f * Gravity * time * time);

    private void OnDestroy() => Flying.Remove(this);

    public void Initialize(Transform source)
    {
        _source = source;
        // The launch-collider grace period is 0.3 s from Initialize, not from Track.
        _ignoreUntil = Time.time + 0.3f;
    }

    public bool IgnoreLaunchCollider(Collider collider) =>
        collider && _source && Time.time < _ignoreUntil &&
        (collider.transform == _source || collider.transform.IsChildOf(_source));
}
