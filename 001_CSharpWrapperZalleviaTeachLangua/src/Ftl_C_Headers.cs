using System;
using System.Runtime.InteropServices;
namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// Cdecl must match the native caller; the delegate instance has to stay referenced while
    /// native code holds it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void externfunction(IntPtr opaque, IntPtr args, ulong args_size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void externmethod(IntPtr opaque, IntPtr args, ulong args_size);
}
