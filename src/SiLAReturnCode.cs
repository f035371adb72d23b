namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// Codes that MipAIService reports for failed runs, cast to int. Values are SiLAReturnCodes'.
    /// </summary>
    public enum SiLAReturnCode
    {
        Busy = SiLAReturnCodes.DeviceBusy,
        AsychronousProcessingError = SiLAReturnCodes.ErrorInPreviousCmdExecution,
        SdkError = SiLAReturnCodes.ErrorInPreviousCmdExecution,
    }
}
