/*
 * Declares the SOAP command contract of the reader service: twenty operations, each returning a
 * SiLAReturnValue and each taking a requestId documented as 1 to 2147483647 (int.MaxValue). The
 * documentation attributes carry descriptions, ranges, units and defaults for the published
 * metadata. Results travel either as out parameters, which WCF places in the reply next to the
 * return value, or inside the return value as described on each operation. The documented workflow
 * needs SetParameters before ReadPlate or ReadWell, because OutputSessionPath must be set and is
 * cleared after each execution.
 */
using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace Brimerel.MIP.AI.AIServices
{
  /// <summary>
  /// Program adds an endpoint for this contract over BasicHttpBinding with an empty relative
  /// address, so operations are reached at the service URI itself. No operation sets Action, so WCF
  /// derives each action from this namespace, the contract name and the method name joined by
  /// slashes, and adds Response for the reply. Renaming the contract, the namespace or a method
  /// changes these strings and breaks clients built against them.
  /// </summary>
  [ServiceContract(Namespace = "http://sila-standard.org", Name = "ReaderAIService")]
  public interface IReaderAIService
  {
    /// <summary>
    /// Takes only requestId and lockId and returns no parameter set, as ParameterSetCount = 0 on
    /// its return documentation states. The same empty-response form recurs on Initialize,
    /// LockDevice, Reset, UnlockDevice, SetParameters, the prepare and door commands,
    /// SetTemperature and GetReport.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("This command aborts the execution.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue Abort([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);

    /// <summary>
    /// The identification comes back through the out parameter deviceDescription, which WCF
    /// serializes into the reply alongside the SiLAReturnValue. The method has no return
    /// documentation attribute, so only its parameter attributes describe the reply.
    /// </summary>
    [WsdlDocumentation("This command reports on details of the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    SiLAReturnValue GetDeviceIdentification([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("Device identification struct")] out SiLADeviceIdentification deviceDescription);

    /// <summary>
    /// Unlike every other operation, this one takes no lockId and no input besides requestId. It
    /// returns six out values: the device id, a State, the substates as a SiLACommandDescription
    /// array, the lock flag, the id of the locking PMS and the reporting time. State members are
    /// numbered 1 to 9, so a received 0 names no state.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("This command reports the status of the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    SiLAReturnValue GetStatus([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("The identification the device returns to identify itself at the PMS.")] out string deviceId, [WsdlParamOrReturnDocumentation("Status of the device", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.complexParameter, ParameterName = "state", TypeName = "Status")] out State state, [WsdlParamOrReturnDocumentation("Substate of the above state.", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.complexParameter, ParameterName = "subStates", TypeName = "SiLACommandDescription[]")] out SiLACommandDescription[] subStates, [WsdlParamOrReturnDocumentation("Lock state of the device (locked=true, unlocked = false)")] out bool locked, [WsdlParamOrReturnDocumentation("Identification of the PMS that locked the device.")] out string PMSId, [WsdlParamOrReturnDocumentation("Time of reporting status information.")] out DateTime currentTime);

    /// <summary>
    /// Has the same two inputs and empty response as Abort. What initializing means for the device
    /// is left to the implementing service.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("This command initializes the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue Initialize([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);

    /// <summary>
    /// Besides the lock identity, this carries lockTimeout as a plain string, so the contract does
    /// not check its duration format. It also carries the eventReceiverURI and PMSId that the
    /// caller supplies together with the lock.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("This command locks the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue LockDevice([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device. If the lockId is empty then nothing will be done.")] string lockId, [WsdlParamOrReturnDocumentation("Timeout of the command. If the lockId is empty then timeout won't be used. NOTE: reset and abort commands will be called after this timeout.")] string lockTimeout, [WsdlParamOrReturnDocumentation("URI of the event receiver")] string eventReceiverURI, [WsdlParamOrReturnDocumentation("The PMS identifier")] string PMSId);

    /// <summary>
    /// All seven parameters are required in C#, including errorHandlingTimeout as a string and the
    /// simulationMode flag. Adding or reordering one changes every C# caller and the shape of the
    /// SOAP request.
    /// </summary>
    [WsdlDocumentation("This command is used to reset the Service Provider at any time from any state.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue Reset([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("The device identifier")] string deviceId, [WsdlParamOrReturnDocumentation("The event receiver URI")] string eventReceiverURI, [WsdlParamOrReturnDocumentation("The PMS identifier")] string PMSId, [WsdlParamOrReturnDocumentation("The error handling timeout")] string errorHandlingTimeout, [WsdlParamOrReturnDocumentation("The simulation mode identifier")] bool simulationMode);

    /// <summary>
    /// Takes the same requestId and lockId pair as the first two parameters of LockDevice. No
    /// timeout or receiver data is passed to release the lock.
    /// </summary>
    [WsdlDocumentation("This command locks the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue UnlockDevice([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);

    /// <summary>
    /// The values come back in one ParameterSet of nine name/value pairs, listed on the return
    /// attribute with their ranges: GasAtmosphereO2 from 1 to 21 percent, GasAtmosphereCO2 from 0.1
    /// to 15 percent, and MeasurementStep from 1 to 4 (Absorbance, Fluorescence, Luminescence,
    /// AlphaScreen). SetParameters takes its paramsXML in the same ParameterSet format.
    /// </summary>
    [WsdlDocumentation("This command is used to retrieve the available parameter values of the device. UserActionTime: Time to wait when the instrument needs user action (e.g. to change plate). You can give the time in seconds or in duration data type format; EnableStatusEvent: Enable/disable StatusEvents; GasAtmosphereO2: Set oxygen level (only with Varioskan LUX); GasAtmosphereCO2: Set carbon dioxide level (only with Varioskan LUX); MeasurementStep: Set step type which will be used with ReadPlate and ReadWell commands. Values of this parameter are: 1: Absorbance, 2: Fluorescence, 3: Luminescence, 4: AlphaScreen; Wavelength1: Wavelength value is used with ReadPlate and ReadWell commands. This value is used in absorbance measurement with Varioskan LUX and Multiskan GO, or as an excitation wavelength in fluorescence measurement; Wavelength2: Wavelength value is used with ReadPlate and ReadWell commands. This value is used in fluorescence measurement as an emission wavelength; FilterPosition: Filter's position value is used with ReadPlate and ReadWell commands. This value is used in absorbance measurement with Multiskan FC or in AlphaScreen measurement with Varioskan LUX. If the given position cannot be found then it uses the first available filter; OutputSessionPath: Full path of the session that will be created. Mandatory for ReadPlate, ReadWell and optional for ExecuteMethod commands. This parameter has to be set prior to session exection and will be cleared after each execution. If not defined ExecuteMethod used the name of the given session with (n) added, where n is a running number;", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Returns the parameter set of the device as parameterName, value pair.", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 1, Value1Name = "UserActionTime", Value1Type = "String", Value1Unit = "seconds or in duration data type format", Value2Name = "EnableStatusEvent", Value2Type = "Boolean", Value2Unit = "boolean value to enable/disable status events", Value3Name = "GasAtmosphereO2", Value3Type = "Float64", Value3Unit = "percentage, the given value have to be between 1-21", Value4Name = "GasAtmosphereCO2", Value4Type = "Float64", Value4Unit = "percentage, the given value have to be between 0.1-15", Value5Name = "MeasurementStep", Value5Type = "unsignedInt", Value5Unit = "Type of the step", Value6Name = "Wavelength1", Value6Type = "unsignedInt", Value6Unit = "First wavelength", Value7Name = "Wavelength2", Value7Type = "unsignedInt", Value7Unit = "Second wavelength", Value8Name = "FilterPosition", Value8Type = "unsignedInt", Value8Unit = "Position of the filter", Value9Name = "OutputSessionPath", Value9Type = "String", Value9Unit = "Full path of the resulting session.")]
    SiLAReturnValue GetParameters([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);

    /// <summary>
    /// paramsXML is a plain string, so the contract neither parses nor validates it, and malformed
    /// XML or out-of-range values reach the implementation unchanged. OutputSessionPath is
    /// documented as cleared after each execution, so it must be set again before every ReadPlate
    /// or ReadWell.
    /// </summary>
    [WsdlDocumentation("This command is used to send new parameter values to the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    [OperationContract]
    SiLAReturnValue SetParameters([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("The xml Document of paramsXML is formatted as stated in the ParameterSet tag.")] string paramsXML);

    /// <summary>
    /// position defaults to 1 only for C# callers compiled against this interface; that default is
    /// not carried in the SOAP message. The value is documented as unused, and the command is
    /// documented as equivalent to CloseDoor.
    /// </summary>
    [WsdlDocumentation("This command puts the device into a state where it is ready to accept new labware, i.e, same as the CloseDoor command", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue PrepareForInput([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("This parameter indicates the input position, needed if more than one is available. This value is not used.", MinValue = "1", MaxValue = "2147483647", DefaultValue = "1")] int position = 1);

    /// <summary>
    /// Mirrors PrepareForInput, with the same unused position defaulting to 1, and is documented as
    /// equivalent to OpenDoor.
    /// </summary>
    [WsdlDocumentation("This command puts the device into a state to release the processed labware, i.e, same as the OpenDoor command", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    [OperationContract]
    SiLAReturnValue PrepareForOutput([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("This parameter indicates the output position. This value is not used.", MinValue = "1", MaxValue = "2147483647", DefaultValue = "1")] int position = 1);

    /// <summary>
    /// lockId defaults to null here, unlike in PrepareForOutput where it is required, so C# callers
    /// may open the door with only a requestId.
    /// </summary>
    [WsdlDocumentation("The OpenDoor command is used to release the door. This is same as command PrepareForOutput.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    [OperationContract]
    SiLAReturnValue OpenDoor([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId = null);

    /// <summary>
    /// Counterpart of OpenDoor with the same optional null lockId, documented as the same operation
    /// as PrepareForInput.
    /// </summary>
    [WsdlDocumentation("The CloseDoor command is used to close the door. This is same as command PrepareForInput.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue CloseDoor([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId = null);

    /// <summary>
    /// Parameter order differs from the other commands: methodName, the full session-file path,
    /// comes second and lockId third. A positional C# call written by analogy with the other
    /// commands would therefore pass a path as the lock id. priority defaults to 1. The resulting
    /// session path comes from OutputSessionPath when that has been set, and otherwise from the
    /// session name with a running number.
    /// </summary>
    [WsdlDocumentation("The ExecuteMethod command is used to start a previously created SkanIt Software session file. The filename and path of the resulting session can be given through SetParameters otherwise the same name (with running number) and location is used.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [OperationContract]
    [return: WsdlParamOrReturnDocumentation("Returns run log of the method execution and report of the results. Run log is returned by using multiple ParameterSet tags and report is in AniML format under AnyData tag. If something goes wrong during preexecution check then its results are returned by using multiple ParameterSet tags", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.complexResponse, TypeName = "runlog and results")]
    SiLAReturnValue ExecuteMethod([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the full path of the SkanIt Software session file to be executed.")] string methodName, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId = null, [WsdlParamOrReturnDocumentation("This parameter is the priority set to the execution", MinValue = "1", MaxValue = "2147483647", DefaultValue = "1")] int priority = 1);

    /// <summary>
    /// index is documented as unused yet has no default, so every caller must still pass a value.
    /// Without a prior SetParameters the documented defaults are Absorbance at 260 nm, but the
    /// output session path has no default and the call is documented to fail without it.
    /// </summary>
    [WsdlDocumentation("The ReadPlate command creates a new SkanIt Software session and reads the current plate by using values defined via SetParameters. You can define following values via SetParameters: Output session file, step's type, wavelength values and filter position. Note: the full path of the resulting session file has to be set prior to this command otherwise an error will be generated.You can change default plate template from SkanIt -> Settings -> Plate Templates. Without setting any value via SetParameters this uses Absorbance measurement and 260nm wavelength.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Returns run log of the method execution and report of the results. Run log is returned by using multiple ParameterSet tags and report is in AniML format under AnyData tag. If something goes wrong during preexecution check then its results are returned by using multiple ParameterSet tags", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.complexResponse, TypeName = "runlog and results")]
    [OperationContract]
    SiLAReturnValue ReadPlate([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("Not used.", MinValue = "1", MaxValue = "2147483647")] int index);

    /// <summary>
    /// index counts wells row by row from 1, as (row − 1) × wells per row + column. On a 96-well
    /// plate with 12 wells per row, A1 is 1, A12 is 12, B1 is 1 × 12 + 1 = 13 and H12 is 7 × 12 +
    /// 12 = 96.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("The ReadWell command creates a new SkanIt Software session and reads one well by using values defined via SetParameters. You can define following values via SetParameters: Output session file, step's type, wavelength values and filter position. Note: the full path of the resulting session file has to be set prior to this command otherwise an error will be generated.You can change default plate template from SkanIt -> Settings -> Plate Templates. Without setting any value via SetParameters this uses Absorbance measurement and 260nm wavelength.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Returns run log of the method execution and report of the results. Run log is returned by using multiple ParameterSet tags and report is in AniML format under AnyData tag. If something goes wrong during preexecution check then its results are returned by using multiple ParameterSet tags", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.complexResponse, TypeName = "runlog and results")]
    SiLAReturnValue ReadWell([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("Index of the well to read. Index is calculated by well rows, i.e, index of the B1 well is the amount of wells in one row + 1 (when using 96 plate B1's index is 13)", MinValue = "1", MaxValue = "2147483647")] int index);

    /// <summary>
    /// temperature is a double in degrees Celsius, as its Unit states. The contract sets no range,
    /// so any limits are left to the implementing service.
    /// </summary>
    [WsdlDocumentation("This sets temperature to the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    [OperationContract]
    SiLAReturnValue SetTemperature([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("This parameter is the temperature which will be set to the device.", Unit = "degree celsius")] double temperature);

    /// <summary>
    /// The temperatures come back as XML text inside the return value's message, not as out
    /// parameters. The documented example writes 21,5 with a comma as decimal separator, so parsing
    /// with the invariant culture would not read it as twenty-one and a half.
    /// </summary>
    [WsdlDocumentation("The GetTemperature command gets the set temperature and the current temperature of the device.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("List of temperatures from the device in xml format. For example, the return value in the message tag could be <Temperatures><Temperature><Name>IncubatorTemperature</Name><Value>21,5</Value></Temperature><Temperature><Name>IncubatorSetTemperature</Name><Value>21,5</Value></Temperature><Temperature><Name>CuvetteTemperature</Name><Value>21,5</Value></Temperature></Temperatures>", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 1, Value1Name = "IncubatorTemperature", Value1Type = "Float64", Value1Unit = "Degree celcius", Value2Name = "IncubatorSetTemperature", Value2Type = "Float64", Value2Unit = "Degree celcius", Value3Name = "CuvetteTemperature (real value only with MultiSkan GO)", Value3Type = "Float64", Value3Unit = "Degree celcius")]
    [OperationContract]
    SiLAReturnValue GetTemperature([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);

    /// <summary>
    /// filename chooses the report format by its extension: .pdf, .xlsx, .txt or .xml per the
    /// documentation. The report is written to that path rather than returned, so the reply is
    /// empty.
    /// </summary>
    [OperationContract]
    [WsdlDocumentation("The GetReport command generates a report of the session and saves it to the given path.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("Empty response", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 0)]
    SiLAReturnValue GetReport([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId, [WsdlParamOrReturnDocumentation("Name of the file where reports will be saved. You can give the path with extension .pdf, .xlsx, .txt or .xml")] string filename);

    /// <summary>
    /// Each instrument error becomes its own ParameterSet with an unsigned id, a SOAP dateTime and
    /// a description, so the number of sets follows the error count.
    /// </summary>
    [WsdlDocumentation("The GetErrors command generates a report of instrument errors.", IsCommonCommand = true, EstimatedDuration = "PT0S")]
    [return: WsdlParamOrReturnDocumentation("List of instrument errors in xml format. Returns one or more ParameterSet tags (depends of the error count returned)", Type = WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse, ParameterSetCount = 1, Value1Name = "Id", Value1Type = "unsignedInt", Value1Unit = "Id of the error", Value2Name = "Error date", Value2Type = "DateTime", Value2Unit = "Datetime, the SOAPs simple type dateTime", Value3Name = "Description", Value3Type = "String", Value3Unit = "Error description")]
    [OperationContract]
    SiLAReturnValue GetErrors([WsdlParamOrReturnDocumentation("This parameter is the unique identification of this command call.", MinValue = "1", MaxValue = "2147483647")] int requestId, [WsdlParamOrReturnDocumentation("This parameter is the identification of the SiLA Service Consumer, which has locked the device.")] string lockId);
  }
}
