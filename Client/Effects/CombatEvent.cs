namespace Perimeter.Client.Effects;

/// <summary>
/// One flat combat/VFX entry, pooled in <see cref="FeedQueue"/>.
///
/// Field meanings are per feed, not per type. The consumer knows which feed it
/// reads, so one struct serves all of them without a union.
/// </summary>
public struct CombatEvent
{
    /// <summary>
    /// Coordinates and sizes land as float. Ids, counts and indices land as int, truncated toward
    /// zero, so 2.9 becomes 2.
    /// </summary>
    public float FromX, FromY, ToX, ToY;
    public float X, Y, OffsetX, OffsetY;
    public float Radius, Height, Damage;
    /// <summary>
    /// Mount stays -1 unless a numeric mount arrived, and HasMount is set only in that case.
    /// </summary>
    public int Shooter, Target, EnemyType, Tube, Mount, Barrel, Hits, FlightTicks;
    public int Plasma, Type, Rot;

    /// <summary>Entity id for structure events.</summary>
    public int Id;

    /// <summary>
    /// State stays -1 unless a structure record supplies one.
    /// </summary>
    public int State;

    /// <summary>
    /// Effect profile key hash — <c>profile</c>, or <c>kind</c> (bomb/beam). 0 if absent.
    /// </summary>
    public int Profile;

    /// <summary>Hash of the list name the entry arrived under.</summary>
    public int List;

    /// <summary>mortarShots' <c>mount</c> is a string ("left"/"right"); turret mounts are numeric.</summary>
    public bool HasMount;
    /// <summary>
    /// Hash of the string mount, or 0 when none arrived, since Clear zeroes it.
    /// </summary>
    public int MountName;

    public void Clear()
    {
        // default() sets Mount/State to 0, which is a real value —
        // -1 means "none" downstream.
        this = default;
        Mount = -1;
        State = -1;
    }
}

/// <summary>
/// Fixed-capacity pool with an explicit overflow counter.
/// When full, later entries are dropped and counted; no allocation ever
/// happens on the hot path.
/// </summary>
public sealed class FeedQueue
{
    public readonly CombatEvent[] Items;
    public int Count;

    /// <summary>Arrivals dropped because the pool was full.</summary>
    public int Dropped;

    /// <summary>Arrivals handed to the parser, including the dropped ones.</summary>
    public int Received;

    public FeedQueue(int capacity)
    {
        Items = new CombatEvent[capacity];
    }

    /// <summary>Claim the next slot. Returns false (and counts a drop) when full.</summary>
    public bool TryAdd(out int index)
    {
        Received++;

        // Count never passes Items.Length, so every index handed out is in range.
        if (Count >= Items.Length)
        {
            Dropped++;
            index = -1;
            return false;
        }

        // Post-increment hands out the old count. With capacity 2, a third call gives Received 3,
        // Dropped 1, Count 2.
        index = Count++;
        return true;
    }
}
