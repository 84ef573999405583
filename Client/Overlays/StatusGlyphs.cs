/*
 * Draws camera-facing markers above structures that the rules session reports as starved, blocked
 * or needing something, and publishes hover text for the need plate under the pointer. Rebuild
 * turns the session's machine states into a cached marker list, and only runs when the session's
 * state version changes. Each Frame re-emits the cached markers into three instanced pools with a
 * shared breathing alpha, then UpdateHover hit-tests the need plates in screen space. SetHover
 * writes the hover text into the frame's GameUiState, and Shutdown clears it if this overlay still
 * holds a hover.
 */
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;
using static Perimeter.Client.Overlays.OverlayDraw;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Floating RTS status above simulation-owned structures: a soft diamond glyph
    /// for starved/blocked machines and a needs-attention plate for crystal supply/
    /// resource-race faults.
    /// </summary>
    public sealed class StatusGlyphs : IOverlay
    {
        private const float GlyphSize = 0.47f, GlyphGap = 0.45f, GlyphOpacity = 0.5f;
        private const float BreathPeriodS = 2.4f, BreathAmplitude = 0.18f;
        private const float NeedSize = 0.62f, NeedGap = 0.42f, NeedOpacity = 0.62f;
        /// <summary>
        /// The symbol is inset by this fraction on each side of the plate, so 0.62 × (1 − 2 ×
        /// 0.203125) gives a symbol 0.368125 wide.
        /// </summary>
        private const float SymbolInset = 0.203125f;
        public const float HoverMinRadiusPx = 14f;

        private static readonly Color Starved = OverlayDraw.Hex(0xFFD21F, 1f);
        private static readonly Color Blocked = OverlayDraw.Hex(0xFF3B30, 1f);
        private static readonly Color NeedStop = OverlayDraw.Hex(0xFF3B30, 1f);
        private static readonly Color NeedWarn = OverlayDraw.Hex(0xFF9A33, 1f);
        private static readonly Color NeedOff = OverlayDraw.Hex(0x9AA5AD, 1f);

        private MarkPool _glyphs, _plates, _symbols;
        private int _hoveredId;
        private string _hoverText;
        private GameUiState _state;
        public int MarkerCount => _markers.Count;

        public void Init()
        {
            _glyphs = new MarkPool("StatusGlyph", OverlayMeshes.Diamond, Mark("StatusGlyph", OverlayQueue.Glyph, false, false, false));
            _plates = new MarkPool("NeedPlate", OverlayMeshes.Plate, Mark("NeedPlate", OverlayQueue.NeedPlate, false, false, false));
            _symbols = new MarkPool("NeedSymbol", OverlayMeshes.Quad, Mark("NeedSymbol", OverlayQueue.NeedSymbol, false, false, true));
            _statesVersion = -1;
            _markers.Clear();
        }

        void IOverlay.Frame(in OverlayFrame f) => Frame(in f);

        public void Frame(in OverlayFrame f)
        {
            _state = f.State;
            // With no active rules session there is nothing to show, so markers are dropped and
            // any hover text this overlay set is cleared.
            if (!RulesSession.Active) { _markers.Clear(); SetHover(in f, 0, null); return; }
            // Markers are rebuilt only when the session's machine-state version changes; between
            // changes Frame reuses the positions and codes computed at that point.
            if (RulesSession.MachineStatesVersion != _statesVersion)
            { _statesVersion = RulesSession.MachineStatesVersion; Rebuild(); }

            // Alpha multiplier that swings between 1 and 1 − 0.18 with a 2.4 s period: at 0 s it
            // is 1, and at 1.2 s the cosine is −1 so it drops to 0.82.
            float breathe = 1f - BreathAmplitude * (1f - Mathf.Cos(
                (float)(f.NowMs / 1000.0 / BreathPeriodS) * Mathf.PI * 2f)) * 0.5f;
            Quaternion camRot = f.CameraRotation;
            var glyph = new Vector3(GlyphSize, GlyphSize, GlyphSize);
            var plate = new Vector3(NeedSize, NeedSize, NeedSize);
            float symbolSize = NeedSize * (1f - 2f * SymbolInset);
            var symbol = new Vector3(symbolSize, symbolSize, symbolSize);
            for (int i = 0; i < _markers.Count; i++)
            {
                Marker m = _markers[i];
                if (m.Status == MachineStatus.Starved || m.Status == MachineStatus.Blocked)
                {
                    Color gt = m.Status == MachineStatus.Blocked ? Blocked : Starved;
                    gt.a = GlyphOpacity * breathe;
                    _glyphs.Add(Matrix4x4.TRS(m.Glyph, camRot, glyph), gt);
                }
                if (m.Code != NeedCode.None)
                {
                    Color nc = m.Severity == NeedSeverity.None ? NeedOff
                        : m.Severity == NeedSeverity.Warn ? NeedWarn : NeedStop;
                    nc.a = NeedOpacity * breathe;
                    _plates.Add(Matrix4x4.TRS(m.Need, camRot, plate), nc);
                    NeedIcon icon = IconOf(m.Code);
                    Sprite symbolSprite = Icons.NeedSymbol(icon, m.Item);
                    if (symbolSprite == null) continue;
                    Color symbolColor = Color.white;
                    // A full-colour sprite keeps a white tint and gets a slightly larger
                    // item-coloured chip behind it, drawn in the plate pool. A mask sprite is
                    // instead tinted with the item colour, but only when the code maps to the Item
                    // icon and there is an item.
                    if (!Icons.IsMask(symbolSprite))
                    {
                        Color chipColour = Icons.ItemColor(m.Item).linear;
                        chipColour.a = 0.341f * breathe;
                        _plates.Add(Matrix4x4.TRS(m.Need, camRot,
                            new Vector3(symbolSize * 1.1f, symbolSize * 1.1f, 1f)), chipColour);
                    }
                    else if (icon == NeedIcon.Item && m.Item > 0)
                    {
                        symbolColor = Icons.ItemColor(m.Item).linear;
                    }
                    symbolColor.a = NeedOpacity * breathe;
                    Vector3 symbolOffset = m.Need + camRot * new Vector3(0f, 0.0096875f, 0f);
                    _symbols.Add(Matrix4x4.TRS(symbolOffset, camRot, symbol), symbolColor,
                        Icons.UvScaleOffset(symbolSprite));
                }
            }
            UpdateHover(in f);
        }

        private void Rebuild()
        {
            _markers.Clear();
            _hoverText = null;
            EntityTable ents = World.Entities;
            for (int i = 0; i < ents.Count; i++)
            {
                ref EntityRecord rec = ref ents[i];
                if (rec.Kind != EntityKind.Structure
                    || !RulesSession.TryMachineState(rec.Id, out MachineState ms)) continue;
                bool product = ms.Status == MachineStatus.Starved
                    || ms.Status == MachineStatus.Blocked;
                if (!product && ms.Need == NeedCode.None) continue;
                // Planned and under-construction structures never get the starved/blocked glyph,
                // but they keep any need plate.
                if (product && IsSite(rec.State)) product = false;
                Vector3 c = OverlayGeometry.StructureCentreWorld(in rec);
                // below is the glyph centre: ground height at the structure's tile, plus its
                // visual height, the 0.45 gap and half the glyph. The plate centre sits higher by
                // half the glyph, the 0.42 gap and half the plate, 0.965 in all.
                float below = World.HeightAt(rec.X, rec.Y) + OverlayGeometry.VisualHeight(rec.Type)
                    + GlyphGap + GlyphSize * 0.5f;
                float needY = below + GlyphSize * 0.5f + NeedGap + NeedSize * 0.5f;
                _markers.Add(new Marker {
                    Id = ms.Id, Glyph = OverlayDraw.W(c.x, below, c.z), Need = OverlayDraw.W(c.x, needY, c.z),
                    Status = product ? ms.Status : MachineStatus.None, Code = ms.Need,
                    Item = ms.NeedItem, Severity = ms.Severity });
            }
        }

        private static bool IsSite(int state) => state == SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION || state == SimConstants.ENTITY_STATE_PLANNED;

        /// <summary>
        /// Codes not listed map to Item. Frame then tints a mask symbol with the item colour when
        /// there is an item.
        /// </summary>
        public static NeedIcon IconOf(NeedCode code)
        {
            switch (code)
            {
                case NeedCode.SwitchedOff: return NeedIcon.Off;
                case NeedCode.NoPower:
                case NeedCode.SiteNoPower:
                case NeedCode.SiteBrownout: return NeedIcon.Power;
                case NeedCode.OutOfMass:
                case NeedCode.SiteMassShort: return NeedIcon.Mass;
                case NeedCode.AmmoShort:
                case NeedCode.SiteNoDepot:
                case NeedCode.SiteDepotsEmpty: return NeedIcon.Depot;
                case NeedCode.OutputFull: return NeedIcon.Output;
                case NeedCode.NodeSpent: return NeedIcon.Node;
                case NeedCode.SiteNoBuilder: return NeedIcon.Builder;
                default: return NeedIcon.Item;
            }
        }

        private void UpdateHover(in OverlayFrame f)
        {
            PointerRouter pointer = PerimeterInput.Pointer;
            Camera cam = World.Camera;
            // Hover is cleared when there is no pointer or camera, when the pointer is not over
            // the world, when nothing is marked, or when the player is defeated.
            if (pointer == null || cam == null || !pointer.OverWorld || _markers.Count == 0
                || (f.State != null && f.State.Defeated))
            { SetHover(in f, 0, null); return; }
            Vector2 ptr = pointer.Position;
            float pxPerWorld = World.ViewHeight > 0f ? Screen.height / World.ViewHeight : 0f;
            // A zero view height gives 0 px per unit, so the radius falls back to the floor.
            // Example: a 1080-pixel screen with a 20-unit view height gives 54 px per unit and a
            // plate radius of 0.31 × 54 = 16.74 px. That beats the 14 px floor, so hitR is 16.74.
            float minPx = HoverMinRadiusPx * Mathf.Max(0.55f, Screen.height / 1080f);
            float hitR = Mathf.Max(NeedSize * 0.5f * pxPerWorld, minPx);
            float best = float.PositiveInfinity;
            int bestIdx = -1;
            for (int i = 0; i < _markers.Count; i++)
            {
                if (_markers[i].Code == NeedCode.None) continue;
                Vector3 s = cam.WorldToScreenPoint(_markers[i].Need);
                if (s.z < 0f) continue;
                float d = Vector2.Distance(new Vector2(s.x, s.y), ptr);
                if (d <= hitR && d < best) { best = d; bestIdx = i; }
            }
            if (bestIdx < 0) { SetHover(in f, 0, null); return; }
            Marker m = _markers[bestIdx];
            // While the same marker stays hovered, the cached string is passed back. This avoids
            // calling NeedCopy.Text every frame and lets SetHover's reference check skip the
            // write.
            SetHover(in f, m.Id, m.Id == _hoveredId && _hoverText != null
                ? _hoverText : NeedCopy.Text(m.Code, m.Item));
        }

        private void SetHover(in OverlayFrame f, int id, string text)
        {
            // The write is skipped when id and text are unchanged and the UI state still shows
            // this text. If something else has replaced HoverText, the text is written again.
            if (_hoveredId == id && ReferenceEquals(_hoverText, text)
                && (f.State == null || f.State.HoverText == text)) return;
            _hoveredId = id; _hoverText = text;
            if (f.State != null) f.State.HoverText = text;
        }

        private readonly List<Marker> _markers = new List<Marker>(256);
        private int _statesVersion = -1;
        /// <summary>
        /// Cached result of Rebuild for one structure. Glyph and Need are the world positions of
        /// the glyph and plate centres. Status is None when no glyph is drawn, and Code is None
        /// when no plate is.
        /// </summary>
        private struct Marker
        {
            public int Id;
            public Vector3 Glyph, Need;
            public MachineStatus Status;
            public NeedCode Code;
            public int Item;
            public NeedSeverity Severity;
        }

        public int Submit(Camera camera)
            => _glyphs.Submit(camera) + _plates.Submit(camera) + _symbols.Submit(camera);

        public void Shutdown()
        {
            // The shared hover text is cleared only when this overlay had set one for a marker.
            if (_state != null && _hoveredId != 0) _state.HoverText = null;
            _glyphs?.Release(); _plates?.Release(); _symbols?.Release();
            _markers.Clear(); _hoveredId = 0; _hoverText = null;
        }
    }
}
