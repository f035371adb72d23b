/*
 * Holds the numeric return codes that BaseAIService puts in ReturnCode, and turns a code into its
 * name for console logging.
 */
namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// These are plain int constants, so they compare directly with ReturnCode values and can serve
    /// as default parameter values, as UpdateState uses them.
    /// </summary>
    public class SiLAReturnCodes
    {
        public const int Success = 1;
        public const int AsyncCmdAccepted = 2;
        /// <summary>
        /// Sent with the final response of an asynchronous command, after code 2 was returned when
        /// the command was accepted.
        /// </summary>
        public const int AsyncCmdFinished = 3;
        public const int DeviceBusy = 4;
        public const int LockIdError = 5;
        /// <summary>
        /// Returned for a requestId below 1, or for one still held in the request catalog.
        /// </summary>
        public const int RequestIdError = 6;
        public const int DeviceIdError = 7;
        public const int CertificateCheckError = 8;
        public const int CommandNotAllowed = 9;
        public const int EventReceivedInvalidData = 10;
        public const int InvalidCmdParameter = 11;
        public const int FinishedWithWarning = 12;
        public const int ErrorInPreviousCmdExecution = 13;

        /// <summary>
        /// Maps a code to the name of its constant. Anything outside 1 to 13 falls through to the
        /// default.
        /// </summary>
        public static string CodeToString(int code)
        {
            switch (code)
            {
                case Success:
                    {
                        return "Success";
                    }
                case AsyncCmdAccepted:
                    {
                        return "AsyncCmdAccepted";
                    }
                case AsyncCmdFinished:
                    {
                        return "AsyncCmdFinished";
                    }
                case DeviceBusy:
                    {
                        return "DeviceBusy";
                    }
                case LockIdError:
                    {
                        return "LockIdError";
                    }
                case RequestIdError:
                    {
                        return "RequestIdError";
                    }
                case DeviceIdError:
                    {
                        return "DeviceIdError";
                    }
                case CertificateCheckError:
                    {
                        return "CertificateCheckError";
                    }
                case CommandNotAllowed:
                    {
                        return "CommandNotAllowed";
                    }
                case EventReceivedInvalidData:
                    {
                        return "EventReceivedInvalidData";
                    }
                case InvalidCmdParameter:
                    {
                        return "InvalidCmdParameter";
                    }
                case FinishedWithWarning:
                    {
                        return "FinishedWithWarning";
                    }
                case ErrorInPreviousCmdExecution:
                    {
                        return "ErrorInPreviousCmdExecution";
                    }
                // 0 lands here too, although SendResponseEvent treats an answer of 0 like Success.
                default:
                    {
                        return "Unknown code";
                    }
            }
        }
    }
}
