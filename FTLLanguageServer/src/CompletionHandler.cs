/*
 * Answers completion requests for ftl documents with the name of every known variable and enum
 * member, read from the shared SharedDataHandler singleton. The request itself is ignored, so the
 * same list comes back for any document and cursor position. Each item carries a Markdown code
 * block that shows the variable's type, or the member's enum and value.
 */
using CSharpWrapperZalleviaTeachLanguage;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace FTLLanguageServer
{


    public class CompletionHandler : ICompletionHandler
    {
        /// <summary>
        /// The server registers for documents whose language id is "ftl" only; no trigger
        /// characters are set.
        /// </summary>
        public CompletionRegistrationOptions GetRegistrationOptions(CompletionCapability capability,
            ClientCapabilities clientCapabilities) =>
            new CompletionRegistrationOptions
            {
                DocumentSelector = DocumentSelector.ForLanguage("ftl")
            };


        public Task<CompletionList> Handle(CompletionParams request, CancellationToken cancellationToken)
        {
            // The list is built synchronously on the calling thread and wrapped in a finished
            // task, so cancellation is never checked.
            return Task.FromResult(fillCompletionList());
        }

        /// <summary>
        /// Variables are added before enum members, so if a variable and an enum member share a
        /// label, only the variable item remains. The label check uses ==, which is case-sensitive,
        /// so "Speed" and "speed" both appear.
        /// </summary>
        public CompletionList fillCompletionList()
        {
            List<CompletionItem> myCompletionItems = new List<CompletionItem>();
            // The shared ConcurrentBag collections are copied into lists first, so concurrent
            // additions during the loops cannot disturb enumeration.
            List<FtlVar> varList = new List<FtlVar>(SharedDataHandler.getInstance().CurrentVariableList);
            List<FtlEnum> enumList = new List<FtlEnum>(SharedDataHandler.getInstance().CurrentEnumList);

            foreach (FtlVar currentVar in varList)
            {
                // The label check is a linear scan of the items added so far. For example, a
                // variable "x" with type "INT" gives label "x" and documentation "x:INT" in an ftl
                // code block.
                if (myCompletionItems.Where(k => k.Label == currentVar.name).Count() == 0)
                {
                    myCompletionItems.Add(
                        new CompletionItem
                        {
                            Kind = CompletionItemKind.Variable,
                            Label = currentVar.name,
                            Documentation = new MarkupContent
                            {
                                Kind = MarkupKind.Markdown,
                                Value = "```ftl\r\n" + currentVar.name + ":" + currentVar.type + "\r\n```"
                            }
                        });
                }
            }
            foreach (FtlEnum currentEnum in enumList)
            {
                foreach (FtlEnumValue currentEnumValue in currentEnum.enumvalues)
                {
                    // A member name that appears in two enums yields one item, documented with
                    // whichever enum comes first in the bag's copy.
                    if (myCompletionItems.Where(k => k.Label == currentEnumValue.name).Count() == 0)
                    {
                        myCompletionItems.Add(
                            new CompletionItem
                            {
                                Kind = CompletionItemKind.EnumMember,
                                Label = currentEnumValue.name,
                                Documentation = new MarkupContent
                                {
                                    Kind = MarkupKind.Markdown,
                                    Value = "```ftl\r\n" + currentEnumValue.name + ":" + currentEnum.name + " is value " + currentEnumValue.value.ToString() + "\r\n```"
                                }
                            });
                    }
                }
            }
            // An empty store yields an empty CompletionList rather than null.
            return new CompletionList(myCompletionItems);
        }
    }
}
