/*
 * Process-wide holder for the extension path that Program sets from args[0].
 */
namespace FTLLanguageServer
{
    public class ExtensionClientConfig
    {
        public static string ExtensionPath { get; set; }
    };
}
