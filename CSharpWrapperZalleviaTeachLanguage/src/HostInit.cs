/*
 * Supplies the host callbacks that a native compiler library calls back into, and turns its log
 * reports into ErrorLog records. initHost fills one Host structure with delegates to the static
 * methods here, copies it into memory from the given allocator and returns that pointer; freeHost
 * releases it. log reads the native argument list into AdditionalDebugInfo entries, reports the
 * finished ErrorLog through the registered callback and queues it in errorQueue. The current file
 * name, type and line are static state that the caller sets before compiling, and log and
 * call_program read it. Extern lookups answer with placeholders, and program calls are only
 * recorded per file.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
namespace CSharpWrapperZalleviaTeachLanguage
{
    static class HostInit {
        /// <summary>
        /// The single Host whose delegates are copied to native memory; holding it in a static
        /// field keeps those delegates reachable while native code may call them.
        /// </summary>
        public static Host managedHostHolder;
        public static filetype currentfiletype { get; set; }
        public static string currentfilename { get; set; }
        public static int currentLine { get; set; }
        /// <summary>
        /// Sub-program calls recorded by call_program, keyed by file name; the list for
        /// currentfilename has to exist before that file is compiled.
        /// </summary>
        public static Dictionary<string, List<SubProgramCall>> mapsubprogramcalls = new Dictionary<string, List<SubProgramCall>>();
        /// <summary>
        /// Every ErrorLog passed to the callback, in the order it was reported.
        /// </summary>
        public static Queue<ErrorLog> errorQueue = new Queue<ErrorLog>();
        public class SubProgramCall
        {
            public string subprogramname { get; set; }
            public int lineOfCallStatement { get; set; }
        }
        private static errorLoggingCallback impl_errorLoggingCallback { get; set; }
        private static Allocator allocator { get; set; }
        /// <summary>
        /// Called from the native side for each log message; code selects the error text through
        /// ftl_error_str, and mylocation, when present, gives the file and position.
        /// </summary>
        private static void log(Host myhost, int log, int code, Location mylocation, IntPtr myLogArgTuples)
        {
            List<AdditionalDebugInfo> debugInfos = new List<AdditionalDebugInfo>();

            // The tuples are read as consecutive LogArgTuple structures until one is tagged
            // FTL_LOG_ARG_END; a null pointer means there are no extra arguments.
            if (myLogArgTuples != IntPtr.Zero)
            {
                LogArgTuple curArgs = new LogArgTuple();

                Marshal.PtrToStructure(myLogArgTuples, curArgs);

                while (curArgs.logargt != LogArgT.FTL_LOG_ARG_END)
                {
                    AdditionalDebugInfo debugInfo = new AdditionalDebugInfo();
                    debugInfo.type = curArgs.logargt;

                    // Known tags replace the plain entry with a typed subclass that holds the
                    // decoded value; any other tag keeps the plain entry with only its type set.
                    switch (curArgs.logargt)
                    {
                        case LogArgT.FTL_LOG_ARG_DESTINATION_TYPE:
                            {
                                // For type arguments, value points to a native type descriptor
                                // whose name the library returns as an ANSI string.
                                String typeName = Marshal.PtrToStringAnsi(ftl_private.FTL_Types.ftl_type_desc_get_name(curArgs.value));
                                debugInfo = new AdditionalDebugInfoDestinationType() { typeName = typeName };
                            }
                            break;

                        case LogArgT.FTL_LOG_ARG_EXPECTED_TOKEN_TYPE:
                            {
                                // Token arguments carry the token kind in the pointer value itself
                                // rather than behind it.
                                Int64 expectedToken = (Int64)curArgs.value;
                                debugInfo = new AdditionalDebugInfoExpectedTokenType() { expectedToken = expectedToken };
                            }
                            break;

                        case LogArgT.FTL_LOG_ARG_GOT_TOKEN_TYPE:
                            {
                                Int64 gottenToken = (Int64)curArgs.value;
                                debugInfo = new AdditionalDebugInfoGotTokenType() { gottenToken = gottenToken };
                            }
                            break;

                        case LogArgT.FTL_LOG_ARG_LOCATION:
                            {

                                Location location = new Location();
                                // A null location pointer is recorded as line and column -1, the
                                // same fallback used below when the whole message has no location.
                                if (curArgs.value != IntPtr.Zero)
                                {
                                    Marshal.PtrToStructure(curArgs.value, location);

                                }
                                else
                                {
                                    location = new Location() { column = -1, line = -1 };
                                }
                                debugInfo = new AdditionalDebugInfoArgLocation() { line = location.line, column = location.column };
                            }
                            break;

                        case LogArgT.FTL_LOG_ARG_SOURCE_TYPE:
                            {
                                String typeName = Marshal.PtrToStringAnsi(ftl_private.FTL_Types.ftl_type_desc_get_name(curArgs.value));
                                debugInfo = new AdditionalDebugInfoSourceType() { typeName = typeName };
                            }
                            break;
                        case LogArgT.FTL_LOG_ARG_IDENTIFIER:
                            {
                                String identifiername = Marshal.PtrToStringAnsi(curArgs.value);
                                debugInfo = new AdditionalDebugInfoIdentifier() { identifiername = identifiername };
                            }
                            break;
                    }
                    debugInfos.Add(debugInfo);
   

                    // Advances by the marshalled size of one tuple to reach the next element of
                    // the native array.
                    myLogArgTuples += Marshal.SizeOf(curArgs);

                    if (myLogArgTuples == IntPtr.Zero)
                    {
                        break;
                    }

                    curArgs = new LogArgTuple();
                    Marshal.PtrToStructure(myLogArgTuples, curArgs);
                }
            }
            IntPtr stringError = ftl_private.ftl_error_str(code);
            string error_string = Marshal.PtrToStringAnsi(stringError);

            ErrorLog[] testarray = errorQueue.ToArray();
            ErrorLog myErrorLog = null;
            // Without a location, the error is attributed to currentfilename with line and column
            // -1.
            if (mylocation != null)
            {
                myErrorLog = new ErrorLog { code = code, error_string = error_string, filename = mylocation.filename, filetype = currentfiletype, line = mylocation.line, column = mylocation.column, additionalDebugInfos = debugInfos };
            }
            else
            {
                myErrorLog = new ErrorLog { code = code, error_string = error_string, filename = currentfilename, line = -1, column = -1, filetype = currentfiletype, additionalDebugInfos = debugInfos };
            }

            // An entry that Equals one already in the queue is neither reported nor queued again.
            for (int x = 0; x < testarray.Length; x++)
            {
                if (testarray[x].Equals(myErrorLog))
                {
                    return;
                }
            }
            
            // The callback sees the entry before it is added to errorQueue.
            impl_errorLoggingCallback(myErrorLog);

            errorQueue.Enqueue(myErrorLog);

        }

        /// <summary>
        /// A null pointer is treated as a fresh allocation of size bytes, as C realloc does.
        /// </summary>
        public static IntPtr realloc(Host myhost, IntPtr pointer, int size)
        {

            if (pointer == IntPtr.Zero)
            {
                return allocator.alloc(size);

            }
            else return allocator.realloc(pointer,size);
        }

        public static void free(Host myhost, IntPtr pointer)
        {
            allocator.free(pointer);
        }

        public static IntPtr dummyVar_p { get; set; }

        /// <summary>
        /// Does nothing; every extern function and method lookup hands it back, so calls to those
        /// externs have no effect.
        /// </summary>
        public static void dummyFunction(IntPtr opaque, IntPtr args, UInt64 args_size)
        {
        }

        public static externfunction dummyfunctionholder = dummyFunction;

        public static externmethod dummymethodholder = dummyFunction;

        /// <summary>
        /// Every lookup succeeds with dummyFunction and leaves opaque unchanged.
        /// </summary>
        public static bool lookup_extern_function(Host myhost, IntPtr myfunction, ref externfunction myexternfunction, ref IntPtr opaque)
        {
            myexternfunction = dummyfunctionholder;
            return true;
        }

        public static bool lookup_extern_method(Host myhost, IntPtr mymethod, ref externmethod myexternmethod, ref IntPtr opaque)
        {
            myexternmethod = dummymethodholder;
            return true;
        }

        public static bool lookup_extern_var(Host myhost, String id, IntPtr type, ref IntPtr externVar)
        {
            // Every extern variable, whatever its id or type, resolves to the same four-byte block
            // allocated in initHost.
            externVar = dummyVar_p;
            return true;
        }
        public static int call_program(Host myhost, IntPtr mythread, string program)
        {
            // Records the called program name and currentLine under the current file, and throws
            // KeyNotFoundException if no list exists for currentfilename; it returns 0, as
            // run_program and kill_program do.
            mapsubprogramcalls[currentfilename].Add(new SubProgramCall { subprogramname = program, lineOfCallStatement = currentLine });
            return 0;
        }
        public static int run_program(Host myhost, IntPtr mythread, string program)
        {
            return 0;
        }
        public static int kill_program(Host myhost, IntPtr mythread, string program)
        {
            return 0;
        }
        public static IntPtr initHost(errorLoggingCallback impl_errorLoggingCallback, Allocator allocator)
        {
            // The callback is replaced on every call, but the Host delegates and the allocator are
            // set only on the first call, so later calls keep the first allocator.
            HostInit.impl_errorLoggingCallback = impl_errorLoggingCallback;
            if (managedHostHolder == null)
            {
                managedHostHolder = new Host();

                managedHostHolder.log = log;
                managedHostHolder.realloc = realloc;
                managedHostHolder.free = free;
                managedHostHolder.lookup_extern_function = lookup_extern_function;
                managedHostHolder.lookup_extern_method = lookup_extern_method;
                managedHostHolder.lookup_extern_var = lookup_extern_var;
                managedHostHolder.call_program = call_program;
                managedHostHolder.run_program = run_program;
                managedHostHolder.kill_program = kill_program;
                HostInit.allocator = allocator;
            
            }
            // Each call allocates a new placeholder block and a new Host copy; freeHost releases
            // the block that dummyVar_p currently points to and the host pointer it is given.
            dummyVar_p = HostInit.allocator.alloc(4);
            var host_p = HostInit.allocator.alloc(Marshal.SizeOf(typeof(Host))); // allocate in unmanaged memory
            // Copies the delegate fields into the unmanaged layout of Host so the native side can
            // call back through them.
            Marshal.StructureToPtr(managedHostHolder, host_p, true);
            return host_p;
        }
        public static void freeHost(IntPtr host_p)
        {
            allocator.free(dummyVar_p);
            allocator.free(host_p);
        }
    }
}
