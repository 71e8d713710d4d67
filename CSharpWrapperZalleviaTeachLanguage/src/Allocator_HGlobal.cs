/*
 * Implements the Allocator operations on the unmanaged global heap through Marshal's HGlobal
 * calls, widening the int size to IntPtr. Memory returned by alloc or realloc is released with
 * free.
 */
#pragma warning disable CA1712 // Do not prefix enum values with type name
#pragma warning disable CA2101 // Specify marshaling for P/Invoke string arguments

using System;
using System.Runtime.InteropServices;
using ptr_t = System.IntPtr;

namespace CSharpWrapperZalleviaTeachLanguage
{
    public class Allocator_HGlobal : Allocator
    {
	    public override ptr_t alloc(int size)
	    {
		    return Marshal.AllocHGlobal((IntPtr)size);
	    }

	    public override ptr_t realloc(ptr_t pointer, int size)
	    {
		    // ReAllocHGlobal may move the block, so the caller must use the returned pointer in
		    // place of the old one.
		    return Marshal.ReAllocHGlobal(pointer, (IntPtr)size);
	    }

	    public override void free(ptr_t pointer)
	    {
		    Marshal.FreeHGlobal(pointer);
	    }
    }
}
