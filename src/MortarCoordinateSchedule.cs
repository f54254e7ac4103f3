namespace MortarMod;

/// Timed fire at a grid coordinate: ready after the preparation time once
/// loaded and aligned; a deferred schedule also waits for the trigger.
internal sealed class MortarCoordinateSchedule
{
    internal readonly double Started, PreparationSeconds;
    internal bool Deferred, Completed;
    internal MortarCoordinateSchedule(double started, bool deferred, bool highPrecision = false)
    {
        Started = started;
        // High precision doubles the preparation time, from 10 s to 20 s.
        PreparationSeconds = highPrecision ? 20 : 10;
        Deferred = deferred;
    }
    /// <summary>
    /// Once Completed is set, the schedule never reports ready again.
    /// </summary>
    internal bool Ready(double now, bool loaded, bool aligned)
        => !Completed && now - Started >= PreparationSeconds && loaded && aligned;
    /// <summary>
    /// A deferred schedule also needs the trigger on top of Ready.
    /// </summary>
    internal bool ShouldFire(double now, bool loaded, bool aligned, bool trigger)
        => Ready(now, loaded, aligned) && (!Deferred || trigger);
}
