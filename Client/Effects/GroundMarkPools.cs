/*
 * Keeps one record pool per mark kind (tread, tyre, foot, impact, burn, scorch) and a
 * one-byte-per-cell mask of structure footprints, and draws both each frame. Marks are placed at
 * world positions and tilted to the terrain slope. Marks whose area overlaps a blocked cell are
 * also handed to Decals for projection onto structures. The mask is rebuilt only when a hash of
 * the structure set changes, then uploaded as an R8 texture that every pool's draw receives. Call
 * Init first, then Update before UploadAndDraw each frame, and Shutdown last. MarkTextures bakes
 * the six procedural textures that the pools and decals share.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Owns every ground-bound effect texture: the pools that stamp them, the world-space
    /// blocked mask of structure footprints, and the per-frame upload of both to the GPU.
    /// </summary>
    public sealed class GroundMarkPools
    {
        /// <summary>
        /// Heights added to the terrain surface in each record's position, so weapon marks (0.1)
        /// sit above movement marks (0.05).
        /// </summary>
        public const float MovementLift = 0.05f;
        public const float WeaponLift = 0.1f;
        /// <summary>
        /// Impact treats a hit no more than 0.2 above the terrain surface as a ground hit.
        /// </summary>
        public const float GroundHitHeight = 0.2f;
        /// <summary>
        /// Cleat pitches are cleat lengths per unit of mark width; a segment's texture repeat is
        /// length / (width * pitch).
        /// </summary>
        public const float TreadCleatPitch = 0.55f;
        public const float TyreCleatPitch = 0.9f;

        /// <summary>Finite-difference step for the surface normal.</summary>
        private const float NormalSample = 0.25f;
        /// <summary>
        /// Scorch size is scaled by 1 ± 0.18; for radius 2, Rand values of 0 and 1 give sizes 3.28
        /// and 4.72.
        /// </summary>
        private const float ScorchSizeJitter = 0.18f;

        /// <summary>
        /// Built parallel to <see cref="MarkKind"/>: tread, tyre, foot, impact, burn, scorch.
        /// </summary>
        public static readonly MarkEnvelope[] Envelopes =
        {
        /* Tread */ new MarkEnvelope(12f, 28f),
        /* Tyre  */ new MarkEnvelope(12f, 28f),
        /* Foot  */ new MarkEnvelope(8f, 20f),
        /* Impact*/ new MarkEnvelope(15f, 30f),
        /* Burn  */ new MarkEnvelope(15f, 30f),
        /* Scorch*/ new MarkEnvelope(30f, 90f),
    };

        /// <summary>
        /// Slot counts per pool, indexed by MarkKind in the same order as Envelopes.
        /// </summary>
        private static readonly int[] Capacities =
        {
        8192,   // tread
        1024,   // tyre
        4096,   // foot
        512,    // impact
        256,    // burn
        256,    // scorch
    };

        /// <summary>
        /// Movement marks use queue 3004 and weapon marks 3005, so weapon marks draw after movement
        /// marks.
        /// </summary>
        private static readonly int[] RenderQueues =
        {
        3004,
        3004,
        3004,
        3005,
        3005,
        3005,
    };

        /// <summary>
        /// Sized Scorch + 1 and indexed by (int)kind, so Scorch must stay the last kind.
        /// </summary>
        public readonly GroundMarkPool[] Pools = new GroundMarkPool[(int)MarkKind.Scorch + 1];

        /// <summary>
        /// Shared by the pools and the decals, and destroyed in Shutdown after both have shut down.
        /// </summary>
        private readonly Texture2D[] textures = new Texture2D[(int)MarkKind.Scorch + 1];
        private Texture2D mask;
        /// <summary>
        /// Row-major mapSize × mapSize cells, indexed z * mapSize + x; any nonzero byte marks the
        /// cell as blocked.
        /// </summary>
        private byte[] maskData;
        private int mapSize;
        /// <summary>
        /// Hash of the structure set from the last mask rebuild; -1 makes the next RefreshMask
        /// rebuild unless the new hash happens to equal it.
        /// </summary>
        private long structureHash = -1L;
        private bool maskDirty;

        /// <summary>
        /// Seconds summed by Update; written as each record's Birth and passed to drawing and
        /// LiveCount.
        /// </summary>
        public float Clock;

        public readonly GroundMarkDecals Decals = new GroundMarkDecals();

        /// <summary>
        /// Textures are made first because both the pools and the decals take them.
        /// </summary>
        public void Init()
        {
            textures[(int)MarkKind.Tread] = MarkTextures.Tread();
            textures[(int)MarkKind.Tyre] = MarkTextures.Tyre();
            textures[(int)MarkKind.Foot] = MarkTextures.Foot();
            textures[(int)MarkKind.Impact] = MarkTextures.Impact();
            textures[(int)MarkKind.Burn] = MarkTextures.Burn();
            textures[(int)MarkKind.Scorch] = MarkTextures.Scorch();

            for (int i = 0; i < Pools.Length; i++)
            {
                // Tread, tyre and foot pools are created with the trails flag; the weapon kinds
                // are not.
                bool trails = i <= (int)MarkKind.Foot;
                Pools[i] = new GroundMarkPool((MarkKind)i, Capacities[i], Envelopes[i], trails);
                Pools[i].Init(textures[i], RenderQueues[i]);
            }

            // Falls back to a 1×1 mask when there is no map, so the mask arrays are never empty.
            mapSize = World.Map != null ? Mathf.Max(1, World.Map.Size) : 1;
            maskData = new byte[mapSize * mapSize];
            // Single-channel linear texture with no mips; point filtering keeps cell edges hard
            // and clamping keeps edge cells from wrapping.
            mask = new Texture2D(mapSize, mapSize, TextureFormat.R8, false, true);
            mask.name = "GroundMarkMask";
            mask.filterMode = FilterMode.Point;
            mask.wrapMode = TextureWrapMode.Clamp;
            mask.SetPixelData(maskData, 0);
            mask.Apply(false, false);

            Clock = 0f;
            // Forces the first Update to rebuild the mask for the current map.
            structureHash = -1L;

            Decals.Init(textures, RenderQueues);
        }

        public void Shutdown()
        {
            // Null-conditional, so Shutdown also works on pools that Init never created.
            foreach (var pool in Pools)
                pool?.Shutdown();
            Decals.Shutdown();
            foreach (var tex in textures)
            {
                if (tex != null)
                    Object.Destroy(tex);
            }
            if (mask != null)
                Object.Destroy(mask);
        }

        /// <summary>
        /// Advances the clock, drops decals of removed structures and rebuilds the blocked
        /// mask when the structure set changes.
        /// </summary>
        public void Update(float dt)
        {
            Clock += dt;
            // The decals begin their frame before structure removals are applied to them.
            Decals.BeginFrame();
            EventQueue exits = WorldEvents.EntityRemoved;
            for (int i = 0; i < exits.Count; i++)
            {
                // Only structure removals are relevant, because only structures carry projected
                // decals.
                if (exits[i].Kind == EntityKind.Structure)
                    Decals.RemoveStructure(exits[i].Id);
            }
            // Runs after the removals so the mask matches the structures that remain.
            RefreshMask();
        }

        public void UploadAndDraw(UnityEngine.Camera camera)
        {
            // Every pool uploads before any pool draws, and each draw receives the current mask
            // and its size.
            foreach (var pool in Pools)
                pool.Upload();
            foreach (var pool in Pools)
                pool.Draw(camera, Clock, mask, mapSize);
            Decals.UploadAndDraw(camera, Clock, Envelopes);
        }

        /// <summary>
        /// Projects a mark onto structures when its bounding square overlaps a blocked cell.
        /// </summary>
        private bool Project(MarkKind kind, float x, float z, float yaw, float width,
            float length, float strength)
        {
            // Half the diagonal bounds the rotated rectangle at any yaw; for width 3 and length 4
            // the diagonal is 5, so the square ±2.5 around the centre is tested.
            float halfDiagonal = Mathf.Sqrt(width * width + length * length) * 0.5f;
            if (!AnyBlocked(x - halfDiagonal, z - halfDiagonal, x + halfDiagonal,
                    z + halfDiagonal))
            {
                // With no blocked cell in range, Decals is not called at all.
                return false;
            }

            var rect = new ProjectionRect
            {
                CentreX = x,
                CentreZ = z,
                Yaw = yaw,
                Width = width,
                Length = length,
            };
            return Decals.Project(kind, in rect, strength, Clock);
        }

        /// <summary>
        /// Tests the rectangle's bounding box against the mask: true when any overlapped
        /// cell is blocked.
        /// </summary>
        private bool AnyBlocked(float minX, float minZ, float maxX, float maxZ)
        {
            if (maskData == null)
                return false;

            // Cells are one world unit. The range is clamped to the map, and a box lying entirely
            // off the map gives x0 > x1 or z0 > z1, so the loops run zero times.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(minX));
            int x1 = Mathf.Min(mapSize - 1, Mathf.FloorToInt(maxX));
            int z0 = Mathf.Max(0, Mathf.FloorToInt(minZ));
            int z1 = Mathf.Min(mapSize - 1, Mathf.FloorToInt(maxZ));
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    if (maskData[z * mapSize + x] != 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The live record count for one kind at the current Clock.
        /// </summary>
        public int Live(MarkKind kind) => Pools[(int)kind].LiveCount(Clock);

        // ---------------------------------------------------------------- policy

        /// <summary>
        /// A scorch mark of jittered size and random yaw, also projected onto structures.
        /// </summary>
        public void Scorch(float worldX, float worldZ, float radius)
        {
            if (radius <= 0f)
                return;

            // The size is the diameter with jitter applied, used for both width and length, so the
            // scorch stays square.
            float size = radius * 2f
                         * (1f + (Fx.Rand() * 2f - 1f) * ScorchSizeJitter);
            float yaw = Fx.Rand() * Mathf.PI * 2f;
            // The ground stamp and the projection share the same yaw and size, so the burn matches
            // on the ground and on the slab.
            Stamp(MarkKind.Scorch, worldX, worldZ, yaw, size, size, 1f, 1f,
                WeaponLift);
            // Beneath a building the same burn shows on its slab.
            Project(MarkKind.Scorch, worldX, worldZ, yaw, size, size, 1f);
        }

        /// <summary>
        /// A crater where a shot struck near the ground; higher hits over a blocked cell are
        /// projected onto the structure instead when <paramref name="onStructures"/> is set.
        /// </summary>
        public void Impact(float worldX, float worldY, float worldZ, float size, bool onStructures)
        {
            float yaw = Fx.Rand() * Mathf.PI * 2f;
            // For example, with the surface at 3, a hit at y 3.15 stamps a crater, while a hit at
            // 3.5 over open ground leaves no mark.
            if (worldY - Surface(worldX, worldZ) <= GroundHitHeight)
            {
                Stamp(MarkKind.Impact, worldX, worldZ, yaw, size, size, TyreCleatPitch,
                    1f, WeaponLift);
                return;
            }

            // Higher hits only mark a structure when the caller allows it and the cell under the
            // hit is blocked.
            if (onStructures && IsBlocked(worldX, worldZ))
                Project(MarkKind.Impact, worldX, worldZ, yaw, size, size, TyreCleatPitch);
        }

        /// <summary>
        /// A flame burn stretched along the ground between two points, also projected onto
        /// structures.
        /// </summary>
        public void Burn(float x1, float z1, float x2, float z2, float width)
        {
            // Legs shorter than 0.001 would give no usable direction, so they are skipped.
            float length = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            if (length < 0.001f)
                return;

            // Atan2(dx, dz) measures yaw from +z towards +x, so the yaw rotation about up lines
            // the mark's length axis up with the segment; a 6-unit burn repeats 4 times.
            float yaw = Mathf.Atan2(x2 - x1, z2 - z1);
            // The texture repeats once per 1.5 units of burn length.
            Stamp(MarkKind.Burn, (x1 + x2) / 2f, (z1 + z2) / 2f, yaw, width, length,
                1f, length / 1.5f, WeaponLift);
            Project(MarkKind.Burn, (x1 + x2) / 2f, (z1 + z2) / 2f, yaw, width, length,
                1f);
        }

        /// <summary>Lays the movement-mark ribbon for one leg and returns a handle to its
        /// slot.</summary>
        public SegmentHandle StampSegment(MarkKind kind, float x1, float z1, float x2, float z2,
            float width, float strength)
        {
            // A near-zero leg returns default, whose Valid is false, so ExtendSegment later
            // refuses it.
            float length = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            if (length < 0.0001f)
                return default;

            // For a tyre of width 2 the cleat is 1.8, so a 5.4-long leg repeats the texture 3
            // times.
            float cleat = width * (kind == MarkKind.Tyre ? TyreCleatPitch : TreadCleatPitch);
            int slot = Stamp(kind, (x1 + x2) / 2f, (z1 + z2) / 2f,
                Mathf.Atan2(x2 - x1, z2 - z1), width, length + 0.01f, strength,
                length / cleat, MovementLift);
            var pool = Pools[(int)kind];
            // The slot's serial is stored so ExtendSegment can detect that the slot has since been
            // reused.
            return new SegmentHandle
            {
                Kind = kind,
                Slot = slot,
                Serial = pool.SerialOf(slot),
                Valid = true,
            };
        }

        /// <summary>
        /// Rewrites the segment's slot in place. Refuses when the slot has been recycled
        /// since <paramref name="h"/> was made.
        /// </summary>
        public bool ExtendSegment(SegmentHandle h, float x1, float z1, float x2, float z2,
            float width)
        {
            if (!h.Valid)
                return false;
            var pool = Pools[(int)h.Kind];
            // A changed serial means the pool has recycled the slot for another stamp.
            if (pool.SerialOf(h.Slot) != h.Serial)
                return false;

            float length = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            if (length < 0.0001f)
                return false;

            float cleat = width * (h.Kind == MarkKind.Tyre ? TyreCleatPitch : TreadCleatPitch);
            // Strength is kept from the existing record, but Compose receives the current Clock as
            // Birth, so the rewritten mark restarts its age.
            float strength = pool.At(h.Slot).Strength;
            pool.Write(h.Slot, Compose((x1 + x2) / 2f, (z1 + z2) / 2f,
                Mathf.Atan2(x2 - x1, z2 - z1), width, length + 0.01f,
                MovementLift, strength, length / cleat, Clock));
            return true;
        }

        /// <summary>
        /// A footprint, skipped where a structure covers the cell.
        /// </summary>
        public void Footprint(float worldX, float worldZ, float yaw, float size, float strength)
        {
            // Footprints on blocked cells are dropped; unlike weapon marks, they are never
            // projected onto structures.
            if (IsBlocked(worldX, worldZ))
                return;

            // Footprints are 1.2 times longer than wide and draw the texture once.
            Stamp(MarkKind.Foot, worldX, worldZ, yaw, size, size * 1.2f, strength, 1f,
                MovementLift);
        }

        /// <summary>
        /// True when a structure's footprint covers the cell at this world position.
        /// </summary>
        public bool IsBlocked(float worldX, float worldZ)
        {
            // Flooring maps each world unit to one mask cell; positions off the map or before Init
            // count as unblocked.
            int xi = Mathf.FloorToInt(worldX);
            int zi = Mathf.FloorToInt(worldZ);
            if (maskData == null || xi < 0 || zi < 0 || xi >= mapSize || zi >= mapSize)
                return false;
            return maskData[zi * mapSize + xi] > 0;
        }

        private int Stamp(MarkKind kind, float x, float z, float yaw, float width,
            float length, float strength, float repeat, float lift)
        {
            var pool = Pools[(int)kind];
            GroundMarkPool.Record r = Compose(x, z, yaw, width, length, lift, strength, repeat, Clock);
            // Returns the slot index that the pool chose for the record.
            return pool.Stamp(in r);
        }

        private static GroundMarkPool.Record Compose(float x, float z, float yaw, float width,
            float length, float lift, float strength, float repeat, float birth)
        {
            // Forward differences over the sample step give the slope, and the normal is (-dh/dx,
            // 1, -dh/dz); a 0.1 rise over 0.25 in x gives (-0.4, 1, 0) before normalising.
            float surface = Surface(x, z);
            float slopeX = Surface(x + NormalSample, z) - surface;
            float slopeZ = Surface(x, z + NormalSample) - surface;
            var normal = new Vector3(-slopeX / NormalSample, 1f, -slopeZ / NormalSample)
                .normalized;
            // The yaw about up is applied first, then the whole mark is tilted from up onto the
            // terrain normal.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, normal)
                             * Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, Vector3.up);
            // The axes span the full width and length and lie in the tilted plane.
            Vector3 eu = rot * new Vector3(width, 0f, 0f);
            Vector3 ev = rot * new Vector3(0f, 0f, length);
            // The surface is sampled at x, but the position and both axes are stored with x
            // negated.
            return new GroundMarkPool.Record
            {
                Pos = new Vector3(-x, surface + lift, z),
                Birth = birth,
                AxisX = new Vector3(-eu.x, eu.y, eu.z),
                Strength = strength,
                AxisZ = new Vector3(-ev.x, ev.y, ev.z),
                Repeat = repeat,
            };
        }

        private static float Surface(float worldX, float worldZ)
            => GroundSurface.SurfaceHeight(worldX, worldZ);

        // ---------------------------------------------------------------- mask

        private void RefreshMask()
        {
            // Before Init there is no mask to maintain.
            if (maskData == null)
                return;

            // Hash the structure set; rebuild the mask only when it changes.
            long hash = 17L;
            // The hash folds each structure's id and type in table order, then the count, so
            // adding, removing or reordering structures changes it.
            int count = 0;
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref EntityRecord e = ref table[i];
                if (e.Kind != EntityKind.Structure)
                    continue;

                count++;
                hash = hash * 31L + e.Id * 7919L + e.Type;
            }
            hash = hash * 31L + count;
            // An unchanged hash with no dirty flag leaves the mask and its texture untouched.
            if (hash == structureHash && !maskDirty)
                return;

            structureHash = hash;
            maskDirty = false;

            // The whole mask is cleared and every structure is stamped again, so cells of removed
            // structures become free.
            System.Array.Clear(maskData, 0, maskData.Length);
            for (int i = 0; i < table.Count; i++)
            {
                ref EntityRecord e = ref table[i];
                if (e.Kind != EntityKind.Structure)
                    continue;

                // The footprint size and centre offset depend on the resolved rotation, so a
                // rotated structure can swap width and length.
                int rot = TypeInfo.FootprintRot(e.Type, e.Rot, e.BaseRot);
                TypeInfo.Footprint(e.Type, rot, out int width, out int length);
                Vector2 offset = TypeInfo.CentreOffset(e.Type, rot);
                // The +0.5 moves from the entity's cell index to that cell's centre.
                float centreX = e.X + offset.x + 0.5f;
                float centreZ = e.Y + offset.y + 0.5f;

                // The 0.01 keeps floating error from shifting a whole-cell edge one cell down:
                // centre 10.5 with width 3 gives floor(9.01) = 9, covering cells 9 to 11.
                int x0 = Mathf.FloorToInt(centreX - width * 0.5f + 0.01f);
                int z0 = Mathf.FloorToInt(centreZ - length * 0.5f + 0.01f);
                for (int cz = z0; cz < z0 + length; cz++)
                {
                    // Footprint cells that fall off the map are skipped, while the on-map part is
                    // still marked.
                    if (cz < 0 || cz >= mapSize)
                        continue;
                    for (int cx = x0; cx < x0 + width; cx++)
                    {
                        if (cx < 0 || cx >= mapSize)
                            continue;
                        maskData[cz * mapSize + cx] = 0xFF;
                    }
                }
            }

            // The whole byte array is re-uploaded without mipmaps after every rebuild.
            mask.SetPixelData(maskData, 0, 0);
            mask.Apply(false, false);
        }

        public void Clear()
        {
            // Empties the pools and the decals, but leaves the mask and Clock as they are.
            foreach (var pool in Pools)
                pool.Clear();
            Decals.Clear();
        }
    }

    /// <summary>
    /// The six mark textures, generated procedurally at start-up.
    /// </summary>
    public static class MarkTextures
    {
        /// <summary>
        /// Dark soil colours the dense part of a mark and mid soil its lighter part.
        /// </summary>
        private static readonly Color32 SoilDark = new(34, 29, 22, 255);
        private static readonly Color32 SoilMid = new(52, 44, 32, 255);

        /// <summary>
        /// Receives texel-centre coordinates u and v strictly between 0 and 1.
        /// </summary>
        private delegate Color32 Painter(float u, float v);

        /// <summary>
        /// Textures are sRGB with a full mip chain, trilinear and 4× anisotropic filtering; V
        /// repeats only for trail textures, which tile along their length.
        /// </summary>
        private static Texture2D Bake(string name, int width, int height, Painter paint,
            bool wrapV)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true,
                linear: false);
            texture.name = name;
            texture.wrapModeU = TextureWrapMode.Clamp;
            texture.wrapModeV = wrapV ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;

            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = paint((x + 0.5f) / width, (y + 0.5f) / height);
            }
            texture.SetPixels32(pixels);
            // Mipmaps are generated, then the CPU copy is released, so the pixels cannot be read
            // back.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// A clamped smoothstep from e0 to e1; Smooth(0, 0.12, 0.06) gives t = 0.5 and a result of
        /// 0.5.
        /// </summary>
        private static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Returns the fractional part of a scaled sine, in [0, 1); callers floor their coordinates
        /// so every texel gets one constant grain value.
        /// </summary>
        private static float Hash(float x, float y)
        {
            double h = System.Math.Sin(x * 127.1 + y * 311.7) * 43758.5453d;
            return (float)(h - System.Math.Floor(h));
        }

        /// <summary>
        /// Clamps an alpha to 0..1 and scales it to a byte; 0.25 becomes 64.
        /// </summary>
        private static byte A(float a) => (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(a));

        private static Color32 Soil(bool dark, float alpha)
        {
            Color32 c = dark ? SoilDark : SoilMid;
            c.a = A(alpha);
            return c;
        }

        /// <summary>
        /// The tread texture: soft edges, a dark trail band across the middle, repeating
        /// along v.
        /// </summary>
        public static Texture2D Tread()
        {
            return Bake("tread", 64, 64, (u, v) =>
            {
                // Alpha fades in over the outer 12% of u on each side, and the trail band covers
                // roughly 0.18 to 0.74 of v.
                float edge = Smooth(0.0f, 0.12f, u) * Smooth(0.0f, 0.12f, 1.0f - u);
                float trail = Smooth(0.18f, 0.30f, v) * (1.0f - Smooth(0.62f, 0.74f, v));
                float flourish = 0.85f + 0.15f * Hash(Mathf.Floor(u * 64f), Mathf.Floor(v * 64f));
                // Alpha runs from 0.32 outside the band to 0.72 inside it, and the dark colour is
                // used past the band's midpoint.
                return Soil(trail > 0.5f, edge * (0.320f + 0.400f * trail) * flourish);
            }, wrapV: true);
        }

        /// <summary>
        /// The tyre texture: chevron bars with a lighter centre rib, repeating along v.
        /// </summary>
        public static Texture2D Tyre()
        {
            return Bake("tyre", 64, 64, (u, v) =>
            {
                const float cleat = 0.9f;
                float edge = Smooth(0.0f, 0.16f, u) * Smooth(0.0f, 0.16f, 1.0f - u);
                // Offsetting v by the distance from the centre line bends the bars into chevrons,
                // and the modulo keeps the phase in [0, 1) so the pattern tiles along v.
                float phase = (v + Mathf.Abs(u - 0.5f) * cleat) % 1.0f;
                float bar = Smooth(0.10f, 0.20f, phase) * (1.0f - Smooth(0.45f, 0.55f, phase));
                // Drops alpha to zero in a narrow band around u = 0.5.
                float centre = 1.0f - Smooth(0.46f, 0.50f, u) * (1.0f - Smooth(0.50f, 0.54f, u));
                return Soil(bar > 0.5f, edge * centre * (0.260f + 0.360f * bar));
            }, wrapV: true);
        }

        /// <summary>
        /// The footprint texture: an elongated pad with three toe strokes.
        /// </summary>
        public static Texture2D Foot()
        {
            return Bake("foot", 96, 96, (u, v) =>
            {
                // Maps u and v to -1..1 so the shapes can be laid out around the texture centre.
                float x = u * 2f - 1f;
                float y = v * 2f - 1f;

                // An elliptical pad centred at y = -0.35 that fades out between radii 0.28 and
                // 0.40.
                float shoe = 1f - Smooth(0.28f, 0.40f,
                    Mathf.Sqrt(x * x + (y + 0.35f) * 1.15f * (y + 0.35f) * 1.15f));

                float stump = 0f;
                // Three toe strokes at -0.5, 0 and 0.5 radians run from (0, -0.3); each tapers
                // from a half-width of 0.13 to about 0.006 at its tip.
                foreach (float angle in new[] { -0.5f, 0f, 0.5f })
                {
                    float sin = Mathf.Sin(angle);
                    float cos = Mathf.Cos(angle);
                    float along = x * sin + (y + 0.30f) * cos;
                    float across = Mathf.Abs(x * cos - (y + 0.30f) * sin);
                    float halfWidth = 0.13f * (1f - Mathf.Max(0f, along) / 1.05f);
                    if (along > 0f && along < 1.0f)
                        stump = Mathf.Max(stump, 1f - Smooth(halfWidth * 0.7f, halfWidth, across));
                }

                // Whichever of pad or toes is stronger wins, and the dark colour is used above
                // 0.6.
                float footprint = Mathf.Max(shoe, stump);
                float flourish = 0.85f + 0.15f * Hash(Mathf.Floor(u * 96f), Mathf.Floor(v * 96f));
                return Soil(footprint > 0.6f, footprint * 0.78f * flourish);
            }, wrapV: false);
        }

        /// <summary>
        /// The scorch texture: a star-shaped outline, opaque core and smooth falloff,
        /// lightening towards the rim.
        /// </summary>
        public static Texture2D Scorch()
        {
            return Bake("scorch", 128, 128, (u, v) =>
            {
                float x = u * 2f - 1f;
                float y = v * 2f - 1f;
                float r = Mathf.Sqrt(x * x + y * y);

                // Star-shaped outline from angular modulation.
                float angle = Mathf.Atan2(y, x);
                // The outline radius is 0.78 ± 0.185 at most, which is at most 0.965, so the star
                // always fits inside the texture.
                float outline = 0.78f + 0.10f * Mathf.Sin(3f * angle + 3f)
                    + 0.055f * Mathf.Sin(7f * angle + 7f)
                    + 0.030f * Mathf.Sin(13f * angle + 13f);

                // Core opaque to a 0.42-of-outline shoulder, then smooth falloff to the outline.
                float shoulder = outline * 0.42f;
                // Fully opaque inside 42% of the outline, fading smoothly to zero at the outline.
                float tone = r <= shoulder ? 1f
                    : r >= outline ? 0f
                    : 1f - Smooth(shoulder, outline, r);

                // Colour lightens from the core to the rim; the grain uses a 64-cell grid on a 128
                // texture, so each value covers 2×2 texels.
                float shade = Mathf.Min(1f, r / outline);
                float flourish = 0.88f + 0.12f * Hash(Mathf.Floor(u * 64f), Mathf.Floor(v * 64f));
                return new Color32((byte)Mathf.RoundToInt(10f + 26f * shade),
                    (byte)Mathf.RoundToInt(8f + 18f * shade),
                    (byte)Mathf.RoundToInt(6f + 12f * shade),
                    A(tone * 0.82f * flourish));
            }, wrapV: false);
        }

        /// <summary>
        /// The impact texture: a charcoal disc with spokes and a lighter bare-earth fringe.
        /// </summary>
        public static Texture2D Impact()
        {
            return Bake("impact", 64, 64, (u, v) =>
            {
                float x = u * 2f - 1f;
                float y = v * 2f - 1f;
                float r = Mathf.Sqrt(x * x + y * y);
                float angle = Mathf.Atan2(y, x);

                // The crater radius wobbles between about 0.42 and 0.68 with angle.
                float edge = 0.55f + 0.08f * Mathf.Sin(angle * 5f + 1f)
                    + 0.05f * Mathf.Sin(angle * 11f);
                float charcoal = 1f - Smooth(edge * 0.45f, edge * 0.70f, r);
                // The fringe is a ring just outside the charcoal core, and the cubed sine limits
                // it to nine bright spokes.
                float fringe = Smooth(edge * 0.6f, edge * 0.75f, r) * (1f - Smooth(edge, edge * 1.5f, r));
                float spokes = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(angle * 9f + 2f)), 3f);
                float disc = Mathf.Max(charcoal, fringe * spokes * 0.5f);

                // Where the fringe outweighs the charcoal, the lighter earth colour and lower
                // alpha are used.
                if (fringe > charcoal)
                    return new Color32(70, 58, 40, A(disc * 0.7f));
                return new Color32(18, 14, 10, A(disc * 0.85f));
            }, wrapV: false);
        }

        /// <summary>
        /// The flame-burn texture: a soft strip across u with a flickering density along v,
        /// repeating along v.
        /// </summary>
        public static Texture2D Burn()
        {
            return Bake("burn", 32, 64, (u, v) =>
            {
                float across = u * 2f - 1f;
                // Opaque within 0.15 of the strip's centre, fading out by 0.55.
                float strip = 1f - Smooth(0.15f, 0.55f, Mathf.Abs(across));
                // The product of two sines keeps the flicker between 0.6 and 1.0 along v.
                float flick = 0.80f + 0.20f * Mathf.Sin(v * 40f) * Mathf.Sin(v * 13f);
                return new Color32(14, 10, 8, A(strip * 0.80f * flick));
            }, wrapV: true);
        }
    }
}
