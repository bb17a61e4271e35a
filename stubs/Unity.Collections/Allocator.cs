// Stand-in for Unity.Collections' Allocator: the allocator a FastBufferWriter is given (nothing is pooled here).
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}
