namespace FTLLanguageServer
{
    class FileUriConverter
    {
        /// <summary>
        /// Turns a URI path into a backslash path and decodes escapes. Example: "c:/my%20dir/a.tip"
        /// gives "c:\my dir\a.tip".
        /// </summary>
        public static String convertDocumentPath(String preConvertPath)
        {
            return Uri.UnescapeDataString(preConvertPath.Replace("/", "\\"));
        }
    }
}
