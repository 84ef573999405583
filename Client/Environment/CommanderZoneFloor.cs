using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The commander zones' floors: baked tile plates with dark joints, a trim
    /// in the occupier's colour around each pad, dug trench strips and vent
    /// markers, all draped over the terrain. No texture file: the plates are
    /// baked in code, and the base is owner-independent so a colour change
    /// only repaints.
    /// </summary>
    public sealed class CommanderZoneFloor : IFrameSystem, IFrameSystemLoad
    {
        public int Order { get { return 119; } }
        public string Stage { get { return "uploads"; } }
        /// <summary>
        /// A session without a map reports loaded at once, so it never holds up loading.
        /// </summary>
        public bool Loaded { get { return _built || !_hasMap; } }
        public void Init()
        {
            _built = false;
            _featuresBuilt = false;
            _lastPacked = null;
            _hasMap = World.Map != null;
            if (!_hasMap) return;
            _root = new GameObject("CommanderZoneFloor");
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        public void Frame(float dt)
        {
            if (!_hasMap) return;
            if (!_built)
            {
                TerrainSystem terrain = TerrainSystem.Active;
                if (terrain == null || !terrain.Loaded || EnvironmentState.Field == null)
                    return;
                // This is set before Build, so a Build that throws is not entered again every
                // frame.
                _built = true;
                Build();
            }
            if (_heightsVersion != EnvironmentState.HeightsVersion)
            {
                _heightsVersion = EnvironmentState.HeightsVersion;
                foreach (Drawn d in _drawn)
                {
                    Drape(d);
                    DrapeTrenches(d);
                }
                DrapeMarkers();
            }

            _poll -= dt;
            // _poll starts at zero, so the first poll runs straight after Build. With no zones,
            // nothing is polled.
            if (_poll > 0f || _drawn.Count == 0) return;
            _poll = PollSeconds;

            CommanderZones.TrimColors(_trim);
            // Features first: Paint reads each zone's precomputed bake, so a
            // feature bake landing this poll draws on the same one.
            bool dirty = UpdateFeatures();
            foreach (Drawn d in _drawn)
            {
                // _trim has four entries, so Axis is taken modulo 4.
                Color trim = _trim[d.Zone.Axis & 3];
                // A zone whose plates are still unbaked picks feature changes
                // up here too, so dug trenches do not wait on a colour change.
                if (trim != d.TrimColor || dirty && d.Features != null && !d.FeaturesBaked) Paint(d, trim);
            }
        }

        // The live loop: once the scatter is on hand, build each zone's
        // features from the vent sites, then per poll derive each branch's dug
        // fraction from the substrate discovery rows, open the hatches whose
        // branch is dug or that carry a substation, and rebake the zones that
        // changed. Returns true when a zone rebaked so Frame repaints it.
        private bool UpdateFeatures()
        {
            if (!_featuresBuilt)
            {
                // The same procedural truth the server seeded: the scatter's
                // ground cell lists place the vent sites.
                PropScatter.Result scattered = PropScatter.TryGet(World.Map.Seed, World.Map.Players);
                if (scattered == null) return false;
                // This is set before the Ground check. A scatter without ground data is not polled
                // again, while a null scatter is retried on the next poll.
                _featuresBuilt = true;
                if (scattered.Ground == null) return false;
                foreach (Drawn d in _drawn)
                {
                    CommanderZoneFeatures.Set set = CommanderZoneFeatures.Build(d.Zone, scattered.Ground.Sites);
                    // A zone without features keeps Features null, and the live loop skips it.
                    if (set.Empty) continue;
                    d.Features = set;
                    d.FeatureAlbedo = new Color32[d.Pixels.Length];
                    d.Emission = new Color32[d.Pixels.Length];
                    d.TrimCut = new bool[d.Pixels.Length];
                    // It is the same size as the base texture, so the emission lines up texel for
                    // texel.
                    d.EmissionTexture = new Texture2D(d.Texture.width, d.Texture.height, TextureFormat.RGBA32, true, false)
                    {
                        name = "PerimeterCommanderZoneGlow " + d.Zone.Axis,
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 8,
                    };
                    _owned.Add(d.EmissionTexture);
                    d.Material.SetTexture("_Emission", d.EmissionTexture);
                    d.Material.SetFloat("_HasEmission", 1f);
                    d.Dug = new float[set.Branches.Count];
                    d.Open = new bool[set.Hatches.Count];
                    if (set.Mouths.Count > 0) BuildTrenches(d);
                    // Unknown depths: the first settle writes every depth.
                    for (int i = 0; i < d.Dug.Length; i++) d.Dug[i] = -1f;
                }
            }
            string packed = GameSession.Current?.State?.substrateDiscovery;
            // Strings compare by value, so an identical payload skips the decode.
            if (packed != _lastPacked)
            {
                _lastPacked = packed;
                // A null payload is read as empty. A failed read clears the view, so no stale rows
                // remain.
                if (!_discovery.Read(packed ?? "")) _discovery.Clear();
            }
            bool changed = false;
            bool substations = false;
            foreach (Drawn d in _drawn)
            {
                if (d.Features == null) continue;
                bool rebake = !d.FeaturesBaked;
                for (int i = 0; i < d.Dug.Length; i++)
                {
                    CommanderZoneFeatures.BranchRef b = d.Features.Branches[i];
                    SubstrateSiteDiscovery site = _discovery.Find(b.Site);
                    float dug = CommanderZoneFeatures.Dug(
                        site != null && b.Branch < site.Branches.Count ? (float)site.Branches[b.Branch] : 0f, b.Length);
                    if (dug != d.Dug[i]) { d.Dug[i] = dug; rebake = true; }
                }
                // The substations are read once per poll, and only when some
                // zone has hatches.
                if (d.Open.Length > 0 && !substations) { ReadSubstations(); substations = true; }
                for (int i = 0; i < d.Open.Length; i++)
                {
                    CommanderZoneFeatures.Hatch hatch = d.Features.Hatches[i];
                    // Each hatch's branch must be among the zone's Branches for this index to be
                    // valid.
                    int j = d.Features.Branches.IndexOf(hatch.Branch);
                    // A hatch opens once its branch is dug to full length, within 0.001, or when a
                    // substation stands on its cell.
                    bool open = d.Dug[j] >= hatch.Branch.Length - 0.001f
                        || _substations.Contains(((long)hatch.X << TexelsPerTile) | (uint)hatch.Y);
                    if (open != d.Open[i]) { d.Open[i] = open; rebake = true; }
                }
                if (!rebake) continue;
                CommanderZoneFeatures.Bake(d.Zone, d.Features, d.Dug, d.Open, d.Plates, d.FeatureAlbedo, d.Emission, TexelsPerTile, d.TrimCut);
                // Trenches is null when the zone has no mouths.
                for (int i = 0; d.Trenches != null && i < d.Trenches.Length; i++)
                    d.Trenches[i].SetActive(CommanderZoneFeatures.MouthLit(d.Features, d.Features.Mouths[i], d.Dug));
                d.EmissionTexture.SetPixels32(d.Emission);
                // Mipmaps are rebuilt and the texture stays readable, because every rebake writes
                // it again.
                d.EmissionTexture.Apply(true, false);
                // Clearing this makes Frame's loop repaint the zone with the fresh albedo, and
                // changed reports it.
                d.FeaturesBaked = false; // Paint composites the fresh albedo
                changed = true;
            }
            return changed;
        }

        // Each mouth's own ground-draped trench strip, one queue past the
        // floor so it overlays it; hidden until its worm has broken ground.
        private void BuildTrenches(Drawn d)
        {
            if (_trenchMaterial == null)
            {
                const int N = CommanderZoneFeatures.TrenchSize;
                Texture2D Make(string name, Color32[] px)
                {
                    Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, true, false)
                    {
                        name = name,
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4,
                    };
                    t.SetPixels32(px);
                    // These textures are made non-readable because they are never written again.
                    t.Apply(true, true);
                    _owned.Add(t);
                    return t;
                }
                // BakeTrench fills an N * N array to match the 64-square texture.
                Color32[] basePx = new Color32[N * N];
                CommanderZoneFeatures.BakeTrench(basePx);
                _trenchMaterial = new Material(EnvironmentState.LoadShader("GroundPatch"))
                {
                    name = "PerimeterCommanderZoneTrench",
                    renderQueue = TrenchQueue, // one past the floor: overlays it
                };
                _owned.Add(_trenchMaterial);
                _trenchMaterial.SetTexture("_Map", Make("PerimeterCommanderZoneTrench", basePx));
                _trenchMaterial.SetFloat("_Opacity", 1f);
                _trenchMaterial.SetFloat("_Roughness", 1f);
                _trenchMaterial.SetFloat("_Metalness", 0f);
                _trenchMaterial.SetFloat("_FogResourceStrength", 0.5f);
                _trenchMaterial.SetFloat("_OffsetFactor", -2f);
                _trenchMaterial.SetFloat("_OffsetUnits", -2f);
            }
            int mc = d.Features.Mouths.Count;
            d.Trenches = new GameObject[mc];
            d.TrenchMeshes = new Mesh[mc];
            d.TrenchPositions = new Vector3[mc][];
            const int S = TrenchSegments + 1;
            Vector2[] uvs = new Vector2[S * S];
            int[] tris = new int[TrenchSegments * TrenchSegments * 6];
            for (int gz = 0; gz < S; gz++)
                for (int gx = 0; gx < S; gx++)
                    uvs[gz * S + gx] = new Vector2(gx / (float)TrenchSegments, gz / (float)TrenchSegments);
            int ti = 0;
            for (int cz = 0; cz < TrenchSegments; cz++)
                for (int cx = 0; cx < TrenchSegments; cx++)
                {
                    int v0 = cz * S + cx, v1 = v0 + 1, v2 = v0 + S, v3 = v2 + 1;
                    tris[ti++] = v0; tris[ti++] = v2; tris[ti++] = v1;
                    tris[ti++] = v1; tris[ti++] = v2; tris[ti++] = v3;
                }
            for (int i = 0; i < mc; i++)
            {
                Mesh mesh = new Mesh { name = "PerimeterCommanderZoneTrench " + d.Zone.Axis + "." + i };
                _owned.Add(mesh);
                d.TrenchMeshes[i] = mesh;
                d.TrenchPositions[i] = new Vector3[S * S];
                // Vertices go in first, as in BuildMesh, so SetIndices finds its indices in range.
                DrapeTrench(d, i);
                mesh.SetUVs(0, uvs);
                mesh.SetIndices(tris, MeshTopology.Triangles, 0, false);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                GameObject go = new GameObject("Commander zone trench " + d.Zone.Axis + "." + i);
                go.transform.SetParent(_root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = _trenchMaterial;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = true;
                rend.lightProbeUsage = LightProbeUsage.Off;
                rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // The strip is shown once MouthLit reports its mouth.
                go.SetActive(false); // shown when its worm has broken ground
                d.Trenches[i] = go;
            }
        }

        // One square marker per geothermal vent, drawn above the floors in
        // queue order.
        private void BuildMarkers()
        {
            _markers.Clear();
            IReadOnlyList<(int, int)> vents = CommanderZones.GeothermalVents;
            // With no vents, no marker material is made and _markerMaterial stays null.
            if (vents.Count == 0) return;
            const int N = MarkerSegments + 1;
            Texture2D Make(string name, Color32[] px)
            {
                // MarkerSize matches Tex below, and the baked arrays are sized Tex * Tex.
                Texture2D t = new Texture2D(CommanderZoneFeatures.MarkerSize, CommanderZoneFeatures.MarkerSize, TextureFormat.RGBA32, true, false)
                {
                    name = name,
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 8,
                };
                t.SetPixels32(px);
                t.Apply(true, true);
                _owned.Add(t);
                return t;
            }
            const int Tex = CommanderZoneFeatures.MarkerSize;
            Color32[] basePx = new Color32[Tex * Tex];
            Color32[] glowPx = new Color32[Tex * Tex];
            CommanderZoneFeatures.BakeMarker(basePx, glowPx);
            _markerMaterial = new Material(EnvironmentState.LoadShader("GroundPatch"))
            {
                name = "PerimeterGeothermalVentMarker",
                renderQueue = 2992,
            };
            _owned.Add(_markerMaterial);
            _markerMaterial.SetTexture("_Map", Make("PerimeterGeothermalVentMarker", basePx));
            _markerMaterial.SetTexture("_Emission", Make("PerimeterGeothermalVentMarkerGlow", glowPx));
            _markerMaterial.SetFloat("_HasEmission", 1f);
            _markerMaterial.SetFloat("_Opacity", 1f);
            _markerMaterial.SetFloat("_Roughness", 0.7f);
            _markerMaterial.SetFloat("_Metalness", 0f);
            _markerMaterial.SetFloat("_FogResourceStrength", 0.25f);
            _markerMaterial.SetFloat("_OffsetFactor", -2f);
            _markerMaterial.SetFloat("_OffsetUnits", -2f);
            Vector2[] uvs = new Vector2[N * N];
            int[] tris = new int[MarkerSegments * MarkerSegments * 6];
            for (int gz = 0; gz < N; gz++)
                for (int gx = 0; gx < N; gx++)
                    uvs[gz * N + gx] = new Vector2(gx / (float)MarkerSegments, gz / (float)MarkerSegments);
            int ti = 0;
            for (int cz = 0; cz < MarkerSegments; cz++)
                for (int cx = 0; cx < MarkerSegments; cx++)
                {
                    int v0 = cz * N + cx, v1 = v0 + 1, v2 = v0 + N, v3 = v2 + 1;
                    tris[ti++] = v0; tris[ti++] = v1; tris[ti++] = v2;
                    tris[ti++] = v3; tris[ti++] = v2; tris[ti++] = v1;
                }
            foreach ((int x, int y) in vents)
            {
                Mesh mesh = new Mesh { name = "PerimeterGeothermalVentMarker " + x + "," + y };
                _owned.Add(mesh);
                Vector3[] pts = new Vector3[N * N];
                // The marker is centred at x + 1, y + 1 and spans three tiles (Half is 1.5). A
                // vent at (10, 20) covers x 9.5 to 12.5 and y 19.5 to 22.5.
                _markers.Add((mesh, pts, x + 1f, y + 1f));
                DrapeMarker(_markers.Count - 1);
                mesh.SetUVs(0, uvs);
                mesh.SetIndices(tris, MeshTopology.Triangles, 0, false);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                GameObject go = new GameObject("Geothermal vent marker " + x + "," + y);
                go.transform.SetParent(_root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = _markerMaterial;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = true;
                rend.lightProbeUsage = LightProbeUsage.Off;
                rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        private void DrapeMarkers()
        {
            for (int k = 0; k < _markers.Count; k++)
            {
                DrapeMarker(k);
                _markers[k].Mesh.RecalculateNormals();
                _markers[k].Mesh.RecalculateBounds();
            }
        }

        private void DrapeMarker(int n)
        {
            TerrainField field = EnvironmentState.Field;
            if (field == null) return;
            var (mesh, pts, cx, cy) = _markers[n];
            const int S = MarkerSegments + 1;
            const float Half = CommanderZoneFeatures.MarkerHalf;
            for (int gy = 0; gy < S; gy++)
                for (int gx = 0; gx < S; gx++)
                {
                    float fx = cx - Half + 2f * Half * gx / MarkerSegments;
                    float fy = cy - Half + 2f * Half * gy / MarkerSegments;
                    // Over a floor cell the sheet rides higher so it clears the pad.
                    float lift = CommanderZones.IsFloor(Mathf.FloorToInt(fx), Mathf.FloorToInt(fy)) ? MarkerPadLift : MarkerLift;
                    // X is negated as in every mesh here, so floors, trenches and markers line up.
                    pts[gy * S + gx] = new Vector3(-fx, field.SurfaceHeight(fx, fy) + lift, fy);
                }
            mesh.SetVertices(pts);
        }

        private void DrapeTrenches(Drawn d)
        {
            if (d.TrenchMeshes == null) return;
            for (int i = 0; i < d.TrenchMeshes.Length; i++)
            {
                DrapeTrench(d, i);
                d.TrenchMeshes[i].RecalculateNormals();
                d.TrenchMeshes[i].RecalculateBounds();
            }
        }

        // A strip running out from the mouth along its outward direction,
        // draped over the surface and lifted just clear of it.
        private void DrapeTrench(Drawn d, int i)
        {
            TerrainField field = EnvironmentState.Field;
            if (field == null) return;
            CommanderZoneFeatures.Mouth mouth = d.Features.Mouths[i];
            Vector3[] pts = d.TrenchPositions[i];
            const int S = TrenchSegments + 1;
            // (sideX, sideZ) is the outward direction turned a quarter turn, which gives the strip's
            // sideways axis.
            float sideX = -mouth.OutY, sideZ = mouth.OutX;
            for (int gz = 0; gz < S; gz++)
                for (int gx = 0; gx < S; gx++)
                {
                    // s runs from -0.475 to 0.475 tiles across the mouth and r from 0 to 1.15
                    // tiles outward, giving a 0.95 by 1.15 tile strip.
                    float s = (gx / (float)TrenchSegments - 0.5f) * CommanderZoneFeatures.TrenchWidth;
                    float r = gz / (float)TrenchSegments * CommanderZoneFeatures.TrenchLength;
                    float wx = mouth.X + sideX * s + mouth.OutX * r;
                    float wz = mouth.Y + sideZ * s + mouth.OutY * r;
                    pts[gz * S + gx] = new Vector3(-wx, field.SurfaceHeight(wx, wz) + TrenchLift, wz);
                }
            d.TrenchMeshes[i].SetVertices(pts);
        }

        // The live substations: building entities of the one station type.
        private void ReadSubstations()
        {
            _substations.Clear();
            EntityTable entities = World.Entities;
            const int StationKind = (int)StructureType.SubstrateSubstation;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord r = ref entities[i];
                if (r.Kind != EntityKind.Structure || r.Type != StationKind) continue;
                // This uses the same packing as the hatch lookup in UpdateFeatures: X and Y are
                // truncated to int, X is shifted by TexelsPerTile, and Y goes in as the unsigned
                // low word.
                _substations.Add(((long)(int)r.X << TexelsPerTile) | (uint)(int)r.Y);
            }
        }

        public void Shutdown()
        {
            // Objects Unity has already destroyed are skipped.
            foreach (UnityEngine.Object o in _owned)
                if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            _drawn.Clear();
            _markers.Clear();
            _trenchMaterial = null;
            _markerMaterial = null;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _built = false;
        }

        private void Build()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            Shader shader = EnvironmentState.LoadShader("GroundPatch");
            // The version is taken before draping, so the next Frame does not drape again.
            _heightsVersion = EnvironmentState.HeightsVersion;
            foreach (CommanderZone z in CommanderZones.All)
            {
                Drawn d = new Drawn
                {
                    Zone = z,
                    TrimColor = new Color(-1f, 0f, 0f, 0f), // forces the first paint
                };
                BuildMesh(d);

                // A zone 6 tiles by 4 bakes to 192 by 128 texels.
                int w = z.W * TexelsPerTile, h = z.H * TexelsPerTile;
                d.Plates = BakePlates(z, TexelsPerTile);
                d.Trim = BakeTrim(z, TexelsPerTile);
                d.Pixels = new Color32[w * h];
                d.Texture = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = "PerimeterCommanderZone " + z.Axis,
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 8,
                };
                _owned.Add(d.Texture);
                // Features are still null here, so this pass folds only plates and trim. It also
                // leaves TrimColor at the neutral trim, so the first poll repaints only zones
                // whose occupier colour differs from it.
                Paint(d, CommanderZones.NeutralTrim);

                // Drawn over the ground in queue order 2990, with a slight
                // depth offset toward the camera.
                Material m = new Material(shader)
                {
                    name = "PerimeterCommanderZone " + z.Axis,
                    renderQueue = 2990,
                };
                d.Material = m;
                _owned.Add(m);
                m.SetTexture("_Map", d.Texture);
                m.SetFloat("_Opacity", 1f);
                m.SetFloat("_Roughness", 0.85f);
                m.SetFloat("_Metalness", 0f);
                m.SetFloat("_FogResourceStrength", 0.5f);
                // The floor pulls its depth by -1. Trenches and markers use -2 and the later
                // queues 2991 and 2992, so they win over the floor where they overlap.
                m.SetFloat("_OffsetFactor", -1f);
                m.SetFloat("_OffsetUnits", -1f);

                GameObject go = new GameObject("Commander zone " + z.Axis);
                go.transform.SetParent(_root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = d.Mesh;
                MeshRenderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = m;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = true;
                rend.lightProbeUsage = LightProbeUsage.Off;
                rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _drawn.Add(d);
            }
            BuildMarkers();
            UnityEngine.Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Environment: commander zone floors {0}, vent markers {1}, bake {2:F1} ms",
                _drawn.Count, _markers.Count, stopwatch.Elapsed.TotalMilliseconds));
        }

        // One grid vertex per tile corner so every plate edge lands on a grid
        // line; the diagonal alternates with position parity so adjacent
        // quads' hypotenuses never meet end to end.
        private void BuildMesh(Drawn d)
        {
            CommanderZone z = d.Zone;
            int ncx = z.W + 1, ncy = z.H + 1;
            d.Positions = new Vector3[ncx * ncy];
            Vector2[] uvs = new Vector2[ncx * ncy];
            for (int j = 0; j < ncy; j++)
                for (int i = 0; i < ncx; i++)
                    uvs[j * ncx + i] = new Vector2(i / (float)z.W, j / (float)z.H);
            List<int> tris = new List<int>(z.W * z.H * 6);
            for (int j = 0; j < z.H; j++)
                for (int i = 0; i < z.W; i++)
                {
                    int v = j * ncx + i;
                    int v1 = v + 1, v2 = v + ncx, v3 = v2 + 1;
                    // Parity uses world cell coordinates, so the diagonal pattern carries on
                    // across neighbouring zones.
                    if (((z.X + i + z.Y + j) & 1) == 0) // \ diagonal
                    {
                        tris.Add(v); tris.Add(v1); tris.Add(v2);
                        tris.Add(v3); tris.Add(v2); tris.Add(v1);
                    }
                    else // / diagonal
                    {
                        tris.Add(v); tris.Add(v3); tris.Add(v2);
                        tris.Add(v); tris.Add(v1); tris.Add(v3);
                    }
                }
            d.Mesh = new Mesh { name = "PerimeterCommanderZone " + z.Axis };
            _owned.Add(d.Mesh);
            // Vertices go in before SetIndices, which Unity checks against the vertex count.
            Drape(d);
            d.Mesh.SetUVs(0, uvs);
            d.Mesh.SetIndices(tris, MeshTopology.Triangles, 0, false, 0);
            d.Mesh.RecalculateNormals();
            d.Mesh.RecalculateBounds();
        }

        // Each grid vertex sits on the surface height under it, lifted
        // slightly clear of the ground.
        private void Drape(Drawn d)
        {
            TerrainField field = EnvironmentState.Field;
            if (field == null || d.Positions == null) return;
            CommanderZone z = d.Zone;
            int ncx = z.W + 1, ncy = z.H + 1;
            for (int j = 0; j < ncy; j++)
                for (int i = 0; i < ncx; i++)
                {
                    float wx = z.X + i, wz = z.Y + j;
                    d.Positions[j * ncx + i] = new Vector3(-wx, field.SurfaceHeight(wx, wz) + Lift, wz);
                }
            d.Mesh.SetVertices(d.Positions);
            // BuildMesh drapes before it sets indices, while the index count is still zero. In
            // that case BuildMesh does the normals and bounds itself.
            if (d.Mesh.GetIndexCount(0) > 0)
            {
                d.Mesh.RecalculateNormals();
                d.Mesh.RecalculateBounds();
            }
        }

        // The fold: the precomputed trim layer and plate bake composited with
        // the live feature layer, where a feature texel replaces the plate and
        // a cut texel drops the trim.
        private void Paint(Drawn d, Color trim)
        {
            d.TrimColor = trim;
            d.FeaturesBaked = true; // every layer is in this pass
            Color32 trim32 = trim;
            // The trim is always opaque, whatever the occupier colour's alpha.
            trim32.a = 255;
            Color32[] features = d.FeatureAlbedo;
            for (int i = 0; i < d.Pixels.Length; i++)
            {
                // A cut texel drops the trim completely.
                byte t = d.TrimCut != null && d.TrimCut[i] ? (byte)0 : d.Trim[i];
                // A feature texel with nonzero alpha replaces the plate.
                Color32 plate = features != null && features[i].a != 0 ? features[i] : d.Plates[i];
                if (t == 0)
                {
                    d.Pixels[i] = plate;
                    continue;
                }
                // This blends by mask weight. BakeTrim writes only 0 or 255, so a texel from it is
                // either pure plate or pure trim. Taking the larger alpha lets the trim show
                // opaque over gap texels, whose plate alpha is 0.
                int it = 255 - t;
                d.Pixels[i] = new Color32(
                    (byte)((trim32.r * t + plate.r * it) / 255),
                    (byte)((trim32.g * t + plate.g * it) / 255),
                    (byte)((trim32.b * t + plate.b * it) / 255),
                    (byte)Math.Max(plate.a, t));
            }
            d.Texture.SetPixels32(d.Pixels);
            d.Texture.Apply(true, false);
        }

        // --- the back plate: the packed bakes' hash and value noise, so a
        // --- finish reads with the other ground textures
        private static uint Hash(int x, int y)
        {
            // This relies on int multiplication wrapping, C#'s default unchecked behaviour.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }
        /// <summary>
        /// Dividing by 2^32 gives a value in [0, 1).
        /// </summary>
        private static float Hash01(int x, int y) { return Hash(x, y) / 4294967296f; }

        private static float ValueNoise(float x, float y)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            // Smoothstep weights keep the noise free of creases along lattice lines.
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy);
            float a = Hash01(xi, yi), b = Hash01(xi + 1, yi);
            float c = Hash01(xi, yi + 1), d = Hash01(xi + 1, yi + 1);
            // This is the bilinear blend of the four corner hashes, written out in full.
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        private static float Fbm(float x, float y, int octaves)
        {
            // The amplitudes halve each octave, so the sum stays below 1 - 0.5^octaves: under
            // 0.9375 for four octaves and under 0.75 for two.
            float sum = 0f, amp = 0.5f, freq = 1f;
            for (int o = 0; o < octaves; o++)
            {
                sum += amp * ValueNoise(x * freq, y * freq);
                amp *= 0.5f;
                freq *= 2.03f;
            }
            return sum;
        }

        /// <summary>True on cells a floor stands on.</summary>
        public static bool PlateOn(CommanderZone z, int x, int y) { return z.IsFloor(x, y); }

        /// <summary>
        /// The fold's base: concrete tiles with dark joints along every tile
        /// edge, a lit and a shaded bevel strip inside them, a darker brace
        /// every fourth tile, four studs per tile, scuffing near the pad's
        /// edges and patchy wear. Deterministic, so a reload bakes it
        /// identically.
        /// </summary>
        public static Color32[] BakePlates(CommanderZone z, int t)
        {
            int w = z.W * t, h = z.H * t;
            Color32[] px = new Color32[w * h];
            // Scuff and wear are sampled on a coarse grid of PadSegments-texel cells, and the +1
            // covers a partial last cell. At 32 texels per tile, a 6-tile side gives 192 / 4 + 1 =
            // 49 cells.
            int cw = w / PadSegments + 1, ch = h / PadSegments + 1;
            float[] scuff = new float[cw * ch], wear = new float[cw * ch];
            for (int j = 0; j < ch; j++)
                for (int k = 0; k < cw; k++)
                {
                    float fx = z.X + (k * PadSegments + 0.5f) / t, fy = z.Y + (j * PadSegments + 0.5f) / t;
                    float edge = EdgeDistance(z, fx, fy);
                    // the main floor's near-edge recipe, on the authored pad
                    scuff[j * cw + k] = Mathf.Clamp01((ScuffRadius - edge) / ScuffRadius
                        + (Fbm(fx * 0.9f, fy * 0.9f, 4) - 0.55f) * 1.6f) * 0.75f;
                    // Wear appears only where the noise tops 0.62, scaled by WearBias.
                    wear[j * cw + k] = Mathf.Max(0f, Fbm(fx * 0.35f + 50f, fy * 0.35f, 3) - 0.62f) * WearBias;
                }
            // At 32 texels per tile, the joint is 0.0375 of a tile, the bevel 0.075 and the brace
            // 0.05.
            float edgeW = EdgeWidth / t, insetW = InsetWidth / t, fillW = FillWidth / t;
            for (int iz = 0; iz < h; iz++)
                for (int ix = 0; ix < w; ix++)
                {
                    int tx = z.X + ix / t, tz = z.Y + iz / t;
                    int o = iz * w + ix;
                    if (!PlateOn(z, tx, tz))
                    {
                        // Alpha 0 also lets Paint's larger-alpha rule show the trim opaque on a
                        // gap texel.
                        px[o] = new Color32(0, 0, 0, 0); // gap texels wear the ground's own pass
                        continue;
                    }
                    float u = (ix % t + 0.5f) / t, v = (iz % t + 0.5f) / t;
                    float gx = z.X + (ix + 0.5f) / t, gy = z.Y + (iz + 0.5f) / t;
                    // per-tile tone jitter and fine grain
                    float jit = (Hash01(tx, tz) - 0.5f) * 18f;
                    float grain = (Fbm(gx * 4f, gy * 4f, 2) - 0.5f) * 20f;
                    float pr = 146f + jit + grain;
                    float pg = 146f + jit + grain;
                    float pb = 140f + jit + grain; // the slight blue cast
                    // joint and bevel by distance to the tile edge
                    float edgeProx = Mathf.Min(Mathf.Min(u, v), Mathf.Min(1f - u, 1f - v));
                    if (edgeProx < edgeW) { pr = 40f; pg = 42f; pb = 46f; }
                    else if (edgeProx < insetW)
                    {
                        // The strips on the low-u and low-v sides are lit, and the other two are
                        // shaded.
                        float s = u < insetW || v < insetW ? 18f : -18f; // the sun-side strip
                        pr += s; pg += s; pb += s;
                    }
                    // && binds tighter than ||. A brace runs along columns where tx is a multiple
                    // of four, or along rows where tz is.
                    if ((tx & 3) == 0 && u < fillW || (tz & 3) == 0 && v < fillW)
                    {
                        pr = 34f; pg = 36f; pb = 40f; // the cross brace every fourth tile
                    }
                    // There are four studs near the tile corners, at 0.12 and 0.88. Within 0.022
                    // of a centre the tile is lifted, and out to 0.045 a dark ring is drawn.
                    for (int q = 0; q < 4; q++)
                    {
                        float cu = (q & 1) == 0 ? SpotLow : SpotHigh;
                        float cv = (q & 2) == 0 ? SpotLow : SpotHigh;
                        float d = Mathf.Sqrt((u - cu) * (u - cu) + (v - cv) * (v - cv));
                        if (d < SpotRadius)
                        {
                            float s = d < SpotInner ? SpotLift : -SpotRing;
                            pr += s; pg += s; pb += s;
                        }
                    }
                    int ci = (iz / PadSegments) * cw + ix / PadSegments;
                    float sc = scuff[ci], worn = wear[ci];
                    pr = pr * (1f - sc) + 104f * sc;
                    pg = pg * (1f - sc) + 100f * sc;
                    pb = pb * (1f - sc) + 70f * sc;
                    pr *= 1f - worn * WearLift;
                    pg *= 1f - worn * WearLift;
                    // Blue darkens less than red and green: 0.45 against 0.5 per unit of wear.
                    pb *= 1f - worn * 0.45f;
                    px[o] = new Color32(ToByte(pr), ToByte(pg), ToByte(pb), 0xFF);
                }
            return px;
        }

        private static byte ToByte(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        /// <summary>
        /// Tiles to the nearest boundary that is not a floor – the zone's
        /// outer rim or a non-floor cell within two tiles – capped at
        /// EdgeFade.
        /// </summary>
        private static float EdgeDistance(CommanderZone z, float fx, float fy)
        {
            float d = Mathf.Min(Mathf.Min(fx - z.X, fy - z.Y),
                Mathf.Min(z.X + z.W - fx, z.Y + z.H - fy));
            int cxT = Mathf.FloorToInt(fx), cyT = Mathf.FloorToInt(fy);
            // Only cells within two tiles are scanned, so non-floor cells further off do not
            // count. The result is capped at EdgeFade, 3.
            for (int yy = cyT - 2; yy <= cyT + 2; yy++)
                for (int xx = cxT - 2; xx <= cxT + 2; xx++)
                {
                    if (xx < z.X || yy < z.Y || xx >= z.X + z.W || yy >= z.Y + z.H || z.IsFloor(xx, yy))
                        continue;
                    // This is the distance from the point to the cell's square, zero when the
                    // point is inside it.
                    float ex = Mathf.Max(Mathf.Max(xx - fx, 0f), fx - (xx + 1));
                    float ey = Mathf.Max(Mathf.Max(yy - fy, 0f), fy - (yy + 1));
                    d = Mathf.Min(d, Mathf.Sqrt(ex * ex + ey * ey));
                }
            return Mathf.Min(d, EdgeFade);
        }

        /// <summary>
        /// 255 on the trim: an L-shaped bracket at each corner of the zone,
        /// and on floor tiles that border a non-floor cell a dashed line
        /// TrimInset of a tile in from that side. Bracket and line make one
        /// mask.
        /// </summary>
        public static byte[] BakeTrim(CommanderZone z, int t)
        {
            int w = z.W * t, h = z.H * t;
            byte[] trim = new byte[w * h];
            float half = TrimWidth * 0.5f;
            for (int iz = 0; iz < h; iz++)
                for (int ix = 0; ix < w; ix++)
                {
                    float u = (ix + 0.5f) / t, v = (iz + 0.5f) / t;
                    bool on = false;
                    float du = Mathf.Min(u, z.W - u), dv = Mathf.Min(v, z.H - v);
                    // Each bracket arm runs 2.2 tiles along one edge, 0.36 in from it, at each
                    // corner.
                    if ((du < BracketLength && dv < BracketWidth) || (dv < BracketLength && du < BracketWidth))
                        on = true;
                    int tx = z.X + ix / t, ty = z.Y + iz / t;
                    if (!on && z.IsFloor(tx, ty))
                    {
                        float pu = (ix % t + 0.5f) / t, pv = (iz % t + 0.5f) / t;
                        // Dashes fill the first 70% of each tile and leave a 30% gap.
                        bool dashU = pu < DashOn;
                        bool dashV = pv < DashOn;
                        // The line's centre is 0.32 of a tile in and its width 0.16, so it covers
                        // 0.24 to 0.40. Once one side matches, the later sides are not tested.
                        if (!z.IsFloor(tx, ty - 1) && Mathf.Abs(pv - TrimInset) < half && dashU) on = true;
                        else if (!z.IsFloor(tx, ty + 1) && Mathf.Abs(1f - pv - TrimInset) < half && dashU) on = true;
                        else if (!z.IsFloor(tx - 1, ty) && Mathf.Abs(pu - TrimInset) < half && dashV) on = true;
                        else if (!z.IsFloor(tx + 1, ty) && Mathf.Abs(1f - pu - TrimInset) < half && dashV) on = true;
                    }
                    trim[iz * w + ix] = on ? (byte)0xFF : (byte)0;
                }
            return trim;
        }

        // --- per-frame: occupier colours across the floors
        private readonly List<Drawn> _drawn = new List<Drawn>();
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Color[] _trim = new Color[4];
        private GameObject _root;
        private bool _built;
        private bool _hasMap;
        private float _poll;

        private sealed class Drawn
        {
            public CommanderZone Zone;
            public Mesh Mesh;
            public Vector3[] Positions;
            public Texture2D Texture;
            public Color32[] Plates; // the base bake
            public byte[] Trim;      // the trim mask
            public Color32[] Pixels;
            public Color TrimColor;  // last painted; forces the first paint
            public Material Material;
            // worm structures
            public CommanderZoneFeatures.Set Features;
            public Color32[] FeatureAlbedo; // per texel; alpha 0 where no feature
            public Color32[] Emission;
            public Texture2D EmissionTexture;
            public float[] Dug;             // per branch; -1 until first settle
            public bool[] Open;             // hatch plate-open state; per hatch
            public bool FeaturesBaked;      // features folded into this frame's base
            public bool[] TrimCut;          // texels the feature bake cuts out of the trim
            public GameObject[] Trenches;    // per mouth: the ground-draped strip
            public Mesh[] TrenchMeshes;
            public Vector3[][] TrenchPositions;
        }

        // --- the pad, draped over the terrain
        /// <summary>Texels per tile side in the floor bakes.</summary>
        public const int TexelsPerTile = 32;
        private const float Lift = 0.03f;
        private const float PollSeconds = 0.5f;

        private const float EdgeFade = 3f, ScuffRadius = 1.8f;
        private const float TrimInset = 0.32f, TrimWidth = 0.16f; // tile fractions to the line's centre and its full width
        private const float DashOn = 0.7f; // dashed line
        private const float BracketLength = 2.2f, BracketWidth = 0.36f; // the corner brackets
        private const int PadSegments = 4;
        private const float WearBias = 2.2f;
        private const float WearLift = 0.5f;
        // Widths in texels, divided by the texels per tile at bake time.
        private const float EdgeWidth = 1.2f, InsetWidth = 2.4f, FillWidth = 1.6f;
        private const float SpotLow = 0.12f, SpotHigh = 0.88f, SpotRadius = 0.045f, SpotInner = 0.022f;
        private const float SpotLift = 30f, SpotRing = 25f;

        // --- the geothermal vent markers: square plates draped over the terrain.
        private const int MarkerSegments = 8;
        private const float MarkerLift = 0.04f, MarkerPadLift = 0.07f;

        // --- the worm structures: trenches down each mouth and hatches on the pad.
        /// <summary>Playfield heights drifted since the floors were draped; refreshed when the field's version moves.</summary>
        private int _heightsVersion;
        /// <summary>The procedural props (and with them the vent sites) decoded on the first poll the scatter was available; the scatter does not change with gameplay.</summary>
        private bool _featuresBuilt;
        /// <summary>The last discovery payload seen; an unchanged payload means nothing changed this step.</summary>
        private string _lastPacked;
        private Material _trenchMaterial, _markerMaterial;
        private readonly Perimeter.Client.Packed.SubstrateDiscoveryView _discovery
            = new Perimeter.Client.Packed.SubstrateDiscoveryView();
        private readonly HashSet<long> _substations = new HashSet<long>();
        private readonly List<(Mesh Mesh, Vector3[] Positions, float Cx, float Cy)> _markers
            = new List<(Mesh, Vector3[], float, float)>();
        // Raised just off the surface so the strip clears the ground under it.
        private const float TrenchLift = 0.035f;
        private const int TrenchSegments = 4;
        /// <summary>
        /// This must stay between the floor's 2990 and the markers' 2992.
        /// </summary>
        private const int TrenchQueue = 2991; // one past the floor
    }
}
