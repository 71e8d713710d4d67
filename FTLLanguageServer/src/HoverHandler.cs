/*
 * Answers hover requests by finding which known variable or enum member name lies under the cursor
 * on the hovered line of an open document. It shows that name's type or value as Markdown. Names
 * are matched as case-insensitive whole words with a regex. For a document missing from the shared
 * store, the reply is an empty Hover; when no name matches, the reply is a Hover with empty
 * markup.
 */
using CSharpWrapperZalleviaTeachLanguage;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Text.RegularExpressions;

namespace FTLLanguageServer
{
    public class HoverHandler : HoverHandlerBase
    {

        public override Task<Hover?> Handle(HoverParams request, CancellationToken cancellationToken)
        {

            var myMarkupContent = new MarkupContent();
            List<FtlVar> varList = new List<FtlVar>(SharedDataHandler.getInstance().CurrentVariableList);
            List<FtlEnum> enumList = new List<FtlEnum>(SharedDataHandler.getInstance().CurrentEnumList);

            // Variables are put in this list before enums. Because a candidate must be strictly
            // closer to replace the current pick, the earlier entry wins a tie.
            List<Object> enumVarList = new List<object>();
            varList.ForEach(curElement => { enumVarList.Add(curElement); });
            enumList.ForEach(curElement => { enumVarList.Add(curElement); });



            // Uri.Path starts with "/", which is stripped before conversion. The result must equal
            // a key in CurrentOpenFileSyncElements exactly, or the hover comes back empty.
            string currentDocPath = FileUriConverter.convertDocumentPath(request.TextDocument.Uri.Path.Substring(1));

            if (!SharedDataHandler.getInstance().CurrentOpenFileSyncElements.ContainsKey(currentDocPath))
            {
                return Task.FromResult<Hover?>(new Hover());
            }
            // Splitting on '\n' alone leaves any '\r' at each line's end, which the lookahead
            // treats as a non-word character. Position.Line is zero-based and indexes this array
            // directly.
            string[] newFileContents = SharedDataHandler.getInstance().CurrentOpenFileSyncElements[currentDocPath].SourceCode.Split('\n');


            // Holds the smallest accepted offset from a match start to the cursor. Every accepted
            // offset is below a name's length, so this start value is replaced by the first hit.
            int myMinfoundpos = 10000;
            int myCurrentpos = 0;
            object foundItem = null;

            foreach (Object checkingObject in enumVarList)
            {

                if (checkingObject is FtlEnum checkingEnum)
                {
                    foreach (FtlEnumValue enumValue in checkingEnum.enumvalues)
                    {
                        // The lookbehind and lookahead reject letters and digits on either side,
                        // so "speed" does not match inside "speed2". The (?i) flag makes the rest
                        // of the pattern case-insensitive.
                        string toSearchFor = "(?<![\\w\\d])(?i)" + enumValue.name + "(?![\\w\\d])";
                        if (request.Position.Line >= newFileContents.Length)
                        {
                            // This break only stops this enum's values; the break for variables
                            // below leaves the whole search.
                            break;
                        }
                        foreach (Match match in Regex.Matches(newFileContents[request.Position.Line], toSearchFor))
                        {
                            // For example, with the cursor at character 7 and "speed" matched at
                            // index 5, the offset is 2, which lies inside [0, 5) and is accepted.
                            // With the cursor at 11 the offset is 6, which is rejected. The
                            // smallest offset picks the match that starts nearest to the left of
                            // the cursor.
                            myCurrentpos = request.Position.Character - match.Index;
                            if (myCurrentpos < myMinfoundpos && myCurrentpos >= 0 && myCurrentpos < enumValue.name.Length)
                            {
                                // The member is stored rather than its enum, so the hover text
                                // below shows the value without the enum name.
                                foundItem = enumValue;
                                myMinfoundpos = myCurrentpos;
                            }
                        }
                    }
                }

                if (checkingObject is FtlVar checkingVar)
                {
                    string toSearchFor = "(?<![\\w\\d])(?i)" + checkingVar.name + "(?![\\w\\d])";
                    if (request.Position.Line >= newFileContents.Length)
                    {
                        break;
                    }
                    foreach (Match match in Regex.Matches(newFileContents[request.Position.Line], toSearchFor))
                    {
                        myCurrentpos = request.Position.Character - match.Index;
                        if (myCurrentpos < myMinfoundpos && myCurrentpos >= 0 && myCurrentpos < checkingVar.name.Length)
                        {
                            foundItem = checkingObject;
                            myMinfoundpos = myCurrentpos;
                        }
                    }
                }
            }

            if (foundItem is not null)
            {
                if (foundItem is FtlEnumValue foundFtlEnumValue)
                {
                    myMarkupContent = new MarkupContent
                    {
                        Kind = MarkupKind.Markdown,
                        Value = "```ftl\r\n" + foundFtlEnumValue.name + " is value " + foundFtlEnumValue.value.ToString() + "\r\n```"
                    };
                }
                if (foundItem is FtlVar foundFtlVar)
                {
                    myMarkupContent = new MarkupContent
                    {
                        Kind = MarkupKind.Markdown,
                        Value = "```ftl\r\n" + foundFtlVar.name + ":" + foundFtlVar.type + "\r\n```"
                    };
                }
            }
            // When nothing is found, myMarkupContent is still the empty instance created at the
            // start.
            return Task.FromResult<Hover?>(new Hover
            {
                Contents = new MarkedStringsOrMarkupContent(myMarkupContent)
            });
        }

        /// <summary>
        /// Hover is registered for the "ftl" language only.
        /// </summary>
        protected override HoverRegistrationOptions CreateRegistrationOptions(HoverCapability capability,
            ClientCapabilities clientCapabilities) => new HoverRegistrationOptions()
            {
                DocumentSelector = DocumentSelector.ForLanguage("ftl"),
            };

    }





}
