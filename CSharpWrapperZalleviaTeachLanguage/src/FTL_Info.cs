/*
 * Reads the native library's version string and checks that its major and minor numbers match the
 * start of this assembly's file version.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace CSharpWrapperZalleviaTeachLanguage
{
    public class FTL_Info {
        public const bool is64Bit = true;
        public const string FTL_DLL_NAME = "ftl64.dll";
        public static bool ftlVersionIsValid()
        {
            string version = getFTLVersion();
            string fileversion = typeof(FTL_Info).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            var ftlVersion = version.Split('.');
            var versionInAttribute = fileversion.IndexOf(ftlVersion[0] + "." + ftlVersion[1] + ".");
            return versionInAttribute == 0;
        }
        public static string getFTLVersion()
        {
            IntPtr ftlVersion_p = ftl_private.ftl_version();
            // Reads the native version as an ANSI C string.
            String version = Marshal.PtrToStringAnsi(ftlVersion_p);
            return version;
        }
    }
}
