/*
 * Entry point: stores the first command-line argument as the extension path, builds and starts the
 * language server, and then waits until it exits.
 */
using CSharpWrapperZalleviaTeachLanguage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol.Client;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.WorkDone;
using OmniSharp.Extensions.LanguageServer.Server;

namespace FTLLanguageServer
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Without any argument, args[0] throws IndexOutOfRangeException before the server is
            // built.
            ExtensionClientConfig.ExtensionPath = args[0];


            var server = await FTLLanguageServer.getFTLLanguageServer();

            
            // WaitForExit completes when the server shuts down, so Main and the process end only
            // then.
            await server.WaitForExit;
        }
    }
}
