/*
 * Drives a plate-reader engine for SiLA-style remote control: it starts measurement runs, follows
 * their progress through engine events and reports results back through the request catalog of the
 * base service. Each engine member is reached by reflection on a type looked up by name, and each
 * callback is attached by method name in the constructor. ReadPlate, ReadWell and ExecuteMethod
 * register a request, start a worker and return at once. The final result is reported later, when
 * the engine raises AllDataSaved. The step, plate and loop counters, `_keepCurrentState` and
 * `_session` are shared between the command workers and the event handlers, and DoReset and
 * ResetVariables clear them between runs.
 */
using System;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.AI.AIEngine;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using System.Xml;

namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// Subclasses get the command entry points, reset, initialize and instrument discovery. A
    /// usable instance needs the engine to be a non-DDE build with login authorization turned off;
    /// otherwise the constructor stops before any event is attached.
    /// </summary>
    public abstract class MipAIService : BaseAIService
    {
        /// <summary>
        /// The session of the current run. DoExecuteMethod sets it from ExecuteSessionPrepare, the
        /// step handlers and auto export read it, and DoReset sets it back to null.
        /// </summary>
        protected Session _session;

        /// <summary>
        /// The engine type, found by full name in the loaded assembly. Every engine call here is
        /// made by a member-name string through this type, so renaming an engine member breaks only
        /// at run time.
        /// </summary>
        protected Type _mipAIEngine;
        /// <summary>
        /// Helper type from the same assembly. Its methods are invoked with `_aiEngine` passed as
        /// the target object.
        /// </summary>
        protected Type _aiHelpers;

        /// <summary>
        /// Code of a finished asynchronous command, also the seconds that a simulated run waits.
        /// </summary>
        protected const int ANIML_RESULT = SiLAReturnCodes.AsyncCmdFinished;
        /// <summary>
        /// Queue position of an accepted run, as the other commands pass it.
        /// </summary>
        protected const int ASYNCHRESULTCOMPLETED = 1;
        /// <summary>
        /// Return code the command entry points hand back at once, meaning the request was accepted
        /// and its result follows asynchronously.
        /// </summary>
        protected const int RETURNWHENTASKCOMPLETED = SiLAReturnCodes.AsyncCmdAccepted;

        /// <summary>
        /// MipAIService constructor.
        /// </summary>
        /// <param name="ai">AIMipEngine</param>
        /// <param name="logPath">Log path.</param>
        public MipAIService(IAIEngine ai, string logPath) : base(ai, logPath)
        {
            // The assembly is loaded by simple name, so it must be resolvable from the probing
            // paths of the process.
            Assembly AIMipEngine = Assembly.Load("AIMipEngine");

            _mipAIEngine = AIMipEngine.GetType("Brimerel.MIP.AI.AIEngine.AIMipEngine");
            _aiHelpers = AIMipEngine.GetType("Brimerel.MIP.AI.AIEngine.Helpers");

            //Check for DDE or authorization use

            bool isDde = (bool)_mipAIEngine.GetProperty("IsDde").GetValue(_aiEngine, null);
            // Both flags are read before any event is attached, so an unsupported engine never
            // raises callbacks into this object.
            bool isNoAuthorization = (bool)_mipAIEngine.GetProperty("IsNoAuthorization").GetValue(_aiEngine, null);

            // On DDE the constructor returns early: no handlers, no login and no config reading
            // take place, so `_aiDevice` and the instrument stay unset.
            if (isDde)
            {
                string msg = "DDE version of SkanIt is not supported";

                Console.WriteLine(msg);
                WriteLog(msg, "");

                return;
            }

            // Automation cannot answer a login prompt, so an engine that still requires login is
            // refused in the same way, with an early return.
            if (!isNoAuthorization)
            {
                string msg = "User authorization is not supported in automation use. 'Require user to login' must be turned off in SkanIt security settings.";

                Console.WriteLine(msg);
                WriteLog(msg, "");

                return;
            }

            //Create event handlers.

            EventInfo instrumentChangedEvent = _mipAIEngine.GetEvent("InstrumentChanged");
            // Each delegate binds a private method of this class by name. The string must match
            // the method name exactly, and the signature must fit the event handler type, or
            // CreateDelegate throws and construction fails.
            instrumentChangedEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(instrumentChangedEvent.EventHandlerType, this, "_backend_InstrumentChanged") });

            EventInfo newResponseEvent = _mipAIEngine.GetEvent("NewResponse");
            newResponseEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(newResponseEvent.EventHandlerType, this, "_backend_NewResponse") });

            EventInfo allDataSavedEvent = _mipAIEngine.GetEvent("AllDataSaved");
            allDataSavedEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(allDataSavedEvent.EventHandlerType, this, "_backend_AllDataSaved") });

            EventInfo stepStartedEvent = _mipAIEngine.GetEvent("StepStarted");
            stepStartedEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(stepStartedEvent.EventHandlerType, this, "_backend_StepStarted") });

            EventInfo stepEndedEvent = _mipAIEngine.GetEvent("StepEnded");
            stepEndedEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(stepEndedEvent.EventHandlerType, this, "_backend_StepEnded") });

            EventInfo currentLoopIteration = _mipAIEngine.GetEvent("CurrentLoopIteration");
            // This handler and the next three are named without the leading underscore; the name
            // strings must keep that spelling.
            currentLoopIteration.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(currentLoopIteration.EventHandlerType, this, "backend_CurrentLoopIteration") });

            EventInfo loginReady = _mipAIEngine.GetEvent("LoginReady");
            loginReady.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(loginReady.EventHandlerType, this, "_backend_LoginReady") });

            EventInfo executionError = _mipAIEngine.GetEvent("ExecutionError");
            executionError.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(executionError.EventHandlerType, this, "_backend_ExecutionError") });

            EventInfo instrumentInfoUpdate = _mipAIEngine.GetEvent("InstrumentInfoUpdate");
            instrumentInfoUpdate.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(instrumentInfoUpdate.EventHandlerType, this, "backend_InstrumentInfoUpdate") });

            EventInfo instrumentProcedureUpdated = _mipAIEngine.GetEvent("InstrumentProcedureUpdated");
            instrumentProcedureUpdated.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(instrumentProcedureUpdated.EventHandlerType, this, "backend_InstrumentProcedureUpdated") });

            EventInfo newStatusEvent = _mipAIEngine.GetEvent("NewStatusEvent");
            // The engine's status text is routed to NewStatusEvent, which logs it, forwards it and
            // turns the "not connected" message into an error state.
            newStatusEvent.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(newStatusEvent.EventHandlerType, this, "NewStatusEvent") });

            EventInfo logEntry = _mipAIEngine.GetEvent("LogEntry");
            // The log handler is attached last, just before DoLogin runs. Login completion arrives
            // later through LoginReady, which sets `_isLogin` for DoInitialize.
            logEntry.GetAddMethod().Invoke(_aiEngine, new object[] { Delegate.CreateDelegate(logEntry.EventHandlerType, this, "_backend_LogEntry") });

            //Login to SkanIt

            _mipAIEngine.GetMethod("DoLogin").Invoke(_aiEngine, null);

            //Read config values
            ReadAppConfig();
        }

        /// <summary>
        /// Copies each engine log line into the service log with an empty second argument.
        /// </summary>
        private void _backend_LogEntry(object sender, string e)
        {
            WriteLog(e, "");
        }

        private void _backend_AllDataSaved(object sender, Tuple<IList<ExecutionLog>, Session> runLog)
        {
            // The work runs on the thread pool so the engine's event thread is not held while the
            // report is fetched and exported. Exceptions in that task are not observed here.
            Task.Run(() => AllDataSavedAsync(sender, runLog));
        }

        /// <summary>
        /// Finalises a run. It finds the pending execution request, builds the run-log table, asks
        /// the engine for the AniML report, runs auto export and completes the request with both
        /// parts. A null runLog, as in simulation mode, yields a report without a log table.
        /// </summary>
        private async Task AllDataSavedAsync(object sender, Tuple<IList<ExecutionLog>, Session> runLog)
        {
            string returnXml = RETURN_XML;
            string aSyncRequestRunLogXmlContent = String.Empty;

            //Create execution report message
            string report = string.Empty;

            //Read the latest execution request
            int requestId = -1;
            try
            {
                // Takes the first catalog entry whose command is ExecuteMethod, ReadPlate or
                // ReadWell. When there is none, First throws, and the catch reports an error
                // against request id -1 instead.
                requestId = _requestCatalog.Values.Where(v => v.CommandName == COMMANDEXECUTEMETHOD || v.CommandName == COMMANDREADPLATE || v.CommandName == COMMANDREADWELL).First().RequestId;
            }
            catch (Exception e)
            {
                UpdateStateError(requestId, COMMANDEXECUTEMETHOD, e.ToString(), (int)SiLAReturnCode.AsychronousProcessingError);
                return;
            }

            //Define common SiLA request message completed and set this per request later
            string msg = string.Format("{0}() completed", _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First());

            //Remove any possible asynchronous request from the catalog
            var asyncRequest = _requestSubCatalog.Where(x => x.Value.CurrentState == SiLASubstate.asynchPaused).FirstOrDefault();
            // FirstOrDefault on a dictionary yields a default pair when nothing matches, so a null
            // Value means no paused request was found.
            if (asyncRequest.Value != null)
                _requestSubCatalog.Remove(asyncRequest.Key);

            //Reset execution step and pause request id counters
            ResetVariables();

            /////Get SkanIt Executionlog content
            if (runLog != null && runLog.Item1.Count > 0)
            {
                // Each log entry becomes one row of three tuples: a type tag, a column name and a
                // value. For example ("String", "Event", text).
                List<List<Tuple<string, string, object>>> executionLogList = new List<List<Tuple<string, string, object>>>();

                foreach (ExecutionLog runLogItem in runLog.Item1)
                {
                    List<Tuple<string, string, object>> logItem = new List<Tuple<string, string, object>>();
                    // Local mode writes the timestamp in ISO 8601 form with the local UTC offset
                    // appended.
                    logItem.Add(new Tuple<string, string, object>("DateTime", "EntryTime", XmlConvert.ToString(runLogItem.EntryTime, XmlDateTimeSerializationMode.Local)));  //Log.EntryTime is in database local time
                    logItem.Add(new Tuple<string, string, object>("String", "Event", runLogItem.Event));
                    logItem.Add(new Tuple<string, string, object>("String", "Information", runLogItem.Info));
                    executionLogList.Add(logItem);
                }

                aSyncRequestRunLogXmlContent = MessageGenerator.GenerateXMLReturnValue(executionLogList, false);
            }

            // The AniML report is fetched before export, so it exists even when export then fails
            // and the method returns without completing the request.
            string animlResult = await (Task<string>)_mipAIEngine.GetMethod("GetReportAniML").Invoke(_aiEngine, null);

            //Export the results
            if (_session != null)
            {
                SessionXmlData savedXmlData = _session.GetXmlData();
                // On failure DoAutoExport has already reported the error through UpdateStateError,
                // so returning here leaves the request closed as an error rather than completed.
                if (!await DoAutoExport(msg, requestId, savedXmlData))
                {
                    return;
                }
            }

            // The last report is kept in the base service field before the success message is
            // built.
            _lastAnimlResult = animlResult;
            report = MessageGenerator.GenerateXMLReturnValue(new SiLAReturnValue()
            {
                ReturnCode = ANIML_RESULT,
                Message = animlResult,
                Duration = DEFAULT_DURATION,
                DeviceClass = _siLADeviceClass,
            }, false);

            // The run-log XML and the AniML return value are concatenated and wrapped in one main
            // frame. The log part is empty when there was no log.
            returnXml = MessageGenerator.AddMainFrames(aSyncRequestRunLogXmlContent + report);

            // Completes the request with the "X() completed" message and an OK transition, using
            // ANIML_RESULT as the return code.
            UpdateState(requestId, msg, TraceEventType.Information, TransitionType.OK, returnXml, ANIML_RESULT);

            return;

        }

        /// <summary>
        /// Performs up to three independent outputs from the session's auto-export settings: save
        /// to file, print and email. It returns false only after reporting an error for the
        /// request. Skipped or invalid settings simply fall through to the next part.
        /// </summary>
        private async Task<bool> DoAutoExport(string msg, int requestId, SessionXmlData savedXmlData)
        {
            //Save
            string fileName = string.Empty;
            ExportCommand exportCommand;
            // Save only runs when it is enabled and a path template is set.
            if (savedXmlData.AutoExportSettings.IsSaveFileChecked && !string.IsNullOrEmpty(savedXmlData.AutoExportSettings.ExportFile))
            {
                // The configured path may contain placeholders, which the helper expands using the
                // session before the name and folder are split.
                string filePath = (string)_aiHelpers.GetMethod("ExtractFileNamePlaceholders").Invoke(_aiEngine, new Object[] { _session, savedXmlData.AutoExportSettings.ExportFile });
                fileName = Path.GetFileName(filePath);
                string directoryPath = Path.GetDirectoryName(filePath);

                // A name that is empty or contains invalid characters skips the whole save part
                // silently, with no error sent.
                if (!string.IsNullOrEmpty(fileName) && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1)
                {
                    // A bare file name is placed in the user's Personal folder. For example
                    // "plate.xlsx" becomes "<Personal>\plate.xlsx".
                    if (string.IsNullOrEmpty(directoryPath))
                    {
                        directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        fileName = string.Format("{0}\\{1}", directoryPath, fileName);
                    }
                    else if (!Directory.Exists(directoryPath))
                    {
                        //Directory in the file path does not exists, try to create it
                        try
                        {
                            // A missing folder is created. Only IOException is caught here; other
                            // exceptions from CreateDirectory propagate out of the export.
                            Directory.CreateDirectory(directoryPath);
                        }
                        catch (IOException)
                        {
                            //Directory creation failed, send SiLA exception
                            msg = "Cannot create the folder defined in the auto export settings.";
                            WriteLog(msg, "");
                            UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), msg, (int)SiLAReturnCode.SdkError);
                            // The export stops here, so print and email are not attempted after a
                            // folder failure.
                            return false;
                        }
                        fileName = directoryPath + "\\" + fileName;
                    }
                    else
                        fileName = directoryPath + "\\" + fileName;

                    // If File Auto Rename is selected, go find a suitable name.
                    if (savedXmlData.AutoExportSettings.FileWriteOption == SaveOptions.AutoRenameIfFileExists)
                    {
                        //For example     Platemap copy.xlsx    exists, we want to save the same plate map   -    Platemap copy(1).xlsx
                        List<String> fileNames = Directory.GetFiles(Path.GetDirectoryName(fileName), "*" + Path.GetExtension(fileName)).Select(x => Path.GetFileNameWithoutExtension(x)).ToList();

                        // The base names of files in the target folder with the same extension are
                        // passed to Helpers.GetName, and its result becomes the new base name. The
                        // original extension is kept.
                        string newFilenameStart = Helpers.GetName(Path.GetFileNameWithoutExtension(fileName), fileNames);
                        fileName = Path.GetDirectoryName(fileName) + "\\" + newFilenameStart + Path.GetExtension(fileName);
                    }

                    // The extension check ignores case, so ".PDF" is exported as PDF.
                    string ext = Path.GetExtension(fileName).ToLowerInvariant();
                    // XLSX is the default. An extension that is not pdf, xml, txt or xlsx keeps
                    // XLSX and gets ".xlsx" appended, so "run.csv" is saved as "run.csv.xlsx".
                    exportCommand = ExportCommand.XLSX;
                    if (ext.CompareTo(".pdf") == 0)
                    {
                        exportCommand = ExportCommand.PDF;
                    }
                    else if (ext.CompareTo(".xml") == 0)
                    {
                        exportCommand = ExportCommand.XML;
                    }
                    else if (ext.CompareTo(".txt") == 0)
                    {
                        exportCommand = ExportCommand.TXT;
                    }
                    else if (ext.CompareTo(".xlsx") == 0)
                    { 
                        exportCommand = ExportCommand.XLSX;
                    }
                    else
                    {
                        fileName += ".xlsx";
                    }

                    // The engine renders the session report in the chosen format as bytes. The
                    // boolean argument is passed as true in every call here.
                    byte[] array = await (Task<byte[]>)_mipAIEngine.GetMethod("GetReport").Invoke(_aiEngine, new Object[] { _session, true, exportCommand });

                    // SaveReport applies the write option, for example overwrite or auto-rename. A
                    // false result is reported with the FinishedWithWarning code and ends the
                    // export.
                    if (!(bool)_aiHelpers.GetMethod("SaveReport").Invoke(_aiEngine, new Object[] { fileName, exportCommand, array, savedXmlData.AutoExportSettings.FileWriteOption }))
                    {
                        UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), "Error when saving the report. Make sure that the file is not currently open.", SiLAReturnCodes.FinishedWithWarning);
                        return false;
                    }
                }
            }

            //Print
            if (savedXmlData.AutoExportSettings.IsPrintChecked)
            {
                // Printing always renders a separate PDF, whatever format was saved, and passes
                // the bytes to the helper.
                byte[] pdf = await (Task<byte[]>)_mipAIEngine.GetMethod("GetReport").Invoke(_aiEngine, new Object[] { _session, true, ExportCommand.PDF });
                _aiHelpers.GetMethod("PrintExportNow").Invoke(_aiEngine, new Object[] { pdf });
            }

            //Email
            if (savedXmlData.AutoExportSettings.IsSendEmailChecked && !string.IsNullOrEmpty(savedXmlData.AutoExportSettings.SendToEmailAddress))
            {
                // For email the raw ExportFile setting is used as the attachment path, without the
                // placeholder expansion or folder handling done for saving.
                fileName = savedXmlData.AutoExportSettings.ExportFile;
                if (!savedXmlData.AutoExportSettings.IsSaveFileChecked)
                {
                    // When saving is off, a temporary file named after the session is written for
                    // the attachment and deleted after a successful send.
                    fileName = Path.GetTempPath() + _session.Name + ".xlsx";
                }

                // Same extension-to-format mapping as the save branch; unknown extensions again
                // get ".xlsx" appended.
                string ext = Path.GetExtension(fileName).ToLowerInvariant();
                exportCommand = ExportCommand.XLSX;
                if (ext.CompareTo(".pdf") == 0)
                {
                    exportCommand = ExportCommand.PDF;
                }
                else if (ext.CompareTo(".xml") == 0)
                {
                    exportCommand = ExportCommand.XML;
                }
                else if (ext.CompareTo(".txt") == 0)
                {
                    exportCommand = ExportCommand.TXT;
                }
                else if (ext.CompareTo(".xlsx") == 0)
                {
                    exportCommand = ExportCommand.XLSX;
                }
                else
                {
                    fileName += ".xlsx";
                }

                // The report is written again to the attachment path, even when the save branch
                // already produced a file.
                byte[] array = await (Task<byte[]>)_mipAIEngine.GetMethod("GetReport").Invoke(_aiEngine, new Object[] { _session, true, exportCommand });

                if (!(bool)_aiHelpers.GetMethod("SaveReport").Invoke(_aiEngine, new Object[] { fileName, exportCommand, array, savedXmlData.AutoExportSettings.FileWriteOption }))
                {
                    UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), "Error when saving the report. Make sure that the file is not currently open.", SiLAReturnCodes.FinishedWithWarning);
                    return false;
                }

                bool messageSent = false;
                ApplicationSettings appSettings = await (Task<ApplicationSettings>)_mipAIEngine.GetMethod("GetApplicationSettings").Invoke(_aiEngine, null);
                // Sending needs a sender address and a mail server in the engine's application
                // settings. Without them the export fails with a warning code.
                if (appSettings != null && !string.IsNullOrEmpty(appSettings.EmailAddress) && !string.IsNullOrEmpty(appSettings.EmailServer))
                {
                    // The subject is "AI Report: " followed by the session name, the body is
                    // empty, and the saved file is the attachment.
                    messageSent = (bool)_aiHelpers.GetMethod("SendMailAsync").Invoke(_aiEngine, new Object[] { appSettings.EmailServer, savedXmlData.AutoExportSettings.SendToEmailAddress, appSettings.EmailAddress, "AI Report: " + _session.Name, String.Empty, fileName });
                }
                else
                {
                    UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), "Error when sending the report. Make sure that you have successfully defined email server, sender and receiver email address.", SiLAReturnCodes.FinishedWithWarning);
                    return false;
                }

                // The temporary attachment is removed only when saving was off and the send
                // reported success.
                if (!savedXmlData.AutoExportSettings.IsSaveFileChecked & messageSent)
                {
                    File.Delete(fileName);
                }
            }

            return true;
        }

        /// <summary>
        /// Marks that automatic login has completed; DoInitialize refuses to succeed until this is
        /// set.
        /// </summary>
        private void _backend_LoginReady(object sender, EventArgs e)
        {
            _isLogin = true;
        }

        /// <summary>
        /// Builds a progress message for each started step and advances the state machine. Steps
        /// are counted toward `_executionStepCounter` in three ways: once per duration-based loop,
        /// once per plain step outside any loop, and once per loop step inside a count-based loop.
        /// </summary>
        private void _backend_StepStarted(object sender, StepStartedEventArgs e)
        {
            // An empty step id or no current session skips the message, but the state transition
            // and paused-request handling below still run.
            if (e.DomainStepId != Guid.Empty && _session != null)
            {
                ProtocolStep protocolStep = _session.GetProtocolStep(e.DomainStepId);
                string msg = string.Empty;
                // The ancestor is the enclosing kinetic loop, or null when there is none.
                var ancestorKineticStep = (protocolStep.GetAncestor(StepType.KineticLoop) as IKineticLoopStep);
                if (ancestorKineticStep != null && ancestorKineticStep.TotalDuration != null && ancestorKineticStep.TotalDuration > TimeSpan.Zero)
                {
                    // A different loop id means a new duration-based loop has begun, so the stored
                    // start time is discarded.
                    if (ancestorKineticStep.Id != _kineticloopDurationGuid)
                    {
                        _kineticloopStartTime = DateTime.MinValue;
                    }
                    // Only the first step seen in a duration loop counts toward the step counter
                    // and sets the start time; later steps of the same loop do not.
                    if (_kineticloopStartTime == DateTime.MinValue)
                    {
                        _executionStepCounter++;
                        _kineticloopStartTime = DateTime.Now;
                        _kineticloopDurationGuid = ancestorKineticStep.Id;
                    }

                    // The remaining time is computed in seconds. For a 600 s loop started 120 s
                    // ago, (start − now) is −120, plus 600 gives 480. It is clamped at 0 once the
                    // loop overruns.
                    double duration = ancestorKineticStep.TotalDuration.Value.TotalMilliseconds /  1000;
                    int timeToFinish = Convert.ToInt32((_kineticloopStartTime - DateTime.Now).TotalSeconds + duration);
                    if (timeToFinish < 0)
                    {
                        timeToFinish = 0;
                    }

                    // The loop step itself and the steps inside it get different wording but the
                    // same remaining time.
                    if (protocolStep.Type == StepType.KineticLoop)
                    {
                        msg = string.Format("Loop {0} started and lasts {1} seconds. Executing the loop protocol {2}/{3}", protocolStep.Name, timeToFinish.ToString(), _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                    }
                    else
                    {
                        msg = string.Format("Step {0} started in duration based Kinetic loop which lasts {1} seconds. Executing the loop protocol {2}/{3}", protocolStep.Name, timeToFinish.ToString(), _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                    }
                }
                else if (protocolStep.Type != StepType.KineticLoop && protocolStep.Type != StepType.Sequence && protocolStep.Type != StepType.Parallel && ancestorKineticStep == null)
                {
                    // A plain step outside any loop is counted here. Sequence, parallel or loop
                    // steps with no loop ancestor match no branch and produce no message.
                    _executionStepCounter++;
                    msg = string.Format("Step {0} started, executing protocol {1}/{2}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                }
                else if (ancestorKineticStep != null)
                {
                    // Inside a count-based loop, ordinary steps are not counted; only the loop
                    // step itself increments the counter.
                    if (protocolStep.Type != StepType.KineticLoop)
                    {
                        if (ancestorKineticStep.IterationInterval != null && ancestorKineticStep.IterationInterval > TimeSpan.Zero)
                        {
                            msg = string.Format("Step {0} started, executing protocol {1}/{2}, iteration count {3}, iteration interval {4} seconds", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString(), ancestorKineticStep.LoopCount.ToString(), ancestorKineticStep.IterationInterval.Value.TotalSeconds.ToString());
                        }
                        else
                        {
                            msg = string.Format("Step {0} started, executing protocol {1}/{2}, iteration count {3}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString(), ancestorKineticStep.LoopCount.ToString());
                        }
                    }
                    else
                    {
                        _executionStepCounter++;
                        msg = string.Format("Loop {0} started, executing protocol {1}/{2}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                    }
                }

                if (!string.IsNullOrEmpty(msg))
                {
                    // The plate suffix is added only for multi-plate runs, for example ".
                    // Executing plate 2/3.".
                    if (_executionSessionPlateCount > 1)
                    {
                        msg += string.Format(". Executing plate {0}/{1}.", _executionSessionPlateCounter, _executionSessionPlateCount);
                    }

                    SendStatusEvent(msg);
                }
            }

            // StepEnded or NewResponse may set `_keepCurrentState` to suppress exactly one
            // AnyCommand transition here; the flag is cleared after it is consumed.
            if (!_keepCurrentState)
            {
                _stateMachine.MoveToNextState(TransitionType.AnyCommand);
            }
            else
            {
                _keepCurrentState = false;
            }

            //if paused asynch request, move state to PausedExecution
            var asyncRequest = _requestSubCatalog.Where(x => x.Value.CurrentState == SiLASubstate.asynchPaused).FirstOrDefault();

            // A request paused earlier is resumed by the engine starting a step. It is removed,
            // the state machine moves with Continue, and every queued request moves up one
            // position.
            if (asyncRequest.Value != null)
            {
                // Async request is executed - move it out from the callback que
                _requestSubCatalog.Remove(asyncRequest.Key);
                _stateMachine.MoveToNextState(TransitionType.Continue);

                foreach (var callbackRequest in _requestSubCatalog)
                {
                    callbackRequest.Value.QueuePosition--;
                }
            }
        }

        /// <summary>
        /// Mirrors StepStarted for finished steps. It builds the matching message and moves the
        /// state machine with OK, except inside duration loops that have an iteration interval.
        /// </summary>
        private async void _backend_StepEnded(object sender, StepEndedEventArgs e)
        {
            if (e.DomainStepId != Guid.Empty && _session != null)
            {
                ProtocolStep protocolStep = _session.GetProtocolStep(e.DomainStepId);
                string msg = string.Empty;
                var ancestorKineticStep = (protocolStep.GetAncestor(StepType.KineticLoop) as IKineticLoopStep);
                // The remaining time uses the start time set in StepStarted; the counter is not
                // changed here for duration loops.
                if (ancestorKineticStep != null && ancestorKineticStep.TotalDuration != null && ancestorKineticStep.TotalDuration > TimeSpan.Zero)
                {
                    double duration = ancestorKineticStep.TotalDuration.Value.TotalMilliseconds / 1000;
                    int timeToFinish = Convert.ToInt32((_kineticloopStartTime - DateTime.Now).TotalSeconds + duration);
                    if (timeToFinish < 0)
                    {
                        timeToFinish = 0;
                    }
                    msg = string.Format("Step {0} finished in duration based Kinetic loop which lasts {1} seconds. Executing the loop protocol {2}/{3}", protocolStep.Name, timeToFinish.ToString(), _executionStepCounter.ToString(), _executionSessionStepCount.ToString());

                    // With an iteration interval, the next step start must not move the state, so
                    // the flag makes both this OK transition and the next AnyCommand transition
                    // get skipped.
                    if (ancestorKineticStep.IterationInterval != null && ancestorKineticStep.IterationInterval > TimeSpan.Zero)
                    {
                        _keepCurrentState = true;
                    }
                }
                else if (protocolStep.Type != StepType.KineticLoop && protocolStep.Type != StepType.Sequence && protocolStep.Type != StepType.Parallel && ancestorKineticStep == null)
                {
                    // Plain steps report the counter value already incremented when they started.
                    msg = string.Format("Step {0} finished, executed protocol {1}/{2}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                }
                else if (ancestorKineticStep != null)
                {
                    if (protocolStep.Type != StepType.KineticLoop)
                    {
                        if (ancestorKineticStep.IterationInterval != null && ancestorKineticStep.IterationInterval > TimeSpan.Zero)
                        {
                            msg = string.Format("Step {0} finished, executed protocol {1}/{2}, iteration count {3}, iteration interval {4} seconds", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString(), ancestorKineticStep.LoopCount.ToString(), ancestorKineticStep.IterationInterval.Value.TotalSeconds.ToString());
                        }
                        else
                        {
                            msg = string.Format("Step {0} finished, executed protocol {1}/{2}, iteration count {3}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString(), ancestorKineticStep.LoopCount.ToString());
                        }
                    }
                    else
                    {
                        // The end of a loop step inside a count-based loop increments the counter
                        // again, on top of the increment made when that loop step started.
                        _executionStepCounter++;
                        msg = string.Format("Loop {0} finished, executed protocol {1}/{2}", protocolStep.Name, _executionStepCounter.ToString(), _executionSessionStepCount.ToString());
                    }
                }

                if (!string.IsNullOrEmpty(msg))
                {
                    if (_executionSessionPlateCount > 1)
                    {
                        msg += string.Format(". Executing plate {0}/{1}.", _executionSessionPlateCounter, _executionSessionPlateCount);
                    }

                    SendStatusEvent(msg);
                }
            }

            // The flag is left set here, so StepStarted is the handler that consumes it.
            if (!_keepCurrentState)
            {
                _stateMachine.MoveToNextState(TransitionType.OK);
            }
            // Any pause request id is cleared after every step end.
            _pauseRequestId = 0;
        }

        /// <summary>
        /// Reports count-based kinetic loop progress. Time-limited loops are left to the
        /// remaining-time messages of the step handlers.
        /// </summary>
        private void backend_CurrentLoopIteration(object sender, StepIterationChangedEventArgs e)
        {
            if (e.DomainStepId != Guid.Empty && _session != null && e.IsKineticIterationChanged)
            {
                ProtocolStep protocolStep = _session.GetProtocolStep(e.DomainStepId);

                // The engine's iteration is zero-based and shown one-based. Iteration 2 of a
                // 5-count loop prints "3/5".
                if (!e.IsKineticLoopTimeLimited && e.Iteration > -1)
                {
                    // The stored value suppresses repeated messages for the same iteration.
                    if (_executionCurrentIteration != e.Iteration + 1)
                    {
                        _executionCurrentIteration = e.Iteration + 1;
                        string msg = string.Format("Kinetic loop execution, current iteration {0}/{1} ", _executionCurrentIteration.ToString(), (e.KineticLoopCount.Value.ToString()));
                        SendStatusEvent(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Tracks plate progress in multi-plate runs from the engine's command responses.
        /// </summary>
        private void _backend_NewResponse(object sender, Tuple<String, Brimerel.MIP.Platform.Domain.ResponseEventArgs> e)
        {
            if (e.Item2.Response.CommandType == Brimerel.MIP.Platform.Domain.CommandType.Session)
            {
                // A session response starts plate counting at 1 only if it has not started yet.
                if (_executionSessionPlateCounter == 0)
                {
                    _executionSessionPlateCounter = 1;
                }
            }
            else if (e.Item2.Response.CommandType == Brimerel.MIP.Platform.Domain.CommandType.SessionRun)
            {
                // When all steps of the current plate are counted and plates remain, the next
                // plate begins. For example, with 3 plates and 4 steps, step 4/4 on plate 1 moves
                // to plate 2 with the counter reset to 0.
                if (_executionStepCounter == _executionSessionStepCount && _executionSessionPlateCounter < _executionSessionPlateCount)
                {
                    _executionStepCounter = 0;
                    _executionSessionPlateCounter++;
                    // The step total is recomputed for the new plate number, since it may differ
                    // between plates.
                    _executionSessionStepCount = (int)_aiHelpers.GetMethod("CalculateProtocolStepAmount").Invoke(_aiEngine, new Object[] { _session, _executionSessionPlateCounter });
                    _stateMachine.MoveToNextState(TransitionType.AnyCommand);
                    // The state was moved here already, so the next StepStarted skips its own
                    // transition. The start time is cleared so a duration loop on the new plate is
                    // timed afresh.
                    _keepCurrentState = true;
                    _kineticloopStartTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Backend event handler when instrument connection has been changed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Name of the current device.</param>
        private void _backend_InstrumentChanged(object sender, String e)
        {
            // Instrument discovery runs on the thread pool, off the event thread.
            Task.Run(() => GetConnectedInstrument());
        }

        /// <summary>
        /// Turns an engine execution error into a failure of the pending execution request. If no
        /// such request exists, the lookup exception text is reported against id -1 instead.
        /// </summary>
        private async void _backend_ExecutionError(object sender, string e)
        {
            int requestId = -1;
            try
            {
                requestId = _requestCatalog.Values.Where(v => v.CommandName == COMMANDEXECUTEMETHOD || v.CommandName == COMMANDREADPLATE || v.CommandName == COMMANDREADWELL).First().RequestId;
            }
            catch (Exception ex)
            {
                UpdateStateError(requestId, COMMANDEXECUTEMETHOD, ex.ToString(), (int)SiLAReturnCode.AsychronousProcessingError);
                return;
            }

            // The command name is looked up again by id so the error is attributed to
            // ExecuteMethod, ReadPlate or ReadWell as registered.
            UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), e, (int)SiLAReturnCode.AsychronousProcessingError);
        }

        /// <summary>
        /// Event handler update information about instrument.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Instrument information.</param>
        private void backend_InstrumentInfoUpdate(object sender, Tuple<InstrumentInfo, Instrument> e)
        {
            // Status is sent only when a device id is known or in simulation mode. In simulation
            // mode the message stays empty and an empty status is sent.
            if (_deviceId.CompareTo("n/a") != 0 || _simulationMode)
            {
                string msg = string.Empty;

                if (!_simulationMode)
                {
                    msg = string.Format("Incubator temperature: {0}°C", e.Item1.IncubatorTemperature.ToString());
                    // 0 and int.MinValue are treated as "no target set" and omitted from the
                    // message.
                    if (e.Item2.IncubatorSetTemperature != 0 && e.Item2.IncubatorSetTemperature != int.MinValue)
                    {
                        // The set temperature is divided by ten before printing, so 370 prints as
                        // 37.
                        msg += string.Format(", incubator target temperature: {0}°C", (e.Item2.IncubatorSetTemperature / 10.0).ToString());
                    }

                    if (e.Item1.CuvetteTemperature != 0)
                    {
                        msg += string.Format(", cuvette temperature: {0}°C", e.Item1.CuvetteTemperature);
                    }

                    ExtraInstrumentSettings settings = e.Item2.GetExtraSettings();

                    if (e.Item1.OxygenLevel != null)
                    {
                        msg += string.Format(", oxygen level: {0}%", e.Item1.OxygenLevel.ToString());
                        // Gas targets are divided by ten the same way; for example 50 prints as 5,
                        // and only positive targets are shown.
                        if (settings != null && settings.GasControlOxygenLevel > 0)
                        {
                            msg += string.Format(", oxygen target level: {0}%", (settings.GasControlOxygenLevel / 10.0).ToString());
                        }
                    }

                    if (e.Item1.CarbonDioxideLevel != null)
                    {
                        msg += string.Format(", carbon dioxide level: {0}%", e.Item1.CarbonDioxideLevel.ToString());
                        if (settings != null && settings.GasControlCarbonDioxideLevel > 0)
                        {
                            msg += string.Format(", carbon dioxide target level: {0}%", (settings.GasControlCarbonDioxideLevel / 10.0).ToString());
                        }
                    }
                }

                // The message is a comma-separated list built from whichever readings are present.
                SendStatusEvent(msg);
            }
        }

        /// <summary>
        /// Completes a pending GetErrors request when the engine delivers that procedure's result;
        /// other procedures are ignored.
        /// </summary>
        private void backend_InstrumentProcedureUpdated(object sender, InstrumentProcedureEventArgs e)
        {
            string returnXml = RETURN_XML;
            if (e.Procedure == InstrumentAsyncProcedures.GetErrors)
            {
                int requestId = -1;
                try
                {
                    requestId = _requestCatalog.Values.Where(v => v.CommandName == "GetErrors").First().RequestId;
                }
                catch (Exception ex)
                {
                    UpdateStateError(requestId, "GetErrors", ex.ToString(), (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }

                // Only the first error-type report and its first section are used. With no error
                // report, the plain RETURN_XML is returned.
                ReportData errors = e.ReportDatas.Where(x => x.ReportType == ReportType.Error).FirstOrDefault();
                if (errors != null && errors.Sections.Count > 0)
                {
                    List<List<Tuple<string, string, object>>> errorList = new List<List<Tuple<string, string, object>>>();

                    // Each logged error becomes a row of id, local-time date and description, in
                    // the dictionary's enumeration order.
                    foreach (KeyValuePair<uint, ErrorLogData> reportData in errors.Sections[0].ErrorLogDatas)
                    {
                        List<Tuple<string, string, object>> error = new List<Tuple<string, string, object>>();
                        error.Add(new Tuple<string, string, object>("unsignedInt", "Id", reportData.Value.Id.ToString()));
                        error.Add(new Tuple<string, string, object>("DateTime", "Error date", XmlConvert.ToString(reportData.Value.ErrorDate, XmlDateTimeSerializationMode.Local)));    //ErrorLogData.ErrorDate is in local time
                        error.Add(new Tuple<string, string, object>("String", "Description", reportData.Value.Description));
                        errorList.Add(error);
                    }

                    returnXml = MessageGenerator.GenerateXMLReturnValue(errorList, true);
                }

                // The request completes with the OK transition even when the list is empty.
                UpdateState(requestId, "GetErrors(): Completed", TraceEventType.Information, TransitionType.OK, returnXml, ANIML_RESULT);
            }

            return;
        }

        /// <summary>
        /// Method to update status events
        /// </summary>
        /// <param name="e">Status event message</param>
        private void NewStatusEvent(object sender, string e)
        {
            // Every engine status is written to the console and traced, whether or not a
            // controller is connected.
            Console.WriteLine(e);
            _traceSource.TraceData(TraceEventType.Information, 0, e);

            // Only messages are forwarded to the remote side while a controller connection exists.
            if (IsPMSConnected)
            {
                SendStatusEvent(e);
            }

            //HW error detected, cannot recover from an error
            if (e.CompareTo("Instrument not connected") == 0)
            {
                // The recursive call prints the reset hint; its text does not match the check, so
                // the recursion stops after one level. The state machine then enters Error until
                // Reset is sent.
                NewStatusEvent(null, "You have to send the Reset command to be able to continue after instrument reconnection");
                _stateMachine.MoveToNextState(TransitionType.Error);
            }
        }

        /// <summary>
        /// Sends a request for starting a new measurement using the already defined protocol and plate map. Results will be sent when they are ready.
        /// Please refer to animl_informative document v0.3.0 Appendix B.
        /// </summary>
        /// <param name="requestId">Unique request identifier for the command.</param>
        /// <param name="lockId">Optional lock identifier.</param>
        /// <param name="index">Data set, index values from zero up, default to zero</param>
        /// <returns>SiLA return value</returns>
        public SiLAReturnValue ReadPlate(int requestId, String lockId = null, int index = 0)
        {
            // The result starts with return code 0 and is filled in with either a validation error
            // or the accepted code.
            SiLAReturnValue result = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? checkErrorCode = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (checkErrorCode != null)
            {
                result.ReturnCode = checkErrorCode.Value;
                return result;
            }

            // The request is registered before the worker starts, so the completion handlers can
            // find it in the catalog.
            GenerateNewRequest(requestId, COMMANDREADPLATE, ASYNCHRESULTCOMPLETED);
            Task.Run(() => DoReadPlate(requestId));

            // The caller gets the accepted code immediately; the measurement result arrives later
            // through UpdateState.
            result.ReturnCode = RETURNWHENTASKCOMPLETED;
            return result;
        }

        /// <summary>
        /// Sends a request for starting a new measurement using the already defined protocol and plate map. Results well specified in protocol will be sent when they are ready.
        /// Please refer to animl_informative document v0.3.0 Appendix B.
        /// </summary>
        /// <param name="requestId">Unique request identifier for the command.</param>
        /// <param name="lockId">Optional lock identifier.</param>
        /// <param name="index">Data set, index values from zero up, default to zero</param>
        /// <returns>SiLA return value</returns>
        public SiLAReturnValue ReadWell(int requestId, String lockId, int index)
        {
            // Same pattern as ReadPlate; the index is passed on to choose the well data set.
            SiLAReturnValue result = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? checkErrorCode = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (checkErrorCode != null)
            {
                result.ReturnCode = checkErrorCode.Value;
                return result;
            }

            GenerateNewRequest(requestId, COMMANDREADWELL, ASYNCHRESULTCOMPLETED);
            Task.Run(() => DoReadWell(requestId, index));

            result.ReturnCode = RETURNWHENTASKCOMPLETED;
            return result;
        }

        /// <summary>
        /// Starts a run of a named method file through the same accept-now, report-later pattern.
        /// </summary>
        public SiLAReturnValue ExecuteMethod(int requestId, String methodName, String lockId = null, int priority = 1)
        {
            SiLAReturnValue result = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? checkErrorCode = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (checkErrorCode != null)
            {
                result.ReturnCode = checkErrorCode.Value;
                return result;
            }

            GenerateNewRequest(requestId, COMMANDEXECUTEMETHOD, ASYNCHRESULTCOMPLETED);
            Task.Run(() => DoExecuteMethod(requestId, methodName, true));

            result.ReturnCode = RETURNWHENTASKCOMPLETED;
            return result;
        }

        /// <summary>
        /// Worker method for asynchronous SiLA executemethod command.
        /// </summary>
        /// <param name="requestId">Request identifier.</param>
        /// <param name="filePath">Protocol file path.</param>
        private async Task DoExecuteMethod(int requestId, string filePath, bool saveNewSession)
        {
            String returnXml = RETURN_XML;

            // Simulation waits for ANIML_RESULT seconds, then raises the completion path with a
            // null run log.
            if (_simulationMode)
            {
                SimulateOperation(ANIML_RESULT);
                // This handler starts AllDataSavedAsync on the thread pool and returns, so this
                // worker ends before the request is completed.
                _backend_AllDataSaved(this, null);
            }
            else
            {
                // Without a connected instrument the request fails immediately with "No instrument
                // found".
                if (IsConnected == false)
                {
                    UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), "No instrument found", (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }

                // Prepares a session from the file for the current instrument. `_session` is
                // replaced even when preparation returned no session.
                RetValSessionBoolString retVal = await (Task<RetValSessionBoolString>)_mipAIEngine.GetMethod("ExecuteSessionPrepare").Invoke(_aiEngine, new Object[] { filePath, _instrument.SerialNumber, _instrument.InstrumentProductId, saveNewSession });
                _session = retVal.Session;

                if (_session != null)
                {
                    // The pre-execution check runs before anything is started on the instrument.
                    IList<PreExecutionInformation> preCheckReturnInformation = await (Task<IList<PreExecutionInformation>>)_mipAIEngine.GetMethod("ExecuteRunPreExecutionCheck").Invoke(_aiEngine, new[] { _session });

                    // Entries whose type is 0 are skipped; any other entry stops the run, releases
                    // the engine and returns the messages as the result.
                    if (preCheckReturnInformation != null && preCheckReturnInformation.Count > 0 && preCheckReturnInformation.Any(x => x.Type != 0))    //0 == None, skip sending preexecution informations if there are any
                    {
                        _mipAIEngine.GetMethod("ReleaseEngine").Invoke(_aiEngine, null);

                        List<List<Tuple<string, string, object>>> preExecutionXml = new List<List<Tuple<string, string, object>>>();

                        foreach (PreExecutionInformation info in preCheckReturnInformation)
                        {
                            List<Tuple<string, string, object>> logItem = new List<Tuple<string, string, object>>();
                            logItem.Add(new Tuple<string, string, object>("String", "PreExecution info", info.Message));
                            preExecutionXml.Add(logItem);
                        }

                        returnXml = MessageGenerator.GenerateXMLReturnValue(preExecutionXml, true);
                        // The pre-execution case completes the request with an OK transition and a
                        // warning trace, not with an error code.
                        UpdateState(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First() + "(): PreExecution error(s) " + returnXml, TraceEventType.Warning, TransitionType.OK, returnXml, ANIML_RESULT);
                        return;
                    }

                    // Counters are set before ExecuteSession so the first StepStarted event
                    // already sees the totals for plate 1.
                    _executionStepCounter = 0;
                    _executionSessionPlateCount = _session.PlateLayout.Plates.Count();
                    _executionSessionStepCount = (int)_aiHelpers.GetMethod("CalculateProtocolStepAmount").Invoke(_aiEngine, new Object[] { _session, 1 });

                    // On success the method simply returns; step events track progress, and
                    // AllDataSaved completes the request.
                    if (!await (Task<bool>)_mipAIEngine.GetMethod("ExecuteSession").Invoke(_aiEngine, new[] { _session }))
                    {
                        _mipAIEngine.GetMethod("ReleaseEngine").Invoke(_aiEngine, null);
                        UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), "Session is already running", (int)SiLAReturnCode.Busy);
                        return;
                    }
                }
                else
                {
                    // A failed preparation is reported with the engine's own message and the
                    // SdkError code.
                    _mipAIEngine.GetMethod("ReleaseEngine").Invoke(_aiEngine, null);
                    UpdateStateError(requestId, _requestCatalog.Values.Where(x => x.RequestId == requestId).Select(x => x.CommandName).First(), retVal.Message, (int)SiLAReturnCode.SdkError);
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a whole-plate session and runs it through DoExecuteMethod, with the engine's
        /// returned message as the file path and saving of the session turned off.
        /// </summary>
        private async Task DoReadPlate(int requestId)
        {
            if (_simulationMode)
            {
                SimulateOperation(1);
                await Task.Run(() => DoExecuteMethod(requestId, String.Empty, false));
            }
            else
            {
                // The first argument distinguishes a plate read (true) from a well read (false);
                // the second is the data set index.
                RetValBoolString retVal = await (Task<RetValBoolString>)_mipAIEngine.GetMethod("CreateSession").Invoke(_aiEngine, new object[] { true, 0 });

                if (retVal.Success)
                {
                    // The worker is awaited so that failures inside DoExecuteMethod stay within
                    // this task.
                    await Task.Run(() => DoExecuteMethod(requestId, retVal.Message, false));
                }
                else
                {
                    UpdateStateError(requestId, COMMANDREADPLATE, retVal.Message, (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }
            }
        }

        /// <summary>
        /// Worker method for asynchronous SiLA readwell command.
        /// </summary>
        /// <param name="requestId">Request identifier.</param>
        private async Task DoReadWell(int requestId, int index)
        {
            // Same flow as DoReadPlate, with the well flag and the caller's index.
            if (_simulationMode)
            {
                SimulateOperation(1);
                await Task.Run(() => DoExecuteMethod(requestId, String.Empty, false));
            }
            else
            {
                // A failed session creation fails the ReadWell request directly.
                RetValBoolString retVal = await (Task<RetValBoolString>)_mipAIEngine.GetMethod("CreateSession").Invoke(_aiEngine, new object[] { false, index });

                if (retVal.Success)
                {
                    await Task.Run(() => DoExecuteMethod(requestId, retVal.Message, false));
                }
                else
                {
                    UpdateStateError(requestId, COMMANDREADWELL, retVal.Message, (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }
            }
        }

        /// <summary>
        /// Succeeds in simulation mode after a short wait; otherwise it needs a connected
        /// instrument and a completed login.
        /// </summary>
        protected override void DoInitialize(int requestId)
        {
            if (_simulationMode)
            {
                SimulateOperation(1);
            }
            else
            {
                 if (!IsConnected)
                {
                    UpdateStateError(requestId, "Initialize", "No instrument found", (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }
                // `_isLogin` is set only by the LoginReady event, which follows the DoLogin call
                // made in the constructor.
                if (!_isLogin)
                {
                    UpdateStateError(requestId, "Initialize", "Automatic login haven't been completed or it failed", (int)SiLAReturnCode.AsychronousProcessingError);
                    return;
                }
            }

            // Both the simulation and the real paths finish with the same completion message.
            UpdateState(requestId, "Initialize(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, ANIML_RESULT);
        }

        /// <summary>
        /// Aborts any run, re-registers engine events, rediscovers and reconnects the instrument,
        /// then clears every request except this one. Request id 0 marks the reset made at startup,
        /// which only moves the state machine.
        /// </summary>
        protected override async Task DoReset(int requestId)
        {
            string msg = "Reset(): Completed";
            if (_simulationMode)
            {
                SimulateOperation(1);
            }
            else
            {
                // `_resetting` hides the "ready to use" message from GetConnectedInstrument during
                // the reset. It is cleared on both exits.
                _resetting = true;
                // The engine's own event handlers are disposed and recreated before the abort.
                _aiEngine.DisposeEventHandlers();
                _aiEngine.InitializeEventHandlers();

                SiLACommandDescription executionReq = _requestCatalog.Values.Where(v => v.CommandName == COMMANDEXECUTEMETHOD || v.CommandName == COMMANDREADPLATE || v.CommandName == COMMANDREADWELL).FirstOrDefault();
                if (executionReq != null)
                {
                    // The pending execution request is closed as "aborted" with an OK transition
                    // before the abort is sent.
                    UpdateState(executionReq.RequestId, _requestCatalog.Values.Where(x => x.RequestId == executionReq.RequestId).Select(x => x.CommandName).First() + "() aborted", TraceEventType.Information, TransitionType.OK, RETURN_XML, ANIML_RESULT);
                }

                //Abort any potential run in the instrument 
                await _aiEngine.Abort();

                // Without a configured device, the known instruments are re-read and the current
                // one is dropped, so discovery below takes the first connected instrument.
                if (!_isAiDeviceInSettings)
                {
                    await (Task)_mipAIEngine.GetMethod("GetKnownInstruments").Invoke(_aiEngine, null);
                    _instrument = null;
                }

                // A configured device that is still known skips discovery; only a missing
                // instrument is looked up again.
                if (_instrument == null)
                {
                    await Task.Run(() => GetConnectedInstrument());
                    if (_instrument == null)
                    {
                        _resetting = false;
                        UpdateStateError(requestId, "Reset", "No instrument found", (int)SiLAReturnCode.AsychronousProcessingError);
                        return;
                    }
                }
                else
                {
                    // For a known simulator, the reset message notes that it cannot be restarted.
                    if (_isSimulator)
                    {
                        msg += ". Note: simulator cannot be restarted.";
                    }
                }

                // Reconnection uses the serial number and simulator flag that discovery recorded.
                await Task.Run(() => _aiEngine.ReconnectInstrument(_deviceSerialNumber, _isSimulator));
                _resetting = false;
            }

            // ToList copies the entries before removal, since a dictionary cannot be changed while
            // it is enumerated.
            foreach (var request in _requestCatalog.Where(x => x.Key != requestId).ToList())
            {
                _requestCatalog.Remove(request.Key);
            }
            _requestSubCatalog.Clear();
            _pauseRequestId = 0;
            _session = null;

            ResetVariables();

            // Catalog and counters are cleared on both paths; only how completion is signalled
            // differs.
            if (requestId != 0)     //Not startup
            {
                UpdateState(requestId, msg, TraceEventType.Information, TransitionType.OK, RETURN_XML, ANIML_RESULT);    //Return value is not used here
            }
            else
            {
                _stateMachine.MoveToNextState(TransitionType.OK);
            }
        }

        /// <summary>
        /// Chooses the instrument to use from the engine's list of connected ones and records its
        /// name, serial number and firmware. When the connection is ready and no run is executing,
        /// it announces readiness and notifies the engine.
        /// </summary>
        protected override async Task GetConnectedInstrument()
        {
            // With a configured device, only that device is queried; otherwise an empty string is
            // passed.
            IEnumerable<AIInstrumentInfo> instruments = await _aiEngine.GetConnectedInstrumentsAsync(_isAiDeviceInSettings ? _aiDevice : string.Empty);

            //Any devices connected
            if (instruments.Count() == 0)
            {
                // Losing every instrument clears the current one and stops. With no current
                // instrument the method continues, and the checks below log the cause.
                if (_instrument != null)
                {
                    _instrument = null;
                    return;
                }
            }
            else if (instruments.Count() > 0 && !_isAiDeviceInSettings)
            {
                // Without configuration, the first connected instrument is adopted and its serial
                // number becomes the device to match from then on.
                _instrument = instruments.FirstOrDefault();
                _aiDevice = _instrument.SerialNumber;
            }

            AIInstrumentInfo instrument = null;

            //Instrument defined
            if (_aiDevice != string.Empty)
            {
                // The simulator flag is set when the device string contains "simulator" in any
                // case.
                _isSimulator = _aiDevice.ToLower().Contains("simulator");
                instrument = instruments.FirstOrDefault(i => i.SerialNumber == _aiDevice);

                // A configured serial number that matches no connected device logs the count found
                // and clears the instrument.
                if (instrument == null)
                {
                    WriteLog(string.Format("Error 1: Found {0} connected devices but none with the configured serial number: {1}", instruments.Count(), _aiDevice));
                    _instrument = null;
                    return;
                }
            }
            else    //Get first instrument if any defined
            {
                // This branch is reached only when `_aiDevice` is empty, which happens when the
                // list is empty and nothing is configured.
                if (instruments.Any())
                {
                    instrument = instruments.First();
                }
                else
                {
                    instrument = null;
                    WriteLog(string.Format("Error 2: No USB device found"));
                    return;
                }
            }

            //Update instrument
            _instrument = instrument;
            // Device details are copied from the chosen instrument before the readiness check.
            _deviceFirmwareVersion = _instrument.FirmwareVersion;
            _deviceSerialNumber = _instrument.SerialNumber;
            _deviceName = _instrument.Name;
            // Readiness requires the engine's connection flag and IsConnected, and no run may be
            // executing.
            if (_aiEngine.IsInstrumentConnectionOk && IsConnected && !(bool)_mipAIEngine.GetProperty("IsExecuting").GetValue(_aiEngine, null))
            {
                // Console output is suppressed too, not only the status event.
                if (!_resetting)    //Hide during reset, otherwise the message is sent twice
                {
                    String msg = String.Format("Instrument {0} is now ready to use", _instrument.Name);
                    Console.WriteLine(msg);
                    if (IsPMSConnected)
                    {
                        SendStatusEvent(msg);
                    }
                }

                // The engine is told the connection is ready even during a reset, when the message
                // itself is hidden.
                _mipAIEngine.GetMethod("InstrumentConnectionReady").Invoke(_aiEngine, null);
            }
        }

        /// <summary>
        /// Read .config file configurations 
        /// </summary>
        protected async void ReadAppConfig()
        {
            // Reads the applicationSettings section as name/value pairs. When the section is
            // missing, the device is set to empty, so discovery takes the first instrument. This
            // is async void and is not awaited by the constructor, so its work after the first
            // pending await runs after construction has returned.
            NameValueCollection appSettings = ConfigurationManager.GetSection("applicationSettings") as NameValueCollection;
            if (appSettings != null)
            {
                //Get instrument information
                await (Task)_mipAIEngine.GetMethod("GetKnownInstruments").Invoke(_aiEngine, null);

                //Check if we have the aiDevice entry in app.config
                if (appSettings.AllKeys.Contains("aiDevice"))
                {
                    // A configured device turns off automatic adoption of the first instrument in
                    // GetConnectedInstrument and DoReset.
                    _isAiDeviceInSettings = true;
                    _aiDevice = appSettings["aiDevice"];

                    // Device names starting with "SIMULATOR", in any case, connect to the engine's
                    // simulator instead of real hardware; a failed connection is only logged.
                    if (_aiDevice.StartsWith("SIMULATOR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _isSimulator = true;

                        if (!await (Task<bool>)_mipAIEngine.GetMethod("ConnectToSimulator").Invoke(_aiEngine, new[] { _aiDevice }))
                        {
                            string msg = "Cannot connect to the simulator: " + _aiDevice;
                            Console.WriteLine(msg);
                            WriteLog(msg);
                        }
                    }
                }
                else
                {
                    string msg = "No instrument defined in settings_ai.config [aiDevice]";
                    Console.WriteLine(msg);
                    WriteLog(msg);
                }

                //Check if we have the statusEventTimer entry in app.config
                if (appSettings.AllKeys.Contains("statusEventTimer"))
                {
                    int result;
                    // Only a valid integer reaches the engine's status timer; any other value is
                    // logged and ignored.
                    if (int.TryParse(appSettings["statusEventTimer"], out result))
                    {
                        _mipAIEngine.GetMethod("InitializeStatusEventTimer").Invoke(_aiEngine, new object[] { result });
                    }
                    else
                    {
                        string msg = "statusEventTimer in settings_ai.config is not valid number";
                        Console.WriteLine(msg);
                        WriteLog(msg);
                    }
                }

                //Get predefined method path if defined
                if (appSettings.AllKeys.Contains("importMethodPath"))
                {
                    // The import path is stored as written, with no check that it exists.
                    _predefinedImportPath = appSettings["importMethodPath"];
                }
            }
            else
            {
                // An empty device string means any connected instrument will be accepted.
                _aiDevice = string.Empty;
            }
        }
    }
}
