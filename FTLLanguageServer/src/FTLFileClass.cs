/*
 * Holds one document's text together with its path, split into parent directory, base name and a
 * file type that is chosen from the extension.
 */
namespace FTLLanguageServer
{
    /// <summary>
    /// Splits a path at this system's separator into directory, base name and type. Example:
    /// "c:\p\a.tip" gives directory "c:\p\", name "a", type TIP.
    /// </summary>
    internal class FTLFileClass
    {
        public string ParentDirectory { get; set; }
        public string FileName { get; set; }
        public FTLFileType FileType { get; set; }

        public string SourceCode { get; set; }
        /// <summary>
        /// This is assigned only when the path has an extension; otherwise it keeps its default of
        /// false.
        /// </summary>
        public bool IsOpen { get; set; }

        public FTLFileClass(string documentPath, string sourceCode)
        {
            SourceCode = sourceCode;
            // This is the last dot anywhere in the path, so it can also fall inside a directory
            // name.
            int extensionstart = documentPath.LastIndexOf(".");
            // LastIndexOf returns -1 when there is no separator, so this is 0 and never -1.
            int filenamestart = documentPath.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            ParentDirectory = documentPath.Substring(0, filenamestart);
            if (filenamestart == -1)
            {
                FileName = documentPath.Substring(filenamestart);
            }
            // When the path has no dot, FileName and FileType keep their defaults.
            if (extensionstart != -1 && filenamestart != -1)
            {
                string extension = documentPath.Substring(extensionstart, documentPath.Length - extensionstart);
                // The length drops the directory and the extension. For "c:\p\a.tip" (10 chars),
                // 10 - 5 - 4 = 1, so Substring(5, 1) gives "a".
                FileName = documentPath.Substring(filenamestart, documentPath.Length - ParentDirectory.Length - extension.Length);
                // The global-variables name is checked before the extension, so "_globalvars.tid"
                // gets VARS, not TID. An unlisted extension leaves FileType at its default.
                if (documentPath.Contains("_globalvars.tid"))
                {
                    FileType = FTLFileType.VARS;
                }
                else if (".tid".Equals(extension))
                {
                    FileType = FTLFileType.TID;
                }
                else if (".tip".Equals(extension))
                {
                    FileType = FTLFileType.TIP;
                }
                else if (".export".Equals(extension))
                {
                    FileType = FTLFileType.EXPORT;
                }
                IsOpen = false;
            }



        }
    }
}
