/*
 * Reads a binary props record into per-pool meshes and per-chunk instance slices, throwing unless
 * the header, format version, seed and player count all match what the caller expects. For each
 * pool the reader takes the name, flags and view limits, then positions, normals, colours and
 * indices as separate blocks, then the chunks with their instances. All of a pool's instances go
 * into one float array, and each chunk finds its slice through its Base and Count. Chunk bounds,
 * sphere centres and the first matrix row are negated in x. Every triangle of a pool is flipped
 * when its first mirrored triangle faces away from its normal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The parsed props record: every pool's merged mesh, mirrored east-west and wound right, with
    /// its instances laid out per chunk in one float buffer (see PropSystem).
    /// </summary>
    public sealed class PropData
    {
        // floats per instance in the drawn buffers: three matrix rows, the tint and one more row.
        public const int FloatsPerInstance = 20;
        /// <summary>
        /// Parse accepts only this exact version and throws on any other, older or newer.
        /// </summary>
        public const uint FormatVersion = 3u;

        public int Seed;
        public int Players;
        /// <summary>
        /// One entry per pool in record order, including pools a consumer may later skip.
        /// </summary>
        public Pool[] Pools;
        /// <summary>
        /// Totals across all pools, summed as each pool finishes; used for logging.
        /// </summary>
        public int Chunks;
        public int Instances;

        /// <summary>
        /// Fields are read strictly in record order with BinaryReader's little-endian reads, so any
        /// shift in layout misreads everything after it.
        /// </summary>
        public static PropData Parse(byte[] bytes, int seed, int players)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes));
            // On input shorter than four bytes ReadBytes returns fewer bytes, so this check fails
            // with "bad magic" instead of an end-of-stream error.
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PENV")
            {
                throw new InvalidDataException("bad magic");
            }
            uint version = reader.ReadUInt32();
            if (version != FormatVersion)
            {
                throw new InvalidDataException(
                    $"props format {version}, expected {FormatVersion}; rebuild perimeter-props.js");
            }
            uint recordedSeed = reader.ReadUInt32();
            uint recordedPlayers = reader.ReadUInt32();
            // The comparison is done as uint, so a negative argument matches its two's-complement
            // pattern; for example, seed -1 matches a recorded 4294967295.
            if (recordedSeed != (uint)seed || recordedPlayers != (uint)players)
            {
                throw new InvalidDataException(
                    $"props for seed {recordedSeed}/{recordedPlayers}, expected {seed}/{players}");
            }

            var data = new PropData { Seed = seed, Players = players, Pools = new Pool[reader.ReadUInt32()] };

            for (int p = 0; p < data.Pools.Length; p++)
            {
                var pool = new Pool
                {
                    Name = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()))
                };
                // Only bits 0 to 5 are read, and any higher bits are ignored.
                uint flags = reader.ReadUInt32();
                pool.CastShadow = (flags & 1) != 0;
                pool.DoubleSided = (flags & 2) != 0;
                pool.Transparent = (flags & 4) != 0;
                pool.Unlit = (flags & 8) != 0;
                pool.Additive = (flags & 16) != 0;
                pool.Always = (flags & 32) != 0;
                // PropSystem hides the pool above this view height only when the value is
                // positive, so zero means no limit.
                pool.MaxViewHeight = reader.ReadSingle();
                pool.Opacity = reader.ReadSingle();

                // Both counts are read before any vertex data, because the positions, normals and
                // colours follow as three whole blocks rather than interleaved.
                int vertices = (int)reader.ReadUInt32();
                int indices = (int)reader.ReadUInt32();
                pool.Positions = new Vector3[vertices];
                pool.Normals = new Vector3[vertices];
                pool.Colors = new Color[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    pool.Positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                for (int i = 0; i < vertices; i++)
                {
                    pool.Normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                for (int i = 0; i < vertices; i++)
                {
                    // Only RGB is stored; the three-argument Color constructor sets alpha to 1.
                    pool.Colors[i] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                pool.Indices = new int[indices];
                for (int i = 0; i < indices; i++)
                {
                    pool.Indices[i] = (int)reader.ReadUInt32();
                }

                // Stored low corner first; the +X -> -X mirror swaps the x extents, hence the negation.
                int poolChunks = (int)reader.ReadUInt32();
                pool.Chunks = new Chunk[poolChunks];
                // One list for the whole pool, so each chunk's instances sit right after the
                // previous chunk's.
                var buffer = new List<float>();
                // This is the running offset counted in instances, not floats. For example, chunks
                // of 5 and 3 instances get Base 0 and 5, and the pool ends with 8.
                int chunkBase = 0;
                for (int c = 0; c < poolChunks; c++)
                {
                    int count = (int)reader.ReadUInt32();
                    float x0 = reader.ReadSingle(), y0 = reader.ReadSingle(), z0 = reader.ReadSingle();
                    float x1 = reader.ReadSingle(), y1 = reader.ReadSingle(), z1 = reader.ReadSingle();
                    var bounds = new Bounds();
                    // For example, a stored x range of 2 to 6 becomes -6 to -2.
                    bounds.SetMinMax(new Vector3(-x1, y0, z0), new Vector3(-x0, y1, z1));

                    // The chunk's bounding sphere, mirrored the same way.
                    var sphereCenter = new Vector3(-reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // A radius is unchanged by the mirror.
                    float sphereRadius = reader.ReadSingle();
                    // Each instance reads 18 floats (12 matrix, 3 tint, 3 extra) and writes
                    // FloatsPerInstance (20), adding two zero pads.
                    for (int i = 0; i < count; i++)
                    {
                        // Three rows of four floats each, the first row negated by the mirror.
                        for (int row = 0; row < 3; row++)
                        {
                            // Negating all of row 0, including its column-3 translation, is why
                            // PropSystem negates float 3 again to recover the cell x.
                            float negate = row == 0 ? -1f : 1f;
                            for (int column = 0; column < 4; column++)
                            {
                                buffer.Add(reader.ReadSingle() * negate);
                            }
                        }
                        // The tint, padded to four floats.
                        buffer.Add(reader.ReadSingle());
                        buffer.Add(reader.ReadSingle());
                        buffer.Add(reader.ReadSingle());
                        // The tint row's fourth float starts at zero. PropSystem later sets it to
                        // 1 to mark a spent crystal.
                        buffer.Add(0f);
                        // A second three-float row, padded the same way.
                        buffer.Add(reader.ReadSingle());
                        buffer.Add(reader.ReadSingle());
                        buffer.Add(reader.ReadSingle());
                        buffer.Add(0f);
                    }

                    pool.Chunks[c] = new Chunk
                    {
                        Bounds = bounds,
                        SphereCenter = sphereCenter,
                        SphereRadius = sphereRadius,
                        Count = count,
                        Base = chunkBase
                    };
                    chunkBase += count;
                }
                // The array holds exactly InstanceCount times 20 floats.
                pool.Instances = buffer.ToArray();
                pool.InstanceCount = chunkBase;

                // If the first triangle, mirrored, winds against its first vertex normal, every
                // triangle of the pool is flipped.
                if (indices >= 3)
                {
                    // Mirror is applied here only for the winding test; Positions and Normals keep
                    // their stored values.
                    Vector3 a = Mirror(pool.Positions[pool.Indices[0]]);
                    Vector3 b = Mirror(pool.Positions[pool.Indices[1]]);
                    Vector3 c = Mirror(pool.Positions[pool.Indices[2]]);
                    // A negative dot between the mirrored face normal and the mirrored vertex
                    // normal means the faces point inward. A dot of exactly zero leaves the
                    // winding unchanged.
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), Mirror(pool.Normals[pool.Indices[0]])) < 0f)
                    {
                        // Swapping the second and third index of each triple reverses that
                        // triangle. The i + 2 bound stops before any trailing indices that do not
                        // form a full triple.
                        for (int i = 0; i + 2 < indices; i += 3)
                        {
                            (pool.Indices[i + 1], pool.Indices[i + 2]) = (pool.Indices[i + 2], pool.Indices[i + 1]);
                        }
                    }
                }

                data.Pools[p] = pool;
                data.Chunks += pool.Chunks.Length;
                // chunkBase now equals the pool's instance total.
                data.Instances += chunkBase;
            }

            return data;
        }

        // The east-west mirror, on a mesh position or a normal.
        private static Vector3 Mirror(Vector3 v) => new(-v.x, v.y, v.z);

        /// <summary>
        /// One pool's merged mesh arrays, its draw flags and its flat instance array, read by
        /// PropSystem.
        /// </summary>
        public sealed class Pool
        {
            public string Name;
            public bool CastShadow, DoubleSided, Transparent, Unlit, Additive, Always;
            public float MaxViewHeight, Opacity;
            public Vector3[] Positions, Normals;
            public Color[] Colors;
            public int[] Indices;
            public Chunk[] Chunks;
            /// <summary>
            /// 20 floats per instance; chunk c covers floats Base*20 up to (Base+Count)*20.
            /// </summary>
            public float[] Instances;
            public int InstanceCount;
        }

        /// <summary>
        /// One chunk's culling volume (already mirrored) and its slice of the pool's instances,
        /// counted in instances.
        /// </summary>
        public sealed class Chunk
        {
            public Bounds Bounds;
            public Vector3 SphereCenter;
            public float SphereRadius;
            public int Count;
            public int Base;
        }
    }
}
