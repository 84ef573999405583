using System;
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>
/// Alpha is 1 through Hold, then falls linearly to 0 over Fade; Hold 2 and Fade 4 give 0.75 at age
/// 3. A negative age gives 0, and a Fade of zero or less cuts off straight after Hold.
/// </summary>
public readonly struct MarkEnvelope(float hold, float fade)
{
    public readonly float Hold = hold;
    public readonly float Fade = fade;

    public float Alpha(float age)
    {
        if (age < 0f) return 0f;
        if (age <= Hold) return 1f;
        if (Fade <= 0f) return 0f;
        float t = (age - Hold) / Fade;
        return t >= 1f ? 0f : 1f - t;
    }
}

/// <summary>One billboard record per stamp, drawn by GroundMarksMaterial as Capacity instances of one
/// quad with no mesh. Layout mirrors GroundMarks.hlsl's MarkRecord exactly.</summary>
public sealed class GroundMarkPool
{
    /// <summary>
    /// Each Vector3 is followed by one float, making three 16-byte rows (48 bytes); reordering the
    /// fields breaks the match with the shader.
    /// </summary>
    public struct Record
    {
        public Vector3 Pos;
        public float Birth;
        public Vector3 AxisX;
        public float Strength;
        public Vector3 AxisZ;
        public float Repeat;
    }

    public readonly MarkKind Kind;
    public readonly int Capacity;
    public readonly MarkEnvelope Envelope;
    public readonly bool Masked;

    private readonly Record[] records;
    /// <summary>
    /// One counter per slot, bumped by Stamp; uint arithmetic wraps after 2^32 reuses.
    /// </summary>
    private readonly uint[] serial;
    private GraphicsBuffer buffer;
    private Material material;
    private MaterialPropertyBlock props;
    private int cursor;

    // Slot range written since the last Upload; empty while dirtyMax is negative.
    private int dirtyMin = int.MaxValue;
    private int dirtyMax = -1;
    /// <summary>Newest record.Birth stamped, so Draw can skip a pool whose hold+fade has
    /// entirely elapsed.</summary>
    private float lastBirth = float.NegativeInfinity;

    private static readonly int MarksId = Shader.PropertyToID("_Marks");
    private static readonly int TexId = Shader.PropertyToID("_MarkTex");
    private static readonly int MaskId = Shader.PropertyToID("_MarkMask");
    private static readonly int ClockId = Shader.PropertyToID("_MarkClock");
    private static readonly int MapSizeId = Shader.PropertyToID("_MarkMapSize");

    public GroundMarkPool(MarkKind kind, int capacity, MarkEnvelope envelope, bool masked)
    {
        Kind = kind; Capacity = capacity; Envelope = envelope; Masked = masked;
        records = new Record[capacity];
        serial = new uint[capacity];
        for (int i = 0; i < capacity; i++) { records[i].Birth = -1e9f; }
    }

    public void Init(Texture texture, int renderQueue)
    {
        buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, System.Runtime.InteropServices.Marshal.SizeOf<Record>());
        buffer.SetData(records);
        material = Fx.LoadMaterial("GroundMarksMaterial", "groundMarks:" + Kind);
        if (material != null) { material.renderQueue = renderQueue; }
        props = new MaterialPropertyBlock();
        props.SetTexture(TexId, texture);
    }

    public void Shutdown()
    {
        buffer?.Release();
        buffer = null;
        if (material != null) { UnityEngine.Object.Destroy(material); }
    }

    /// <summary>A token's validity check: the slot's serial stops matching the instant Stamp writes over
    /// it, so a stale token can never disturb whatever future mark reused the slot.</summary>
    public uint SerialOf(int slot) => serial[slot];

    public int Stamp(in Record r)
    {
        int i = cursor;
        // A ring, so the oldest slot is overwritten whether or not its mark is still live.
        // Capacity must be positive or the modulo throws.
        cursor = (i + 1) % Capacity;
        // Bumped before the write so a token of the slot's previous mark stops matching.
        serial[i]++;
        Write(i, in r);
        return i;
    }

    /// <summary>Overwrites a slot in place without advancing the cursor or the slot's serial.</summary>
    public void Write(int slot, in Record r)
    {
        records[slot] = r;
        if (slot < dirtyMin) { dirtyMin = slot; }
        if (slot > dirtyMax) { dirtyMax = slot; }
        if (r.Birth > lastBirth) { lastBirth = r.Birth; }
    }

    /// <summary>Direct access to a slot's record; changes made through it are neither marked dirty
    /// nor counted in the newest-Birth cache.</summary>
    public ref Record At(int slot) => ref records[slot];

    public int LiveCount(float clock)
    {
        float life = Envelope.Hold + Envelope.Fade;
        int count = 0;
        for (int i = 0; i < Capacity; i++)
        {
            if (clock - records[i].Birth < life) { count++; }
        }
        return count;
    }

    public void Clear()
    {
        for (int i = 0; i < Capacity; i++) { records[i].Birth = -1e9f; }
        // Marks every slot dirty. The cursor and serials stay as they are, so a token taken before
        // Clear still matches its slot.
        dirtyMin = 0;
        dirtyMax = Capacity - 1;
        lastBirth = float.NegativeInfinity;
    }

    public void Upload()
    {
        if (dirtyMax < 0 || buffer == null) return;
        buffer.SetData(records, dirtyMin, dirtyMin, dirtyMax - dirtyMin + 1);
        dirtyMin = int.MaxValue; dirtyMax = -1;
    }

    public void Draw(Camera camera, float clock, Texture mask, int mapSize)
    {
        if (camera == null || material == null || buffer == null) return;
        // lastBirth only rises between Clears, so once the newest mark has faded, every mark
        // written through Write has too.
        if (clock - lastBirth > Envelope.Hold + Envelope.Fade) return;
        props.SetBuffer(MarksId, buffer);
        // w carries the Masked flag for the shader.
        props.SetVector(ClockId, new Vector4(clock, Envelope.Hold, Envelope.Fade, Masked ? 1f : 0f));
        if (mask != null) { props.SetTexture(MaskId, mask); }
        props.SetFloat(MapSizeId, mapSize);
        var rp = new RenderParams(material)
        {
            camera = camera,
            // The shader places every instance, so the root bounds must cover the whole map.
            worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
            matProps = props,
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows = false
        };
        // Six vertices (two triangles) per instance for all Capacity slots, faded ones included.
        Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, Capacity);
        DrawAudit.Note(in rp, null, 0, Capacity, "procedural", "groundMarks:" + Kind);
    }
}
