/*
 * Runs the project validator of Implementation_Wrapper over two fixed API sources, a globals text,
 * a project-variables text and any number of programs, and checks what it reports. Errors arrive
 * through the errors.Add callback in report order, each with a file name, file type, zero-based
 * line and column, a message and debug infos. The validator also returns a status and the list of
 * variables it accepted. The API's enum Mode, alias Level, range Small, function wait, global
 * apiGlobal and class Robot serve to probe type checks, duplicates and which names each program
 * can see.
 */
using CSharpWrapperZalleviaTeachLanguage;
using Xunit;

namespace FTL.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Both entries allow global variables, so apiGlobal in ftl.api is accepted and counts as a
        /// declared variable.
        /// </summary>
        static readonly api[] apis =
        {
            new api { api_filename = "ftl.api", api_source = "TYPE Mode : (IDLE, BUSY); Level : INT; Small : DINT (0..9); END_TYPE\n"
                + "FUNCTION EXTERN wait VAR_INPUT seconds : REAL; END_VAR END_FUNCTION\nVAR_GLOBAL EXTERN apiGlobal : INT; END_VAR\n", has_var_global_allowed = true },
            new api { api_filename = "robot.api", api_source = "CLASS Robot METHOD EXTERN move END_METHOD END_CLASS\n", has_var_global_allowed = true },
        };
        /// <summary>
        /// xUnit builds a new class instance for each test, so this list starts empty per test; the
        /// scope test clears it itself before its second call.
        /// </summary>
        readonly List<ErrorLog> errors = new List<ErrorLog>();

        /// <summary>
        /// Each call uses a fresh wrapper and allocator; errors accumulate in the shared list and
        /// the status is returned unchanged.
        /// </summary>
        int validate(string globals, string projectVars, out List<FtlVar> variables, params program[] programs) =>
            new Implementation_Wrapper().validateProjectWithPrograms(errors.Add, apis, globals, projectVars, programs, new Allocator_HGlobal(), out variables);

        [Fact]
        public void validateProjectWithPrograms_reports_each_error_of_each_file_and_lists_the_variables()
        {
            program main = new program
            {
                name = "main",
                varSource = "flag : BOOL := 1;\nflag : INT;\nr : Robot;\n",
                stmtSource = "IF flag THEN\n    wait(seconds := 1.5);\n    r.move();\n    shared := BUSY;\n    undeclared := counter + apiGlobal;\nEND_IF\nCALL other;\n"
            };
            program other = new program { name = "other", varSource = "local : LREAL;\n", stmtSource = "local := 2.0;\nshared := IDLE;\nflag := TRUE;\n" };

            int status = validate("counter : DINT := 0;\n", "shared : Mode := IDLE;\nbroken INT;\n", out List<FtlVar> variables, main, other);

            // A run with errors returns nonzero; the scope test shows 0 for a run without any.
            Assert.NotEqual(0, status);
            // Errors come ordered by source: project variables, then main's declarations and
            // statements, then other. Column 7 is INT in "broken INT;", column 15 is the literal 1
            // in "flag : BOOL := 1;", and column 4 is undeclared after its indent. In other, flag
            // is main's local and is unknown there, while counter, apiGlobal, shared and BUSY
            // resolve.
            Assert.Equal(new[]
            {
                ("project_variables", filetype.FILETYPE_PROJECT_VAR, 1, 7, "syntax error"),
                ("main", filetype.FILETYPE_PROGRAM_VAR, 0, 15, "initial value of the wrong type"),
                ("main", filetype.FILETYPE_PROGRAM_VAR, 1, 0, "duplicate declaration"),
                ("main", filetype.FILETYPE_PROGRAM_STMTS, 4, 4, "unknown identifier"),
                ("other", filetype.FILETYPE_PROGRAM_STMTS, 2, 0, "unknown identifier"),
            }, errors.Select(e => (e.filename, e.filetype, e.line, e.column, e.error_string)));
            Assert.Equal((6L, 1L), (((AdditionalDebugInfoExpectedTokenType)errors[0].additionalDebugInfos[0]).expectedToken, ((AdditionalDebugInfoGotTokenType)errors[0].additionalDebugInfos[1]).gottenToken));
            // The literal 1 is typed DINT, so giving it to a BOOL reports DINT as the source type
            // and BOOL as the destination type.
            Assert.Equal(("DINT", "BOOL"), (((AdditionalDebugInfoSourceType)errors[1].additionalDebugInfos[0]).typeName, ((AdditionalDebugInfoDestinationType)errors[1].additionalDebugInfos[1]).typeName));
            Assert.Equal("flag", ((AdditionalDebugInfoIdentifier)errors[2].additionalDebugInfos[0]).identifiername);
            AdditionalDebugInfoArgLocation first = (AdditionalDebugInfoArgLocation)errors[2].additionalDebugInfos[1];
            Assert.Equal((0, 0), (first.line, first.column));
            Assert.Equal("undeclared", ((AdditionalDebugInfoIdentifier)Assert.Single(errors[3].additionalDebugInfos)).identifiername);
            Assert.Equal("flag", ((AdditionalDebugInfoIdentifier)Assert.Single(errors[4].additionalDebugInfos)).identifiername);
            // Variables are listed as API globals, then globals, project variables, and each
            // program's own in order. The duplicate flag keeps only its first type, and the broken
            // declaration is absent.
            Assert.Equal(new[] { "apiGlobal:INT", "counter:DINT", "shared:Mode", "flag:BOOL", "r:Robot", "local:LREAL" }, variables.Select(v => v.name + ":" + v.type));
        }

        [Fact]
        public void scope_rules_what_statements_see()
        {
            // Elements of a MAPTO array accept Robot's method. The type names Level and Small and
            // the value BUSY stand in an expression without raising an error.
            program first = new program { name = "first", varSource = "mine : ARRAY[1..3] OF MAPTO Robot;\n", stmtSource = "mine[1].move(); wait(seconds := counter); RUN second; KILL second;\nshared := apiGlobal + Level + Small + BUSY;\n" };
            program second = new program { name = "second", varSource = "", stmtSource = "shared := counter; mine := 1;\n" };

            validate("counter : REAL;\n", "shared : INT;\n", out List<FtlVar> variables, first, second);

            // The single error is mine in second, because one program's variables are not visible
            // from another. Globals, project variables and API names are visible, and assigning
            // the REAL counter to the INT shared is not reported.
            Assert.Equal("mine", ((AdditionalDebugInfoIdentifier)Assert.Single(Assert.Single(errors).additionalDebugInfos)).identifiername);
            // Column 19 is where mine starts in "shared := counter; mine := 1;".
            Assert.Equal(("second", 0, 19), (errors[0].filename, errors[0].line, errors[0].column));
            // The type text is kept as written, including its bounds and MAPTO.
            Assert.Contains(variables, v => v.name == "mine" && v.type == "ARRAY[1..3] OF MAPTO Robot");

            errors.Clear();
            // With empty globals and project variables and one clean program, the status is 0.
            Assert.Equal(0, validate("", "", out _, new program { name = "p", varSource = "x : INT;", stmtSource = "x := 1;" }));
            Assert.Empty(errors);
        }

        [Fact]
        public void variable_rules_initial_values_types_and_names()
        {
            // The six declarations on the first line are accepted: a DINT literal into REAL, 3
            // inside Small's 0..9, a negative into Level, a string, a boolean and an enum value.
            // Each declaration on the second line breaks one rule.
            string vars = "a : REAL := 1; b : Small := 3; c : Level := -2; d : STRING := 'x'; e : BOOL := FALSE; f : Mode := BUSY;\n"
                + "g : INT := 1.5; h : Mode := 1; i : Nothing; j : INT := NOPE; apiGlobal : INT; k : INT := ;\n";

            validate("", vars, out List<FtlVar> variables);

            Assert.Equal(new[] { "initial value of the wrong type", "initial value of the wrong type", "unknown type", "unknown identifier", "duplicate declaration", "syntax error" },
                errors.Select(e => e.error_string));
            // 1.5 is typed LREAL, and LREAL into INT is refused, while 1 into REAL on the first
            // line is not.
            Assert.Equal(("LREAL", "INT"), (((AdditionalDebugInfoSourceType)errors[0].additionalDebugInfos[0]).typeName, ((AdditionalDebugInfoDestinationType)errors[0].additionalDebugInfos[1]).typeName));
            // An integer literal is not accepted for the enum Mode.
            Assert.Equal(("DINT", "Mode"), (((AdditionalDebugInfoSourceType)errors[1].additionalDebugInfos[0]).typeName, ((AdditionalDebugInfoDestinationType)errors[1].additionalDebugInfos[1]).typeName));
            Assert.Equal(new[] { "Nothing", "NOPE", "apiGlobal" }, errors.Skip(2).Take(3).Select(e => ((AdditionalDebugInfoIdentifier)e.additionalDebugInfos[0]).identifiername));
            AdditionalDebugInfoArgLocation first = (AdditionalDebugInfoArgLocation)errors[4].additionalDebugInfos[1];
            Assert.Equal((2, 18), (first.line, first.column));
            // The first variable is apiGlobal from the API. i and j are still listed despite their
            // errors, while the duplicate apiGlobal and the unparsed k are not.
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i", "j" }, variables.Skip(1).Select(v => v.name));
        }
    }
}
