namespace FTLLanguageServer
{
    class FileUriConverter
    {
        /// <summary>
        /// Turns a URI path into a path of this system and decodes escapes. Example on Windows:
        /// "c:/my%20dir/a.tip" gives "c:\my dir\a.tip"; elsewhere "tmp/my%20dir/a.tip" gives
        /// "/tmp/my dir/a.tip".
        /// </summary>
        public static String convertDocumentPath(String preConvertPath)
        {
            if (Path.DirectorySeparatorChar == '/')
            {
                return "/" + Uri.UnescapeDataString(preConvertPath.TrimStart('/'));
            }
            return Uri.UnescapeDataString(preConvertPath.Replace("/", "\\"));
        }
    }
}
