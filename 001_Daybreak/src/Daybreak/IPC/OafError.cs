/*
 * Builds a displayable error from an IPC notification. The numeric code string is parsed and
 * mapped onto the Code enum, and that value picks title and message strings such as
 * error_generic_title from two static tables. When the code has no specific message, the sender's
 * own description is used instead. The parameterless constructor gives an empty error with code 0,
 * which a caller can fill in and then pass through PopulateFromErrorCode.
 */
using System.Collections.Generic;

namespace Daybreak.IPC
{
    public class OafError
    {
        // Error Title
        // Error Body
        public string Title, Description, StackTrace;
        public int ErrorCode;

        /// <summary>
        /// Any integer not defined in Code reads as Code.Unknown, so an unrecognised code still
        /// finds the Unknown entries in both tables.
        /// </summary>
        private Code ErrorType
        {
            get
            {
                if (!System.Enum.IsDefined(typeof(Code), ErrorCode))
                {
                    return Code.Unknown;
                }
                return (Code)ErrorCode;
            }
        }

        public OafError()
        {
            Title = "";
            Description = "";
            StackTrace = "";
            ErrorCode = 0;
        }

        public override string ToString()
        {
            return "<Error: " + Title + ", " + Description + ", " + StackTrace + ">";
        }

        public OafError(RecvNotificationInnerData innerData)
        {
            StackTrace = innerData.stackTrace;
            // If errorCode is null or not an integer, TryParse leaves ErrorCode at 0.
            int.TryParse(innerData.errorCode, out ErrorCode);
            PopulateFromErrorCode(innerData.description);
        }

        public void PopulateFromErrorCode(string defaultDescription)
        {
            if (ErrorTitleKeys.ContainsKey(ErrorType))
            {
                Title = ErrorTitleKeys[ErrorType];
            }
            else
            {
                Title = ErrorTitleKeys[Code.Unknown];
            }

            // If there is an entry in the list and not Code.Unknown...
            if (ErrorMessageKeys.ContainsKey(ErrorType) && ErrorType != Code.Unknown)
            {
                Description = ErrorMessageKeys[ErrorType];
                if (ShouldAppendErrorCodeToMessage())
                {
                    Description += string.Format(" ({0})", ErrorCode);
                }
            }
            else
            {
                Description = defaultDescription;
            }
        }

        /// <summary>
        /// Every code reaches the default branch and gets the suffix; adding a case for a Code
        /// member that returns false would drop it for that code.
        /// </summary>
        private bool ShouldAppendErrorCodeToMessage()
        {
            switch (ErrorType)
            {
                default:
                    return true;
            }
        }

        /// <summary>
        /// Only codes listed here get a specific title. The Unknown entry must stay, because
        /// PopulateFromErrorCode indexes it directly as the fallback and would throw
        /// KeyNotFoundException without it.
        /// </summary>
        private static readonly Dictionary<Code, string> ErrorTitleKeys = new Dictionary<Code, string>()
        {
            {Code.Unknown, "error_generic_title"},
            {Code.Platform_Oops, "error_generic_title"},
        };

        private static readonly Dictionary<Code, string> ErrorMessageKeys = new Dictionary<Code, string>()   {
            {Code.Unknown, "error_generic"},
            {Code.Platform_Oops, "error_generic"},
            {Code.OAF_ResponseParseFailed, "error_generic"},
        };
    }
}
