// Example client: does an editor's part for the language server. It starts the built server on a
// copy of the extension folder, opens main.tip of the example project, prints the diagnostics, a
// hover on a variable and on an enum value and the completion labels, sends the fixed text as a
// change, closes the file, printing the diagnostics after each, and shuts the server down.
using ServerClient;

string folder = LspClient.copyExample();
string tip = Path.Combine(folder, "workspace", "project", "main.tip");
string text = File.ReadAllText(tip);
string uri = new Uri(tip).AbsoluteUri;

LspClient client = new LspClient(Path.Combine(folder, "extension"));

void printDiagnostics(string after)
{
    client.sync(uri);
    Console.WriteLine($"diagnostics after {after}:");
    foreach (var (path, diagnostics) in client.diagnostics.OrderBy(d => d.Key))
    {
        Console.WriteLine($"  {Path.GetFileName(path)}: {diagnostics.Count}");
        foreach (var diagnostic in diagnostics)
        {
            Console.WriteLine($"    line {diagnostic["range"]["start"]["line"]}, column {diagnostic["range"]["start"]["character"]}: {diagnostic["message"]}");
        }
    }
}

object at(string word, int skip = 0)
{
    string[] lines = text.Split('\n');
    int line = Array.FindIndex(lines, l => l.Contains(word));
    return new { textDocument = new { uri }, position = new { line, character = lines[line].IndexOf(word) + skip } };
}

client.notify("textDocument/didOpen", new { textDocument = new { uri, languageId = "ftl", version = 1, text } });
printDiagnostics("open");

Console.WriteLine("hover on a variable: " + client.request("textDocument/hover", at("speed", 2))["contents"]["value"]);
Console.WriteLine("hover on an enum value: " + client.request("textDocument/hover", at("MODE_AUTO", 2))["contents"]["value"]);
Console.WriteLine("completion: " + string.Join(", ", client.request("textDocument/completion", at("count")).AsArray().Select(item => (string)item["label"])));

string fixedText = text.Replace("cuont", "count");
client.notify("textDocument/didChange", new { textDocument = new { uri, version = 2 }, contentChanges = new[] { new { text = fixedText } } });
printDiagnostics("the fix");

client.notify("textDocument/didClose", new { textDocument = new { uri } });
printDiagnostics("close");

client.Dispose();
Directory.Delete(folder, true);
