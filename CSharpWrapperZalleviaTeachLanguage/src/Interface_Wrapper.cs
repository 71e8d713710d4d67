using System.Collections.Generic;

namespace CSharpWrapperZalleviaTeachLanguage
{
    public delegate void errorLoggingCallback(ErrorLog errorLog);
    /// <summary>
    /// Int results are status codes from the teach-language layer; errors come through the callback
    /// as ErrorLog values.
    /// </summary>
    public interface Interface_Wrapper
    {
        int validateProjectWithPrograms(errorLoggingCallback impl_errorLoggingCallback, api[] apis, string project_global_vars, string project_variables_source, program[] programs, Allocator allocator, out List<FtlVar> variables);
        /// <summary>
        /// Results are added to the caller's list rather than returned, so the caller owns that
        /// list.
        /// </summary>
        int getTypesAndFunctions(errorLoggingCallback impl_errorLoggingCallback, api[] apis, Allocator allocator, List<FtlTree> types_and_functions);
        string getApiString(FtlTree types_and_functions);
        string[] getCODESYSString(errorLoggingCallback impl_errorLoggingCallback, api[] apis, Allocator allocator, bool development_True = false);
        string getApiOfCODESYSGvl(string codesysGvl);

    }


    /// <summary>
    /// An API source; global variables in it are an error unless has_var_global_allowed is set.
    /// </summary>
    public class api
    {
        public string api_filename { get; set; }
        public string api_source { get; set; }
        public bool has_var_global_allowed { get; set; }
    }

    /// <summary>
    /// A program: its variable source and its statement source, both handed in under its name.
    /// </summary>
    public class program
    {
        public string name { get; set; }
        public string stmtSource { get; set; }
        public string varSource { get; set; }
    }

    /// <summary>
    /// A declared variable and the name of its type, such as "INT" or "ARRAY[1..3] OF REAL".
    /// </summary>
    public class FtlVar
    {
        public string name { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Tags for the arguments attached to a log entry; FTL_LOG_ARG_END stays 0 and marks that no
    /// argument follows.
    /// </summary>
    public enum LogArgT
    {
        FTL_LOG_ARG_END = 0, /* no data after this element */
        FTL_LOG_ARG_EXPECTED_TOKEN_TYPE, /* data: type string */
        FTL_LOG_ARG_GOT_TOKEN_TYPE, /* data: type string */
        FTL_LOG_ARG_IDENTIFIER, /* data: null terminated string */
        FTL_LOG_ARG_SOURCE_TYPE, /* data: type string as destination type for cast expressions */
        FTL_LOG_ARG_DESTINATION_TYPE, /* data: type string as source type for cast expressions */
        FTL_LOG_ARG_LOCATION, /* data: location string */
        FTL_LOG_ARG_CALLLIST, /* data: concatenated string that denotes the print functions name and its all parameters as types */
    }
    public enum filetype
    {
        /*! File type must be provided. */
        NO_FILETYPE,
        /*! File is an api file. */
        FILETYPE_API,
        /*! File is a project variable file. */
        FILETYPE_PROJECT_VAR,
        /*! File is a program variable file. */
        FILETYPE_PROGRAM_VAR,
        /*! File is a program source file. */
        FILETYPE_PROGRAM_STMTS,
        /*! File is a simple end user script to do some basic calculation. */
        FILETYPE_PROJECT_GLOBAL_VARS,
    }
    /// <summary>
    /// The order follows the native scope values, so inserting a member would shift every later
    /// value.
    /// </summary>
    public enum scope
    {
        /*! Return values for ftl_getScope(). */
        FTL_SCOPE_TYPE_INVALID,
        FTL_SCOPE_TYPE_API,
        FTL_SCOPE_TYPE_PROJECT,
        FTL_SCOPE_TYPE_PROGRAM,
        FTL_SCOPE_TYPE_PROJECT_GLOBAL,
    }

}
