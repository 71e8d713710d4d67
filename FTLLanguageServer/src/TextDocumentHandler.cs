/*
 * Keeps "ftl" documents in sync with the client and turns each open, change and save into a full
 * project validation. Every handler turns the request URI into a file path and hands the text to
 * getDiagnostics. getDiagnostics caches the edited file and its neighbours in the shared
 * SharedDataHandler store, gathers the API, global-variable and per-program sources, and runs the
 * wrapper's project validation. It then republishes diagnostics for the folder. The close handler
 * resets the cached text to the saved file and clears diagnostics once no file of that folder is
 * still open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CSharpWrapperZalleviaTeachLanguage;
using FTLLanguageServer;
using FTLLanguageServer.FTLLanguageInterpretation;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;

namespace FTLLanguageServer
{
    /// <summary>
    /// File categories read from FTLFileClass.FileType; getDiagnostics distinguishes only TID
    /// (variable source) and TIP (statement source) when building programs.
    /// </summary>
    internal enum FTLFileType
    {
        NONE,
        VARS,
        TID,
        TIP,
        EXPORT
    }

    /// <summary>
    /// Handles document open, change, save and close for the "ftl" language, publishing diagnostics
    /// through the server facade; all file state is kept in the shared SharedDataHandler store, not
    /// in this instance.
    /// </summary>
    public class TextDocumentHandler : TextDocumentSyncHandlerBase
    {
        private readonly ILogger<TextDocumentHandler> _logger;
        private readonly ILanguageServerFacade _facade;


        public TextDocumentHandler(ILogger<TextDocumentHandler> logger, ILanguageServerFacade facade)
        {
            _logger = logger;
            _facade = facade;
            // Runs the static language description sync each time a handler is constructed, before
            // any notification is handled.
            StaticLanguageDescriptionSynchronisationHelper.syncStaticLanguageDescription(_logger);
        }

        /// <summary>
        /// Full sync means each change notification carries the whole document text rather than
        /// edits.
        /// </summary>
        public TextDocumentSyncKind Change { get; } = TextDocumentSyncKind.Full;

        public override Task<Unit> Handle(DidChangeTextDocumentParams request, CancellationToken cancellationToken)
        {
            // Under Full sync the first content change holds the complete text; FirstOrDefault
            // yields null when the change list is empty.
            string? fileText = request.ContentChanges.FirstOrDefault()?.Text;
            // Substring(1) drops the leading slash of the URI path before it is converted to a
            // file path; the other handlers do the same.
            string currentDocumentPath =
                FileUriConverter.convertDocumentPath(request.TextDocument.Uri.Path.Substring(1));
            getDiagnostics(currentDocumentPath, fileText);
            return Unit.Task;
        }

        public override Task<Unit> Handle(DidOpenTextDocumentParams request, CancellationToken cancellationToken)
        {
            var documentPath =
                FileUriConverter.convertDocumentPath(request.TextDocument.Uri.Path.Substring(1));
            // The text is read from disk rather than taken from the request.
            var documentText = File.ReadAllText(documentPath);

            getDiagnostics(documentPath, documentText);
            // The indexer needs the entry to exist, and getDiagnostics adds this path to the
            // store, so it must run first.
            SharedDataHandler.getInstance().CurrentOpenFileSyncElements[documentPath].IsOpen = true;
            return Unit.Task;
        }

        public override Task<Unit> Handle(DidCloseTextDocumentParams request, CancellationToken cancellationToken)
        {
            var documentPath =
                FileUriConverter.convertDocumentPath(request.TextDocument.Uri.Path.Substring(1));
            // This is the same shared store that getDiagnostics fills; changes here are seen by
            // later validations.
            var SourceVault = SharedDataHandler.getInstance().CurrentOpenFileSyncElements;
            // Indexing throws if this path was never stored, for example when no open or change
            // was handled for it.
            SourceVault[documentPath].IsOpen = false;

            //Maybe clear diagnosis.
            //Only when all files of the Project are closed!
            if (File.Exists(documentPath))
            {
                // Built from the saved file so its ParentDirectory and SourceCode describe the
                // on-disk state.
                var fileClass = new FTLFileClass(documentPath, File.ReadAllText(documentPath));
                // Unsaved edits are discarded with the tab, so the store goes back to the saved text.
                SourceVault[documentPath].SourceCode = fileClass.SourceCode;

                // Stays true only if no stored file in the same folder is still open; the closed
                // file was marked closed above, so it does not count against itself.
                var isOpenInThisProject = true;

                foreach (var key in SourceVault.Keys)
                {
                    var tmpFile = SourceVault[key];

                    if (tmpFile.ParentDirectory.Equals(fileClass.ParentDirectory) &&
                        tmpFile.IsOpen)
                    {
                        isOpenInThisProject = false;
                    }
                }

                //Clear Diagnosis:
                if (isOpenInThisProject)
                {
                    // Once the last file of the folder is closed, every stored file in that folder
                    // gets an empty diagnostics list.
                    foreach (var key in SourceVault.Keys)
                    {
                        var tmpFile = SourceVault[key];

                        if (tmpFile.ParentDirectory.Equals(fileClass.ParentDirectory))
                        {
                            _facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
                            {
                                Diagnostics = new Container<Diagnostic>(),
                                Uri = new Uri(FileUriConverter.convertDocumentPath(key))
                            });
                        }
                    }
                }
            }
            else
            {
                // The file no longer exists on disk, so its entry is dropped and only its own
                // diagnostics are cleared.
                SourceVault.Remove(documentPath, out _);
                _logger.LogWarning("Clear Diagonsis of : " + documentPath);
                _facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
                {
                    Diagnostics = new Container<Diagnostic>(),
                    Uri = new Uri(FileUriConverter.convertDocumentPath(documentPath))
                });
            }

            return Unit.Task;
        }

        /// <summary>
        /// Validation on save reads the file from disk even though the registration asks the client
        /// to include the text.
        /// </summary>
        public override Task<Unit> Handle(DidSaveTextDocumentParams request, CancellationToken cancellationToken)
        {
            var documentPath =
                FileUriConverter.convertDocumentPath(request.TextDocument.Uri.Path.Substring(1));
            var documentText = File.ReadAllText(documentPath);
            getDiagnostics(documentPath, documentText);
            return Unit.Task;
        }

        /// <summary>
        /// Validates the project containing documentPath using fileText as its current content,
        /// then replaces the published diagnostics for that folder.
        /// </summary>
        private void getDiagnostics(string documentPath, string fileText)
        {
            FTLFileClass currentFile = new FTLFileClass(documentPath, fileText);
            if (currentFile == null)
            {
                return;
            }
            ConcurrentDictionary<string, FTLFileClass> sourceVault =
                SharedDataHandler.getInstance().CurrentOpenFileSyncElements;
            //Check if its an old kind of Project:
            bool isOldKindProject = false;
            // A project counts as old-kind when its folder has a subfolder ending in ".tt". In
            // that case all shared files are looked up in the same folder; otherwise they are
            // looked up in the parent folder.
            foreach (var dir in Directory.GetDirectories(currentFile.ParentDirectory))
            {
                if (dir.EndsWith(".tt"))
                {
                    isOldKindProject = true;
                    break;
                }
            }

            _logger.LogWarning("ProjectGlobalVars: " + isOldKindProject);
            // Only files not yet cached are read from disk, so text already in the store, such as
            // unsaved edits of other open files, is kept.
            foreach (var file in Directory.GetFiles(currentFile.ParentDirectory))
            {
                if (!sourceVault.ContainsKey(file))
                {
                    sourceVault[file] =
                        new FTLFileClass(file, File.ReadAllText(file));
                }
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(currentFile.ParentDirectory);
            // For new-kind projects the parent folder holds the shared ftl.api, systemVars.api and
            // _globalvars.tid; its files are cached the same way below.
            var parentDir = directoryInfo.Parent.FullName;
            if (!isOldKindProject)
            {
                foreach (var file in Directory.GetFiles(parentDir))
                {
                    if (!sourceVault.ContainsKey(file))
                    {
                        sourceVault[file] = new FTLFileClass(file, File.ReadAllText(file));
                    }
                }
            }

            //Add currentFile to sourceVault:
            if (!sourceVault.ContainsKey(documentPath))
            {
                // The current document's text always replaces any cached or disk version, so
                // unsaved edits are what get validated.
                sourceVault[documentPath] = new FTLFileClass(documentPath, fileText);
            }
            else
            {
                sourceVault[documentPath].SourceCode = fileText;
            }

            // Project-level variables come from _globalvars.tid in the program folder, but only
            // for new-kind projects; in old-kind projects that same file is used as the global
            // variable file below.
            string projectVarFile = "";
            if (!isOldKindProject)
            {
                // ParentDirectory is joined directly with the file name, with no separator, so it
                // is expected to end with a path separator already. The parent-folder lookups, by
                // contrast, add the separator explicitly.
                if (sourceVault.ContainsKey(currentFile.ParentDirectory + "_globalvars.tid"))
                {
                    projectVarFile = sourceVault[currentFile.ParentDirectory + "_globalvars.tid"].SourceCode;
                }
            }
            var globalVarFile = "";
            if (!isOldKindProject)
            {
                _logger.LogWarning("FTL Project Global Var file: " + parentDir + Path.DirectorySeparatorChar + "_globalvars.tid");
                if (sourceVault.ContainsKey(parentDir + Path.DirectorySeparatorChar + "_globalvars.tid"))
                {
                    globalVarFile = sourceVault[parentDir + Path.DirectorySeparatorChar + "_globalvars.tid"].SourceCode;
                }
            }
            else
            {
                _logger.LogWarning("FTL Project Global Var file: " + currentFile.ParentDirectory + "_globalvars.tid");

                if (sourceVault.ContainsKey(currentFile.ParentDirectory + "_globalvars.tid"))
                {
                    globalVarFile = sourceVault[currentFile.ParentDirectory + "_globalvars.tid"].SourceCode;
                }
            }

            // System variables come from systemVars.api, in the parent folder for new-kind
            // projects or the program folder for old-kind ones; an empty string is passed when it
            // is absent.
            string systemVarFile = "";
            if (!isOldKindProject)
            {
                if (sourceVault.ContainsKey(parentDir + Path.DirectorySeparatorChar + "systemVars.api"))
                {
                    systemVarFile = sourceVault[parentDir + Path.DirectorySeparatorChar + "systemVars.api"].SourceCode;
                }
            }
            else
            {
                if (sourceVault.ContainsKey(currentFile.ParentDirectory + "systemVars.api"))
                {
                    systemVarFile = sourceVault[currentFile.ParentDirectory + "systemVars.api"].SourceCode;
                }
            }

            // Groups sibling files into programs keyed by FileName, so a TID and a TIP file with
            // the same FileName merge into one entry. Old-kind projects leave this map empty, and
            // no programs are passed to validation.
            Dictionary<string, FTLSourceContainer> programs = new Dictionary<string, FTLSourceContainer>();
            //Store all programs and there source
            if (!isOldKindProject)
            {
                foreach (var file in sourceVault.Values)
                {
                    if (file.ParentDirectory.Equals(currentFile.ParentDirectory))
                    {
                        if (!programs.ContainsKey(file.FileName))
                        {
                            programs[file.FileName] = new FTLSourceContainer();
                        }

                        if (file.FileType == FTLFileType.TID)
                        {
                            programs[file.FileName].VariableSource = file.SourceCode;
                        }
                        else if (file.FileType == FTLFileType.TIP)
                        {
                            programs[file.FileName].StatementSource = file.SourceCode;
                        }
                    }
                }
            }

            // Converts each grouped program into the wrapper's program record; sources missing
            // from a pair stay as empty strings.
            List<CSharpWrapperZalleviaTeachLanguage.program> programList = new List<CSharpWrapperZalleviaTeachLanguage.program>();
            foreach (var pro in programs)
            {
                programList.Add(new CSharpWrapperZalleviaTeachLanguage.program
                {
                    name = pro.Key,
                    stmtSource = pro.Value.StatementSource,
                    varSource = pro.Value.VariableSource
                });
            }

            //load API

            string apiSource = "";
            // API source priority: ftl.api in the parent folder (new-kind), else ftl.api in the
            // program folder (old-kind). Otherwise default.api and robotics.api from the
            // extension's Server/api folder are joined with a newline.
            if (sourceVault.ContainsKey(parentDir + Path.DirectorySeparatorChar + "ftl.api") && !isOldKindProject)
            {
                apiSource = sourceVault[parentDir + Path.DirectorySeparatorChar + "ftl.api"]
                    .SourceCode;
            }
            else if (sourceVault.ContainsKey(currentFile.ParentDirectory + "ftl.api") &
                     isOldKindProject)
            {
                apiSource = sourceVault[currentFile.ParentDirectory + "ftl.api"]
                    .SourceCode;
            }
            else
            {
                String[] apiFiles =
                {
                    Path.Combine(ExtensionClientConfig.ExtensionPath, "Server", "api", "default.api"),
                    Path.Combine(ExtensionClientConfig.ExtensionPath, "Server", "api", "robotics.api")
                };
                apiSource = File.ReadAllText(apiFiles[0]);
                var rob = File.ReadAllText(apiFiles[1]);
                apiSource = apiSource + "\n" + rob;
            }
            
            // The callback handler collects every validation error into myLogs, which is read
            // after validation returns.
            var wrapper = new Implementation_Wrapper();
            var callbacks = new FTLCallbackHandler(_logger);

            _logger.LogWarning("API: " + apiSource);
            _logger.LogWarning("GVL: " + systemVarFile);
            _logger.LogWarning("ProjectGlobalVars: " + globalVarFile);
            _logger.LogWarning("ProgramCount: " + programList.ToArray().Length);
            // Two API units are passed, each with a trailing newline appended. Validation also
            // returns the project's variables through fetchedVars.
            wrapper.validateProjectWithPrograms(callbacks.impl_errorLoggingCallback,
                new api[]
                {
                    new api()
                    {
                        api_filename = "ftl.api",
                        api_source = apiSource + "\n",
                        has_var_global_allowed = true
                    },
                    new api()
                    {
                        api_filename = "systemVar.api",
                        api_source = systemVarFile+ "\n",
                        has_var_global_allowed = true
                    }
                },
                globalVarFile, projectVarFile, programList.ToArray(), new Allocator_HGlobal(), out var fetchedVars);
            // Replaces the shared variable list with the variables from this validation run.
            SharedDataHandler.getInstance().CurrentVariableList =
                new ConcurrentBag<CSharpWrapperZalleviaTeachLanguage.FtlVar>(
                    fetchedVars);
            // Errors are grouped by the AbsolutePath of their target URI so each file receives one
            // diagnostics list.
            Dictionary<String, ImmutableArray<Diagnostic>.Builder> diagnosisAssignments =
                new Dictionary<string, ImmutableArray<Diagnostic>.Builder>();
            //Get Diagnosis:
            foreach (var singleError in callbacks.myLogs)
            {
                Uri newUri;
                // When the folder path contains ".tt", statement errors are resolved against the
                // parent folder. Every other error is resolved against the program folder, which
                // is joined directly with errorFile.
                if (currentFile.ParentDirectory.Contains(".tt") &&
                    singleError.filetype == CSharpWrapperZalleviaTeachLanguage.filetype.FILETYPE_PROGRAM_STMTS)
                {
                    newUri = new Uri(FileUriConverter.convertDocumentPath(parentDir + Path.DirectorySeparatorChar + singleError.errorFile));
                }
                else
                {
                    newUri = new Uri(FileUriConverter.convertDocumentPath((currentFile.ParentDirectory +
                                                                           singleError.errorFile)));
                }

                if (!diagnosisAssignments.ContainsKey(newUri.AbsolutePath))
                {
                    // The first error for a file creates its builder; later errors for the same
                    // path are appended to it.
                    diagnosisAssignments[newUri.AbsolutePath] = ImmutableArray<Diagnostic>.Empty.ToBuilder();
                }

                // The range starts and ends at the reported line and column, so the client sees a
                // zero-width marker there; every error is reported with Error severity.
                diagnosisAssignments[newUri.AbsolutePath].Add(new Diagnostic
                {
                    Code = singleError.errorCode,
                    Severity = DiagnosticSeverity.Error,
                    Message = singleError.errorMessage,
                    Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(singleError.errorLine,
                        singleError.errorColumn, singleError.errorLine, singleError.errorColumn),
                    Source = singleError.errorFile,
                    Tags = new Container<DiagnosticTag>()
                });
            }

            //Clear old Diagnosis
            foreach (var key in sourceVault.Keys)
            {
                var tmpFile = sourceVault[key];

                if (tmpFile.ParentDirectory.Equals(currentFile.ParentDirectory))
                {
                    _facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
                    {
                        Diagnostics = new Container<Diagnostic>(),
                        Uri = new Uri(FileUriConverter.convertDocumentPath(key))
                    });
                }
            }

            //Set new Diagnosis
            foreach (var singleFile in diagnosisAssignments.Keys)
            {
                _facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
                {
                    Diagnostics = new Container<Diagnostic>(diagnosisAssignments[singleFile].ToArray()),
                    Uri = new Uri(FileUriConverter.convertDocumentPath(singleFile))
                });
            }
        }


        /// <summary>
        /// Registers the handler for the "ftl" language with full-text sync and asks the client to
        /// include text on save.
        /// </summary>
        protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
            SynchronizationCapability capability,
            ClientCapabilities clientCapabilities) =>
            new()
            {
                DocumentSelector = DocumentSelector.ForLanguage("ftl"),
                Change = Change,
                Save = new SaveOptions {IncludeText = true}
            };

        /// <summary>
        /// Tags every document this handler sees with the "ftl" language id.
        /// </summary>
        public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri)
        {
            return new TextDocumentAttributes(uri, "ftl");
        }

        /// <summary>
        /// Holds one program's variable (TID) and statement (TIP) sources. Both default to empty
        /// strings, so a program with only one of the two files still passes non-null sources.
        /// </summary>
        private class FTLSourceContainer
        {
            public string VariableSource { get; set; } = "";
            public string StatementSource { get; set; } = "";
        }
    }
}
