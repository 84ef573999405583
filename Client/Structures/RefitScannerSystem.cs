/*
 * Draws a pulsing cyan scanner overlay around up to eight structures being refitted, once per
 * frame. Init builds two unit meshes, an open twelve-sided cylinder wall and a flat ring, and
 * registers four draw pools for them. Frame advances a shared clock that drives a rising and
 * falling band and an opacity pulse. It then walks the world entity list and queues four instances
 * per matching structure: an outer envelope, a fill whose height follows the entity's Amount, the
 * sweeping band and a ground pad. Init must run before Frame, since Frame writes into the pools
 * Init creates.
 */
using UnityEngine;

namespace Perimeter.Client.Structures {
  internal sealed class RefitScannerSystem : IFrameSystem {
    const float SweepPeriodS = 1.4f, PulsePeriodS = 1.05f;
    const int RefitColor = 0x4FD8E6;
    const float EnvelopeMargin = 1.06f, EnvelopeRise = 1.08f;
    const float MinRadius = 0.5f;
    const float BandHeight = 0.14f, EnvelopeOpacity = 0.11f, FillOpacity = 0.24f;
    const float BandOpacity = 0.8f, PadOpacity = 0.55f, PadThickness = 0.22f;
    const float PadLift = 0.02f;
    const int Sides = 12;
    const int Capacity = 8;
    private const float FillInset = 0.985f;
    private const float BandOutset = 1.035f;
    /// <summary>
    /// Pools created in Init; envelope, fill and band share the cylinder mesh, and the pad uses the
    /// ring.
    /// </summary>
    DrawPool _envelope, _fill, _band, _pad;
    Color _color;
    /// <summary>
    /// Seconds accumulated from every dt passed to Frame; both the sweep and the pulse are derived
    /// from it.
    /// </summary>
    float _clock;

    public int Order => 795;
    public string Stage => "overlays";

    public void Init() {
      Mesh shell = Shell();
      var cull = UnityEngine.Rendering.CullMode.Off;
      _envelope = PoolRegistry.Add(new DrawPool("RefitEnvelope", shell, 0, StructureAssets.OverlayMaterial("RefitEnvelope", 3003, true, cull), false, false, true));
      _pad      = PoolRegistry.Add(new DrawPool("RefitPad", Ring(), 0, StructureAssets.OverlayMaterial("RefitPad", 3003, true, cull), false, false, true));
      _fill     = PoolRegistry.Add(new DrawPool("RefitFill", shell, 0, StructureAssets.OverlayMaterial("RefitFill", 3004, true, cull), false, false, true));
      _band     = PoolRegistry.Add(new DrawPool("RefitBand", shell, 0, StructureAssets.OverlayMaterial("RefitBand", 3005, true, cull), false, false, true));
      _color = new Color(0.30980393f, 0.8313726f, 0.9019608f).linear;
    }
    public void Shutdown() { }

    public void Frame(float dt) {
      long started = StructureTimings.Start();
      try {
        _clock += dt;
        // Fraction of the current 1.4 s sweep, from 0 up to just under 1.
        float sweep = (_clock % SweepPeriodS) / SweepPeriodS;
        // Triangle wave that rises 0 to 1 and falls back each sweep. For example, sweep 0.25 and
        // sweep 0.75 both give 0.5.
        float tri = sweep < 0.5f ? sweep * 2f : 2f - sweep * 2f;
        // Oscillates between 0.44 and 1.0 over each 1.05 s period and only scales the envelope's
        // opacity.
        float pulse = 0.72f + 0.28f * Mathf.Sin(_clock / PulsePeriodS * Mathf.PI * 2f);
        var tint = new Vector4(1f, 0f, 1f, 0f);

        EntityRecord[] items = World.Entities.Items;
        int count = World.Entities.Count;
        int drawn = 0;
        // Stops after Capacity instances, so refitting structures later in the entity array get no
        // overlay once eight are drawn.
        for (int i = 0; i < count && drawn < Capacity; i++) {
          ref EntityRecord e = ref items[i];
          if (e.Kind != EntityKind.Structure || e.State != (int)StructureState.Refit) continue;
          ModelEntry model = ModelLibrary.ForType(e.Type);
          // Falls back to height 1 when the model is missing or reports a non-positive height.
          float modelHeight = model != null && model.height > 0f ? model.height : 1f;
          float radius = 0f;
          // Takes the wider of the footprint's x and z sizes. This is a full width, so it is
          // halved below.
          if (model != null) radius = Mathf.Max(model.bounds.size.x, model.bounds.size.z);
          // Example: bounds 4 wide give 4 / 2 * 1.06 = 2.12. Tiny or missing models are held to at
          // least 0.5.
          float reach = Mathf.Max(MinRadius, radius / 2f * EnvelopeMargin);
          float heal = Mathf.Clamp01(e.Amount / 100f);
          // Ground height is sampled at the integer cell under the entity, while the foot keeps
          // the exact X and Y. Y is passed as the second horizontal axis.
          float fy = World.HeightAt(Mathf.FloorToInt(e.X), Mathf.FloorToInt(e.Y));
          Vector3 foot = Coords.WorldToUnity(e.X, fy, e.Y);
          float envH = modelHeight * EnvelopeRise;

          _envelope.Add(Shell(foot, reach, envH), Tint(EnvelopeOpacity * pulse), tint);
          // Slightly inset so the fill sits inside the envelope. Example: Amount 50 on a model 3
          // high fills to 1.5.
          _fill.Add(Shell(foot, reach * FillInset, heal * modelHeight), Tint(FillOpacity), tint);
          // Keeps the band's top at or below the envelope top. If the envelope is shorter than
          // BandHeight, the band stays at the foot.
          float bandTop = tri * Mathf.Max(0f, envH - BandHeight);
          _band.Add(Shell(foot + Vector3.up * bandTop, reach * BandOutset, BandHeight), Tint(BandOpacity), tint);
          // The ring is scaled only in x and z, to the same reach as the envelope. The small lift
          // sets it just above the ground point.
          _pad.Add(Matrix4x4.TRS(foot + Vector3.up * PadLift, Quaternion.identity, new Vector3(reach, 1f, reach)),
                   Tint(PadOpacity), tint);
          drawn++;
        }
      } finally { StructureTimings.Stop(StructureTimings.Overlays, started); }
    }

    private Vector4 Tint(float opacity) => new Vector4(_color.r, _color.g, _color.b, opacity);

    /// <summary>
    /// Maps the unit cylinder onto a wall of the given radius, rising the given height from foot.
    /// </summary>
    private static Matrix4x4 Shell(Vector3 foot, float radius, float height) =>
      Matrix4x4.TRS(foot, Quaternion.identity, new Vector3(radius, height, radius));

    /// <summary>
    /// Builds an open cylinder wall of radius 1 from y 0 to 1, with no caps. Vertex i is on the
    /// bottom ring and i + Sides is directly above it. Each side is two triangles, and n wraps the
    /// last side back to vertex 0. Culling is off in Init, so both faces draw whatever the winding.
    /// UploadMeshData(true) releases the CPU-side copy after upload.
    /// </summary>
    private static Mesh Shell() {
      var v = new Vector3[Sides * 2];
      var t = new int[Sides * 6];
      for (int i = 0; i < Sides; i++) {
        float a = i * Mathf.PI * 2f / Sides;
        v[i] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
        v[i + Sides] = new Vector3(Mathf.Sin(a), 1f, Mathf.Cos(a));
        int n = (i + 1) % Sides;
        t[i * 6] = i; t[i * 6 + 1] = i + Sides; t[i * 6 + 2] = n;
        t[i * 6 + 3] = n; t[i * 6 + 4] = i + Sides; t[i * 6 + 5] = n + Sides;
      }
      var m = new Mesh { name = "RefitShell", vertices = v, triangles = t };
      m.RecalculateBounds(); m.UploadMeshData(true); return m;
    }

    /// <summary>
    /// Builds a flat annulus at y 0 with 24 segments, inner radius 0.78 and outer radius 1. The
    /// triangles are indexed the same way as the cylinder, with inner and outer rings in place of
    /// bottom and top.
    /// </summary>
    private static Mesh Ring() {
      const int sides = 24;
      var v = new Vector3[sides * 2];
      var t = new int[sides * 6];
      for (int i = 0; i < sides; i++) {
        float a = i * Mathf.PI * 2f / sides;
        var out_ = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        v[i] = out_ * 0.78f; v[i + sides] = out_;
        int n = (i + 1) % sides;
        t[i * 6] = i; t[i * 6 + 1] = i + sides; t[i * 6 + 2] = n;
        t[i * 6 + 3] = n; t[i * 6 + 4] = i + sides; t[i * 6 + 5] = n + sides;
      }
      var m = new Mesh { name = "RefitPad", vertices = v, triangles = t };
      m.RecalculateBounds(); m.UploadMeshData(true); return m;
    }
  }
}
