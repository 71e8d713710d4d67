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
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void logfunction(Host myhost, int log, int code, Location mylocation, IntPtr myLogArgTuples);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr reallocfunction(Host myhost, IntPtr pointer, int size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void freefunction(Host myhost, IntPtr pointer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool lookupexternfunction(Host myhost, IntPtr myfunction, ref externfunction myexternfunction, ref IntPtr opaque);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool lookupexternmethod(Host myhost, IntPtr mymethod, ref externmethod myexternmethod, ref IntPtr opaque);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool lookupexternvar(Host myhost, String id, IntPtr type, ref IntPtr externVar);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int programfunction(Host myhost, IntPtr mythread, string program);

    /// <summary>
    /// The callbacks the native side calls back into, in the order of the native host struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class Host
    {
        public logfunction log;
        public reallocfunction realloc;
        public freefunction free;
        public lookupexternfunction lookup_extern_function;
        public lookupexternmethod lookup_extern_method;
        public lookupexternvar lookup_extern_var;
        public programfunction call_program;
        public programfunction run_program;
        public programfunction kill_program;
    }

    /// <summary>
    /// Where an error was found: the name handed in with the source, zero-based line and column.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class Location
    {
        public string filename;
        public int line;
        public int column;
    }

    /// <summary>
    /// One argument of a log entry; the native side passes an array of them ended by
    /// FTL_LOG_ARG_END.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class LogArgTuple
    {
        public LogArgT logargt;
        public IntPtr value;
    }
}
