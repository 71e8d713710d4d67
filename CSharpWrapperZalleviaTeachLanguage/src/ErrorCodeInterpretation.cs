/*
 * Keeps the latest nonzero error code and defines the ErrorLog record that host logging fills.
 */
using System;
using System.Collections.Generic;

namespace CSharpWrapperZalleviaTeachLanguage
{
    class ErrorCodeInterpretation
    {
        /// <summary>
        /// Overwrites returnErrorcode only for a nonzero currentErrorCode, so a later success never
        /// clears an earlier failure; the codes 0, 5, 0 leave 5.
        /// </summary>
        public static void checkError(int currentErrorCode, ref int returnErrorcode)
        {
            if (currentErrorCode != 0) { returnErrorcode = currentErrorCode; }
        }
    }

    public class ErrorLog 
    {
        public int code { get; set; }
        public string error_string { get; set; }
        public string filename { get; set; }
        public filetype filetype { get; set; }
        public Int32 line { get; set; }
        public Int32 column { get; set; }

        public List<AdditionalDebugInfo> additionalDebugInfos { get; set; }
    }
}
