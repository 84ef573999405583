using UnityEngine;

namespace Perimeter.Client.Structures
{
    public sealed partial class DrawPool
    {
        /// <summary>
        /// Moves the instances that jobs wrote into the job segment onto the instanced batch
        /// arrays, after the main-thread instances, and empties the job segment.
        /// </summary>
        private void TakeJobInstances()
        {
            int n = _jobSegment.Count;
            for (int i = 0; i < n; i++)
            {
                var d = _jobSegment[i];
                Matrix4x4 m = d.Matrix;
                Vector4 owner = new Vector4(d.owner.x, d.owner.y, d.owner.z, d.owner.w);
                Vector4 state = new Vector4(d.state.x, d.state.y, d.state.z, d.state.w);
                AddInstanced(in m, in owner, in state);
            }
            _jobSegment.Clear();
        }
    }
}
