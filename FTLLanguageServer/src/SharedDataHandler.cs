/*
 * Process-wide store shared by the handlers: open documents keyed by converted path, plus bags of
 * known variables and enums that the completion and hover handlers copy before reading them.
 */
using CSharpWrapperZalleviaTeachLanguage;
using System.Collections.Concurrent;

namespace FTLLanguageServer
{
    internal class SharedDataHandler
    {
        private static SharedDataHandler _instance { get; set; }
        public ConcurrentDictionary<String, FTLFileClass> CurrentOpenFileSyncElements { get; set; } = new ConcurrentDictionary<string, FTLFileClass>();
        /// <summary>
        /// ConcurrentBag keeps no order and allows duplicates, so readers must not rely on item
        /// order.
        /// </summary>
        public ConcurrentBag<FtlVar> CurrentVariableList { get; set; } = new ConcurrentBag<FtlVar>();
        public ConcurrentBag<FtlEnum> CurrentEnumList { get; set; } = new ConcurrentBag<FtlEnum>();

        private SharedDataHandler()
        {

        }
        /// <summary>
        /// The instance is created lazily on the first call and is returned on every later call.
        /// </summary>
        public static SharedDataHandler getInstance()
        {
            if (_instance is null)
            {
                _instance = new SharedDataHandler();
            }
            return _instance;
        }
    }
}
