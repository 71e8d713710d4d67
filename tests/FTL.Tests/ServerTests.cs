/*
 * Drives the language server through LspClient. Each test copies the example folder, starts the
 * server from that copy's extension subfolder, sends document notifications or requests, and
 * checks the replies or the diagnostics the client has collected. The open, close and change
 * helpers send one notification and then call client.sync on the same URI, and every assertion on
 * diagnostics comes after that call. Diagnostics are looked up by file path, not by URI, and a
 * file with no published entry reads as an empty array.
 */
using System.Text.Json.Nodes;
using ServerClient;
using Xunit;

namespace FTL.Tests
{
    /// <summary>
    /// The language server as an editor runs it, over stdio, each test on its own copy of the
    /// extension folder and the example project.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the copy already exists when the
        /// client is started on its extension folder.
        /// </summary>
        readonly string folder = LspClient.copyExample();
        readonly LspClient client;

        public ServerTests()
        {
            client = new LspClient(Path.Combine(folder, "extension"));
        }

        public void Dispose()
        {
            client.Dispose();
            // Deleting recursively after the client is disposed removes this test's whole copy, so
            // edits such as appended lines never reach another test.
            Directory.Delete(folder, true);
        }

        string file(string name) => Path.Combine(folder, "workspace", "project", name);
        string uri(string name) => new Uri(file(name)).AbsoluteUri;

        void open(string name)
        {
            client.notify("textDocument/didOpen", new { textDocument = new { uri = uri(name), languageId = "ftl", version = 1, text = File.ReadAllText(file(name)) } });
            client.sync(uri(name));
        }

        void close(string name)
        {
            client.notify("textDocument/didClose", new { textDocument = new { uri = uri(name) } });
            client.sync(uri(name));
        }

        void change(string name, string text)
        {
            // A content change that carries only text replaces the whole document under LSP full
            // sync, and every change sends version 2.
            client.notify("textDocument/didChange", new { textDocument = new { uri = uri(name), version = 2 }, contentChanges = new[] { new { text } } });
            client.sync(uri(name));
        }

        (int, int, string)[] diagnostics(string name) => client.diagnostics.GetValueOrDefault(file(name), new JsonArray())
            .Select(d => ((int)d["range"]["start"]["line"], (int)d["range"]["start"]["character"], (string)d["message"])).ToArray();

        /// <summary>
        /// Builds the position argument of a request from the zero-based index of the first line
        /// containing word and the column where word starts plus skip, so skip 2 on speed points at
        /// its third letter. The word must occur in the file; otherwise FindIndex gives -1 and
        /// indexing the lines throws.
        /// </summary>
        object at(string name, string word, int skip)
        {
            string[] lines = File.ReadAllLines(file(name));
            int line = Array.FindIndex(lines, l => l.Contains(word));
            return new { textDocument = new { uri = uri(name) }, position = new { line, character = lines[line].IndexOf(word) + skip } };
        }

        [Fact]
        public void start_rewrites_the_grammar_files_with_the_api_names()
        {
            // These files are read from the copy after the constructor has started the server,
            // which is when the test expects them to have been rewritten.
            JsonNode tokens = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "extension", "syntaxes", "ftlTokens.json")));
            JsonNode grammar = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "extension", "syntaxes", "ftl.tmLanguage.json")));

            // longer names ahead of names they begin with
            Assert.Equal(("(Speed|RobotMode|Robot|Position)", "(wait|print|getRobot)", "(stop|moveTo)"), ((string)tokens["class"], (string)tokens["function"], (string)tokens["method"]));
            // The lookarounds keep a name from matching inside a longer word, and (?i) makes the
            // match case-insensitive, so WAIT matches but waiting does not.
            Assert.Equal(@"(?<![\w\d])(?i)(wait|print|getRobot)(?![\w\d])", (string)grammar["repository"]["function"]["patterns"][0]["match"]);
            Assert.Equal(@"(?<![\w\d])(?i)(stop|moveTo)(?![\w\d])", (string)grammar["repository"]["method"]["patterns"][0]["match"]);
            Assert.NotNull(grammar["repository"]["keyword"]);
        }

        [Fact]
        public void open_change_and_save_publish_each_error_on_its_file_and_line()
        {
            // The appended declaration has no colon, so column 7 of the new line, where INT
            // follows "broken ", is reported as a syntax error.
            File.AppendAllText(file("main.tid"), "broken INT;\n");
            string text = File.ReadAllText(file("main.tip"));

            open("main.tip");
            // Opening only main.tip also publishes errors for main.tid, so the whole project is
            // validated. Each tuple is the zero-based start of the range plus the message.
            Assert.Equal((3, 4, "unknown identifier:\n - identifierInfo: \"cuont\"\n"), Assert.Single(diagnostics("main.tip")));
            Assert.Equal((3, 7, "syntax error:\n - expectedTokenType: \"COLON\"\n - gottenTokenType: \"IDENTIFIER\"\n"), Assert.Single(diagnostics("main.tid")));

            // The fix exists only in the editor buffer, so main.tip clears while main.tid keeps
            // its error.
            change("main.tip", text.Replace("cuont", "count"));
            Assert.Empty(diagnostics("main.tip"));
            Assert.Single(diagnostics("main.tid"));

            // saving validates what is on disk
            File.WriteAllText(file("main.tip"), "ready := 1 + unknownName;\n");
            // Column 13 is where unknownName begins in the written line, counting from 0.
            client.notify("textDocument/didSave", new { textDocument = new { uri = uri("main.tip") } });
            client.sync(uri("main.tip"));
            Assert.Equal((0, 13), (diagnostics("main.tip")[0].Item1, diagnostics("main.tip")[0].Item2));
        }

        [Fact]
        public void close_clears_the_markers_once_no_file_of_the_project_is_open()
        {
            File.AppendAllText(file("main.tid"), "broken INT;\n");
            open("main.tip");
            open("main.tid");

            // While main.tid is still open, the markers of both files stay.
            close("main.tip");
            Assert.Single(diagnostics("main.tip"));
            Assert.Single(diagnostics("main.tid"));

            close("main.tid");
            Assert.Empty(diagnostics("main.tip"));
            Assert.Empty(diagnostics("main.tid"));

            // a file closed without saving is checked as it is on disk again
            open("main.tid");
            // The edit clears the error only in memory; nothing is written to the file.
            change("main.tid", File.ReadAllText(file("main.tid")).Replace("broken INT;\n", ""));
            Assert.Empty(diagnostics("main.tid"));
            close("main.tid");
            open("main.tip");
            Assert.Single(diagnostics("main.tid"));
        }

        [Fact]
        public void completion_lists_the_variables_and_the_enum_values()
        {
            open("main.tip");

            JsonArray items = client.request("textDocument/completion", at("main.tip", "count", 0)).AsArray();

            // False orders before true, so labels without the MODE prefix come first and each
            // group is then sorted ordinally. The check therefore does not depend on the order the
            // server returns.
            Assert.Equal(new[] { "count", "mode", "ready", "robot", "speed", "systemMode", "MODE_AUTO", "MODE_MANUAL", "MODE_STOPPED" },
                items.Select(i => (string)i["label"]).OrderBy(l => l.StartsWith("MODE")).ThenBy(l => l, StringComparer.Ordinal));
        }

        [Fact]
        public void hover_shows_the_type_of_a_variable_and_the_value_of_an_enum_value()
        {
            open("main.tip");

            // Hover text is a fenced ftl block with CRLF line breaks. A skip of 2 puts the cursor
            // inside speed rather than at its start.
            Assert.Equal("```ftl\r\nspeed:Speed\r\n```", (string)client.request("textDocument/hover", at("main.tip", "speed", 2))["contents"]["value"]);
            Assert.Equal("```ftl\r\nMODE_AUTO is value 1\r\n```", (string)client.request("textDocument/hover", at("main.tip", "MODE_AUTO", 0))["contents"]["value"]);
            // A keyword such as THEN gives a hover whose contents has no value, which reads back
            // as null.
            Assert.Null((string)client.request("textDocument/hover", at("main.tip", "THEN", 1))["contents"]["value"]);
        }
    }
}
