/*
 * Parses the two bundled API files through the wrapper library, collects the names of the
 * functions, types and class methods from the last tree it returns, and writes those names into
 * the token file and the TextMate grammar as alternation regexes, so highlighting follows the API.
 * Each enum type found along the way is also added to the shared singleton's enum list. Parse
 * errors are gathered by the callback handler during the wrapper call and only logged afterwards.
 * Both JSON files are rewritten whether or not errors occurred.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using CSharpWrapperZalleviaTeachLanguage;

namespace FTLLanguageServer;

class StaticLanguageDescriptionSynchronisationHelper
{
    public static void syncStaticLanguageDescription(ILogger _logger)
    {
        Interface_Wrapper lib = new Implementation_Wrapper();

        // The handler's error callback is passed to getTypesAndFunctions, which fills myLogs; the
        // loop after that call reads it.
        FTLCallbackHandler callhandler = new FTLCallbackHandler(_logger);

        string apiPath = ExtensionClientConfig.ExtensionPath + Path.DirectorySeparatorChar + "Server" + Path.DirectorySeparatorChar + "api";

        // Each API file is read whole, and a missing file throws before either JSON file is
        // touched.
        string defaultApi = System.IO.File.ReadAllText(apiPath+ Path.DirectorySeparatorChar + "default.api");

        string roboticsApi = System.IO.File.ReadAllText(apiPath + Path.DirectorySeparatorChar + "robotics.api");

        // init resulting unit tree
        List<FtlTree> tree = new List<FtlTree>();

        // build tree object for unit
        lib.getTypesAndFunctions(callhandler.impl_errorLoggingCallback, new api[]
            {
                new api { api_filename = "default.api", api_source = defaultApi+"\n", has_var_global_allowed = true},
                new api { api_filename = "robotics.api", api_source = roboticsApi+"\n", has_var_global_allowed = true},
            }, new Allocator_HGlobal(), tree
            );

        // test wrapper functions for parsing errors 
        foreach (FTLSingleLog singleLog in callhandler.myLogs)
        {
            // One entry is written per logged error, and execution continues with whatever tree
            // was built.
            _logger.LogError("\nError with API file " + singleLog.errorFile + ":\n" + singleLog.errorMessage + "Line: " + singleLog.errorLine + ", Column: " + singleLog.errorColumn);
        }

        string functionRegexExpression = "(";
        string classRegexExpression = "(";
        string methodRegexExpression = "(";

        // Only the last tree is searched; if the list is empty, index -1 throws
        // ArgumentOutOfRangeException.
        FtlTree searchtree = tree[tree.Count - 1];

        List<string> funcStr = new List<string>();
        List<string> classStr = new List<string>();
        List<string> methodStr = new List<string>();

        // look up functions for syntax highlighting
        foreach (var func in searchtree.functions)
        {
            funcStr.Add(func.signature.name);
        }
        // look up classes for syntax highlighting
        foreach (var type in searchtree.types)
        {
            classStr.Add(type.name);

            // look up methods for syntax highlighting
            if (type is FtlClass ftlClass)
                foreach (var method in ftlClass.methods)
                {
                    methodStr.Add(method.signature.name);
                }

            // Nothing here clears CurrentEnumList first, so every call appends its enums again.
            if (type is FtlEnum ftlEnum)
                SharedDataHandler.getInstance().CurrentEnumList.Add(ftlEnum);
        }

        // Descending order puts a longer name before any prefix of it, e.g. "printLine" before
        // "print", so the regex alternation, which takes the first branch that matches, tries the
        // longer name first. Duplicate names are kept.
        funcStr = funcStr.OrderByDescending(x => x).ToList();
        classStr = classStr.OrderByDescending(x => x).ToList();
        methodStr = methodStr.OrderByDescending(x => x).ToList();

        foreach (var func in funcStr)
        {
            // Names are inserted unescaped, so any regex metacharacter in a name acts as regex
            // syntax.
            functionRegexExpression += func + "|";
        }
        foreach (var type in classStr)
        {
        classRegexExpression += type + "|";
        }
        foreach (var meth in methodStr)
        {
        methodRegexExpression += meth + "|";
        }

        // Drops the trailing "|" left by the loops; an empty list gives "()".
        functionRegexExpression = functionRegexExpression.TrimEnd('|') + ")";
        classRegexExpression = classRegexExpression.TrimEnd('|') + ")";
        methodRegexExpression = methodRegexExpression.TrimEnd('|') + ")";

        string tokensPath = ExtensionClientConfig.ExtensionPath + Path.DirectorySeparatorChar + "syntaxes" + Path.DirectorySeparatorChar + "ftlTokens.json";

        // Both files are parsed as dynamic JSON so single entries can be replaced by indexing
        // while the rest stays as read.
        dynamic tokens = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(tokensPath));

        string grammarPath = ExtensionClientConfig.ExtensionPath + Path.DirectorySeparatorChar + "syntaxes" + Path.DirectorySeparatorChar + "ftl.tmLanguage.json";

        dynamic grammar = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(grammarPath));

        // The lookbehind and lookahead reject matches bordered by a word character, e.g. "print"
        // inside "reprint", and (?i) makes the match case-insensitive.
        grammar["repository"]["function"]["patterns"][0]["match"] = "(?<![\\w\\d])(?i)" + functionRegexExpression + "(?![\\w\\d])";

        grammar["repository"]["class"]["patterns"][0]["match"] = "(?<![\\w\\d])(?i)" + classRegexExpression + "(?![\\w\\d])";

        grammar["repository"]["method"]["patterns"][0]["match"] = "(?<![\\w\\d])(?i)" + methodRegexExpression + "(?![\\w\\d])";

        // The token file gets the bare groups, without the boundary checks or case flag used in
        // the grammar.
        tokens["class"] = classRegexExpression;
        tokens["function"] = functionRegexExpression;
        tokens["method"] = methodRegexExpression;

        // Both files are overwritten in place with indented formatting.
        System.IO.File.WriteAllText(tokensPath, JsonConvert.SerializeObject(tokens, Formatting.Indented));
        System.IO.File.WriteAllText(grammarPath, JsonConvert.SerializeObject(grammar, Formatting.Indented));
    }
}
