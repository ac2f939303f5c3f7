// Stand-in for Unity.Collections: the allocator kinds native buffers are made with.
namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}
