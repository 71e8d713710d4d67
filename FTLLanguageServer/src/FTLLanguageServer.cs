/*
 * Builds the OmniSharp language server, which communicates over the process's standard input and
 * output. It sends protocol logging at Information level and above, and registers the document
 * sync, completion and hover handlers.
 */
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Server;

namespace FTLLanguageServer
{
    internal class FTLLanguageServer
    {
        public static async Task<LanguageServer> getFTLLanguageServer()
        {
            return await LanguageServer.From(
    options =>
        options
            .WithInput(Console.OpenStandardInput())
            .WithOutput(Console.OpenStandardOutput())
            .ConfigureLogging(
                x => x
                    .AddLanguageProtocolLogging()
                    .SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information)
            )
            .WithHandler<TextDocumentHandler>()
            .WithHandler<CompletionHandler>()
            .WithHandler<HoverHandler>()
);
        }
    }
}
