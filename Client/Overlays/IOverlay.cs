using Perimeter.Client.Game;
using UnityEngine;
namespace Perimeter.Client.Overlays
{
    /// <summary>One overlay family: reads state and world each frame and draws its own visuals.</summary>
    public interface IOverlay
    {
        /// <summary>
        /// In the overlays shown, Shutdown checks for null, so calling it without Init does not
        /// throw.
        /// </summary>
        void Init();
        void Frame(in OverlayFrame f);
        int Submit(Camera camera);
        void Shutdown();
    }

    /// <summary>Per-frame read-only inputs.</summary>
    public struct OverlayFrame
    {
        public float Dt;
        public double NowMs;
        public GameUiState State;
        public Quaternion CameraRotation;
        /// <summary>World units per screen pixel.</summary>
        public float WorldPerPixel;
        /// <summary>
        /// When set, the overlays shown draw no brackets or rims for units and choppers.
        /// </summary>
        public bool IconMode;
        /// <summary>This client's player id.</summary>
        public string LocalPlayer;
    }

    /// <summary>Render queue values of the overlays.</summary>
    public static class OverlayQueue
    {
        /// <summary>
        /// Unity renders lower queue values first, so Hover (3991) and Brackets (3992) draw after
        /// the other overlays.
        /// </summary>
        public const int Ground = 3001;
        public const int GroundTiles = 3003;
        public const int Pool = 3004;
        public const int Telegraph = 3006;
        public const int Band = 3008;         // selection range rings
        public const int Lines = 3009;
        public const int Flags = 3010;
        public const int Cursor = 3011;
        public const int Glyph = 3012;
        public const int NeedPlate = 3013;
        public const int NeedSymbol = 3014;
        public const int Ping = 3015;
        public const int PowerWarning = 3018;
        public const int RouteModels = 3990;
        public const int Hover = 3991;        // hover outline shells
        public const int Brackets = 3992;     // selection brackets
        /// <summary>
        /// Listed last, but by value it sorts between PowerWarning and RouteModels.
        /// </summary>
        public const int IconBlips = 3200;
    }

    /// <summary>A world ping mark.</summary>
    public struct PingMark
    {
        public string PlayerId;
        public int Kind;
        public float X, Z, Ground;
        public double BornMs;
    }

    public struct SubstrateSiteInfo
    {
        public int X, Y;
        public System.Collections.Generic.List<UnityEngine.Vector2Int> BranchTips;
    }

    public struct MapNodeCell
    {
        public int X;
        public int Y;
        public string Resource;
    }
}
