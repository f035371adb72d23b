using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Runtime.Serialization;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections;
using Brimerel.MIP.AI;
using System.Security.Cryptography;
using System.ServiceModel.Description;
using System.Web.Services.Description;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;

namespace Brimerel.MIP.AI.AIServices
{
    [DataContractAttribute(Namespace = Statics.NAMESPACE, Name = "CommandDescription")]
    public class SiLACommandDescription
    {
        public SiLACommandDescription()
        {
        }

        /// <summary>Overrides standard ToString.</summary>
        public override string ToString()
        {
            return Statics.TransformObjectToString(this);
        }

        public TimeSpan DurationSpan { get; set; }

        /// <summary>ID of the SILA command.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "requestId")]
        public int RequestId { get; set; }

        /// <summary> Name of the SILA command.</summary>
        [DataMemberAttribute(IsRequired = true, Name = "commandName")]
        public string CommandName { get; set; }

        /// <summary>Queue position of the SILA command.</summary>
        [DataMemberAttribute(IsRequired = true, Name = "queuePosition")]
        public int QueuePosition { get; set; }

        /// <summary>Start time of the SILA command. Can be empty if the command is queued.</summary>
        [DataMemberAttribute(IsRequired = true, Name = "startedAt")]
        public DateTime? StartedAt { get; set; }

        /// <summary>Current status of the SILA command.</summary>
        [DataMemberAttribute(IsRequired = true, Name = "currentState")]
        public SiLASubstate? CurrentState { get; set; }

        /// <summary>Number of results waiting.</summary>
        [DataMemberAttribute(IsRequired = true, Name = "dataWaiting")]
        public int? DataWaiting { get; set; }

        /// <summary>Estimated runtime of the command based on the current milestone and elapsed time.</summary>
        /// <returns>Returned value always has the xsd:duration Format.</returns>
        [DataMemberAttribute(IsRequired = false, EmitDefaultValue = true, Name = "duration")]
        public string Duration
        {
            get
            {
                return Statics.TranslateTimeSpanToSOAPDuration(DurationSpan);
            }
            set
            {
                DurationSpan = Statics.TranslateSOAPDurationToTimeSpan(value);
            }
        }
        
    }

    /// <summary>
    /// See SiLA_Base_Reference_1_1.pdf, section 3.2.5.1
    /// </summary>
    [DataContractAttribute(Namespace = Statics.NAMESPACE)]
    public class SiLADeviceIdentification
    {
        public SiLADeviceIdentification()
        {
        }

        /// <summary>Overrides standard ToString.</summary>
        public override string ToString()
        {
            return Statics.TransformObjectToString(this);
        }

        /// <summary>Location of the Web service that wraps the SiLA-compliant Device</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "Wsdl")]
        public string Wsdl { get; set; }

        /// <summary>A version of this WSDL-File representing the SiLA interface version of the Device included.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "SiLAInterfaceVersion")]
        public string SiLAInterfaceVersion { get; set; }

        /// <summary>The specific ID of the device class that is included.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "SiLADeviceClass")]
        public int SiLADeviceClass { get; set; }

        /// <summary>The version of the device class in hand.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "SiLADeviceClassVersion")]
        public string SiLADeviceClassVersion { get; set; }

        /// <summary>A list of device classes that can be added to a particular SiLA Device. At least one device class is required for the Device.
        /// Additional device classes are optional, and will represent the sub-device(s) included in the device.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "SiLASubDeviceClass")]
        public int[] SiLASubDeviceClass { get; set; }

        /// <summary>The manufacturer name of the Device.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "DeviceManufacturer")]
        public string DeviceManufacturer { get; set; }

        /// <summary>The name of the Device.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "DeviceName")]
        public string DeviceName { get; set; }

        /// <summary>The devices' serial number.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "DeviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        /// <summary>The devices' firmware version.</summary>
        [DataMemberAttribute(IsRequired = true, EmitDefaultValue = true, Name = "DeviceFirmwareVersion")]
        public string DeviceFirmwareVersion { get; set; }
    }

    #region SiLA Value Types

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("StatusEvent", Namespace = "", IsNullable = false)]
    public class SiLAStatusEvent
    {

        private string deviceIdField;

        private string deviceURIField;

        private State deviceStateField;

        private System.DateTime stateChangeTimeField;

        private string statusMessageField;

        private string faultCorrectionHintsField;

        private string currentValueField;

        private System.Collections.Generic.List<string> extensionField;

        public SiLAStatusEvent()
        {
            this.extensionField = new System.Collections.Generic.List<string>();
        }

        public string DeviceId
        {
            get
            {
                return this.deviceIdField;
            }
            set
            {
                this.deviceIdField = value;
            }
        }

        public string DeviceURI
        {
            get
            {
                return this.deviceURIField;
            }
            set
            {
                this.deviceURIField = value;
            }
        }

        public State DeviceState
        {
            get
            {
                return this.deviceStateField;
            }
            set
            {
                this.deviceStateField = value;
            }
        }

        public System.DateTime StateChangeTime
        {
            get
            {
                return this.stateChangeTimeField;
            }
            set
            {
                this.stateChangeTimeField = value;
            }
        }

        public string StatusMessage
        {
            get
            {
                return this.statusMessageField;
            }
            set
            {
                this.statusMessageField = value;
            }
        }

        public string FaultCorrectionHints
        {
            get
            {
                return this.faultCorrectionHintsField;
            }
            set
            {
                this.faultCorrectionHintsField = value;
            }
        }

        public string CurrentValue
        {
            get
            {
                return this.currentValueField;
            }
            set
            {
                this.currentValueField = value;
            }
        }

        public System.Collections.Generic.List<string> Extension
        {
            get
            {
                return this.extensionField;
            }
            set
            {
                this.extensionField = value;
            }
        }
    }

    /// <summary>
    /// See SiLA_Base_Reference_1_1.pdf, section 3.2.3
    /// </summary>
    [DataContractAttribute(Namespace = Statics.NAMESPACE)]
    public class SiLAReturnValue
    {
        public SiLAReturnValue()
        {
        }

        /// <summary>GENERATED CONSTRUCTOR</summary>
        public SiLAReturnValue(int deviceClass, TimeSpan duration, string message, int returnCode) : this()
        {
            this.DeviceClass = deviceClass;
            this.DurationSpan = duration;
            this.Message = message;
            this.ReturnCode = returnCode;
        }

        /// <summary>Copies the matching properties of another return value object.</summary>
        public SiLAReturnValue(object otherReturnValue) : this()
        {
            if (otherReturnValue == null)
            {
                return;
            }

            PropertyInfo[] properties = otherReturnValue.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (property.Name.Equals("deviceclass", StringComparison.CurrentCultureIgnoreCase))
                {
                    DeviceClass = (int)(property.GetValue(otherReturnValue, null));
                }
                else if (property.Name.Equals("duration", StringComparison.CurrentCultureIgnoreCase))
                {
                    object dur = property.GetValue(otherReturnValue, null);
                    if (dur is TimeSpan)
                    {
                        DurationSpan = (TimeSpan)dur;
                    }
                    else
                    {
                        Duration = (string)dur;
                    }
                }
                else if (property.Name.Equals("message", StringComparison.CurrentCultureIgnoreCase))
                {
                    Message = (string)(property.GetValue(otherReturnValue, null));
                }
                else if (property.Name.Equals("returncode", StringComparison.CurrentCultureIgnoreCase))
                {
                    ReturnCode = (int)(property.GetValue(otherReturnValue, null));
                }
            }
        }


        [DataMemberAttribute(Order = 4, EmitDefaultValue = true, Name = "deviceClass")]
        public int DeviceClass { get; set; }

        [DataMemberAttribute(Order = 3, EmitDefaultValue = true, Name = "duration")]
        public string Duration
        {
            get
            {
                return Statics.TranslateTimeSpanToSOAPDuration(DurationSpan);
            }
            set
            {
                DurationSpan = Statics.TranslateSOAPDurationToTimeSpan(value);
            }
        }

        public TimeSpan DurationSpan { get; set; }

        [DataMemberAttribute(Order = 2, EmitDefaultValue = true, Name = "message")]
        public string Message { get; set; }

        [DataMemberAttribute(Order = 1, EmitDefaultValue = true, Name = "returnCode")]
        public int ReturnCode { get; set; } 
    }

    #endregion

    public sealed class StateMachine
    {
        private static readonly StateMachine _instance = new StateMachine();

        private StateMachine()
        {
            _state = State.StartUp;
            _subState = null;
            _inErrorRequest = false;
        }

        public static StateMachine Instance
        {
            get
            {
                return _instance;
            }
        }

        private State _state;
        private SiLASubstate? _subState;
        private bool _inErrorRequest;

        public State GetState()
        {
            return _state;
        }
        public SiLASubstate GetSubState()
        {
            return _subState ?? SiLASubstate.notSpecified;
        }

        public bool MoveToNextState(TransitionType type)
        {
            State? nextState = GetNextState(type);
            if (nextState == null)
            {
                return false;
            }

            _state = (State)nextState;
            return true;
        }

        public bool IsValidTransition(TransitionType type)
        {
            // GetNextState also sets the sub-state and the error request flag, which a check keeps.
            SiLASubstate? subState = _subState;
            bool inErrorRequest = _inErrorRequest;
            State? nextState = GetNextState(type);
            _subState = subState;
            _inErrorRequest = inErrorRequest;

            return nextState != null;
        }

        public void PauseRequest()
        {
            if (_subState != SiLASubstate.asynchPaused)
            {
                _subState = SiLASubstate.pauseRequested;
            }
        }

        public void ResetSubState()
        {
            _subState = SiLASubstate.processing;
        }

        private State? GetNextState(TransitionType type)
        {
            State? nextState = null;

            switch (type)
            {
                case TransitionType.AnyCommand:
                    if (_state == State.Idle)
                    {
                        _subState = SiLASubstate.processing;
                        nextState = State.Busy;
                    }
                    break;
                case TransitionType.Lock:
                case TransitionType.Unlock:
                    if (_state == State.Standby)
                    {
                        nextState = State.Standby;
                    }
                    else if (_state == State.ErrorHandling)
                    {
                        nextState = State.ErrorHandling;
                    }
                    break;
                case TransitionType.Reset:
                    _inErrorRequest = false;
                    if (_state != State.Resetting)
                    {
                        nextState = State.Resetting;
                    }
                    break;
                case TransitionType.Initialize:
                    if (_state == State.Standby)
                    {
                        nextState = State.Initializing;
                    }
                    break;
                case TransitionType.Continue:
                    if (_state == State.Paused)
                    {
                        nextState = State.Idle;
                    }
                    break;
                case TransitionType.Pause:
                    if (_state == State.Busy)
                    {
                        nextState = State.Paused;
                    }
                    else if (_state == State.Idle && _subState == SiLASubstate.pauseRequested)
                    {
                        _subState = SiLASubstate.asynchPaused;
                        nextState = State.Paused;
                    }
                    else if (_state == State.ErrorHandling)
                    {
                        nextState = State.ErrorHandling;
                    }
                    break;
                case TransitionType.Error:
                    if (_state == State.Resetting || _state == State.Initializing || _state == State.Busy)
                    {
                        nextState = State.InError;
                    }
                    else if (_state == State.Standby || _state == State.Idle  || _state == State.Paused)
                    {
                        _inErrorRequest = true;
                    }
                    break;
                case TransitionType.OK:
                    if (_state == State.Resetting || _state == State.Standby)
                    {
                        nextState = State.Standby;
                    }
                    else if (_state == State.Initializing)
                    {
                        nextState = State.Idle;
                    }
                    else if (_state == State.Busy)
                    {
                        if (_subState.Value != SiLASubstate.processing)
                        {
                            _subState = SiLASubstate.responseWaiting;
                            nextState = State.Idle;
                        }
                        else if (_subState.Value == SiLASubstate.processing)
                        {
                            _subState = SiLASubstate.responseWaiting;
                            nextState = State.Idle;
                        }
                        else
                        {
                            nextState = State.Idle;
                        }
                    }
                    break;
                case TransitionType.Abort:
                    if (_state == State.Busy)
                    {
                      nextState = State.Idle;
                    }
                    break;
                case TransitionType.ToErrorHandling:
                    if (_state == State.Busy)
                    {
                      nextState = State.ErrorHandling;
                    }
                    break;
                default:
                    throw new Exception(string.Format("StateMachine::Transition type \"{0}\" not supported", type.ToString()));
            }

            if (_inErrorRequest && nextState != null)
            {
                if (nextState == State.Initializing || nextState == State.Busy)
                {
                    nextState = State.InError;
                }
            }
            return nextState;
        }
    }


    /// <summary>
    /// Used to store SiLA Statics
    /// </summary>
    public static class Statics
    {
        public const String NAMESPACE = "http://sila-standard.org";

        public static CultureInfo MIPCulture
        {
            get
            {
                return CultureInfo.InvariantCulture;
            }
        }


        #region Durations Transformation
        public static String TranslateTimeSpanToSOAPDuration(TimeSpan timespan)
        {   
            if(timespan == TimeSpan.MaxValue)
            {
                return XmlConvert.ToString(new TimeSpan(0,0,0));
            }
            if(timespan.Ticks < 0)
            {
                return XmlConvert.ToString(new TimeSpan(0,0,0));
            }

            return XmlConvert.ToString(timespan);
        }

        public static TimeSpan TranslateSOAPDurationToTimeSpan(String duration)
        {
            if (string.IsNullOrEmpty(duration))
            {
                return TimeSpan.MaxValue;
            }

            if (duration.Contains(","))
            {
                duration = duration.Replace(",", ".");
            }

            /* QUICK FIX: TimeSpan wants a "." !!! */
            duration = duration.ToUpper(MIPCulture);
            TimeSpan ts = XmlConvert.ToTimeSpan(duration);
            if (ts.Ticks <= 0)
            {
                return TimeSpan.MaxValue;
            }

            return ts;
        }
        #endregion

        #region Transformation Object - String
        public static string TransformObjectToString(object toTransform)
        {
            if (toTransform == null)
            {
                return null;
            }

            Type type = toTransform.GetType();
            String name = null;

            try
            {
                if (type == typeof(Decimal))
                {
                    name = ((Decimal)toTransform).ToString();
                }
                else if (type == typeof(String))
                {
                    name = (String)toTransform;
                }
                else if (type == typeof(TimeSpan))
                {
                    name = TranslateTimeSpanToSOAPDuration((TimeSpan)toTransform);
                }
                else if (type == typeof(DateTime))
                {
                    name = ((DateTime)toTransform).ToString();
                }
                else if (type == typeof(XmlDocument))
                {
                    name = TranslateXmlDocumentToString((XmlDocument)toTransform);
                }
                else if (type.IsArray || toTransform is IList || (type.IsGenericType && typeof(List<>) == type.GetGenericTypeDefinition()))
                {
                    name = TransformListToString(toTransform, type);
                }
                else if (type.IsEnum && type.GetEnumUnderlyingType().IsPrimitive || type.IsPrimitive)
                {
                    return toTransform.ToString();
                }
                else if (type.IsSerializable || type.GetCustomAttributes(typeof(DataContractAttribute), true).Any())
                {
                    name = TranslateXmlDocumentToString(SerializeObjectIntoXml(toTransform));
                }
                else
                {
                    name = toTransform.ToString();
                }
            }
            catch (Exception)
            {
                name = toTransform.ToString();
            }
            return name;
        }

        private static string TransformListToString(object toTransform, Type type)
        {
            String name = null;
            if (type.IsArray)
            {
                foreach (object obj in ((Array)toTransform))
                {
                    name += "#" + TransformObjectToString(obj);
                }
            }
            else
            {
                foreach (Object subobj in (IList)toTransform)
                {
                    name += "#" + TransformObjectToString(subobj);
                }
            }
            if (name != null && name.Length > 0)
            {
                name = name.Substring(1);  //remove the leading "#"
            }
            return name;
        }
        #endregion

        #region XmlDocument - String
        public static String TranslateXmlDocumentToString(XmlDocument xmldoc)
        {
            return xmldoc.OuterXml;
        }
        #endregion

        #region Serializing Objects
        public static XmlDocument SerializeObjectIntoXml(object toSerialize)
        {
            // Serialize objects into Xml
            if (toSerialize.GetType().IsSerializable)
            {
                XmlSerializer serializer = new XmlSerializer(toSerialize.GetType());
                MemoryStream mine = new MemoryStream();
                serializer.Serialize(mine, toSerialize);

                XmlDocument xmldoc = new XmlDocument();
                mine.Position = 0;
                xmldoc.Load(mine);
                return xmldoc;
            }
            if (toSerialize.GetType().GetCustomAttributes(typeof(DataContractAttribute), true).Any())
            {
                DataContractSerializer serializer = new DataContractSerializer(toSerialize.GetType());
                MemoryStream mine = new MemoryStream();
                serializer.WriteObject(mine, toSerialize);

                XmlDocument xmldoc = new XmlDocument();
                mine.Position = 0;
                xmldoc.Load(mine);
                return xmldoc;
            }
            throw new Exception("Object is not serializable");
        }
        #endregion
    }




	/// <summary>
	/// Documents a ServiceContract or OperationContract, producing the text in the WSDL documentation element.
	/// </summary>
	public class WsdlDocumentationAttribute : Attribute, IContractBehavior, IOperationBehavior, IWsdlExportExtension
	{
		ContractDescription contractDescription;
		OperationDescription operationDescription;
		string text;
		XmlElement customWsdlDocElement;
		public bool IsCommonCommand { get; set; }
		public string EstimatedDuration { get; set; }

		/// <summary>
		/// Initializes an instance with the documentation text.
		/// </summary>
		public WsdlDocumentationAttribute(string text)
		{
			this.text = text;
		}
		/// <summary>
		/// Initializes an instance with the custom WSDL documentation element.
		/// </summary>
		public WsdlDocumentationAttribute(XmlElement wsdlDocElement)
		{
			this.customWsdlDocElement = wsdlDocElement;
		}
		/// <summary>
		/// Returns the custom WSDL documentation element.
		/// </summary>
		public XmlElement WsdlDocElement
		{
			get { return this.customWsdlDocElement; }
			set { this.customWsdlDocElement = value; }
		}

        /// <summary>
        /// Returns the documentation text.
        /// </summary>
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		/// <summary>
		/// Fills the WSDL description for the attributed ServiceContract or OperationContract.
		/// </summary>
		public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context)
		{
			if (this.contractDescription != null)
			{
				context.WsdlPortType.Documentation = string.Empty;
				XmlElement summaryElement = context.WsdlPortType.DocumentationElement.OwnerDocument.CreateElement("Summary");
				summaryElement.InnerText = this.Text;
				context.WsdlPortType.DocumentationElement.AppendChild(summaryElement);
			}
			else
			{
				Operation operation = context.GetOperation(this.operationDescription);
				if (operation != null)
				{
					operation.Documentation = string.Empty;
                    XmlDocument owner = operation.DocumentationElement.OwnerDocument;
                    XmlElement commandDesc = owner.CreateElement("SiLACommandDescription");

                    XmlAttribute schema = owner.CreateAttribute("noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance");
                    schema.Prefix = "xsi";
                    schema.InnerText = "http://sila-standard.org/schemata/SoapAnnotation 1.2.xsd";
                    commandDesc.Attributes.Append(schema);

                    XmlAttribute isCommon = owner.CreateAttribute("isCommonCommand");
                    isCommon.Value = IsCommonCommand.ToString().ToLower();
                    commandDesc.Attributes.Append(isCommon);

                    if (!string.IsNullOrEmpty(EstimatedDuration))
                    {
                        XmlAttribute estimatedDuration = owner.CreateAttribute("estimatedDuration");
                        estimatedDuration.Value = EstimatedDuration;
                        commandDesc.Attributes.Append(estimatedDuration);
                    }

                    XmlElement summaryElement = owner.CreateElement("Summary");
                    summaryElement.InnerText = this.Text;
                    commandDesc.AppendChild(summaryElement);
                    operation.DocumentationElement.AppendChild(commandDesc);

                    InsertParameterInfo(owner, commandDesc);
                    InsertReturnInfo(owner, commandDesc, schema);
                }
			}
		}

		private void InsertParameterInfo(XmlDocument owner, XmlElement commandDesc)
        {
            ParameterInfo[] testparam = operationDescription.SyncMethod.GetParameters();

            for (int i = 0; i < testparam.Length; i++)
            {
                object[] attrs = testparam[i].GetCustomAttributes(typeof(WsdlParamOrReturnDocumentationAttribute), false);
                if (attrs.Length > 0)
                {
                    WsdlParamOrReturnDocumentationAttribute formal = (WsdlParamOrReturnDocumentationAttribute)attrs[0];
                    XmlElement parameter = owner.CreateElement("Parameter");
                    XmlAttribute param = owner.CreateAttribute("name");
                    param.Value = testparam[i].Name;

                    parameter.InnerText = formal.ParamComment;
                    parameter.Attributes.Append(param);

                    if (formal.MinValue != null)
                    {
                        XmlAttribute min = owner.CreateAttribute("minValue");
                        min.Value = formal.MinValue;
                        parameter.Attributes.Append(min);
                    }
                    if (formal.MaxValue != null)
                    {
                        XmlAttribute max = owner.CreateAttribute("maxValue");
                        max.Value = formal.MaxValue;
                        parameter.Attributes.Append(max);
                    }
                    if (formal.Unit != null)
                    {
                        XmlAttribute unit = owner.CreateAttribute("unit");
                        unit.Value = formal.Unit;
                        parameter.Attributes.Append(unit);
                    }
                    if (formal.DefaultValue != null)
                    {
                        XmlAttribute def = owner.CreateAttribute("defaultValue");
                        def.Value = formal.DefaultValue;
                        parameter.Attributes.Append(def);
                    }
                    if (formal.Type == WsdlParamOrReturnDocumentationAttribute.ResponseType.complexParameter)
                    {
                        parameter.SetAttribute("typeName", formal.TypeName);
                        XmlAttribute type = owner.CreateAttribute("type");
                        type.InnerText = formal.Type.ToString();
                        parameter.Attributes.Append(type);
                    }

                    commandDesc.AppendChild(parameter);
                }
            }
        }
        private void InsertReturnInfo(XmlDocument owner, XmlElement commandDesc, XmlAttribute schema)
        {
            object[] attrs = operationDescription.SyncMethod.ReturnParameter.GetCustomAttributes(typeof(WsdlParamOrReturnDocumentationAttribute), false);

            if (attrs.Length > 0)
            {
                XmlElement returnsElement = owner.CreateElement("Response");
                foreach (WsdlParamOrReturnDocumentationAttribute formal in attrs)
                {
                    string responseType = formal.Type.ToString();

                    XmlAttribute type = owner.CreateAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
                    type.Prefix = schema.Prefix;
                    type.InnerText = responseType;
                    returnsElement.Attributes.Append(type);

                    XmlElement descriptionElement = owner.CreateElement("Description");
                    descriptionElement.InnerText = formal.ParamComment;
                    returnsElement.AppendChild(descriptionElement);

                    if (responseType.CompareTo(WsdlParamOrReturnDocumentationAttribute.ResponseType.complexResponse.ToString()) == 0)
                    {
                        XmlElement typeNameE = owner.CreateElement("TypeName");
                        typeNameE.InnerText = formal.TypeName;
                        returnsElement.AppendChild(typeNameE);
                    }
                    else
                    {
                        if (responseType.CompareTo(WsdlParamOrReturnDocumentationAttribute.ResponseType.standardResponse.ToString()) == 0)
                        {
                            XmlAttribute parameterSetCount = owner.CreateAttribute("parameterSetCount");
                            parameterSetCount.Value = formal.ParameterSetCount.ToString();
                            returnsElement.Attributes.Append(parameterSetCount);

                            InsertValueAttributes(owner, returnsElement, formal.Value1Name, formal.Value1Type, formal.Value1Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value2Name, formal.Value2Type, formal.Value2Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value3Name, formal.Value3Type, formal.Value3Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value4Name, formal.Value4Type, formal.Value4Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value5Name, formal.Value5Type, formal.Value5Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value6Name, formal.Value6Type, formal.Value6Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value7Name, formal.Value7Type, formal.Value7Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value8Name, formal.Value8Type, formal.Value8Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value9Name, formal.Value9Type, formal.Value9Unit);
                            InsertValueAttributes(owner, returnsElement, formal.Value10Name, formal.Value10Type, formal.Value10Unit);
                            
                        }
                    }
                    string versionString = formal.Version;
                    if (!string.IsNullOrEmpty(versionString))
                    {
                        XmlElement versionElement = owner.CreateElement("Version");
                        versionElement.InnerText = versionString;
                        returnsElement.AppendChild(versionElement);
                    }

                    commandDesc.AppendChild(returnsElement);
                }
            }
        }

        private static void InsertValueAttributes(XmlDocument owner, XmlElement returnsElement, string name, string type, string unit)
        {
            if (!string.IsNullOrEmpty(name))
            {
                XmlElement valueElement = owner.CreateElement("Value");
                XmlAttribute nameAttribute = owner.CreateAttribute("name");
                nameAttribute.Value = name;
                valueElement.Attributes.Append(nameAttribute);

                if (!string.IsNullOrEmpty(type))
                {
                    XmlAttribute typeAttribute = owner.CreateAttribute("type");
                    typeAttribute.Value = type;
                    valueElement.Attributes.Append(typeAttribute);
                }
                if (!string.IsNullOrEmpty(unit))
                {
                    XmlAttribute unitAttribute = owner.CreateAttribute("unit");
                    unitAttribute.Value = unit;
                    valueElement.Attributes.Append(unitAttribute);
                }
                returnsElement.AppendChild(valueElement);
            }
        }

		/// <summary>
		/// Implements IWsdlExportExtension.ExportEndpoint.
		/// </summary>
		public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context) { }

		/// <summary>
		/// Implements IContractBehavior.AddBindingParameters.
		/// </summary>
		public void AddBindingParameters(ContractDescription description, ServiceEndpoint endpoint, BindingParameterCollection parameters) { }

		/// <summary>
		/// Implements IContractBehavior.ApplyClientBehavior.
		/// </summary>

		public void ApplyClientBehavior(ContractDescription description, ServiceEndpoint endpoint, ClientRuntime proxy) { }

		/// <summary>
		/// Implements IContractBehavior.ApplyDispatchBehavior.
		/// </summary>
		public void ApplyDispatchBehavior(ContractDescription description, ServiceEndpoint endpoint, DispatchRuntime dispatch)
		{
			this.contractDescription = description;
		}

		/// <summary>
		/// Implements IContractBehavior.Validate.
		/// </summary>
		public void Validate(ContractDescription description, ServiceEndpoint endpoint) { }


		/// <summary>
		/// Implements IOperationBehavior.AddBindingParameters.
		/// </summary>
		public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) { }

		/// <summary>
		/// Implements IOperationBehavior.ApplyClientBehavior.
		/// </summary>
		public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy) { }

		/// <summary>
		/// Implements IOperationBehavior.ApplyDispatchBehavior.
		/// </summary>
		public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
		{
			this.operationDescription = description;
		}

		/// <summary>
		/// Implements IOperationBehavior.Validate.
		/// </summary>
		public void Validate(OperationDescription description) { }
    }

	/// <summary>
	/// Marks every operation parameter of the attributed ServiceContract as required (minOccurs 1) in the exported WSDL.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public class RequiredParametersBehaviorAttribute : Attribute, IContractBehavior, IWsdlExportExtension
	{
		/// <summary>
		/// Implements IWsdlExportExtension.ExportContract. The message schemas are complete only once the endpoint is exported.
		/// </summary>
		public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context) { }

		/// <summary>
		/// Implements IWsdlExportExtension.ExportEndpoint: sets minOccurs 1 on each parameter of each operation's request message.
		/// </summary>
		public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
		{
			foreach (OperationDescription operation in context.Endpoint.Contract.Operations)
			{
				MessageBodyDescription body = operation.Messages[0].Body;
				foreach (XmlSchema schema in exporter.GeneratedXmlSchemas.Schemas(body.WrapperNamespace))
				{
					XmlSchemaElement wrapper = schema.Elements[new XmlQualifiedName(body.WrapperName, body.WrapperNamespace)] as XmlSchemaElement;
					XmlSchemaComplexType type = wrapper == null ? null : wrapper.SchemaType as XmlSchemaComplexType;
					XmlSchemaSequence sequence = type == null ? null : type.Particle as XmlSchemaSequence;
					if (sequence == null)
						continue;
					foreach (XmlSchemaElement parameter in sequence.Items.OfType<XmlSchemaElement>())
						parameter.MinOccursString = "1";
				}
			}
		}

		/// <summary>
		/// Implements IContractBehavior.AddBindingParameters.
		/// </summary>
		public void AddBindingParameters(ContractDescription description, ServiceEndpoint endpoint, BindingParameterCollection parameters) { }

		/// <summary>
		/// Implements IContractBehavior.ApplyClientBehavior.
		/// </summary>
		public void ApplyClientBehavior(ContractDescription description, ServiceEndpoint endpoint, ClientRuntime proxy) { }

		/// <summary>
		/// Implements IContractBehavior.ApplyDispatchBehavior.
		/// </summary>
		public void ApplyDispatchBehavior(ContractDescription description, ServiceEndpoint endpoint, DispatchRuntime dispatch) { }

		/// <summary>
		/// Implements IContractBehavior.Validate.
		/// </summary>
		public void Validate(ContractDescription description, ServiceEndpoint endpoint) { }
	}

    /// <summary>
    /// Documents an operation parameter or return value, producing the text in the WSDL documentation element.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = true)]
    public class WsdlParamOrReturnDocumentationAttribute : Attribute
    {
        public WsdlParamOrReturnDocumentationAttribute(string docComment)
        {
            ParamComment = docComment;
        }


        public string ParamComment { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public string Unit { get; set; }
        public string DefaultValue { get; set; }
        public ResponseType Type { get; set; }
        public string TypeName { get; set; }
        public string ParameterName { get; set; }
        public int ParameterSetCount { get; set; }
        public string Version { get; set; }
        public string Value1Name { get; set; }
        public string Value1Type { get; set; }
        public string Value1Unit { get; set; }
        public string Value2Name { get; set; }
        public string Value2Type { get; set; }
        public string Value2Unit { get; set; }
        public string Value3Name { get; set; }
        public string Value3Type { get; set; }
        public string Value3Unit { get; set; }
        public string Value4Name { get; set; }
        public string Value4Type { get; set; }
        public string Value4Unit { get; set; }
        public string Value5Name { get; set; }
        public string Value5Type { get; set; }
        public string Value5Unit { get; set; }
        public string Value6Name { get; set; }
        public string Value6Type { get; set; }
        public string Value6Unit { get; set; }
        public string Value7Name { get; set; }
        public string Value7Type { get; set; }
        public string Value7Unit { get; set; }
        public string Value8Name { get; set; }
        public string Value8Type { get; set; }
        public string Value8Unit { get; set; }
        public string Value9Name { get; set; }
        public string Value9Type { get; set; }
        public string Value9Unit { get; set; }
        public string Value10Name { get; set; }
        public string Value10Type { get; set; }
        public string Value10Unit { get; set; }

        public enum ResponseType
        {
            noResponse, 
            standardResponse,
            complexResponse,
            standardParameter,
            complexParameter
        }
    }
}
