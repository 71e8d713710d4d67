/*
 * Exercises the API tooling of Implementation_Wrapper on small API sources and on sample.api.
 * getTypesAndFunctions parses the sources in order and returns one tree per source, each also
 * holding what earlier sources declared. getApiString prints a tree back as API text,
 * getCODESYSString turns each source into an XML export of named items with Text bodies, and
 * getApiOfCODESYSGvl recovers the source from the API_ item's text. Parse problems reach the
 * shared errors list through the callback. baseApi and moreApi form a chain in which C extends B
 * and B extends A.
 */
using System.Xml.Linq;
using CSharpWrapperZalleviaTeachLanguage;
using Xunit;

// HostInit keeps the callback of the running call in a static, so calls must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTL.Tests
{
    public class WrapperTests
    {
        /// <summary>
        /// Declares two types, a class A with two public fields and one method taking an input, a
        /// derived class B with one field, and a function with no return type. It declares no
        /// global.
        /// </summary>
        const string baseApi = @"TYPE
    Color : (RED, GREEN);
    Small : DINT (-5..5);
END_TYPE
CLASS A
    VAR PUBLIC
        flag : BOOL;
        value : LREAL;
    END_VAR
    METHOD EXTERN start : BOOL
        VAR_INPUT x : INT; END_VAR
    END_METHOD
END_CLASS
CLASS B EXTENDS A
    VAR PUBLIC count : INT; END_VAR
END_CLASS
FUNCTION EXTERN first
END_FUNCTION
";
        /// <summary>
        /// This source is meaningful only when read after baseApi, since C extends B and second
        /// returns Color. It also declares the single global g.
        /// </summary>
        const string moreApi = @"CLASS C EXTENDS B
    METHOD EXTERN stop
    END_METHOD
END_CLASS
FUNCTION EXTERN second : Color
END_FUNCTION
VAR_GLOBAL EXTERN
    g : C;
END_VAR
";
        /// <summary>
        /// One wrapper serves all calls of a test; the assembly attribute above keeps calls from
        /// overlapping.
        /// </summary>
        readonly Implementation_Wrapper wrapper = new Implementation_Wrapper();
        readonly List<ErrorLog> errors = new List<ErrorLog>();

        /// <summary>
        /// File names are numbered by position (api0.api, api1.api and so on), and every source may
        /// declare globals.
        /// </summary>
        static api[] apis(params string[] sources) =>
            sources.Select((source, i) => new api { api_filename = $"api{i}.api", api_source = source, has_var_global_allowed = true }).ToArray();

        /// <summary>
        /// The wrapper fills the trees list in place, one entry per API; errors go to the shared
        /// list instead of being returned.
        /// </summary>
        List<FtlTree> read(params api[] apis)
        {
            List<FtlTree> trees = new List<FtlTree>();
            wrapper.getTypesAndFunctions(errors.Add, apis, new Allocator_HGlobal(), trees);
            return trees;
        }

        /// <summary>
        /// Line endings are turned into LF so that the round trip through the export can be
        /// compared with the exact source.
        /// </summary>
        static string sample() => File.ReadAllText("sample.api").Replace("\r\n", "\n");

        // the text of the item that the export writes under a name, by default the API_ GVL
        static string apiGvl(string export, string name = "API_") => string.Join("\n", XDocument.Parse(export).Descendants("Single")
            .First(e => (string)e.Attribute("Name") == "Name" && e.Value == name).Parent.Parent
            .Descendants("Single").Where(e => (string)e.Attribute("Name") == "Text").Select(e => e.Value));

        [Fact]
        public void getTypesAndFunctions_gives_one_cumulative_tree_per_api()
        {
            List<FtlTree> trees = read(apis(baseApi, moreApi));

            Assert.Empty(errors);
            Assert.Equal(2, trees.Count);
            // The second tree repeats the first tree's types before adding C, so the trees are
            // cumulative.
            Assert.Equal(new[] { "Color", "Small", "A", "B" }, trees[0].types.Select(t => t.name));
            Assert.Equal(new[] { "Color", "Small", "A", "B", "C" }, trees[1].types.Select(t => t.name));
            Assert.Equal(new[] { "first", "second" }, trees[1].functions.Select(f => f.signature.name));
            Assert.Equal("g", Assert.Single(trees[1].globalVars).name);
            Assert.Empty(trees[0].preNames);
            // thisNames lists what a source declares at top level: types, then functions, then
            // globals. Class fields and methods are not listed.
            Assert.Equal(new[] { "Color", "Small", "A", "B", "first" }, trees[0].thisNames);
            // The names from earlier sources become the preNames of the next tree.
            Assert.Equal(trees[0].thisNames, trees[1].preNames);
            Assert.Equal(new[] { "C", "second", "g" }, trees[1].thisNames);
        }

        [Fact]
        public void tree_rules_classes_fields_and_signatures()
        {
            FtlTree tree = read(apis(baseApi, moreApi))[1];
            FtlClass a = (FtlClass)tree.types[2], b = (FtlClass)tree.types[3], c = (FtlClass)tree.types[4];

            // one object per type, all descendants in childs, unique ids above 0
            Assert.Same(b, c.baseclass);
            Assert.Same(a, b.baseclass);
            // childs is transitive: C appears under A as well as under B.
            Assert.Equal(new[] { b, c }, a.childs);
            Assert.Equal(new[] { c }, b.childs);
            // Counting the distinct positive ids shows that the three classes received different
            // ids, each above 0.
            Assert.Equal(3, new[] { a.classID, b.classID, c.classID }.Where(id => id > 0).Distinct().Count());
            Assert.Same(a, a.methods[0].owner);
            // built-in types only where referenced; enum values count from 0; range bounds
            Assert.DoesNotContain(tree.types, t => t.name == "BOOL");
            Assert.Equal("BOOL", ((FtlBaseType)a.own_fields[0].type).name);
            Assert.Equal(new[] { 0, 1 }, ((FtlEnum)tree.types[0]).enumvalues.Select(v => v.value));
            Assert.Equal((-5, 5), (((FtlRange)tree.types[1]).min_value, ((FtlRange)tree.types[1]).max_value));
            // offsets follow CLASSID_, the base's fields and alignment
            Assert.Equal(new uint[] { 4, 8 }, a.own_fields.Select(f => f.offset));
            Assert.Equal(16u, b.own_fields[0].offset);
            // signatures: arguments, return type, and a CRC that follows the declaration
            FtlArgument x = Assert.Single(a.methods[0].signature.arguments);
            Assert.Equal(("x", ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN, "INT"), (x.name, x.direction, ((FtlBaseType)x.type).name));
            // The return type of second is the same Color object that is in the types list.
            Assert.Same(tree.types[0], tree.functions[1].signature.return_type);
            uint crc = a.methods[0].codesysSigCRC;
            // Reading baseApi alone gives start the same CRC, so the CRC depends on the
            // declaration, not on what else was read. Changing x to DINT changes the CRC, and C's
            // stop has its own.
            Assert.Equal(crc, read(apis(baseApi))[0].types.OfType<FtlClass>().First().methods[0].codesysSigCRC);
            Assert.NotEqual(crc, read(apis(baseApi.Replace("x : INT", "x : DINT")))[0].types.OfType<FtlClass>().First().methods[0].codesysSigCRC);
            Assert.NotEqual(crc, c.methods[0].codesysSigCRC);
        }

        [Fact]
        public void api_errors_reach_the_callback_with_location_and_debug_infos()
        {
            string source = "TYPE\n    Good : INT;\nEND_TYPE\nCLASS Broken\n    VAR PUBLIC\n        x INT;\n    END_VAR\nEND_CLASS\n"
                + "FUNCTION EXTERN f : Missing\nEND_FUNCTION\nTYPE\n    Good : DINT;\nEND_TYPE\nVAR_GLOBAL EXTERN\n    g : INT;\nEND_VAR\n";
            // Globals are forbidden for this source, so its VAR_GLOBAL block is reported as an
            // error.
            List<FtlTree> trees = read(new api { api_filename = "bad.api", api_source = source, has_var_global_allowed = false });

            Assert.Equal(new[] { "syntax error", "unknown type", "duplicate declaration", "global variables are not allowed in this API" }, errors.Select(e => e.error_string));
            Assert.All(errors, e => Assert.Equal(("bad.api", filetype.FILETYPE_API), (e.filename, e.filetype)));
            // All locations are zero-based: INT after "x " at column 10, Missing at column 20 of
            // the function line, the second Good at column 4, and the VAR_GLOBAL line at column 0.
            Assert.Equal(new[] { (5, 10), (8, 20), (11, 4), (13, 0) }, errors.Select(e => (e.line, e.column)));
            AdditionalDebugInfoExpectedTokenType expected = Assert.IsType<AdditionalDebugInfoExpectedTokenType>(errors[0].additionalDebugInfos[0]);
            AdditionalDebugInfoGotTokenType got = Assert.IsType<AdditionalDebugInfoGotTokenType>(errors[0].additionalDebugInfos[1]);
            Assert.Equal((6L, 1L), (expected.expectedToken, got.gottenToken)); // COLON expected, IDENTIFIER got
            Assert.Equal("Missing", Assert.IsType<AdditionalDebugInfoIdentifier>(Assert.Single(errors[1].additionalDebugInfos)).identifiername);
            Assert.Equal("Good", Assert.IsType<AdditionalDebugInfoIdentifier>(errors[2].additionalDebugInfos[0]).identifiername);
            AdditionalDebugInfoArgLocation first = Assert.IsType<AdditionalDebugInfoArgLocation>(errors[2].additionalDebugInfos[1]);
            Assert.Equal((1, 4), (first.line, first.column));
            Assert.Empty(errors[3].additionalDebugInfos);
            // what parsed is kept: the class up to the error, the function with its unknown type
            FtlTree tree = Assert.Single(trees);
            // The second Good is not added again.
            Assert.Equal(new[] { "Good", "Broken" }, tree.types.Select(t => t.name));
            // The unknown type remains as a base type that carries the name Missing.
            Assert.Equal("Missing", ((FtlBaseType)Assert.Single(tree.functions).signature.return_type).name);
            // The forbidden block adds no variable.
            Assert.Empty(tree.globalVars);
        }

        [Fact]
        public void getApiString_writes_text_that_reads_back_to_the_same_tree()
        {
            // The last tree is used because it holds everything the source declared.
            string text = wrapper.getApiString(read(apis(sample())).Last());
            string again = wrapper.getApiString(read(apis(text)).Last());

            Assert.Empty(errors);
            // Printing, reading back and printing again gives identical text; the text is compared
            // with its own reprint, not with sample.api.
            Assert.Equal(text, again);
            // The printed text uses LF, and a global block follows a function directly.
            Assert.Contains("END_FUNCTION\nVAR_GLOBAL EXTERN", text);
            Assert.Contains("CLASS LinearAxis EXTENDS Axis", text);
            Assert.Contains("METHOD EXTERN {arginfo} DO moveTo : BOOL", text);
        }

        [Fact]
        public void getCODESYSString_exports_each_item_of_the_api()
        {
            // One API gives exactly one export.
            string export = Assert.Single(wrapper.getCODESYSString(errors.Add, apis(sample()), new Allocator_HGlobal()));

            List<string> names = XDocument.Parse(export).Descendants("Single").Where(e => (string)e.Attribute("Name") == "Name").Select(e => e.Value).ToList();
            // Names are collected in document order with duplicates kept. Axis appears twice, once
            // before its CLASSID_, IS_A_ and INSTANCEOF_ items and once before its CLASS_ item.
            Assert.Equal(new[] { "FTL", "API_", "GLOBALS_", "Mode", "Percent", "Distance", "Axis", "Axis_CLASSID_", "Axis_IS_A_", "Axis_INSTANCEOF_",
                "Axis", "Axis_CLASS_", "Axis_moveTo_METHOD_", "LinearAxis", "LinearAxis_CLASS_", "LinearAxis_home_METHOD_", "wait_FUNCTION_" }, names);
            Assert.Contains("mainAxis : LinearAxis;", export);
            Assert.Contains("LinearAxis := 2", export);
            // in development mode a derived struct extends its base's struct and adds only its own fields
            string derived = apiGvl(wrapper.getCODESYSString(errors.Add, apis(sample()), new Allocator_HGlobal(), true)[0], "LinearAxis_CLASS_");
            Assert.StartsWith("TYPE LinearAxis_CLASS_ EXTENDS Axis_CLASS_ : STRUCT", derived);
            // The field names are the first words of the lines ending in a semicolon, so
            // LinearAxis's struct declares only limits and next.
            Assert.Equal(new[] { "limits", "next" }, derived.Split('\n').Where(l => l.EndsWith(";")).Select(l => l.Trim().Split(' ')[0]));
        }

        [Fact]
        public void getApiOfCODESYSGvl_reads_the_api_source_back_from_the_export()
        {
            string source = sample();
            string export = wrapper.getCODESYSString(errors.Add, apis(source), new Allocator_HGlobal())[0];

            // In CODESYS string syntax, $' stands for a single quote, so the API source is stored
            // in the export as an escaped string.
            Assert.Contains("$'", apiGvl(export));
            // Reading the item back gives the LF-normalized source character for character.
            Assert.Equal(source, wrapper.getApiOfCODESYSGvl(apiGvl(export)));
        }

        [Fact]
        public void export_counts_only_the_apis_own_pous_and_puts_commas_between_entries()
        {
            // Four APIs give four exports, one per source and in the same order.
            string[] exports = wrapper.getCODESYSString(errors.Add, apis(baseApi, moreApi,
                "CLASS M\n METHOD EXTERN a END_METHOD\n METHOD EXTERN b END_METHOD\nEND_CLASS\n", "TYPE T : INT; END_TYPE\n"), new Allocator_HGlobal());

            // Collects the trimmed lines between the line that names an array and the line that
            // holds its closing "];".
            string[] lines(int i, string array) => apiGvl(exports[i]).Split('\n').SkipWhile(l => !l.Contains(array)).Skip(1).TakeWhile(l => !l.Contains("];")).Select(l => l.Trim()).ToArray();
            // Only C's stop and the function second are new in moreApi, so the count is 2 even
            // though first from baseApi is visible to it.
            Assert.Contains("API_POU_COUNT_ : UDINT := 2;", apiGvl(exports[1]));
            // Every entry except the last ends with a comma.
            Assert.Equal(new[] { "'C_stop_METHOD_',", "'second_FUNCTION_'" }, lines(1, "API_POU_NAMES_"));
            Assert.Equal(new[] { "ADR(C_stop_METHOD_),", "ADR(second_FUNCTION_)" }, lines(1, "API_POU_IMPLS_"));
            Assert.Equal(new[] { "__CRC(C_stop_METHOD_),", "__CRC(second_FUNCTION_)" }, lines(1, "API_POU_CRCS_"));
            Assert.Equal(new[] { "'M_a_METHOD_',", "'M_b_METHOD_'" }, lines(2, "API_POU_NAMES_"));
            // An API that declares only a type has no POUs, and its export has no POU count.
            Assert.DoesNotContain("API_POU_COUNT_", apiGvl(exports[3]));
            Assert.DoesNotContain("first_FUNCTION_", exports[1]);
        }

        [Fact]
        public void ftl_version_fits_the_assembly()
        {
            Assert.StartsWith("1.0", FTL_Info.getFTLVersion());
            Assert.True(FTL_Info.ftlVersionIsValid());
        }
    }
}
