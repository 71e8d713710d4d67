/*
 * Drives the language server as a child process over LSP framing: each message is a Content-Length
 * header followed by a UTF-8 JSON body. Callers send on their own thread through send, which holds
 * a lock on the process. A background reader thread parses the replies. It completes the waiting
 * request whose id matches, stores published diagnostics, and acknowledges requests that come from
 * the server. The pending dictionary is the state shared between request and the reader.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServerClient
{
    /// <summary>
    /// The editor's side of the language server: starts the server built beside this program and
    /// speaks JSON-RPC with it over its stdin and stdout.
    /// </summary>
    public class LspClient : IDisposable
    {
        /// <summary>
        /// Locked around each write so that frames from callers and from the reader thread never
        /// interleave.
        /// </summary>
        readonly Process server;
        /// <summary>
        /// Maps request ids to waiting callers; request adds an entry and the reader removes it on
        /// the matching reply.
        /// </summary>
        readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JsonNode>>();
        /// <summary>
        /// Interlocked.Increment makes the first id 1 and keeps ids unique across threads.
        /// </summary>
        int lastId;

        /// <summary>
        /// The diagnostics the server published last, by file path.
        /// </summary>
        public ConcurrentDictionary<string, JsonArray> diagnostics { get; } = new ConcurrentDictionary<string, JsonArray>();

        /// <summary>
        /// The reader thread starts before initialize is sent, because request blocks until that
        /// thread delivers the reply. Being a background thread, it does not keep the process
        /// alive.
        /// </summary>
        public LspClient(string extensionFolder)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FTLLanguageServer.dll"));
            start.ArgumentList.Add(extensionFolder);
            server = Process.Start(start);
            new Thread(read) { IsBackground = true }.Start();
            request("initialize", new { processId = Environment.ProcessId, rootUri = (string)null, capabilities = new { } });
            notify("initialized", new { });
        }

        /// <summary>
        /// Copies the extension folder and the example project beside this program into a new
        /// folder, since the server rewrites the extension's grammar files. Returns that folder; the
        /// project is in its workspace/project.
        /// </summary>
        public static string copyExample()
        {
            // Files under extension keep their relative path, files under project are moved below
            // workspace, and all others are skipped.
            string folder = Directory.CreateTempSubdirectory("ftl").FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(AppContext.BaseDirectory, file);
                string target = relative.StartsWith("extension") ? relative : relative.StartsWith("project") ? Path.Combine("workspace", relative) : null;
                if (target == null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, target)));
                File.Copy(file, Path.Combine(folder, target));
            }
            return folder;
        }

        public JsonNode request(string method, object parameters)
        {
            // The entry is registered before sending, so a fast reply finds it waiting.
            int id = Interlocked.Increment(ref lastId);
            // With RunContinuationsAsynchronously, SetResult on the reader thread does not run the
            // caller's continuations on that thread.
            TaskCompletionSource<JsonNode> answer = pending[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters) });
            // Waits up to 60 seconds and then throws a TimeoutException carrying the method name.
            if (!answer.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException(method);
            // This is the result node, or the error node if there is no result. A null result such
            // as shutdown's gives null here.
            return answer.Task.Result;
        }

        /// <summary>
        /// Returns once the server has handled what was sent before: it answers a request only
        /// after the notifications ahead of it.
        /// </summary>
        public void sync(string uri)
        {
            // The hover reply itself is ignored; the request only serves to wait for its answer.
            request("textDocument/hover", new { textDocument = new { uri }, position = new { line = 0, character = 0 } });
        }

        public void notify(string method, object parameters)
        {
            send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters) });
        }

        void send(JsonObject message)
        {
            // Content-Length counts UTF-8 bytes, not characters: "é" counts as 2.
            byte[] body = Encoding.UTF8.GetBytes(message.ToJsonString());
            lock (server)
            {
                Stream input = server.StandardInput.BaseStream;
                input.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
                input.Write(body);
                input.Flush();
            }
        }

        void read()
        {
            // Each pass reads header lines up to the blank line, then exactly length body bytes.
            // The thread ends at end of stream.
            Stream output = server.StandardOutput.BaseStream;
            for (;;)
            {
                int length = 0;
                for (string line = readLine(output); line != ""; line = readLine(output))
                {
                    if (line == null) return;
                    // 15 is the length of "Content-Length:"; int.Parse accepts the space that
                    // follows it.
                    if (line.StartsWith("Content-Length:")) length = int.Parse(line.Substring(15));
                }
                byte[] body = new byte[length];
                // Read may return fewer bytes than asked for, so the loop continues until the
                // whole body has arrived.
                for (int done = 0, count; done < length; done += count)
                {
                    if ((count = output.Read(body, done, length - done)) <= 0) return;
                }
                JsonNode message = JsonNode.Parse(body);
                string method = (string)message["method"];
                // A reply has no method. An id that has no waiting entry falls through to the
                // checks below.
                if (method == null && pending.TryRemove((int)message["id"], out TaskCompletionSource<JsonNode> answer))
                {
                    answer.SetResult(message["result"] ?? message["error"]);
                }
                else if (method == "textDocument/publishDiagnostics")
                {
                    // Keyed by the local file path taken from the file URI, and replaced on each
                    // new publish.
                    diagnostics[new Uri((string)message["params"]["uri"]).LocalPath] = message["params"]["diagnostics"].AsArray();
                }
                else if (message["id"] != null)
                {
                    // a request of the server's, such as a registration: acknowledged
                    send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"].DeepClone(), ["result"] = null });
                }
            }
        }

        /// <summary>
        /// Reads one line byte by byte, mapping each byte straight to a char, which is enough for
        /// ASCII headers. Returns null at end of stream and strips a trailing "\r".
        /// </summary>
        static string readLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
            {
                if (c == -1) return null;
                line.Append((char)c);
            }
            return line.ToString().TrimEnd('\r');
        }

        public void Dispose()
        {
            // shutdown is sent as a request and answered before exit is sent. The process then
            // gets 10 seconds to exit before it is killed.
            request("shutdown", null);
            notify("exit", null);
            if (!server.WaitForExit(10000)) server.Kill();
        }
    }
}
