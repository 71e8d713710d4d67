// Example for the library: reads an API file and prints its API text, its CODESYS export, the API
// text read back from the export's API_ GVL, the native library's version and whether it fits.
using CSharpWrapperZalleviaTeachLanguage;
using System.Xml.Linq;

string path = args.Length > 0 ? args[0] : "sample.api";
api[] apis = { new api { api_filename = Path.GetFileName(path), api_source = File.ReadAllText(path), has_var_global_allowed = true } };
errorLoggingCallback printError = e => Console.WriteLine($"{e.filename}:{e.line}:{e.column}: {e.error_string}");
Interface_Wrapper wrapper = new Implementation_Wrapper();

List<FtlTree> trees = new List<FtlTree>();
wrapper.getTypesAndFunctions(printError, apis, new Allocator_HGlobal(), trees);
Console.WriteLine(wrapper.getApiString(trees[trees.Count - 1]));

string export = wrapper.getCODESYSString(printError, apis, new Allocator_HGlobal())[0];
Console.WriteLine(export);

// the text lines of the GVL whose name is API_
XElement apiGvl = XDocument.Parse(export).Descendants("Single").First(e => (string)e.Attribute("Name") == "Name" && e.Value == "API_").Parent.Parent;
string gvl = string.Join("\n", apiGvl.Descendants("Single").Where(e => (string)e.Attribute("Name") == "Text").Select(e => e.Value));
Console.WriteLine(wrapper.getApiOfCODESYSGvl(gvl));

Console.WriteLine(FTL_Info.getFTLVersion());
Console.WriteLine(FTL_Info.ftlVersionIsValid());
