// Stand-in for Unity.Collections' Allocator (no Unity here): accepted and ignored, memory is managed.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
