using Perimeter.Client;

namespace Perimeter.Client
{
    /// <summary>
    /// A per-frame event queue: events are pushed during the frame and the
    /// engine clears the queue at the top of the next frame, so nothing
    /// outlives the frame and an empty read is a normal frame.
    /// </summary>
    /// <remarks>
    /// Growable, and a frame's pushes are never dropped, so consumers can rely
    /// on the order of the events.
    /// </remarks>
    public sealed class EventQueue
    {
        private EntityEvent[] _items = new EntityEvent[256];

        public int Count { get; private set; }

        /// <summary>
        /// A ref points into the current array; a Push that grows it leaves earlier refs on the old
        /// one.
        /// </summary>
        public ref EntityEvent this[int index] => ref _items[index];

        internal void Push(in EntityEvent e)
        {
            // The array doubles instead of dropping, which is what keeps a frame's events complete
            // and in order.
            if (Count == _items.Length) System.Array.Resize(ref _items, _items.Length * 2);
            _items[Count++] = e;
        }

        /// <summary>
        /// Only the count is reset; old entries stay in the array until later pushes overwrite
        /// them.
        /// </summary>
        internal void Clear() => Count = 0;
    }
}
