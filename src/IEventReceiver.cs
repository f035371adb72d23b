/*
 * Declares the SOAP callback contract named EventReceiver in the SiLA namespace, with four
 * operations for data, error, completion and status events. Each one returns a SiLAReturnValue.
 * Three of them are keyed by the requestId of an earlier command, and StatusEvent is keyed by
 * deviceId instead.
 */
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace Brimerel.MIP.AI.AIServices
{
  /// <summary>
  /// Unlike IReaderAIService, every operation here sets Action explicitly, as the namespace plus
  /// the operation name without the contract name. Each ReplyAction does include EventReceiver, so
  /// senders and receivers must use these exact strings.
  /// </summary>
  [ServiceContract(Namespace = "http://sila-standard.org", Name = "EventReceiver")]
  [RequiredParametersBehavior]
  public interface IEventReceiver
  {
    [OperationContract(Action = "http://sila-standard.org/DataEvent", ReplyAction = "http://sila-standard.org/EventReceiver/DataEventResponse")]
    [WsdlDocumentation("This command is used to enable the transmisson of data generated during an asynchronous command execution.", IsCommonCommand = true, EstimatedDuration = "PT1M")]
    SiLAReturnValue DataEvent([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("The description and values of the data transferred.")] string dataValue);

    /// <summary>
    /// continuationTask is passed by ref, so WCF sends it in the request and carries the receiver's
    /// value back in the reply of the same call.
    /// </summary>
    [WsdlDocumentation("This event reports the occurrence of a recoverable error and sends the required information for intelligent error handling (list of possible actions for error recovery).", IsCommonCommand = true, EstimatedDuration = "PT10M")]
    [OperationContract(Action = "http://sila-standard.org/ErrorEvent", ReplyAction = "http://sila-standard.org/EventReceiver/ErrorEventResponse")]
    SiLAReturnValue ErrorEvent([WsdlParamOrReturnDocumentation("This parameter is the unique identification of the command that generated the error.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("The complex type describing all details of the return value.")] SiLAReturnValue returnValue, [WsdlParamOrReturnDocumentation("The complex type describing the possible recovery actions.")] ref string continuationTask);

    /// <summary>
    /// responseData is a plain string documented as an XML document, so the contract does not check
    /// its structure.
    /// </summary>
    [WsdlDocumentation("This command is used to return the successful completion of an asynchronous command.", IsCommonCommand = true, EstimatedDuration = "PT1M")]
    [OperationContract(Action = "http://sila-standard.org/ResponseEvent", ReplyAction = "http://sila-standard.org/EventReceiver/ResponseEventResponse")]
    SiLAReturnValue ResponseEvent([WsdlParamOrReturnDocumentation("This parameter is the unique identification of the asynchronous command, which is now finished.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("The complex type describing all details of the return value as would be for a synchronous call.")] SiLAReturnValue returnValue, [WsdlParamOrReturnDocumentation("The XML document describing additional data.")] string responseData);

    [WsdlDocumentation("This command is used to report device events.", IsCommonCommand = true, EstimatedDuration = "PT1M")]
    [OperationContract(Action = "http://sila-standard.org/StatusEvent", ReplyAction = "http://sila-standard.org/EventReceiver/StatusEventResponse")]
    SiLAReturnValue StatusEvent([WsdlParamOrReturnDocumentation("The identification the device returns to identify itself at the PMS.")] string deviceId, [WsdlParamOrReturnDocumentation("The complex type describing all details of the return value.")] SiLAReturnValue returnValue, [WsdlParamOrReturnDocumentation("The complex type describing the event.")] string eventDescription);
  }
}
