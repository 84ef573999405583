using Perimeter.Client;
using Perimeter.Client.Packed;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// The game's world as the engine sees it: the entity table and its columns,
    /// the map, and the camera published back.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// The entities the client knows, as dense components.
        ///
        /// Swap-shuffled: a frame's live entries are Items[0..Count); ids live
        /// in a dictionary inside. Removal keeps the dense range contiguous by
        /// moving its last entry into the hole.
        /// </summary>
        public static readonly EntityTable Entities = new EntityTable();

        /// <summary>
        /// The presentation components, parallel to <see cref="Entities"/>'
        /// dense array.
        /// </summary>
        public static readonly EntityColumns Columns = new EntityColumns();

        public static MapInfo Map;
        /// <summary>
        /// Flat at zero until a map installs a sampler; GroundSurface rescans whenever this
        /// delegate is replaced.
        /// </summary>
        public static HeightSampler HeightAt = (x, y) => 0f;
        /// <summary>
        /// CameraRig.Apply lifts the camera by this; values below zero count as zero.
        /// </summary>
        public static float GroundMaxHeight;

        /// <summary>Line of sight.</summary>
        public static VisibilitySampler VisibleAt = (x, y) => true;

        /// <summary>Detection: whether a point is detected without being in sight.</summary>
        public static VisibilitySampler DetectedAt = (x, y) => false;

        /// <summary>The game camera.</summary>
        public static Camera Camera;

        /// <summary>The rendered yaw of the view.</summary>
        public static float Azimuth;

        /// <summary>The point the camera is looking at.</summary>
        public static Vector2 Focus;

        /// <summary>Camera view height in world units, for the LOD decisions.</summary>
        public static float ViewHeight = 32f;

        /// <summary>Whether strategic icons are on.</summary>
        public static bool StrategicIcons;

        /// <summary>The simulation tick the client speaks in.</summary>
        public static int Tick;
        public static string SessionId;

        // The owner colours, by slot; a slot outside the table is drawn in the
        // fallback colour.
        public static Color OwnerColor(int slot)
            => slot >= 0 && slot < OwnerColors.Length ? OwnerColors[slot] : FallbackOwnerColor;

        // An opaque colour from 0xRRGGBB.
        static Color Hex(int rgb)
        {
            // Each byte is divided by 255 into a 0-1 channel, with alpha always 1.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        public static readonly Color[] OwnerColors =
        {
            Hex(0xF42F50), Hex(0xFF6B3D), Hex(0xBEEE3A), Hex(0x51E633), Hex(0x27E794),
            Hex(0x34B7F4), Hex(0x4275FF), Hex(0x9D5CFF), Hex(0xE04CFA), Hex(0xFF47BC),
        };

        /// <summary>
        /// Any slot below 0 or from 10 up is drawn in this colour.
        /// </summary>
        public static readonly Color FallbackOwnerColor = Color.white;

        /// <summary>Tile type id -> kind.</summary>
        public static EntityKind[] KindByType = new EntityKind[0];
        public static string[] NameByType = new string[0];

        public static EntityKind KindOf(int type)
        {
            // Out-of-range types, and every type before the tables are filled, read as Unknown.
            return type >= 0 && type < KindByType.Length ? KindByType[type] : EntityKind.Unknown;
        }
    }
}
