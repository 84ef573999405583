/*
 * Parses one binary ground bundle into typed fields. The bundle holds a four-byte tag, a version,
 * the map size and vertex count, five per-vertex float fields (normals take three floats each),
 * five optional textures, named float arrays, patch meshes with their own textures, and substrate
 * sites with point branches. A single cursor moves forward through the bytes. Every read first
 * passes a bounds check that throws FormatException instead of reading past the end. The buffer
 * must be used up exactly, so trailing bytes fail too.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The ground data the server streams for one world: height and surface
    /// fields, textures, named parameters, patch meshes and substrate sites,
    /// read from one binary bundle.
    /// </summary>
    public sealed class GroundData
    {
        public const uint FormatVersion = 1u;

        public readonly Dictionary<string, float[]> Params = new();
        public readonly List<Patch> Patches = new();
        public readonly List<SubstrateSite> Sites = new();

        public int Size, Verts;
        public float[] Heights, Normals, Wetness, Temperature, SkyOcclusion;
        public Tex Macro, Micro, Detail, Field, Deposit;

        public bool IsPatch(string name)
        {
            // Compares names with ordinal string equality, and a match on any patch is enough.
            foreach (var p in Patches) if (p.Name == name) return true;
            return false;
        }

        /// <summary>
        /// Yields only the first float of a named array; a missing key or an empty array gives the
        /// fallback, so Param("x", 2f) is 2 when "x" was stored with zero floats.
        /// </summary>
        public float Param(string name, float fallback = 0f)
            => Params.TryGetValue(name, out var v) && v.Length > 0 ? v[0] : fallback;

        public sealed class Tex
        {
            public int Size;
            public byte[] Rgba;
        }

        public sealed class Patch
        {
            public string Name;
            public float Opacity, BumpScale, EnvMapIntensity, Roughness, Metalness;
            public int RenderOrder;
            public float[] Positions, Normals, Uvs;
            public int[] Indices;
            public Tex Map, Surface;
        }

        public sealed class SubstrateSite
        {
            public int Id;
            public float X, Y;
            public readonly List<Vector2[]> Branches = new();
        }

        /// <summary>Parses a bundle; throws on a wrong tag, version or length.</summary>
        public static GroundData Parse(byte[] bytes)
        {
            int at = 0;
            // Checks that count items of width bytes remain after the cursor.
            int Span(long count, int width)
            {
                // Divides the remaining bytes by the width instead of multiplying count by width,
                // so a huge count cannot overflow; with 10 bytes left and width 4, at most 2 items
                // fit and a count of 3 throws.
                if (count < 0 || count > (bytes.Length - at) / width)
                    throw new FormatException($"ground data: {count} items of {width} bytes past offset {at} of {bytes.Length}");
                return (int)count;
            }
            uint U32() { Span(1, 4); uint v = BitConverter.ToUInt32(bytes, at); at += 4; return v; }
            float[] Floats(long count)
            {
                int n = Span(count, 4);
                var v = new float[n];
                Buffer.BlockCopy(bytes, at, v, 0, n * 4);
                at += n * 4;
                return v;
            }
            Tex Texture()
            {
                long size = U32();
                // A zero size marks an absent texture, so callers get null for that slot.
                if (size == 0) return null;
                // Capping the side at the buffer length keeps size*size within long range before
                // Span checks it; a side of 256 then needs 256*256*4 = 262144 bytes of RGBA.
                if (size > bytes.Length)
                    throw new FormatException($"ground data: texture size {size} exceeds {bytes.Length} bytes");
                int length = Span(size * size, 4) * 4;
                var t = new Tex { Size = (int)size, Rgba = new byte[length] };
                Buffer.BlockCopy(bytes, at, t.Rgba, 0, t.Rgba.Length);
                at += t.Rgba.Length;
                return t;
            }

            // Sixteen bytes cover the tag plus the version, size and vertex count words.
            if (bytes == null || bytes.Length < 16 || Encoding.ASCII.GetString(bytes, 0, 4) != "PGND")
                throw new FormatException("not ground data");
            at = 4;
            uint version = U32();
            if (version != FormatVersion)
                throw new FormatException($"ground data version {version}, want {FormatVersion}");
            var g = new GroundData { Size = (int)U32(), Verts = (int)U32() };
            // A stored count above int.MaxValue turns negative in the cast, and this rejects it.
            if (g.Verts < 0)
                throw new FormatException($"ground data: vertex count {g.Verts}");
            // Squared in long so the product cannot overflow; Span then rejects it if too large.
            // Verts 257 gives 66049 heights and 198147 normal floats.
            long cells = (long)g.Verts * g.Verts;
            g.Heights = Floats(cells);
            g.Normals = Floats(cells * 3);
            g.Wetness = Floats(cells);
            g.Temperature = Floats(cells);
            g.SkyOcclusion = Floats(cells);
            g.Macro = Texture();
            g.Micro = Texture();
            g.Detail = Texture();
            g.Field = Texture();
            g.Deposit = Texture();

            int nParams = (int)U32();
            for (int i = 0; i < nParams; i++)
            {
                // The key length is in bytes, and each byte decodes as one ASCII character.
                int l = Span(U32(), 1);
                string key = Encoding.ASCII.GetString(bytes, at, l);
                at += l;
                // A repeated key overwrites the earlier array.
                g.Params[key] = Floats(U32());
            }

            int nPatches = (int)U32();
            for (int i = 0; i < nPatches; i++)
            {
                int nl = Span(U32(), 1);
                var p = new Patch { Name = Encoding.ASCII.GetString(bytes, at, nl) };
                at += nl;
                // The five material floats are read in this fixed order.
                var m = Floats(5);
                p.Opacity = m[0];
                p.BumpScale = m[1];
                p.EnvMapIntensity = m[2];
                p.Roughness = m[3];
                p.Metalness = m[4];
                p.RenderOrder = (int)U32();
                // Held as long so verts * 3 cannot overflow before Span checks it.
                long verts = U32();
                p.Positions = Floats(verts * 3);
                p.Normals = Floats(verts * 3);
                p.Uvs = Floats(verts * 2);
                int n = Span(U32(), 4);
                p.Indices = new int[n];
                Buffer.BlockCopy(bytes, at, p.Indices, 0, n * 4);
                at += n * 4;
                p.Map = Texture();
                p.Surface = Texture();
                g.Patches.Add(p);
            }

            int nSites = (int)U32();
            for (int i = 0; i < nSites; i++)
            {
                var site = new SubstrateSite { Id = (int)U32() };
                var xy = Floats(2);
                site.X = xy[0];
                site.Y = xy[1];
                int nBranches = (int)U32();
                for (int b = 0; b < nBranches; b++)
                {
                    // Width 8 because each point is two four-byte floats, so the point count is
                    // checked against the bytes they need.
                    int pn = Span(U32(), 8);
                    var flat = Floats(pn * 2L);
                    var pts = new Vector2[pn];
                    for (int q = 0; q < pn; q++) pts[q] = new Vector2(flat[q * 2], flat[q * 2 + 1]);
                    site.Branches.Add(pts);
                }
                g.Sites.Add(site);
            }

            // Every byte must be consumed, so a short or padded bundle is rejected even if all
            // reads succeeded.
            if (at != bytes.Length)
                throw new FormatException($"ground data: read {at} of {bytes.Length} bytes");
            return g;
        }
    }
}
