using CSharpWrapperZalleviaTeachLanguage;
using Microsoft.Extensions.Logging;

namespace FTLLanguageServer
{
    /// <summary>
    /// One compiler error record as stored in the log list.
    /// </summary>
    class FTLSingleLog
    {
        public String errorMessage;
        public int errorLine;
        public int errorColumn;
        public String errorFile;
        public int errorCode;
        public filetype filetype;
        public FTLSingleLog(string errorMessage, int errorLine, int errorColumn, string errorFile, int errorCode, filetype filetype)
        {
            this.errorMessage = errorMessage;
            this.errorLine = errorLine;
            this.errorColumn = errorColumn;
            this.errorFile = errorFile;
            this.errorCode = errorCode;
            this.filetype = filetype;
        }
    }

    /// <summary>
    /// Collects compiler error reports into myLogs. Entries are only ever appended here, never
    /// removed.
    /// </summary>
    internal class FTLCallbackHandler
    {
        public List<FTLSingleLog> myLogs;

        private ILogger _logger { get; set; }

        public FTLCallbackHandler(ILogger logger)
        {
            _logger = logger;
            this.myLogs = new List<FTLSingleLog>();
        }

        /// <summary>
        /// Formats one error report. Each known debug argument adds a " - name: "value"" line.
        /// Unknown argument types add nothing.
        /// </summary>
        public void impl_errorLoggingCallback(ErrorLog errorLog)
        {
            string debugInfoString = "";
            if (errorLog.additionalDebugInfos is not null)
                for (int i = 0; i < errorLog.additionalDebugInfos.Count; i++)
                {
                    switch (errorLog.additionalDebugInfos[i].type)
                    {
                        // Type 0 entries carry nothing to print.
                        case ((LogArgT)0):
                            continue;
                        case ((LogArgT)5):
                            AdditionalDebugInfoDestinationType tempItem5 = (AdditionalDebugInfoDestinationType)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedDestinationType1: \"" + tempItem5.typeName + "\"\n";
                            continue;
                        case ((LogArgT)1):
                            AdditionalDebugInfoExpectedTokenType tempItem1 = (AdditionalDebugInfoExpectedTokenType)errorLog.additionalDebugInfos[i];
                            // Token ids missing from the token map are skipped instead of throwing
                            // KeyNotFoundException.
                            if (!MapTokenTypes.getInstance().tokens.ContainsKey((int)tempItem1.expectedToken))
                                continue;
                            debugInfoString += " - expectedTokenType: \"" + MapTokenTypes.getInstance().tokens[(int)tempItem1.expectedToken].ToString() + "\"\n";
                            continue;
                        case ((LogArgT)2):
                            AdditionalDebugInfoGotTokenType tempItem2 = (AdditionalDebugInfoGotTokenType)errorLog.additionalDebugInfos[i];
                            if (!MapTokenTypes.getInstance().tokens.ContainsKey((int)tempItem2.gottenToken))
                                continue;
                            debugInfoString += " - gottenTokenType: \"" + MapTokenTypes.getInstance().tokens[(int)tempItem2.gottenToken].ToString() + "\"\n";
                            continue;
                        case ((LogArgT)3):
                            AdditionalDebugInfoIdentifier tempItem3 = (AdditionalDebugInfoIdentifier)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - identifierInfo: \"" + tempItem3.identifiername + "\"\n";
                            continue;
                        case ((LogArgT)6):
                            AdditionalDebugInfoArgLocation tempItem6 = (AdditionalDebugInfoArgLocation)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedLocation: \"" + tempItem6.line.ToString() + ", " + tempItem6.column.ToString() + "\"\n";
                            continue;
                        case ((LogArgT)4):
                            AdditionalDebugInfoSourceType tempItem4 = (AdditionalDebugInfoSourceType)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedSourceType: \"" + tempItem4.typeName + "\"\n";
                            continue;
                    }
                }
            // The file name depends on the file type. Types 2 and 5 both point to the shared
            // global-variables file. Any unlisted type leaves the name empty.
            string currentFile = "";
            switch (errorLog.filetype)
            {
                case ((filetype)1):
                    currentFile = errorLog.filename;
                    break;
                case ((filetype)4):
                    currentFile = errorLog.filename + ".tip";
                    break;
                case ((filetype)3):
                    currentFile = errorLog.filename + ".tid";
                    break;
                case ((filetype)2):
                    currentFile = "_globalvars.tid";
                    break;
                case ((filetype)5):
                    currentFile = "_globalvars.tid";
                    break;
                case ((filetype)0):
                    currentFile = "unknown Filetype";
                    break;

            }

            // The message ends with ":\n" followed by the debug lines, so it still has the colon
            // when there is no debug info.
            myLogs.Add(new FTLSingleLog(errorLog.error_string + ":\n" + debugInfoString, errorLog.line, errorLog.column, currentFile, errorLog.code, errorLog.filetype));
        }
    }
}
