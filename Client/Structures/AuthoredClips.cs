using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// One animated channel: a part, whether it moves its translation,
    /// rotation or scale, and the keys. Values are stored flat — three
    /// floats per translation or scale key, four for rotation — already
    /// mirrored, so nothing is conjugated at play time.
    /// </summary>
    public sealed class ClipTrack
    {
        /// <summary>
        /// Path codes. Rotation keys take four floats, the other two take three.
        /// </summary>
        public const int Position = 0;
        public const int Rotation = 1;
        public const int Scale = 2;

        /// <summary>Index into the rig's parts.</summary>
        public int Part;
        /// <summary>
        /// One of Position, Rotation or Scale.
        /// </summary>
        public int Path;
        /// <summary>
        /// When set, each key holds until the next one with no blending.
        /// </summary>
        public bool Step;
        /// <summary>
        /// Times must ascend, since Sample binary-searches them. Values holds keys × size floats.
        /// </summary>
        public float[] Times;
        public float[] Values;

        /// <summary>
        /// The channel at <paramref name="t"/> seconds. Rotation is a
        /// quaternion as X/Y/Z/W; position and scale ride in X/Y/Z.
        /// Out-of-range times clamp to the first or last key.
        /// </summary>
        public Vector4 Sample(float t)
        {
            int size = Path == Rotation ? 4 : 3;
            int keys = Times.Length;
            if (keys == 0)
            {
                // An empty track gives all zeros, even for rotation, so it is not the identity
                // quaternion.
                return Vector4.zero;
            }
            if (t <= Times[0] || keys == 1)
            {
                return Read(0, size);
            }
            if (t >= Times[keys - 1])
            {
                return Read(keys - 1, size);
            }
            // Invariant: Times[lo] <= t < Times[hi]. The early returns above guarantee that t lies
            // strictly inside the key range.
            int lo = 0, hi = keys - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (Times[mid] <= t)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            if (Step)
            {
                return Read(lo, size);
            }
            float span = Times[hi] - Times[lo];
            // Two keys at the same time give a span of 0, so the lower key is used.
            float a = span > 0f ? (t - Times[lo]) / span : 0f;
            var p = Read(lo, size);
            var q = Read(hi, size);
            if (size == 4)
            {
                var qa = new Quaternion(p.x, p.y, p.z, p.w);
                var qb = new Quaternion(q.x, q.y, q.z, q.w);
                var s = Quaternion.Slerp(qa, qb, a);
                return new Vector4(s.x, s.y, s.z, s.w);
            }
            // Here a is already in [0, 1), and w stays 0 for three-float keys.
            return Vector4.LerpUnclamped(p, q, a);
        }

        private Vector4 Read(int key, int size)
        {
            // Keys are packed flat. Rotation key 2 starts at float 8; a position key 2 starts at
            // 6.
            int o = key * size;
            return size == 4
                ? new Vector4(Values[o], Values[o + 1], Values[o + 2], Values[o + 3])
                : new Vector4(Values[o], Values[o + 1], Values[o + 2], 0f);
        }
    }

    /// <summary>
    /// One animation with its channels split per part.
    /// </summary>
    public sealed class AuthoredClip
    {
        public string Name;
        public float Duration;
        public ClipTrack[] Tracks;
    }

    /// <summary>
    /// The clips an authored model yields, looked up by name, plus the
    /// DeployRamp clip and the per-cell fire clips.
    /// </summary>
    public sealed class AuthoredClipSet
    {
        /// <summary>
        /// Starts empty, so Find is safe before any clip is assigned.
        /// </summary>
        public AuthoredClip[] Clips = Array.Empty<AuthoredClip>();
        public AuthoredClip Ramp;
        /// <summary>
        /// Null unless the model has a Fire0 clip.
        /// </summary>
        public AuthoredClip[] Cells;

        public AuthoredClip Find(string name)
        {
            for (int i = 0; i < Clips.Length; i++)
            {
                // Duplicate names resolve to the first clip.
                if (Clips[i].Name == name)
                {
                    return Clips[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Builds a rig and its clips from an authored model whose rig text
    /// carries its nodes, pools and clip tracks as JSON. Parts come in
    /// library order first, then any animated node the library lacks,
    /// sorted by depth in the node tree.
    /// </summary>
    public static class AuthoredClips
    {
        /// <summary>Null unless the model is authored and its rig text carries clip tracks.</summary>
        public static Result Build(ModelEntry model, RigPart[] libraryParts)
        {
            // Only the "authored" family carries rig JSON in this form.
            if (model == null || model.family != "authored" || model.rig == null)
            {
                return null;
            }
            string text = model.rig.text;
            // A cheap substring test skips the JSON parse for rigs that have no clip tracks.
            if (string.IsNullOrEmpty(text) || text.IndexOf("\"clipTracks\"", StringComparison.Ordinal) < 0)
            {
                return null;
            }
            // JsonUtility leaves any field missing from the text null.
            var json = JsonUtility.FromJson<RigJson>(text);
            if (json?.nodes == null)
            {
                return null;
            }
            if (json.clipTracks == null || json.clipTracks.Length == 0)
            {
                return null;
            }

            var nodes = new Dictionary<string, Node>(json.nodes.Length);
            foreach (var n in json.nodes)
            {
                // Nameless nodes are dropped. On a duplicate name the first node wins.
                if (string.IsNullOrEmpty(n.node) || nodes.ContainsKey(n.node))
                {
                    continue;
                }
                // An empty Parent marks a root. Malformed position or rotation arrays fall back to
                // zero and identity; a scale that is not three floats falls back to one.
                nodes[n.node] = new Node
                {
                    Parent = n.parent ?? "",
                    T = MirrorPosition(n.position),
                    R = MirrorRotation(n.rotation),
                    S = n.scale != null && n.scale.Length == 3 ? new Vector3(n.scale[0], n.scale[1], n.scale[2]) : Vector3.one,
                    Cell = CellOf(n.extrasJson),
                    Role = n.role ?? "",
                    Extras = n.extrasJson
                };
            }
            var poolParent = new Dictionary<string, string>();
            if (json.pools != null)
            {
                foreach (var p in json.pools)
                {
                    if (!string.IsNullOrEmpty(p.node))
                    {
                        // On a duplicate pool name, the later entry wins.
                        poolParent[p.node] = p.parent ?? "";
                    }
                }
            }

            // Animated nodes, file order, each once.
            var animated = new List<string>();
            var seen = new HashSet<string>();
            foreach (var clip in json.clipTracks)
            {
                if (clip.tracks == null)
                {
                    continue;
                }
                foreach (var track in clip.tracks)
                {
                    // Tracks naming unknown nodes are ignored. Each node is listed once, in order
                    // of first appearance.
                    if (nodes.ContainsKey(track.node) && seen.Add(track.node))
                    {
                        animated.Add(track.node);
                    }
                }
            }
            // With nothing animated there is no rig to bake.
            if (animated.Count == 0)
            {
                return null;
            }

            // Library parts first, in their declared order, then animated
            // nodes the library does not carry.
            var order = new List<(RigPart Part, int Library, int Depth)>();
            // libraryParts must not be null.
            for (int i = 0; i < libraryParts.Length; i++)
            {
                // A library part missing from the tree gets depth 0 and sorts to the front.
                order.Add((libraryParts[i], i, Depth(nodes, libraryParts[i].Name)));
            }
            var inLibrary = new HashSet<string>();
            foreach (var p in libraryParts)
            {
                inLibrary.Add(p.Name);
            }
            foreach (string node in animated)
            {
                if (!inLibrary.Contains(node))
                {
                    // Parts created only because a clip animates them get the Clip role.
                    order.Add((new RigPart { Name = node, Role = RigRole.Clip }, -1, Depth(nodes, node)));
                }
            }
            var sorted = new List<int>(order.Count);
            for (int i = 0; i < order.Count; i++)
            {
                sorted.Add(i);
            }
            // List.Sort is not stable, so equal depths fall back to the
            // original index.
            sorted.Sort((a, b) =>
                {
                    if (order[a].Depth == order[b].Depth)
                    {
                        return a.CompareTo(b);
                    }
                    return order[a].Depth.CompareTo(order[b].Depth);
                });
            var ordered = new List<(RigPart, int, int)>(order.Count);
            foreach (int i in sorted)
            {
                ordered.Add(order[i]);
            }
            order = ordered;
            var parts = new RigPart[order.Count];
            var byName = new Dictionary<string, int>();
            // Every library index is filled, because every library part was added to order.
            var libToPart = new int[libraryParts.Length];
            var rest = new Matrix4x4[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                parts[i] = order[i].Part;
                // If two parts share a name, the later index wins.
                byName[parts[i].Name] = i;
                if (order[i].Library >= 0)
                {
                    libToPart[order[i].Library] = i;
                }
            }

            var result = new Result(nodes, poolParent, byName) { Parts = parts, LibraryToPart = libToPart };
            result.Rest = rest;
            result.Chain = new Matrix4x4[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                int lib = order[i].Library;

                // A library part with a source mesh rests at that mesh's
                // restToModel; anything else at its node's world matrix.
                result.Chain[i] = WorldOf(nodes, part.Name);
                // Source is read only for library parts; parts created for clips always rest at
                // their node's matrix.
                rest[i] = lib >= 0 && part.Source != null ? part.Source.restToModel : result.Chain[i];

                // The part inherits through the nearest ancestor that is a part.
                nodes.TryGetValue(part.Name, out var node);
                // The search starts at the node's parent, so a part is never its own parent.
                part.Parent = node != null ? result.NearestPart(node.Parent) : -1;
                // Parent rest × Rel = own rest. The parent's rest is already set because of the
                // depth order.
                part.Rel = part.Parent < 0 ? rest[i] : rest[part.Parent].inverse * rest[i];
                part.InvRest = Matrix4x4.identity;
                // A part with no node keeps default rest values and HasLocalRest stays false.
                if (node != null)
                {
                    part.RestT = node.T;
                    part.RestR = node.R;
                    part.RestS = node.S;
                    part.InvLocalRest = Matrix4x4.TRS(node.T, node.R, node.S).inverse;
                    part.HasLocalRest = true;
                    part.Cell = node.Cell;
                }
            }

            // Clips are built after roles are bound, since their filters read part roles.
            result.Clips = BuildClips(json.clipTracks, parts, byName);
            // Needs rest filled for every part.
            result.Muzzles = BuildMuzzles(json.nodes, nodes, rest, result);
            return result;
        }

        /// <summary>
        /// Muzzle markers the model declares (role "muzzle"), sorted by
        /// barrel. The tip is the marker node's origin and the axis its +Y,
        /// both relative to the nearest part's rest pose.
        /// </summary>
        private static RigMuzzle[] BuildMuzzles(NodeJson[] order, Dictionary<string, Node> nodes, Matrix4x4[] rest, Result result)
        {
            var list = new List<RigMuzzle>();
            foreach (var n in order)
            {
                // Markers are read in file order. Only nodes whose role is exactly "muzzle" count.
                if (string.IsNullOrEmpty(n.node) || !nodes.TryGetValue(n.node, out var node) || node.Role != "muzzle")
                {
                    continue;
                }
                int part = result.NearestPart(node.Parent);
                var world = WorldOf(nodes, n.node);
                // Expresses the marker in its part's rest frame, so it follows the part once
                // posed. Without a part it stays in model space.
                var tip = part >= 0 ? rest[part].inverse * world : world;
                // The key must be followed directly by digits, so "\"barrelIndex\":2" gives 2.
                int barrel = IntField(node.Extras, "\"barrelIndex\":");
                list.Add(new RigMuzzle
                {
                    Part = part,
                    Barrel = barrel >= 0 ? barrel : list.Count,
                    Tip = (Vector3)tip.GetColumn(3),
                    Axis = tip.MultiplyVector(Vector3.up).normalized
                });
            }
            // List.Sort is not stable, so markers sharing a barrel may come out in either order.
            list.Sort((a, b) => a.Barrel.CompareTo(b.Barrel));
            return list.ToArray();
        }

        static AuthoredClipSet BuildClips(ClipJson[] source, RigPart[] parts, Dictionary<string, int> partByName)
        {
            var set = new AuthoredClipSet();

            // Parts the DeployRamp clip moves belong to it alone; Yaw and
            // Rotor parts and Pitch rotation are driven by their roles, not
            // by clips.
            var rampParts = new HashSet<int>();
            // If several DeployRamp clips exist, the last one becomes Ramp, but the parts of all
            // of them are reserved.
            foreach (var clip in source)
            {
                if (clip.name == "DeployRamp" && clip.tracks != null)
                {
                    // The ramp clip keeps every track it resolves.
                    set.Ramp = Convert(clip, partByName, t => true);
                    foreach (var track in set.Ramp.Tracks)
                    {
                        rampParts.Add(track.Part);
                    }
                }
            }
            var clips = new List<AuthoredClip>();
            foreach (var clip in source)
            {
                // DeployRamp is converted here too and loses all its tracks, since every part it
                // moves is a ramp part.
                clips.Add(Convert(clip, partByName, t =>
                    {
                        if (rampParts.Contains(t.Part))
                        {
                            return false;
                        }
                        var role = parts[t.Part].Role;
                        if (role == RigRole.Yaw || role == RigRole.Rotor)
                        {
                            return false;
                        }
                        // Pitch parts keep their position and scale tracks. Only rotation goes to
                        // the role.
                        return role != RigRole.Pitch || t.Path != ClipTrack.Rotation;
                    }));
            }
            set.Clips = clips.ToArray();

            // Four per-cell clips: each FireN clip cut down to the tracks
            // of parts in cell N.
            if (set.Find("Fire0") != null)
            {
                set.Cells = new AuthoredClip[4];
                for (int c = 0; c < 4; c++)
                {
                    var fire = set.Find("Fire" + c);
                    if (fire == null)
                    {
                        continue;
                    }
                    var tracks = new List<ClipTrack>();
                    foreach (var t in fire.Tracks)
                    {
                        // Parts with cell -1 fall into no cell clip. Tracks are shared with the
                        // Fire clip, not copied.
                        if (parts[t.Part].Cell == c)
                        {
                            tracks.Add(t);
                        }
                    }
                    set.Cells[c] = new AuthoredClip { Name = "Cell" + c, Duration = fire.Duration, Tracks = tracks.ToArray() };
                }
            }
            return set;
        }

        static AuthoredClip Convert(ClipJson c, Dictionary<string, int> partByName, Func<ClipTrack, bool> keep)
        {
            var tracks = new List<ClipTrack>();
            if (c.tracks != null)
            {
                foreach (var t in c.tracks)
                {
                    // Tracks with an unknown node or missing arrays are dropped.
                    if (!partByName.TryGetValue(t.node, out int part) || t.times == null || t.values == null)
                    {
                        continue;
                    }
                    // Any path other than "quaternion" or "scale" is read as position.
                    int path = t.path == "quaternion" ? ClipTrack.Rotation : t.path == "scale" ? ClipTrack.Scale : ClipTrack.Position;
                    // Times is shared with the parsed JSON; Values is a mirrored copy.
                    var track = new ClipTrack { Part = part, Path = path, Step = t.step, Times = t.times, Values = Mirror(t.values, path) };
                    if (keep(track))
                    {
                        tracks.Add(track);
                    }
                }
            }
            return new AuthoredClip { Name = c.name, Duration = c.duration, Tracks = tracks.ToArray() };
        }

        /// <summary>
        /// Mirrors key values across X: positions negate x, rotations negate
        /// y and z, scale is unchanged.
        /// </summary>
        static float[] Mirror(float[] values, int path)
        {
            // Cloned, so the parsed source arrays are left as they were.
            var v = (float[])values.Clone();
            if (path == ClipTrack.Position)
            {
                // A trailing partial key is left untouched.
                for (int i = 0; i + 2 < v.Length; i += 3)
                {
                    v[i] = -v[i];
                }
            }
            else if (path == ClipTrack.Rotation)
            {
                for (int i = 0; i + 3 < v.Length; i += 4)
                {
                    // Mirroring across X negates the y and z of the rotation, so (0.1, 0.2, 0.3,
                    // 0.9) becomes (0.1, -0.2, -0.3, 0.9). This matches MirrorRotation for node
                    // poses.
                    v[i + 1] = -v[i + 1];
                    v[i + 2] = -v[i + 2];
                }
            }
            return v;
        }

        static Vector3 MirrorPosition(float[] p)
        {
            if (p == null || p.Length != 3)
            {
                return Vector3.zero;
            }
            return new Vector3(-p[0], p[1], p[2]);
        }

        static Quaternion MirrorRotation(float[] q)
        {
            if (q == null || q.Length != 4)
            {
                return Quaternion.identity;
            }
            return new Quaternion(q[0], -q[1], -q[2], q[3]);
        }

        static int Depth(Dictionary<string, Node> nodes, string name)
        {
            int depth = 0;
            // The 4096 cap ends the walk on a parent cycle. An unknown parent ends it as a root.
            while (!string.IsNullOrEmpty(name) && nodes.TryGetValue(name, out var n) && depth < 4096)
            {
                depth++;
                name = n.Parent;
            }
            return depth;
        }

        static Matrix4x4 WorldOf(Dictionary<string, Node> nodes, string name)
        {
            if (string.IsNullOrEmpty(name) || !nodes.TryGetValue(name, out var n))
            {
                return Matrix4x4.identity;
            }
            // Memoised on the node, so each world matrix is composed once per Build.
            if (n.HasWorld)
            {
                return n.World;
            }
            var own = Matrix4x4.TRS(n.T, n.R, n.S);
            // Marked before the parent walk, so a parent cycle ends at its first repeated node.
            n.World = own;
            n.HasWorld = true;
            // World = parent world × local. An unknown parent name gives identity, so the node
            // acts as a root.
            n.World = string.IsNullOrEmpty(n.Parent) ? own : WorldOf(nodes, n.Parent) * own;
            n.HasWorld = true;
            return n.World;
        }

        /// <summary>
        /// <c>cell</c> from the node's extras JSON, -1 when absent.
        /// </summary>
        static int CellOf(string extras)
        {
            return IntField(extras, "\"cell\":");
        }

        /// <summary>The digits straight after <paramref name="key"/> as an integer, -1 when there are none.</summary>
        static int IntField(string extras, string key)
        {
            if (string.IsNullOrEmpty(extras))
            {
                return -1;
            }
            // The first occurrence anywhere in the extras wins.
            int at = extras.IndexOf(key, StringComparison.Ordinal);
            if (at < 0)
            {
                return -1;
            }
            at += key.Length;
            int value = 0;
            bool any = false;
            // Digits only: a sign or a space after the key gives -1.
            while (at < extras.Length && extras[at] >= '0' && extras[at] <= '9')
            {
                value = value * 10 + (extras[at] - '0');
                at++;
                any = true;
            }
            return any ? value : -1;
        }

        /// <summary>
        /// JsonUtility maps these fields by exact name to the JSON keys.
        /// </summary>
        [Serializable] class RigJson
        {
            public NodeJson[] nodes;
            public PoolJson[] pools;
            public ClipJson[] clipTracks;
        }

        [Serializable] class NodeJson
        {
            public string node;
            public string parent;
            public string role;
            public float[] position;
            public float[] rotation;
            public float[] scale;
            public string extrasJson;
        }

        [Serializable] class PoolJson
        {
            public string node;
            public string parent;
        }

        [Serializable] class ClipJson
        {
            public string name;
            public float duration;
            public TrackJson[] tracks;
        }

        [Serializable] class TrackJson
        {
            public string node;
            public string path;
            public bool step;
            public float[] times;
            public float[] values;
        }

        /// <summary>A node of the authoring tree, indexed by name.</summary>
        internal sealed class Node
        {
            public string Parent;
            public Vector3 T;
            public Quaternion R;
            public Vector3 S;
            /// <summary>
            /// -1 means the node belongs to no cell.
            /// </summary>
            public int Cell = -1;
            public string Role;
            public string Extras;
            public bool HasWorld;
            public Matrix4x4 World;
        }

        /// <summary>
        /// The baked rig and its clips: parts with rest poses and chains
        /// bound, clip tracks split per part.
        /// </summary>
        public sealed class Result
        {
            public RigPart[] Parts;

            /// <summary>
            /// Rest transform per part.
            /// </summary>
            public Matrix4x4[] Rest;

            /// <summary>The node's world matrix per part, composed through every ancestor node.</summary>
            public Matrix4x4[] Chain;

            /// <summary>Part index per library index.</summary>
            public int[] LibraryToPart;
            private readonly Dictionary<string, Node> _nodes;
            private readonly Dictionary<string, string> _poolParent;
            private readonly Dictionary<string, int> _partByName;

            public AuthoredClipSet Clips;

            /// <summary>Muzzle marker nodes read from the model, by barrel.</summary>
            public RigMuzzle[] Muzzles = Array.Empty<RigMuzzle>();

            internal Result(Dictionary<string, Node> nodes, Dictionary<string, string> poolParent, Dictionary<string, int> partByName)
            {
                // The dictionaries are held by reference, not copied.
                _nodes = nodes;
                _poolParent = poolParent;
                _partByName = partByName;
            }
            /// <summary>The part a pool mounts onto, the nearest part above its parent; -1 for an unknown pool.</summary>
            public int PartOfPool(string poolNode)
            {
                if (!_poolParent.TryGetValue(poolNode, out string parent))
                {
                    return -1;
                }
                // The search starts at the pool's parent node.
                return NearestPart(parent);
            }

            /// <summary>The nearest part at or above a node, -1 if the walk leaves the tree first.</summary>
            internal int NearestPart(string name)
            {
                int guard = 0;
                // The guard ends the walk on a parent cycle. A name missing from the tree ends it
                // on the next pass.
                while (!string.IsNullOrEmpty(name) && guard < 4096)
                {
                    if (_partByName.TryGetValue(name, out int p))
                    {
                        return p;
                    }
                    name = _nodes.TryGetValue(name, out var n) ? n.Parent : null;
                    guard++;
                }
                return -1;
            }
        }
    }
}
