/*
 * Drives the native teach-language compiler through the imported functions and turns what it holds
 * into managed trees and text. Each public method that compiles builds a host from the error
 * callback and allocator, creates a compiler on it, feeds sources through addApi and addSource,
 * reads results with count-and-index loops, and destroys the compiler before freeing the host.
 * readTree, readType and readSignature share one dictionary per tree that maps native descriptor
 * pointers to managed objects, so a descriptor met twice yields the same object. Text output comes
 * from visitors walked over a tree: an API text, or one CODESYS export per API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using static CSharpWrapperZalleviaTeachLanguage.ftl_private;

namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// Runs the native compiler: each call makes its host and a compiler, hands in the sources in
    /// order and frees both before it returns. Errors reach the callback while a source is handed in.
    /// </summary>
    public class Implementation_Wrapper : Interface_Wrapper
    {
        /// <summary>
        /// Feeds everything into one compiler in a fixed order: the APIs, then the project's global
        /// variables, then the project variables, then each program's pair of sources. On return,
        /// variables lists every variable the compiler holds at the end, and the result is the code
        /// built up by checkError.
        /// </summary>
        public int validateProjectWithPrograms(errorLoggingCallback impl_errorLoggingCallback, api[] apis, string project_global_vars, string project_variables_source, program[] programs, Allocator allocator, out List<FtlVar> variables)
        {
            // Passed by reference to checkError together with each step's result, and returned at
            // the end.
            int returnErrorcode = 0;
            // The host wraps the callback and the allocator; the compiler created on it uses it
            // until both are freed below.
            IntPtr host_p = HostInit.initHost(impl_errorLoggingCallback, allocator);
            IntPtr ftl = ftl_create(host_p);
            foreach (api api in apis)
            {
                ErrorCodeInterpretation.checkError(addApi(ftl, api), ref returnErrorcode);
            }
            ErrorCodeInterpretation.checkError(addSource(ftl, filetype.FILETYPE_PROJECT_GLOBAL_VARS, "project_global_vars", project_global_vars), ref returnErrorcode);
            ErrorCodeInterpretation.checkError(addSource(ftl, filetype.FILETYPE_PROJECT_VAR, "project_variables", project_variables_source), ref returnErrorcode);
            // A program's variables are handed in right before its statements, both under its name.
            foreach (program program in programs)
            {
                ErrorCodeInterpretation.checkError(addSource(ftl, filetype.FILETYPE_PROGRAM_VAR, program.name, program.varSource), ref returnErrorcode);
                ErrorCodeInterpretation.checkError(addSource(ftl, filetype.FILETYPE_PROGRAM_STMTS, program.name, program.stmtSource), ref returnErrorcode);
            }

            // Lists each variable the compiler holds after all sources, with its name and the name
            // of its type.
            variables = new List<FtlVar>();
            // The strings are copied into managed ones here because native strings stay valid only
            // until ftl_destroy below.
            for (int i = 0; i < ftl_var_count(ftl); i++)
            {
                IntPtr var = ftl_var_get(ftl, i);
                variables.Add(new FtlVar { name = Marshal.PtrToStringAnsi(ftl_var_get_name(var)), type = Marshal.PtrToStringAnsi(FTL_Types.ftl_type_desc_get_name(ftl_var_get_type(var))) });
            }
            // Torn down in reverse order of creation: the compiler, which was made on host_p, goes
            // before the host.
            ftl_destroy(ftl);
            HostInit.freeHost(host_p);
            return returnErrorcode;
        }

        /// <summary>
        /// Adds one tree to types_and_functions per API, in API order. Because the APIs go into one
        /// compiler, tree i is read after API i and holds everything from APIs 0..i.
        /// </summary>
        public int getTypesAndFunctions(errorLoggingCallback impl_errorLoggingCallback, api[] apis, Allocator allocator, List<FtlTree> types_and_functions)
        {
            int returnErrorcode = 0;
            IntPtr host_p = HostInit.initHost(impl_errorLoggingCallback, allocator);
            IntPtr ftl = ftl_create(host_p);
            // Names declared by the APIs handled so far, in the order they were first seen.
            List<string> names = new List<string>();
            // Tree i holds all that APIs 0..i declared; preNames are the names of the APIs before i.
            foreach (api api in apis)
            {
                ErrorCodeInterpretation.checkError(addApi(ftl, api), ref returnErrorcode);
                // A fresh read after each API, so every tree has its own objects and shares none
                // with the other trees.
                FtlTree tree = readTree(ftl);
                tree.preNames = names;
                // Names in this tree that were not there before. Example: if API 0 declares type T
                // and function f, and API 1 declares type U, then tree 1 has types T and U, so
                // thisNames is [T, U, f] minus [T, f], which is [U]. Except also drops duplicates.
                tree.thisNames = tree.types.Select(t => t.name).Concat(tree.functions.Select(f => f.signature.name)).Concat(tree.globalVars.Select(g => g.name)).Except(names).ToList();
                // A new list is built each time, so the preNames already handed to earlier trees
                // are never changed.
                names = names.Concat(tree.thisNames).ToList();
                types_and_functions.Add(tree);
            }
            ftl_destroy(ftl);
            HostInit.freeHost(host_p);
            return returnErrorcode;
        }

        /// <summary>
        /// Walks the whole tree with the API visitor and returns the text it collected; no native
        /// call is made.
        /// </summary>
        public string getApiString(FtlTree types_and_functions)
        {
            APIGenerationVisitor visitor = new APIGenerationVisitor();
            types_and_functions.acceptAll(visitor);
            return visitor.apiSourceText;
        }

        /// <summary>
        /// One export document per API, holding what that API added to the ones before it.
        /// </summary>
        public string[] getCODESYSString(errorLoggingCallback impl_errorLoggingCallback, api[] apis, Allocator allocator, bool development_True = false)
        {
            List<FtlTree> trees = new List<FtlTree>();
            // Fills trees with one tree per API in API order, so trees[i] below belongs to
            // apis[i].
            getTypesAndFunctions(impl_errorLoggingCallback, apis, allocator, trees);
            string[] exports = new string[apis.Length];
            for (int i = 0; i < apis.Length; i++)
            {
                // A fresh stream and exporter for each API, so each array entry holds exactly one
                // document.
                MemoryStream memoryStream = new MemoryStream();
                CODESYSExporter exporter = new CODESYSExporter(new StreamWriter(memoryStream));
                exporter.start();
                // The visitor gets this API's own source text together with its cumulative tree.
                trees[i].acceptAll(new CODESYSGenerationVisitor(apis[i].api_source, trees[i], exporter, development_True));
                exporter.finish();
                // The bytes are taken only after finish and are decoded as UTF-8.
                exports[i] = Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            return exports;
        }

        /// <summary>
        /// Reads the string literal of API_ out of the GVL text and undoes its $ escapes; it ends at
        /// the first quote that is not escaped as $'.
        /// </summary>
        public string getApiOfCODESYSGvl(string codesysGvl)
        {
            // Group 1 is the literal's body: a sequence of either "$" followed by any character or
            // any character other than a quote or "$". If nothing matches, Groups[1].Value is
            // empty and so is the result.
            Match literal = Regex.Match(codesysGvl, @"API_\s*:\s*STRING\(API_LEN_\)\s*:=\s*'((?:\$.|[^'$])*)'");
            // "$R$N" must be tried before the single-character case, or it would become "RN".
            // Example: the body a$'b$R$Nc becomes a'b, a newline, then c; "$$" becomes "$".
            return Regex.Replace(literal.Groups[1].Value, @"\$(R\$N|.)", m => m.Groups[1].Value == "R$N" ? "\n" : m.Groups[1].Value);
        }

        private static int addApi(IntPtr ftl, api api)
        {
            // Records the kind and name of the source being added before the native call, so they
            // refer to this API while it is checked.
            HostInit.currentfiletype = filetype.FILETYPE_API;
            HostInit.currentfilename = api.api_filename;
            return ftl_add_api(ftl, api.api_filename, api.api_source, api.has_var_global_allowed);
        }

        private static int addSource(IntPtr ftl, filetype type, string name, string source)
        {
            // Set before ftl_add_source for the same reason as in addApi.
            HostInit.currentfiletype = type;
            HostInit.currentfilename = name;
            return ftl_add_source(ftl, type, name, source);
        }

        /// <summary>
        /// Builds the tree of all that the compiler holds now; within it each native type is one
        /// object, so a class's baseclass is the object in types.
        /// </summary>
        private static FtlTree readTree(IntPtr ftl)
        {
            FtlTree tree = new FtlTree();
            // Maps native descriptor pointers to managed types for this tree only; readType and
            // readSignature fill it and read from it.
            Dictionary<IntPtr, FtlType> types = new Dictionary<IntPtr, FtlType>();
            for (int i = 0; i < ftl_type_count(ftl); i++)
            {
                // Top-level types in native index order. Each one is registered in types, so
                // fields, signatures and variables read later reuse the same objects.
                tree.types.Add((FtlBaseType)readType(ftl_type_get(ftl, i), types));
            }
            for (int i = 0; i < ftl_function_count(ftl); i++)
            {
                IntPtr signature = ftl_function_get(ftl, i);
                // The name, return type and arguments, together with the CRC, all come from the
                // same signature pointer.
                tree.functions.Add(new FtlFunction { signature = readSignature(signature, types), codesysSigCRC = FTL_Signatures.ftl_signature_get_crc(signature) });
            }
            for (int i = 0; i < ftl_var_count(ftl); i++)
            {
                IntPtr var = ftl_var_get(ftl, i);
                // Only variables with API scope become global variables of the tree.
                if (ftl_getScope(var) == scope.FTL_SCOPE_TYPE_API)
                {
                    tree.globalVars.Add(new FtlGlobalVar { name = Marshal.PtrToStringAnsi(ftl_var_get_name(var)), type = readType(ftl_var_get_type(var), types) });
                }
            }
            // Adds each class to the childs of every ancestor, not just its direct parent.
            // Example: if C extends B and B extends A, then C goes into B.childs and A.childs, and
            // B goes into A.childs.
            foreach (FtlClass ftlClass in tree.types.OfType<FtlClass>())
            {
                for (FtlClass ancestor = ftlClass.baseclass; ancestor != null; ancestor = ancestor.baseclass)
                {
                    ancestor.childs.Add(ftlClass);
                }
            }
            return tree;
        }

        /// <summary>
        /// Returns the managed object for a native type descriptor, creating it on first sight. The
        /// kind decides what gets read: the base pointer is the aliased type, base class,
        /// referenced type or array element.
        /// </summary>
        private static FtlType readType(IntPtr type, Dictionary<IntPtr, FtlType> types)
        {
            // Any descriptor already read, including a class still being built, comes back as the
            // same object.
            if (types.TryGetValue(type, out FtlType known))
            {
                return known;
            }
            string name = Marshal.PtrToStringAnsi(FTL_Types.ftl_type_desc_get_name(type));
            IntPtr baseType = FTL_Types.ftl_type_desc_get_base(type);
            switch (FTL_Types.ftl_type_desc_get_kind(type))
            {
                case FTL_Types.ftl_type_kind.FTL_TYPE_ENUM:
                    FtlEnum ftlEnum = new FtlEnum { name = name };
                    for (int i = 0; i < FTL_Types.ftl_type_desc_get_member_count(type); i++)
                    {
                        ftlEnum.enumvalues.Add(new FtlEnumValue { name = Marshal.PtrToStringAnsi(FTL_Types.ftl_type_desc_get_member_name(type, i)), value = FTL_Types.ftl_type_desc_get_member_value(type, i) });
                    }
                    return types[type] = ftlEnum;
                case FTL_Types.ftl_type_kind.FTL_TYPE_RANGE:
                    return types[type] = new FtlRange { name = name, min_value = FTL_Types.ftl_type_desc_get_min(type), max_value = FTL_Types.ftl_type_desc_get_max(type) };
                case FTL_Types.ftl_type_kind.FTL_TYPE_ALIAS:
                    // The aliased type is read first, then the alias is registered under its own
                    // pointer.
                    return types[type] = new FtlAlias { name = name, aliasedType = (FtlBaseType)readType(baseType, types) };
                case FTL_Types.ftl_type_kind.FTL_TYPE_CLASS:
                    FtlClass ftlClass = new FtlClass { name = name, classID = FTL_Types.ftl_type_desc_get_class_id(type) };
                    // Known before its members are read, so a field or method can name its own class.
                    types[type] = ftlClass;
                    // A class without a base class has a null base pointer, and baseclass stays
                    // null.
                    if (baseType != IntPtr.Zero)
                    {
                        ftlClass.baseclass = (FtlClass)readType(baseType, types);
                    }
                    for (int i = 0; i < FTL_Types.ftl_type_desc_get_member_count(type); i++)
                    {
                        // For a class, the member value is the field's offset, stored as uint.
                        ftlClass.own_fields.Add(new FtlField { name = Marshal.PtrToStringAnsi(FTL_Types.ftl_type_desc_get_member_name(type, i)), offset = (uint)FTL_Types.ftl_type_desc_get_member_value(type, i), type = readType(FTL_Types.ftl_type_desc_get_member_type(type, i), types) });
                    }
                    for (int i = 0; i < FTL_Types.ftl_type_desc_get_method_count(type); i++)
                    {
                        IntPtr method = FTL_Types.ftl_type_desc_get_method(type, i);
                        // Each method keeps a link to its owner class, and its CRC comes from the
                        // method's signature.
                        ftlClass.methods.Add(new FtlMethod { signature = readSignature(method, types), owner = ftlClass, has_method_arg_info = FTL_Signatures.ftl_signature_has_method_arg_info(method), codesysSigCRC = FTL_Signatures.ftl_signature_get_crc(method) });
                    }
                    return ftlClass;
                case FTL_Types.ftl_type_kind.FTL_TYPE_REFERENCE:
                    // A reference has no name of its own; it only points at the referenced type.
                    return types[type] = new FtlReference { referencedType = readType(baseType, types) };
                case FTL_Types.ftl_type_kind.FTL_TYPE_ARRAY:
                    // The array's bounds come from the same min and max getters that a range uses.
                    return types[type] = new FtlArray { type = readType(baseType, types), lowerBound = FTL_Types.ftl_type_desc_get_min(type), upperBound = FTL_Types.ftl_type_desc_get_max(type) };
                default:
                    // Base types and any other kind are kept as plain named types.
                    return types[type] = new FtlBaseType { name = name };
            }
        }

        /// <summary>
        /// Builds the managed signature through readType, so argument and return types share
        /// objects with the tree's types.
        /// </summary>
        private static FtlSignature readSignature(IntPtr signature, Dictionary<IntPtr, FtlType> types)
        {
            IntPtr returnType = FTL_Signatures.ftl_signature_get_return_type(signature);
            // A null return-type pointer leaves return_type null instead of reading a type.
            FtlSignature ftlSignature = new FtlSignature
            {
                name = Marshal.PtrToStringAnsi(FTL_Signatures.ftl_signature_get_name(signature)),
                return_type = returnType == IntPtr.Zero ? null : readType(returnType, types),
                is_do_allowed = FTL_Signatures.ftl_signature_is_do_allowed(signature)
            };
            // Arguments are read in native index order, each with its direction and whether it has
            // argument info.
            for (int i = 0; i < FTL_Signatures.ftl_signature_get_arg_count(signature); i++)
            {
                ftlSignature.arguments.Add(new FtlArgument
                {
                    name = Marshal.PtrToStringAnsi(FTL_Signatures.ftl_signature_get_arg_name(signature, i)),
                    type = readType(FTL_Signatures.ftl_signature_get_arg_type(signature, i), types),
                    direction = FTL_Signatures.ftl_signature_get_arg_direction(signature, i),
                    has_arg_info = FTL_Signatures.ftl_signature_get_arg_has_info(signature, i)
                });
            }
            return ftlSignature;
        }
    }
}
