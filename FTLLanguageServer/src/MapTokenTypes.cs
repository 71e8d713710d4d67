using FTLLanguageServer.FTLLanguageInterpretation;

namespace FTLLanguageServer
{
    /// <summary>
    /// Token ids that the compiler reports in its syntax errors, each to its kind.
    /// </summary>
    internal class MapTokenTypes
    {
        private static MapTokenTypes? _instance { get; set; }
        public Dictionary<int, FTLTokenKind> tokens { get; } = Enum.GetValues<FTLTokenKind>().ToDictionary(kind => (int)kind);

        private MapTokenTypes()
        {

        }
        public static MapTokenTypes getInstance()
        {
            if (_instance is null)
            {
                _instance = new MapTokenTypes();
            }
            return _instance;
        }
    }
}

namespace FTLLanguageServer.FTLLanguageInterpretation
{
    /// <summary>
    /// Kinds of the teach language's tokens; each value is the id the compiler gives the kind.
    /// </summary>
    public enum FTLTokenKind
    {
        END_OF_FILE,
        IDENTIFIER,
        INTEGER,
        REAL,
        STRING,
        ARGINFO,
        COLON,
        SEMICOLON,
        COMMA,
        DOT,
        DOTDOT,
        ASSIGN,
        LPAREN,
        RPAREN,
        LBRACKET,
        RBRACKET,
        MINUS,
        OPERATOR,
        TYPE,
        END_TYPE,
        CLASS,
        EXTENDS,
        END_CLASS,
        VAR,
        PUBLIC,
        END_VAR,
        METHOD,
        END_METHOD,
        FUNCTION,
        END_FUNCTION,
        EXTERN,
        DO,
        VAR_INPUT,
        VAR_IN_OUT,
        VAR_OUTPUT,
        VAR_GLOBAL,
        MAPTO,
        ARRAY,
        OF,
        TRUE,
        FALSE,
        KEYWORD,
        INVALID,
    }
}
