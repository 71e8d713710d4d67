/*
 * Collects error reports, which arrive through a callback, into a list of FTLSingleLog entries.
 * For each ErrorLog, its additional debug infos are rendered as indented " - name: \"value\""
 * lines and appended to the error string. Token ids are translated to names through the
 * MapTokenTypes singleton. The file type decides which file name the entry reports.
 */
using CSharpWrapperZalleviaTeachLanguage;
using Microsoft.Extensions.Logging;

namespace FTLLanguageServer
{
    /// <summary>
    /// One collected diagnostic, with the message already including the rendered debug lines.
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

    internal class FTLCallbackHandler
    {
        /// <summary>
        /// Entries are appended in callback order and are never removed here.
        /// </summary>
        public List<FTLSingleLog> myLogs;

        private ILogger _logger { get; set; }

        public FTLCallbackHandler(ILogger logger)
        {
            _logger = logger;
            this.myLogs = new List<FTLSingleLog>();
        }

        /// <summary>
        /// The switch uses continue for each case, so unmatched info types also fall through and
        /// add nothing.
        /// </summary>
        public void impl_errorLoggingCallback(ErrorLog errorLog)
        {
            string debugInfoString = "";
            // With a null info list the message still ends with ":\n" and has no debug lines after
            // it.
            if (errorLog.additionalDebugInfos is not null)
                for (int i = 0; i < errorLog.additionalDebugInfos.Count; i++)
                {
                    switch (errorLog.additionalDebugInfos[i].type)
                    {
                        // End entries carry nothing to print.
                        case LogArgT.FTL_LOG_ARG_END:
                            continue;
                        case LogArgT.FTL_LOG_ARG_DESTINATION_TYPE:
                            // Each cast relies on the info's type tag matching its subclass; a
                            // mismatch throws InvalidCastException.
                            AdditionalDebugInfoDestinationType destinationTypeInfo = (AdditionalDebugInfoDestinationType)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedDestinationType1: \"" + destinationTypeInfo.typeName + "\"\n";
                            continue;
                        case LogArgT.FTL_LOG_ARG_EXPECTED_TOKEN_TYPE:
                            AdditionalDebugInfoExpectedTokenType expectedTokenInfo = (AdditionalDebugInfoExpectedTokenType)errorLog.additionalDebugInfos[i];
                            // Token ids missing from the map are skipped silently, which avoids a
                            // KeyNotFoundException from the indexer below.
                            if (!MapTokenTypes.getInstance().tokens.ContainsKey((int)expectedTokenInfo.expectedToken))
                                continue;
                            debugInfoString += " - expectedTokenType: \"" + MapTokenTypes.getInstance().tokens[(int)expectedTokenInfo.expectedToken].ToString() + "\"\n";
                            continue;
                        case LogArgT.FTL_LOG_ARG_GOT_TOKEN_TYPE:
                            AdditionalDebugInfoGotTokenType gotTokenInfo = (AdditionalDebugInfoGotTokenType)errorLog.additionalDebugInfos[i];
                            if (!MapTokenTypes.getInstance().tokens.ContainsKey((int)gotTokenInfo.gottenToken))
                                continue;
                            debugInfoString += " - gottenTokenType: \"" + MapTokenTypes.getInstance().tokens[(int)gotTokenInfo.gottenToken].ToString() + "\"\n";
                            continue;
                        case LogArgT.FTL_LOG_ARG_IDENTIFIER:
                            AdditionalDebugInfoIdentifier identifierInfo = (AdditionalDebugInfoIdentifier)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - identifierInfo: \"" + identifierInfo.identifiername + "\"\n";
                            continue;
                        case LogArgT.FTL_LOG_ARG_LOCATION:
                            AdditionalDebugInfoArgLocation locationInfo = (AdditionalDebugInfoArgLocation)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedLocation: \"" + locationInfo.line.ToString() + ", " + locationInfo.column.ToString() + "\"\n";
                            continue;
                        case LogArgT.FTL_LOG_ARG_SOURCE_TYPE:
                            AdditionalDebugInfoSourceType sourceTypeInfo = (AdditionalDebugInfoSourceType)errorLog.additionalDebugInfos[i];
                            debugInfoString += " - expectedSourceType: \"" + sourceTypeInfo.typeName + "\"\n";
                            continue;
                    }
                }
            // The file name depends on the file type. Project variables and project global variables
            // both point to the shared global-variables file. Any unlisted type leaves the name empty.
            string currentFile = "";
            switch (errorLog.filetype)
            {
                case filetype.FILETYPE_API:
                    currentFile = errorLog.filename;
                    break;
                case filetype.FILETYPE_PROGRAM_STMTS:
                    // For example, filename "main" gives "main.tip", and the same name under
                    // FILETYPE_PROGRAM_VAR gives "main.tid".
                    currentFile = errorLog.filename + ".tip";
                    break;
                case filetype.FILETYPE_PROGRAM_VAR:
                    currentFile = errorLog.filename + ".tid";
                    break;
                case filetype.FILETYPE_PROJECT_VAR:
                    currentFile = "_globalvars.tid";
                    break;
                case filetype.FILETYPE_PROJECT_GLOBAL_VARS:
                    currentFile = "_globalvars.tid";
                    break;
                case filetype.NO_FILETYPE:
                    currentFile = "unknown Filetype";
                    break;

            }

            // For example, error string "E" with one identifier info "foo" gives the message "E:\n
            // - identifierInfo: \"foo\"\n", stored with the log's own line, column and code.
            myLogs.Add(new FTLSingleLog(errorLog.error_string + ":\n" + debugInfoString, errorLog.line, errorLog.column, currentFile, errorLog.code, errorLog.filetype));
        }
    }
}
