using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>The GPU instance stream. Callers fill pooled segments, and
    /// <see cref="Place"/> copies each one into the staging arena of a growing page. One
    /// SetData per page uploads the frame. Jobs are ordered through their declared
    /// dependencies, and every reader completes the writers' handle first.</summary>
    public sealed class InstanceStore : IDisposable
    {
        const int MinCapacity = 1024;

        static InstanceStore _shared;

        /// <summary>The one store every model view reads; owned natively, registered for
        /// disposal.</summary>
        public static InstanceStore Shared
        {
            get
            {
                // Dispose clears this field, so the next access builds and registers a fresh
                // store.
                if (_shared == null) { _shared = new InstanceStore("shared"); NativeOwners.Register(_shared); }
                return _shared;
            }
        }

        sealed class Page
        {
            public NativeArray<InstanceData> Staging;
            public GraphicsBuffer Buffer;
            public int Used;          // records placed this frame

            public int Capacity => Staging.IsCreated ? Staging.Length : 0;

            public void Release()
            {
                if (Staging.IsCreated) Staging.Dispose();
                Buffer?.Release();
                Buffer = null; Used = 0;
            }
        }

        readonly List<Page> _pages = new List<Page>();
        readonly List<InstanceSegment> _segments = new List<InstanceSegment>();
        int _page, _merge;
        bool _frameOpen;
        JobHandle _writers;

        public string Name { get; }
        public int LastInstances { get; private set; }
        public int LastUploads { get; private set; }
        public int Placed { get; private set; }

        public InstanceStore(string name) => Name = name;

        /// <summary>The caller's reusable buffer; persists until released.</summary>
        public InstanceSegment CreateSegment(int initialCapacity)
        {
            var segment = new InstanceSegment(initialCapacity);
            _segments.Add(segment);
            return segment;
        }

        public void Release(InstanceSegment segment)
        {
            if (segment == null) return;
            // A job may still be writing this segment, so writers finish before its memory is
            // freed.
            CompleteWriters();
            segment.Dispose();
            _segments.Remove(segment);
        }

        /// <summary>Register an instance builder's output dependency; the uploader completes
        /// the combined handle before reading the segments.</summary>
        public void AddWriter(JobHandle handle) => _writers = JobHandle.CombineDependencies(_writers, handle);

        /// <summary>Readers complete the writers' handle before touching a segment.</summary>
        public void CompleteWriters() { _writers.Complete(); _writers = default; }

        /// <summary>Copies the segment into staging after the writers complete; returns its
        /// buffer and first index.</summary>
        public void Place(InstanceSegment segment, out GraphicsBuffer buffer, out int baseIndex)
        {
            CompleteWriters();
            var count = segment.Count;
            // The first Place of a frame opens it, and page 0 is sized to hold at least this
            // segment.
            if (!_frameOpen) BeginFrame(count);
            var page = _pages[_page];
            // A segment is never split across pages, so baseIndex always indexes a single buffer.
            // A later page is reused as it stands when it is already big enough.
            if (page.Used + count > page.Capacity)
            {
                _page++;
                if (_page == _pages.Count) _pages.Add(new Page());
                page = _pages[_page];
                if (page.Capacity < count) Allocate(page, count);
            }
            // Only staging is written here. The returned buffer holds these records only after
            // Flush uploads the page.
            NativeArray<InstanceData>.Copy(segment.Data, 0, page.Staging, page.Used, count);
            buffer = page.Buffer;
            baseIndex = page.Used;
            page.Used += count;
            Placed += count;
        }

        /// <summary>One SetData per filled page.</summary>
        public void Flush()
        {
            CompleteWriters();
            var uploads = 0;
            for (var i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                if (page.Used == 0) continue;
                page.Buffer.SetData(page.Staging, 0, 0, page.Used);
                uploads++;
            }
            LastUploads = uploads;
            LastInstances = Placed;
            // A frame that spilled past page 0 leaves its total here. For example, 1500 + 800
            // records gives 2300, so the next frame gets one 4096-record page.
            _merge = _page > 0 ? Placed : 0;
            // Staging arrays and buffers are kept for reuse; only the fill counts reset.
            foreach (var page in _pages) page.Used = 0;
            _page = 0; Placed = 0; _frameOpen = false;
        }

        public void Dispose()
        {
            CompleteWriters();
            foreach (var page in _pages) page.Release();
            _pages.Clear();
            // The store owns every segment it created, so callers' segment references are dead
            // after this.
            foreach (var segment in _segments) segment.Dispose();
            _segments.Clear();
            _page = 0; _frameOpen = false; Placed = 0;
            // Only the shared instance clears the static slot and leaves the owner registry.
            if (this == _shared)
            {
                _shared = null;
                NativeOwners.Unregister(this);
            }
        }

        void BeginFrame(int firstCount)
        {
            _frameOpen = true;
            _page = 0;
            if (_pages.Count == 0) _pages.Add(new Page());
            // Page 0 must fit both the first segment and last frame's merged total.
            var needed = Math.Max(firstCount, _merge);
            if (_merge > 0)
            {
                // Pages past the first are freed and dropped, so the merged total lands in a
                // single page and a single upload.
                for (var i = 1; i < _pages.Count; i++) _pages[i].Release();
                _pages.RemoveRange(1, _pages.Count - 1);
                _merge = 0;
            }
            if (_pages[0].Capacity < needed) Allocate(_pages[0], needed);
        }

        static void Allocate(Page page, int count)
        {
            // Release the old pair, then size to the next power of two.
            var capacity = Mathf.NextPowerOfTwo(Math.Max(MinCapacity, count));
            page.Release();
            // Uninitialized memory is enough because only the range [0, Used) is ever uploaded.
            page.Staging = new NativeArray<InstanceData>(capacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // The 80-byte stride must equal the size of InstanceData, or SetData from staging will
            // not line up.
            page.Buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, InstanceData.Stride);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() => FrameSystems.Register(new InstanceUploadSystem());
    }

    // Flushes the shared store each frame, in the "uploads" stage.
    sealed class InstanceUploadSystem : IFrameSystem
    {
        public int Order => 1299;
        public string Stage => "uploads";
        public void Init() { }

        public void Frame(float dt)
        {
            InstanceStore.Shared.Flush();
        }

        public void Shutdown() { }
    }
}
