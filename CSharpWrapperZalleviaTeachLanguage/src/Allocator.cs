using System;

namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// Memory that the native side asks for through the host; realloc and free take only pointers
    /// that this same allocator returned.
    /// </summary>
    public abstract class Allocator
    {
        public abstract IntPtr alloc(int size);
        public abstract IntPtr realloc(IntPtr pointer, int size);
        public abstract void free(IntPtr pointer);
    }
}
