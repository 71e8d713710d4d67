/*
 * Data classes that describe one extra argument of a log entry. The base class holds a LogArgT
 * tag. Each subclass sets its own tag in its constructor and adds the payload for that kind: an
 * identifier, a type name, a token value, a call list or a source location. A reader can switch on
 * type and then cast to the matching subclass to get at the payload.
 */
#pragma warning disable CA1712 // Do not prefix enum values with type name
#pragma warning disable CA2101 // Specify marshaling for P/Invoke string arguments

using System.Collections.Generic;

namespace CSharpWrapperZalleviaTeachLanguage
{
    public class AdditionalDebugInfo {
		public LogArgT type { get; set; }
	}

	public class AdditionalDebugInfoIdentifier : AdditionalDebugInfo {
		public AdditionalDebugInfoIdentifier() {
			type = LogArgT.FTL_LOG_ARG_IDENTIFIER;
		}

		public string identifiername { get; set; }
	}

	public class AdditionalDebugInfoCallList : AdditionalDebugInfo
	{
		public AdditionalDebugInfoCallList() {
			type = LogArgT.FTL_LOG_ARG_CALLLIST;
		}

		/// <summary>
		/// Not initialized by the constructor, so the list stays null until a caller assigns it.
		/// </summary>
		public List<CallListElement> callList { get; set; }
	}

	/// <summary>
	/// One entry of a call list.
	/// </summary>
	public class CallListElement {
	}

	public class AdditionalDebugInfoSourceType : AdditionalDebugInfo {
		public string typeName { get; set; }
		public AdditionalDebugInfoSourceType() {
			type = LogArgT.FTL_LOG_ARG_SOURCE_TYPE;
		}
	}
	public class AdditionalDebugInfoDestinationType : AdditionalDebugInfo {
		public string typeName { get; set; }
		public AdditionalDebugInfoDestinationType() {
			type = LogArgT.FTL_LOG_ARG_DESTINATION_TYPE;
		}
	}

	public class AdditionalDebugInfoExpectedTokenType : AdditionalDebugInfo {
		public AdditionalDebugInfoExpectedTokenType() {
			type = LogArgT.FTL_LOG_ARG_EXPECTED_TOKEN_TYPE;
		}

		/// <summary>
		/// The expected token is carried as a raw long value; no mapping to a token enum happens
		/// here.
		/// </summary>
		public long expectedToken { get; set; }
	}

	public class AdditionalDebugInfoGotTokenType : AdditionalDebugInfo {
		public AdditionalDebugInfoGotTokenType() {
			type = LogArgT.FTL_LOG_ARG_GOT_TOKEN_TYPE;
		}

		public long gottenToken { get; set; }
	}

	/// <summary>
	/// This class carries no payload; only its FTL_LOG_ARG_END tag distinguishes it.
	/// </summary>
	public class AdditionalDebugInfoArgEnd : AdditionalDebugInfo {
		public AdditionalDebugInfoArgEnd() {
			type = LogArgT.FTL_LOG_ARG_END;
		}
	}

	public class AdditionalDebugInfoArgLocation : AdditionalDebugInfo {
		public AdditionalDebugInfoArgLocation() {
			type = LogArgT.FTL_LOG_ARG_LOCATION;
		}

		/// <summary>
		/// Line and column are stored as given, with no range check.
		/// </summary>
		public int line { get; set; }
		public int column { get; set; }
	}

}
