/*
 * Exposes the reader device's commands as a WCF service. Each public command runs
 * GeneralCommandValidation, registers the request with GenerateNewRequest, starts a private Do
 * worker on the thread pool and returns AsyncCmdAccepted at once. The outcome therefore reaches
 * the client only later, through UpdateState or UpdateStateError. Workers either call
 * SimulateOperation when _simulationMode is set or, when IsConnected holds, call engine members by
 * name through reflection on _readerAIEngine, _mipAIEngine and _aiHelpers with _aiEngine as the
 * target. The door commands share two workers, and all workers read fields such as _instrument,
 * _session and _statusEventEnabled that every request shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using Brimerel.MIP.AI.AIEngine;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// InstanceContextMode.Single makes one object serve every call, so each field used here is
    /// shared across requests and thread-pool workers; Reentrant concurrency lets calls enter this
    /// instance while it is calling out.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant, Namespace = "http://sila-standard.org")]
    public class ReaderAIService : MipAIService, IReaderAIService
    {
        /// <summary>
        /// Type loaded in the constructor; its methods are looked up by name and invoked on
        /// _aiEngine, so MethodInfo.Invoke throws TargetException unless _aiEngine is an instance
        /// of this type. If the type name is not found, GetType returns null and each later
        /// GetMethod call throws NullReferenceException inside a worker.
        /// </summary>
        private Type _readerAIEngine;

        public ReaderAIService(IAIEngine ai, string logPath) : base(ai, logPath)
        {
            // Assembly.Load throws when the assembly cannot be found, so the service cannot be
            // constructed without it.
            Assembly assembly = Assembly.Load("AIMipEngine");
            _readerAIEngine = assembly.GetType("Brimerel.MIP.AI.AIEngine.AIReaderEngine");
            // Set after the base constructor runs; every SiLAReturnValue this class creates
            // carries this device class.
            _siLADeviceClass = 4;
        }

        /// <summary>
        /// Shared by OpenDoor and PrepareForOutput; commandName only changes the reported text,
        /// e.g. "PrepareForOutput()". Simulation needs no instrument, while a missing connection
        /// ends the command with an error and no completion report.
        /// </summary>
        private void DoOpenDoor(int requestId, string commandName)
        {
            // The state machine moves before the simulation and connection checks, so it advances
            // even when the command then fails for lack of an instrument.
            _stateMachine.MoveToNextState(TransitionType.AnyCommand);
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    UpdateStateError(requestId, commandName, "No instrument found", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }
                // MethodInfo.Invoke wraps any exception thrown by OpenDoor in a
                // TargetInvocationException, which faults the Task.Run task and so reaches the
                // caller's fault continuation.
                _readerAIEngine.GetMethod("OpenDoor").Invoke(_aiEngine,
                    new object[] { _instrument.SerialNumber });
            }
            UpdateState(requestId, commandName + "()", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Shared by CloseDoor and PrepareForInput; takes the same simulation, connection and
        /// completion steps as DoOpenDoor but calls CloseDoor with the instrument's serial number.
        /// </summary>
        private void DoCloseDoor(int requestId, string commandName)
        {
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    UpdateStateError(requestId, commandName, "No instrument found", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }
                _readerAIEngine.GetMethod("CloseDoor").Invoke(_aiEngine, new object[] {_instrument.SerialNumber});
            }
            UpdateState(requestId, commandName + "()", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Returns a Task so the Task.Run in SetTemperature follows the awaited engine call, and a
        /// fault after the await still reaches the fault continuation.
        /// </summary>
        private async Task DoSetTemperature(int requestId, double temperature)
        {
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    UpdateStateError(requestId, "SetTemperature", "No instrument found", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }

                // The reflected SetTemperature must return Task<bool>, or the cast throws
                // InvalidCastException; a false result ends the command with CommandNotAllowed and
                // no completion report.
                if (!await (Task<bool>) _readerAIEngine.GetMethod("SetTemperature")
                    .Invoke(_aiEngine, new object[] {temperature}))
                {
                    UpdateStateError(requestId, "SetTemperature", "Cannot execute the set command", SiLAReturnCodes.CommandNotAllowed);
                    return;
                }
            }
            UpdateState(requestId, "SetTemperature(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        private async Task DoGetTemperature(int requestId)
        {
            // Starts as RETURN_XML, which is what the simulation path reports since no
            // temperatures are read there.
            string fullResultString = RETURN_XML;
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    UpdateStateError(requestId, "GetTemperature", "No instrument found", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }

                // Every entry becomes a Float64 parameter named by its key and carrying its string
                // value. One entry {"Plate", "37.0"} gives a lone Parameter element, and two
                // entries give a ParameterSet, because GenerateXMLReturnValue adds the set only
                // for more than one tuple. An empty dictionary yields just the ResponseData frame.
                var temperatures = await (Task<Dictionary<string, string>>) _readerAIEngine.GetMethod("GetTemperature")
                    .Invoke(_aiEngine, null);
                List<Tuple<string, string, object>> parameters = new List<Tuple<string, string, object>>();
                foreach (var temperature in temperatures)
                {
                    parameters.Add(new Tuple<string, string, object>("Float64", temperature.Key, temperature.Value));
                }

                fullResultString = MessageGenerator.GenerateXMLReturnValue(parameters);
            }

            UpdateState(requestId, "DoGetTemperature()", TraceEventType.Information, TransitionType.OK, fullResultString, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Reports a fixed list of nine parameters built here rather than read from the engine, and
        /// runs the same way in simulation mode and without a connection.
        /// </summary>
        private void DoGetParameters(int requestId)
        {
            string fullResultString = RETURN_XML;
            // With nine tuples the result is a ParameterSet; FormatXml then strips the declaration
            // and whitespace, so the reported string begins at <ResponseData>. Numbers become text
            // through ToString, e.g. <String>30</String>.
            var pars = MessageGenerator.GenerateXMLReturnValue(
                new List<Tuple<string, string, object>>
                {
                    new Tuple<string, string, object>("String", "UserActionTime", 30),
                    new Tuple<string, string, object>("Boolean", "EnableStatusEvent", true),
                    new Tuple<string, string, object>("Float64", "GasAtmosphereO2", 10),
                    new Tuple<string, string, object>("Float64", "GasAtmosphereCO2", 10),
                    new Tuple<string, string, object>("unsignedInt", "MeasurementStep", 1),
                    new Tuple<string, string, object>("unsignedInt", "Wavelength1", 380),
                    new Tuple<string, string, object>("unsignedInt", "Wavelength2", 380),
                    new Tuple<string, string, object>("unsignedInt", "FilterPosition", 1),
                    new Tuple<string, string, object>("String", "OutputSessionPath", @"c:\SkanItAutomation\test.skax"),
                }
            );

            fullResultString = MessageGenerator.FormatXml(pars);

            UpdateState(requestId, "GetParameters(): Completed", TraceEventType.Information, TransitionType.OK, fullResultString, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Applies each named child of a ParameterSet root to the engine in two passes. The first
        /// collects valid O2 and CO2 values so both can go in one SetGasAtmospheres call, and the
        /// second handles every other setting in document order. In simulation mode the XML is not
        /// read at all and completion is reported. A failure reports an error and returns without
        /// undoing settings already applied by earlier nodes.
        /// </summary>
        private async void DoSetParameters(int requestId, string paramsXML)
        {
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    UpdateStateError(requestId, "SetParameters", "No instrument found", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }
                // A parse failure reports the whole exception text, stack trace included, as the
                // error message.
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(paramsXML);
                }
                catch (Exception ex)
                {
                    UpdateStateError(requestId, "SetParameters", "Exception: " + ex.ToString(), SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }
                // The XPath is absolute, so it matches only when the document element itself is
                // ParameterSet; <ResponseData><ParameterSet>...</ParameterSet></ResponseData>
                // finds nothing and is rejected.
                var parentNode = doc.DocumentElement.SelectNodes("/ParameterSet");
                if (parentNode.Count == 0)
                {
                    UpdateStateError(requestId, "SetParameters", "ParameterSet not found", SiLAReturnCodes.CommandNotAllowed);
                    return;
                }
                // Holds at most one O2 and one CO2 entry, each the first node of that name whose
                // value parsed and lay in range; invalid or repeated gas nodes are skipped here
                // and judged again in the second pass.
                List<Tuple<string, double>> gasChilds = new List<Tuple<string, double>>();
                foreach (XmlNode node in parentNode[0].ChildNodes)
                {
                    // Primero validamos los gases, y solo si son ambos validos, se setean
                    double val = 0;
                    // Text and comment children have no attributes, so the null-conditional chain
                    // yields null and the comparison is false instead of throwing.
                    if (node.Attributes?["name"]?.Value.CompareTo("GasAtmosphereO2") == 0)
                    {
                        // NumberStyles.Any with the invariant culture takes '.' as the decimal
                        // point and ',' as a group separator, so "20.5" parses as 20.5 while "1,5"
                        // parses as 15.
                        if (Double.TryParse(node.InnerText, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out val))
                        {
                            // O2 is accepted from 1 to 21 inclusive, and CO2 below from 0.1 to 15
                            // inclusive; the second pass applies the same limits again.
                            if (val >= 1 && val <= 21)
                            {
                                if (gasChilds.Where(x => x.Item1.CompareTo("GasAtmosphereO2") == 0).Count() == 0)
                                {
                                    gasChilds.Add(new Tuple<string, double>(node.Attributes["name"].Value, val));
                                    // Skips the CO2 test, which cannot match a node already found
                                    // to be named GasAtmosphereO2.
                                    continue;
                                }
                            }
                        }
                    }
                    if (node.Attributes?["name"]?.Value.CompareTo("GasAtmosphereCO2") == 0)
                    {
                        if (Double.TryParse(node.InnerText, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out val))
                        {
                            if (val >= 0.1 && val <= 15)
                            {
                                if (gasChilds.Where(x => x.Item1.CompareTo("GasAtmosphereCO2") == 0).Count() == 0)
                                {
                                    gasChilds.Add(new Tuple<string, double>(node.Attributes["name"].Value, val));
                                }
                            }
                        }
                    }
                }
                // Count 2 means one valid value of each gas was found. O2 5 with CO2 5 are sent
                // together, and the second pass skips both gas nodes. O2 5 with CO2 20 leaves
                // Count 1, so the list is cleared and the second pass sets O2 alone before
                // rejecting the CO2 value.
                if (gasChilds.Count == 2)
                {
                    // Si los dos estan, estan validados y se suman, y se van a la funcion 
                    var o2Gas = gasChilds.Where(x => x.Item1.CompareTo("GasAtmosphereO2") == 0).Select(x => x.Item2)
                        .First();
                    var co2Gas = gasChilds.Where(x => x.Item1.CompareTo("GasAtmosphereCO2") == 0).Select(x => x.Item2)
                        .First();

                    // Both gases go in one awaited call; a false result ends the command with
                    // CommandNotAllowed before any other parameter is applied.
                    if (!await (Task<bool>)_readerAIEngine.GetMethod("SetGasAtmospheres").Invoke(_aiEngine, new object[] { o2Gas, co2Gas }))
                    {
                        UpdateStateError(requestId, "SetParameters", "Cannot execute the SetGasAtmospheres command", SiLAReturnCodes.CommandNotAllowed);
                        return;
                    }
                }
                else
                {
                    // Si hay 1 o 0 de los gases, limpiamos el array y dejamos que los gases se sigan
                    gasChilds.Clear();
                }
                // Nodes without a name attribute, and names not handled by the switch, are passed
                // over without error.
                foreach (XmlNode node in parentNode[0].ChildNodes)
                {
                    string paramName = node.Attributes?["name"]?.Value;

                    if (!String.IsNullOrEmpty(paramName))
                    {
                        switch (paramName)
                        {
                            case "UserActionTime":
                                int time = 0;

                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Int32.TryParse(node.InnerText, out time))
                                    {
                                        if (time < 0)
                                        {
                                            UpdateStateError(requestId, "SetParameters", "UserActionTime cannot be negative", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }

                                        // Zero is accepted. Int32.TryParse here uses the current
                                        // culture and integer style, so "12.0" is rejected. The
                                        // value goes to the engine's UserActionDelay property
                                        // through the _mipAIEngine type.
                                        _mipAIEngine.GetProperty("UserActionDelay").SetValue(_aiEngine, time);
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "UserActionTime value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters", "UserActionTime value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "EnableStatusEvent":

                                bool enabled = true;

                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Boolean.TryParse(node.InnerText, out enabled))
                                    {
                                        // Boolean.TryParse accepts "true" and "false" in any case
                                        // and with surrounding whitespace, but not "1" or "0"; the
                                        // result lands in _statusEventEnabled, which every request
                                        // shares.
                                        _statusEventEnabled = enabled;
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters",
                                            "EnableStatusEvent boolean value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters",
                                        "EnableStatusEvent boolean value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "GasAtmosphereO2":
                                // Ya fue tommado por GasAtmospheres comando
                                if (gasChilds.Count < 2)
                                {
                                    double val = 0;
                                    if (Double.TryParse(node.InnerText, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out val))
                                    {
                                        if (val >= 1 && val <= 21)
                                        {
                                            if (!await (Task<bool>)_readerAIEngine.GetMethod("SetO2GasAtmosphere").Invoke(_aiEngine,
                                                new object[] { val }))
                                            {
                                                UpdateStateError(requestId, "SetParameters",
                                                    "Cannot execute the SetO2GasAtmosphere command", SiLAReturnCodes.CommandNotAllowed);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters",
                                                "GasAtmosphereO2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "GasAtmosphereO2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                break;
                            case "GasAtmosphereCO2":
                                // Ya fue tommado por GasAtmospheres comando
                                if (gasChilds.Count < 2)
                                {
                                    double val = 0;
                                    if (Double.TryParse(node.InnerText, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out val))
                                    {
                                        if (val >= 0.1 && val <= 15)
                                        {
                                            if (!await (Task<bool>)_readerAIEngine.GetMethod("SetCO2GasAtmosphere").Invoke(_aiEngine,
                                                new object[] { val }))
                                            {
                                                UpdateStateError(requestId, "SetParameters",
                                                    "Cannot execute the SetCO2GasAtmosphere command", SiLAReturnCodes.CommandNotAllowed);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters",
                                                "GasAtmosphereCO2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "GasAtmosphereCO2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                break;
                            case "MeasurementStep":
                                int measureStep = 0;

                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Int32.TryParse(node.InnerText, out measureStep))
                                    {
                                        // Only steps 1 to 4 are accepted; the value goes to the
                                        // engine's StepTypeId property.
                                        if (measureStep >= 1 && measureStep <= 4)
                                        {
                                            _mipAIEngine.GetProperty("StepTypeId").SetValue(_aiEngine, measureStep);
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters",
                                                "MeasurementStep value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "MeasurementStep value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters", "MeasurementStep value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "Wavelength1":
                                int wavelength1 = 0;
                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Int32.TryParse(node.InnerText, out wavelength1))
                                    {
                                        // Wavelength1 and Wavelength2 only need to be positive
                                        // integers; no upper limit is checked here.
                                        if (wavelength1 > 0)
                                        {
                                            _mipAIEngine.GetProperty("Wavelength1").SetValue(_aiEngine, wavelength1);
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters", "Wavelength1 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "Wavelength1 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters", "Wavelength1 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "Wavelength2":
                                int wavelength2 = 0;
                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Int32.TryParse(node.InnerText, out wavelength2))
                                    {
                                        if (wavelength2 > 0)
                                        {
                                            _mipAIEngine.GetProperty("Wavelength2").SetValue(_aiEngine, wavelength2);
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters", "Wavelength2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "Wavelength2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters", "Wavelength2 value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "FilterPosition":
                                int filterPos = 1;
                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    if (Int32.TryParse(node.InnerText, out filterPos))
                                    {
                                        // Position must be a positive integer; "0" or "-1" ends
                                        // the command with CommandNotAllowed.
                                        if (filterPos > 0)
                                        {
                                            _mipAIEngine.GetProperty("FilterPosition").SetValue(_aiEngine, filterPos);
                                        }
                                        else
                                        {
                                            UpdateStateError(requestId, "SetParameters", "FilterPosition value not valid", SiLAReturnCodes.CommandNotAllowed);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters", "FilterPosition value not valid", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters", "FilterPosition value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "OutputSessionPath":

                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    // A non-empty path is checked only for characters rejected by
                                    // Path.GetInvalidPathChars, and the text is then stored
                                    // exactly as given.
                                    if (HasValidPathCharacters(node.InnerText))
                                    {
                                        _mipAIEngine.GetProperty("OutputSessionPath").SetValue(_aiEngine, node.InnerText);
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters",
                                            "Session path contains invalid characters", SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                else
                                {
                                    UpdateStateError(requestId, "SetParameters",
                                        "Session path value not valid", SiLAReturnCodes.CommandNotAllowed);
                                    return;
                                }
                                break;
                            case "ExportFormat":

                                // An empty value clears the setting to an empty string; others are
                                // compared case-insensitively and stored lowercase, so "AniML" is
                                // stored as "animl" and "csv" is rejected.
                                if (String.IsNullOrEmpty(node.InnerText))
                                {
                                    _mipAIEngine.GetProperty("ExportFormat").SetValue(_aiEngine, String.Empty);
                                }
                                else
                                {
                                    var val = node.InnerText.ToLowerInvariant();

                                    if (val.Equals("normal"))
                                    {
                                        _mipAIEngine.GetProperty("ExportFormat").SetValue(_aiEngine, "normal");
                                    }
                                    else if (val.Equals("animl"))
                                    {
                                        _mipAIEngine.GetProperty("ExportFormat").SetValue(_aiEngine, "animl");
                                    }
                                    else
                                    {
                                        UpdateStateError(requestId, "SetParameters",
                                            "ExportFormat value not valid. Allowed values 'Normal' and 'AniML'.",
                                            SiLAReturnCodes.CommandNotAllowed);
                                        return;
                                    }
                                }
                                break;
                        }
                    }

                }
            }
            // Reached only when every node passed its checks, or in simulation mode.
            UpdateState(requestId, "SetParameters(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Returns false at the first character from Path.GetInvalidPathChars found in path, whose
        /// contents depend on the platform; an empty string returns true.
        /// </summary>
        private bool HasValidPathCharacters(string path)
        {
            char[] invalidPathChars = Path.GetInvalidPathChars();

            foreach (char ch in invalidPathChars)
            {
                if (path.Contains(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Saves the report of the current _session to filename, with the export type chosen from
        /// the extension; simulation mode exports nothing.
        /// </summary>
        private async Task DoGetReport(int requestId, string filename)
        {
            if (_simulationMode)
            {
                SimulateOperation();
                UpdateState(requestId, "GetReport(): Completed, there is nothing to export in the simulation mode", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);

            }
            else
            {
                // FileInfo's constructor throws for null, empty or malformed names without
                // touching the disk, so creating and discarding one checks the name; such names
                // end the command with InvalidCmdParameter.
                try
                {
                    // Check that the file name is ok
                    new FileInfo(filename);
                }
                catch (Exception ex)
                {
                    UpdateStateError(requestId, "GetReport", "Filename is not valid, exception: " + ex.ToString(), SiLAReturnCodes.InvalidCmdParameter);
                    return;
                }

                // If an experiment has been run, save its report
                if (_session != null)
                {
                    // A report is produced only once the session has the Executed or Exported
                    // flag; any other state, or no session at all, ends with
                    // ErrorInPreviousCmdExecution.
                    if (_session.State.HasFlag(SessionState.Executed) || _session.State.HasFlag(SessionState.Exported))
                    {
                        // The extension is lowered first, so "Run.PDF" exports PDF. Any other
                        // extension, or none, keeps XLSX and appends ".xlsx": "Run1" becomes
                        // "Run1.xlsx" and "Run1.csv" becomes "Run1.csv.xlsx".
                        string ext = Path.GetExtension(filename).ToLowerInvariant();
                        // Default us an XLSX file
                        ExportCommand exType = ExportCommand.XLSX;

                       
                        if (ext.CompareTo(".pdf") == 0)
                        {
                            exType = ExportCommand.PDF;
                        }
                        else if (ext.CompareTo(".xml") == 0)
                        {
                            exType = ExportCommand.XML;
                        }
                        else if (ext.CompareTo(".txt") == 0)
                        {
                            exType = ExportCommand.TXT;
                        }
                        else if (ext.CompareTo(".xlsx") == 0)
                        {
                            exType = ExportCommand.XLSX;
                        }
                        else
                        {
                            // If not found an extension, it defaults to XLSX
                            filename += ".xlsx";
                        }

                        // The engine's GetReport returns the report bytes for the chosen type;
                        // SaveReport then writes them to filename, and its false result is
                        // reported with FinishedWithWarning instead of an error code.
                        var report = await (Task<byte[]>)_mipAIEngine.GetMethod("GetReport").Invoke(_aiEngine, new object[] { _session,true,exType });

                        if (!(bool)_aiHelpers.GetMethod("SaveReport").Invoke(_aiEngine, new object[] { filename, exType, report, SaveOptions.DoNotSaveXml }))
                        {
                            UpdateStateError(requestId, "GetReport", "Error when saving the report. Make sure that the file is not currently open.", SiLAReturnCodes.FinishedWithWarning);
                            return;
                        }
                    }
                    else
                    {
                        UpdateStateError(requestId, "GetReport", "Session have not been executed", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                        return;
                    }
                }
                else
                {
                    UpdateStateError(requestId, "GetReport", "Session have not been executed", SiLAReturnCodes.ErrorInPreviousCmdExecution);
                    return;
                }
            }

            UpdateState(requestId, "GetReport(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        /// <summary>
        /// Public commands share one pattern. returnNow starts with this class's device class, the
        /// maximum duration, an empty message and code 0. A non-null result from
        /// GeneralCommandValidation is returned at once as the code, with no request registered and
        /// no work started. Otherwise the request is registered, the worker starts on the thread
        /// pool, and the call returns AsyncCmdAccepted before the worker finishes.
        /// </summary>
        public SiLAReturnValue OpenDoor(int requestId, string lockId = null)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            // Runs before Task.Run, so the request is registered before the worker can report on
            // this requestId.
            GenerateNewRequest(requestId, "OpenDoor", 1);
            // The OnlyOnFaulted continuation reports any exception escaping the worker;
            // GetBaseException removes the task's AggregateException wrapper before its Message is
            // used.
            Task.Run(() =>
            {
                DoOpenDoor(requestId, "OpenDoor");
            }).ContinueWith(t => UpdateStateError(requestId, "OpenDoor", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }

        /// <summary>
        /// Opens the door through the same worker as OpenDoor, reporting under the name
        /// PrepareForOutput.
        /// </summary>
        public SiLAReturnValue PrepareForOutput(int requestId, string lockId, int position = 1)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "PrepareForOutput", 1);
            Task.Run(() =>
            {
                DoOpenDoor(requestId, "PrepareForOutput");
            }).ContinueWith(t => UpdateStateError(requestId, "PrepareForOutput", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;

        }

        /// <summary>
        /// Same pattern as OpenDoor, but the worker is DoCloseDoor.
        /// </summary>
        public SiLAReturnValue CloseDoor(int requestId, string lockId = null)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "CloseDoor", 1);
            Task.Run(() =>
            {
                DoCloseDoor(requestId, "CloseDoor");
            }).ContinueWith(t => UpdateStateError(requestId, "CloseDoor", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }

        /// <summary>
        /// Closes the door through DoCloseDoor, reporting under the name PrepareForInput.
        /// </summary>
        public SiLAReturnValue PrepareForInput(int requestId, string lockId, int position = 1)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "PrepareForInput", 1);
            Task.Run(() =>
            {
                DoCloseDoor(requestId, "PrepareForInput");
            }).ContinueWith(t => UpdateStateError(requestId, "PrepareForInput", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }

        public SiLAReturnValue SetTemperature(int requestId, string lockId, double temperature)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "SetTemperature", 1);
            // The lambda returns DoSetTemperature's Task and Task.Run unwraps it, so the
            // continuation sees faults raised after the awaited engine call as well as before it.
            Task.Run(() =>
            {
                return DoSetTemperature(requestId, temperature);
            }).ContinueWith(t => UpdateStateError(requestId, "SetTemperature", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }
        public SiLAReturnValue GetTemperature(int requestId, string lockId)
        {
            // Starts with SiLAReturnCodes.Success instead of 0, but both exits below overwrite the
            // code.
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, SiLAReturnCodes.Success);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "GetTemperature", 1);
            // The temperatures reach the client later as the XML result of the state update, not
            // in this return value.
            Task.Run(() =>
            {
                return DoGetTemperature(requestId);
            }).ContinueWith(t => UpdateStateError(requestId, "GetTemperature", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;

        }

        public SiLAReturnValue GetParameters(int requestId, string lockId)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "GetParameters", 1);
            // The fixed parameter XML is reported from the thread pool like other results, so the
            // client receives it through the later state update rather than in this return value.
            Task.Run(() =>
            {
                DoGetParameters(requestId);
            });

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;

        }

        public SiLAReturnValue SetParameters(int requestId, string lockId, string paramsXML)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "SetParameters", 1);
            // The XML string is passed on unchanged; all parsing and validation happen in the
            // worker, so malformed XML is still answered with AsyncCmdAccepted here and rejected
            // later.
            Task.Run(() =>
            {
                DoSetParameters(requestId, paramsXML);
            });

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }

        public SiLAReturnValue GetReport(int requestId, string lockId, string filename)
        {
            SiLAReturnValue returnNow = new SiLAReturnValue(_siLADeviceClass, System.TimeSpan.MaxValue, String.Empty, 0);

            // First checks if the request is valid
            int? validation = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (validation.HasValue)
            {
                returnNow.ReturnCode = validation.Value;
                return returnNow;
            }

            GenerateNewRequest(requestId, "GetReport", 1);
            // The filename is checked only in DoGetReport, so an invalid name is still accepted
            // here; Task.Run unwraps the returned Task, so faults from the awaited engine
            // GetReport call also reach the continuation.
            Task.Run(() =>
            {
                return DoGetReport(requestId, filename);
            }).ContinueWith(t => UpdateStateError(requestId, "GetReport", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            returnNow.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;

            return returnNow;
        }
        

    }
}
