/*
 * Contract for reserving instance buffers per model pool and accepting the handles of jobs that
 * write into them.
 */
using Unity.Collections;
using Unity.Jobs;

namespace Perimeter.Client.Units
{
    public interface IInstanceSink
    {
        NativeArray<InstanceData> Reserve(ModelPool pool, int count);
        void AddWriter(JobHandle handle);
    }
}
