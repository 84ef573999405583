using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Role-tagged named nodes authored into a walker's rig: a drone's parking
    /// and pickup points.
    ///
    /// A role is found by reading the rig named in the catalog, so each body
    /// takes its points from its own rig and nowhere else.
    ///
    /// Rig JSON text only — nothing here touches a model asset.
    /// </summary>
    public static class ModelSockets
    {
        /// <summary>
        /// Field names must match the rig JSON keys for JsonUtility to fill them.
        /// </summary>
        [Serializable] class RigNode
        {
            public string node, parent;
            public float[] position, rotation, scale;
            public string extrasJson;
        }

        [Serializable] class RigFile { public RigNode[] nodes; }

        struct Socket
        {
            public string Role;
            public int Berth;
            public Vector3 Point;   // Unity, world under `root`
        }

        /// <summary>
        /// Results are cached per type, empty ones included, until Clear.
        /// </summary>
        static readonly Dictionary<int, Socket[]> ByType = new Dictionary<int, Socket[]>();

        /// <summary>The world position of a role on a model, mirrored to datum
        /// space. <paramref name="berth"/> selects among several nodes of the
        /// same role; 0 takes the first. False for placeholder bodies, rigs
        /// with no such node, or no model loaded.</summary>
        public static bool TryGet(int type, in Matrix4x4 root, string role, int berth, out Vector3 web)
        {
            web = Vector3.zero;
            var sockets = For(type);
            for (int i = 0; i < sockets.Length; i++)
            {
                if (sockets[i].Role != role) continue;
                // Berth 0 takes the first node of the role, whatever its berth. Any other value
                // must match exactly.
                if (berth > 0 && sockets[i].Berth != berth) continue;
                var p = root.MultiplyPoint3x4(sockets[i].Point);
                // x is negated again after the root transform, so the result comes back in datum
                // space.
                web = new Vector3(-p.x, p.y, p.z);
                return true;
            }
            return false;
        }

        /// <summary>Tests reload a modified catalog per case.</summary>
        public static void Clear() => ByType.Clear();

        static Socket[] For(int type)
        {
            if (ByType.TryGetValue(type, out var cached)) return cached;
            var sockets = Array.Empty<Socket>();
            // If the catalog is not loaded, an empty array is cached, and that type stays empty
            // until Clear.
            string key = Catalog.Loaded ? Catalog.ModelKey(type) : "";
            if (!string.IsNullOrEmpty(key)
                && ModelLibrary.TryGet(key, out var entry)
                && entry.family == "authored" && entry.rig != null)
                sockets = Parse(entry.rig.text);
            ByType[type] = sockets;
            return sockets;
        }

        static Socket[] Parse(string json)
        {
            var file = JsonUtility.FromJson<RigFile>(json);
            if (file?.nodes == null) return Array.Empty<Socket>();
            var byName = new Dictionary<string, RigNode>();
            // If node names repeat, the last node of a name is the one used as a parent.
            foreach (var node in file.nodes) byName[node.node] = node;

            var found = new List<Socket>();
            foreach (var node in file.nodes)
            {
                if (string.IsNullOrEmpty(node.extrasJson)) continue;
                string role = StringField(node.extrasJson, "socket_role");
                if (role != "drone_parking" && role != "drone_pickup") continue;
                // Local→root is the product of every TRS up the parent chain,
                // applied vector-on-the-right.
                var local = Matrix4x4.identity;
                for (var n = node; n != null;
                     n = !string.IsNullOrEmpty(n.parent) && byName.TryGetValue(n.parent, out var up) ? up : null)
                    local = Local(n) * local;
                // Column 3 holds the node origin in rig root space.
                var world = local.GetColumn(3);
                found.Add(new Socket
                {
                    Role = role,
                    Berth = IntField(node.extrasJson, "berth_index"),
                    // The rig and Unity differ in handedness: points cross with
                    // x negated.
                    Point = new Vector3(-world.x, world.y, world.z),
                });
            }
            return found.ToArray();
        }

        static Matrix4x4 Local(RigNode n)
        {
            // An array of the wrong length falls back to that component's identity. Rotation is
            // read as x, y, z, w and normalized before use.
            var pos = n.position != null && n.position.Length == 3 ? new Vector3(n.position[0], n.position[1], n.position[2]) : Vector3.zero;
            var rot = n.rotation != null && n.rotation.Length == 4 ? new Quaternion(n.rotation[0], n.rotation[1], n.rotation[2], n.rotation[3]) : Quaternion.identity;
            var scale = n.scale != null && n.scale.Length == 3 ? new Vector3(n.scale[0], n.scale[1], n.scale[2]) : Vector3.one;
            return Matrix4x4.TRS(pos, rot.normalized, scale);
        }

        // JsonUtility has no object type, so the extras stay a string and the
        // keys this reader wants are read out of it by hand.
        static string StringField(string json, string name)
        {
            // Matches only a key with no space before the quoted value. The value ends at the next
            // quote, and an empty or missing value gives "".
            string key = "\"" + name + "\":\"";
            int start = json.IndexOf(key, StringComparison.Ordinal);
            if (start < 0) return "";
            int from = start + key.Length;
            int end = json.IndexOf('"', from);
            return end > from ? json.Substring(from, end - from) : "";
        }

        static int IntField(string json, string name)
        {
            // Reads only the digits directly after the colon. A sign, space or quote gives 0.
            string key = "\"" + name + "\":";
            int start = json.IndexOf(key, StringComparison.Ordinal);
            if (start < 0) return 0;
            int value = 0;
            for (int i = start + key.Length; i < json.Length && json[i] >= '0' && json[i] <= '9'; i++)
                value = value * 10 + (json[i] - '0');
            return value;
        }
    }
}
