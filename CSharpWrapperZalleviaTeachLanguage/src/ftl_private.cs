/*
 * Declares the native compiler's entry points by P/Invoke with the cdecl convention. Use follows a
 * fixed sequence: ftl_create on a host, then ftl_add_api and ftl_add_source, then reading through
 * count and get-by-index pairs and the descriptor and signature getters, and finally ftl_destroy.
 * String results come back as IntPtr and are copied with Marshal.PtrToStringAnsi; managed string
 * arguments are marshalled as ANSI by default.
 */
using System;
using System.Runtime.InteropServices;

namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// The functions of the native library. Returned strings belong to the native side and stay
    /// valid until ftl_destroy; pointers name its type descriptors, signatures and variables.
    /// </summary>
    static class ftl_private
    {
        /// <summary>
        /// Returned as IntPtr rather than string, because a string return would make the marshaller
        /// free memory that the native side owns.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_version();
        /// <summary>
        /// Maps a numeric error code to its text, returned as a native string pointer.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_error_str(int code);

        /// <summary>
        /// The host pointer must stay valid for as long as the compiler exists.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_create(IntPtr host);
        /// <summary>
        /// After this call, every pointer and string obtained from this compiler is invalid.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ftl_destroy(IntPtr ftl);
        /// <summary>
        /// Checks one source and keeps what it declares; every error goes to the host's log. Returns
        /// 0 or the code of an error.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ftl_add_api(IntPtr ftl, string filename, string source, bool has_var_global_allowed);
        /// <summary>
        /// The type tells the compiler which kind of source this is, and the name is what it
        /// reports the source under.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ftl_add_source(IntPtr ftl, filetype type, string name, string source);

        /// <summary>
        /// Valid indices for ftl_type_get run from 0 to count - 1; the function and variable pairs
        /// below work the same way.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ftl_type_count(IntPtr ftl);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_type_get(IntPtr ftl, int index);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ftl_function_count(IntPtr ftl);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_function_get(IntPtr ftl, int index);
        /// <summary>
        /// Counts every variable the compiler holds, whatever its scope.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ftl_var_count(IntPtr ftl);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_var_get(IntPtr ftl, int index);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_var_get_name(IntPtr var);
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ftl_var_get_type(IntPtr var);
        /// <summary>
        /// The returned scope tells API globals apart from other variables.
        /// </summary>
        [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern scope ftl_getScope(IntPtr var);

        public static class FTL_Types
        {
            /// <summary>
            /// The values 0 through 6 follow declaration order and must match the native numbering.
            /// </summary>
            public enum ftl_type_kind
            {
                FTL_TYPE_BASE,
                FTL_TYPE_ENUM,
                FTL_TYPE_RANGE,
                FTL_TYPE_ALIAS,
                FTL_TYPE_CLASS,
                FTL_TYPE_REFERENCE,
                FTL_TYPE_ARRAY,
            }

            /// <summary>
            /// The name of the type, as a native string; a reference has one too, but the wrapper
            /// does not read it.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_type_desc_get_name(IntPtr type);
            /// <summary>
            /// The kind decides which of the getters below have a meaning for a descriptor.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern ftl_type_kind ftl_type_desc_get_kind(IntPtr type);
            /// <summary>
            /// The aliased type, base class, referenced type or array element; null for the others.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_type_desc_get_base(IntPtr type);
            /// <summary>
            /// Bounds of a range or an array.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_min(IntPtr type);
            /// <summary>
            /// Read together with ftl_type_desc_get_min; for a range or an array, the pair gives
            /// its bounds.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_max(IntPtr type);
            /// <summary>
            /// Members are the values of an enum (with their value) or the own fields of a class
            /// (with their offset and type).
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_member_count(IntPtr type);
            /// <summary>
            /// Valid indices run from 0 to the member count - 1.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_type_desc_get_member_name(IntPtr type, int index);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_member_value(IntPtr type, int index);
            /// <summary>
            /// Only classes use this getter, for the type of a field.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_type_desc_get_member_type(IntPtr type, int index);
            /// <summary>
            /// Only read for classes.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_class_id(IntPtr type);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_type_desc_get_method_count(IntPtr type);
            /// <summary>
            /// Each method comes back as a signature pointer, to be read with the FTL_Signatures
            /// functions.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_type_desc_get_method(IntPtr type, int index);
        }

        /// <summary>
        /// Getters over one signature pointer, which is either a function or a class method.
        /// </summary>
        public static class FTL_Signatures
        {
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_signature_get_name(IntPtr signature);
            /// <summary>
            /// Null for a signature without a return type.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_signature_get_return_type(IntPtr signature);
            /// <summary>
            /// A bool return is marshalled as a 4-byte value by default.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ftl_signature_is_do_allowed(IntPtr signature);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ftl_signature_has_method_arg_info(IntPtr signature);
            /// <summary>
            /// The wrapper stores this as the CODESYS signature CRC of functions and methods.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern uint ftl_signature_get_crc(IntPtr signature);
            /// <summary>
            /// Valid argument indices run from 0 to count - 1.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ftl_signature_get_arg_count(IntPtr signature);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_signature_get_arg_name(IntPtr signature, int index);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ftl_signature_get_arg_type(IntPtr signature, int index);
            /// <summary>
            /// The native values map onto ArgumentDirection in its declaration order.
            /// </summary>
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern ftl_public.ArgumentDirection ftl_signature_get_arg_direction(IntPtr signature, int index);
            [DllImport(FTL_Info.FTL_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ftl_signature_get_arg_has_info(IntPtr signature, int index);
        }
    }
}
