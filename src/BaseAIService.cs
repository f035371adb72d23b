/*
 * Serves the SiLA device commands that every device shares. Each command checks the lock, the
 * request id and the state-machine transition, and then records the request in a catalog keyed by
 * requestId. It answers AsyncCmdAccepted at once and hands the work to a Task.Run background task.
 * That task drives the IAIEngine, or only sleeps in simulation mode, and finishes through
 * UpdateState or UpdateStateError: these send a ResponseEvent to the event receiver and then move
 * the state machine. The catalog entry is dropped when the receiver acknowledges, which frees the
 * id for reuse. Subclasses supply DoReset, DoInitialize and GetConnectedInstrument.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using Brimerel.MIP.AI.AIEngine;
using System.Threading.Tasks;
using System.Timers;
using System.Text;
using System.Xml;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// With one instance and reentrant calls, every client call reaches the same object. All fields
    /// below are shared between calls, and the Task.Run work started by the commands reads and
    /// writes them too.
    /// </summary>
    [ServiceBehavior(Namespace = "http://sila-standard.org", ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public abstract class BaseAIService : IBaseAIService
    {
        #region constants

        /// <summary>
        /// Default return XML, an empty ResponseData document, sent with responses that carry no
        /// data of their own.
        /// </summary>
        protected const string RETURN_XML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ResponseData xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"ResponseType_1.2.xsd\"/>";
        protected const string GENERIC_XML_HEADER = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        /// <summary>
        /// Zero-length duration in xsd duration form. It is the Duration of successful responses
        /// and of status events.
        /// </summary>
        protected const string DEFAULT_DURATION = "PT0S";
        protected const int WAITING_FOR_ENGINE_READY_LIMIT_SECONDS = 5;
        /// <summary>
        /// Serial number shown in simulation mode. Reset accepts it without asking the engine to
        /// validate it.
        /// </summary>
        protected const string SIMULATIONDEVICESERIALNUMBER = "0000-0000";

        /// <summary>
        /// These command names are what DoAbort searches the catalog for to find the running
        /// execution it must finish along with the Abort itself.
        /// </summary>
        protected const string COMMANDEXECUTEMETHOD = "ExecuteMethod";
        protected const string COMMANDREADPLATE = "ReadPlate";
        protected const string COMMANDREADWELL = "ReadWell";
        #endregion

        #region variables
        protected IAIEngine _aiEngine;
        /// <summary>
        /// IsConnected tests only whether this is set. GetStatus clears it when the engine reports
        /// the instrument connection is not OK.
        /// </summary>
        protected AIInstrumentInfo _instrument;
        protected bool _isSimulator;
        protected string _aiDevice;
        protected string _logFilePath;
        protected string _predefinedImportPath;
        protected StateMachine _stateMachine;
        protected IEventReceiver _eventReceiver;
        /// <summary>
        /// Keyed by requestId. An entry lives from acceptance until the event receiver acknowledges
        /// its response, and while it lives the same id is rejected with code 6. Commands and their
        /// background tasks use it at the same time, so it is a concurrent dictionary.
        /// </summary>
        protected IDictionary<int, SiLACommandDescription> _requestCatalog;
        /// <summary>
        /// Substates reported by GetStatus, keyed by requestId and filled by GenerateNewSubRequest.
        /// DoAbort clears all of them.
        /// </summary>
        protected IDictionary<int, SiLACommandDescription> _requestSubCatalog;
        /// <summary>
        /// Together with _lockId, this decides whether GeneralCommandValidation demands a matching
        /// lockId on every command.
        /// </summary>
        protected bool _isLocked;
        protected bool _isLogin;
        protected bool _statusEventEnabled;
        protected TraceSource _traceSource;
        protected int _currentRequestId;
        protected int _pauseRequestId;
        protected string _aiServerURI;
        protected string _aiServerWSDL;
        protected int _siLADeviceClass;
        protected int _executionStepCounter;
        protected int _executionSessionStepCount;
        protected int _executionSessionPlateCount;
        protected int _executionSessionPlateCounter;
        /// <summary>
        /// Kept for the "holo" receiver, which gets no events. GetStatus hands it out once as its
        /// message and then empties it.
        /// </summary>
        protected string _lastAnimlResult = string.Empty;
        protected int _executionCurrentIteration = -1;
        protected bool _keepCurrentState;
        protected bool _isAiDeviceInSettings;
        protected bool _resetting;
        /// <summary>
        /// Timer of the current lock's timeout. A new lock timeout replaces it, and unlocking stops
        /// it.
        /// </summary>
        protected System.Timers.Timer _lockTimer;
        protected DateTime _kineticloopStartTime = DateTime.MinValue;
        /// <summary>
        /// These temp fields hold the real identity while simulation mode shows the simulated one.
        /// Reset copies them back when simulation mode is turned off.
        /// </summary>
        protected string _tempDeviceFirmwareVersion = "";
        protected string _tempDeviceSerialNumber = "";
        protected string _tempDeviceName = "";
        protected string _deviceFirmwareVersion = "";
        protected string _deviceSerialNumber = "";
        protected string _deviceName = "";
        protected string _deviceManufacturer = "http://www.manufacturer.example"; //from SiLA 1.3.8
        protected Guid _kineticloopDurationGuid;
        //SiLA GetStatus
        protected string _lockId = "n/a";
        protected string _deviceId = "n/a";
        /// <summary>
        /// These keep "n/a" until a Reset stores the caller's values. IsPMSConnected compares the
        /// receiver URI against "n/a".
        /// </summary>
        protected string _eventReceiverURI = "n/a";
        protected string _pmsId = "n/a";
        protected string _errorHandlingTimeout = "n/a";
        protected bool _simulationMode = false;
        #endregion
        #region abstracts

        /// <summary>
        /// Runs on a background task after Reset was accepted. unlockTimer_Elapsed also awaits it
        /// with requestId 0 when a lock times out.
        /// </summary>
        abstract protected Task DoReset(int requestId);
        abstract protected void DoInitialize(int requestId);
        abstract protected Task GetConnectedInstrument();
        #endregion
        #region properties
        //IBaseAIService
        public bool IsConnected
        {
            get
            {
                // Checks only that an instrument object is held, not the live connection.
                // GetStatus is what clears it on a failed connection check.
                if (_instrument == null)
                    return false;
                return true;
            }
        }

        public bool IsPMSConnected
        {
            get
            {
                // True once a Reset has stored any event receiver URI other than "n/a".
                return String.Compare(_eventReceiverURI, "n/a") != 0;
            }
        }
        public void SetServerURI(string uri)
        {
            // An empty URI is ignored and leaves both fields unchanged. Otherwise the WSDL address
            // is the URI with "?singleWsdl" appended, which GetDeviceIdentification reports.
            if (uri != string.Empty)
            {
                _aiServerURI = uri;
                _aiServerWSDL = string.Format("{0}?singleWsdl", _aiServerURI);
            }
        }
        #endregion
        public BaseAIService(IAIEngine ai, string logPath)
        {
            _aiEngine = ai;
            _logFilePath = logPath;
            _traceSource = new TraceSource("AISiLATrace");
            _isLocked = false;
            // Both catalogs are concurrent because commands add entries while background tasks
            // change and remove them.
            _requestCatalog = new ConcurrentDictionary<int, SiLACommandDescription>();
            _requestSubCatalog = new ConcurrentDictionary<int, SiLACommandDescription>();
            _stateMachine = StateMachine.Instance;
            _isSimulator = false;
            _statusEventEnabled = true;
        }

        #region mandatory SiLA commands-operations
        public SiLAReturnValue GetDeviceIdentification(int requestId, string lockId, out SiLADeviceIdentification deviceDescription)
        {
            // Synchronous command: nothing is added to the catalog and no event follows, so the
            // return value carries the whole result.
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, SiLAReturnCodes.Success);
            //Is instrument ok
            if (_instrument != null && _aiEngine.IsInstrumentConnectionOk)
            {
                deviceDescription = new SiLADeviceIdentification()
                {
                    DeviceFirmwareVersion = _deviceFirmwareVersion,
                    SiLADeviceClass = _siLADeviceClass,
                    DeviceManufacturer = _deviceManufacturer,
                    DeviceName = _deviceName,
                    DeviceSerialNumber = _deviceSerialNumber,
                    SiLAInterfaceVersion = "1.3.8",
                    SiLASubDeviceClass = null,
                    Wsdl = _aiServerWSDL,
                };
            }
            else
            {
                // Without a working connection the call still returns a warning rather than an
                // error, with a null description.
                retVal.ReturnCode = SiLAReturnCodes.FinishedWithWarning;
                retVal.Message = "No instrument connection";
                deviceDescription = null;
            }

            //Checking wrong requestId
            if (requestId < 1 || _requestCatalog.ContainsKey(requestId))
                retVal.ReturnCode = SiLAReturnCodes.RequestIdError;
            // The id check runs last and overwrites any earlier code. For example, requestId 0
            // with no instrument returns 6, not 12.
            return retVal;
        }

        public SiLAReturnValue GetStatus(int requestId, out string deviceId, out State state, out SiLACommandDescription[] subStates, out bool locked, out string PMSId, out DateTime currentTime)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, SiLAReturnCodes.Success);
            deviceId = _deviceId;
            locked = _isLocked;
            PMSId = _pmsId;
            currentTime = DateTime.Now;
            state = _stateMachine.GetState();

            if (_instrument != null && _aiEngine.IsInstrumentConnectionOk)
            {
                // subStates is null, not an empty array, when no substates are recorded. ToArray
                // takes a snapshot of the concurrent values.
                subStates = _requestSubCatalog.Count > 0 ? _requestSubCatalog.Values.ToArray() : null;
            }
            else
            {
                // A failed connection check forgets the instrument. IsConnected is then false, and
                // the background operations report "No instrument found" until _instrument is set
                // again.
                _instrument = null;
                subStates = _requestSubCatalog.Count > 0 ? _requestSubCatalog.Values.ToArray() : null;
            }
            // Busy with no recorded substates still reports one entry of type Other. That entry
            // carries the state machine's current substate at queue position 0.
            if (_stateMachine.GetState().ToString().CompareTo(State.Busy.ToString()) == 0 && _requestSubCatalog.Count() == 0)
            {
                subStates = new SiLACommandDescription[]{ new SiLACommandDescription() {
                    CommandName = SubStateCommandType.Other.ToString(),
                    CurrentState = _stateMachine.GetSubState(),
                    QueuePosition = 0
                }};
            }
            //Checking wrong requestId
            if (requestId < 1 || _requestCatalog.ContainsKey(requestId))
                retVal.ReturnCode = SiLAReturnCodes.RequestIdError;

            // For the "holo" receiver, results travel in the GetStatus message instead of events.
            // Each stored result is returned once.
            if (_eventReceiverURI == "holo")
            {
                retVal.Message = _lastAnimlResult == String.Empty ? String.Empty : _lastAnimlResult;
                _lastAnimlResult = String.Empty;
            }
            return retVal;
        }

        /// <summary>
        /// Reset is the only command that may reuse a requestId that is still in the catalog. The
        /// old entry is dropped before the Reset request takes its place.
        /// </summary>
        public SiLAReturnValue Reset(int requestId, string lockId, string deviceId, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode)
        {
            // The starting code 0 is replaced on every return path below.
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);

            // The engine connection is checked before the lock, id and transition checks. A
            // simulated Reset skips this check.
            if (!_aiEngine.IsConnectionAvailable && !simulationMode)
            {
                retVal.ReturnCode = SiLAReturnCodes.CommandNotAllowed;
                return retVal;
            }
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.Reset);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            if (!simulationMode && _simulationMode)
            {
                //SiLA simulationMode true->false. Restoring device manufacturer name, serial number and firmware
                _deviceSerialNumber = _tempDeviceSerialNumber;
                _deviceName = _tempDeviceName;
                _deviceFirmwareVersion = _tempDeviceFirmwareVersion;
            }
            // An empty serial fails, the simulation serial passes, and any other serial passes
            // only if the engine accepts it. In simulation mode a failure is ignored because the
            // serial is replaced below. Validation has already moved the state machine for Reset,
            // so a real failure then moves it on to Error.
            if (string.IsNullOrEmpty(_deviceSerialNumber) || !string.IsNullOrEmpty(_deviceSerialNumber) && _deviceSerialNumber.CompareTo(SIMULATIONDEVICESERIALNUMBER) != 0 && !_aiEngine.IsInstrumentSerialNumberValid(_deviceSerialNumber))
            {
                if (!simulationMode)
                {
                    retVal.ReturnCode = SiLAReturnCodes.DeviceIdError; //Device not found
                    _stateMachine.MoveToNextState(TransitionType.Error);
                    return retVal;
                }
            }
            // Dropping any old entry first keeps GenerateNewRequest from throwing on the reused
            // id.
            _requestCatalog.Remove(requestId);
            GenerateNewRequest(requestId, "Reset");
            _lockId = lockId;
            _deviceId = deviceId;

            if (eventReceiverURI != _eventReceiverURI)
            {
                // Forgetting the channel makes the next event build a new one for the new URI.
                _eventReceiver = null; //Added v5.5.5 to initiate new client
            }
            _eventReceiverURI = eventReceiverURI;
            _pmsId = PMSId;
            _errorHandlingTimeout = errorHandlingTimeout;
            _simulationMode = simulationMode;

            // Saves the real identity before overwriting it. A second simulated Reset in a row
            // finds the simulation serial and keeps the saved real identity.
            if (_simulationMode)
            {
                if (_deviceSerialNumber != SIMULATIONDEVICESERIALNUMBER)
                {
                    _tempDeviceSerialNumber = _deviceSerialNumber;
                    _tempDeviceName = _deviceName;
                    _tempDeviceFirmwareVersion = _deviceFirmwareVersion;
                }
                _deviceSerialNumber = SIMULATIONDEVICESERIALNUMBER;
                _deviceName = "Simulation mode";
                _deviceFirmwareVersion = "1.00.0";
            }
            // The returned task is not awaited here; the caller only gets AsyncCmdAccepted now.
            Task.Run(() => DoReset(requestId));
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        public SiLAReturnValue UnlockDevice(int requestId, string lockId)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.Unlock);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            // The catalog entry is added only after validation passed, so a rejected call leaves
            // nothing in the catalog.
            GenerateNewRequest(requestId, "UnlockDevice");
            Task.Run(() => { DoUnlock(requestId); });
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        public SiLAReturnValue LockDevice(int requestId, string lockId, string lockTimeout, string eventReceiverURI, string PMSId)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.Lock);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            GenerateNewRequest(requestId, "LockDevice");
            Task.Run(() => { DoLock(requestId, lockId, lockTimeout); });
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        public SiLAReturnValue Initialize(int requestId, string lockId)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            // Validation has already moved the state machine for Initialize before DoInitialize
            // starts.
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.Initialize);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            GenerateNewRequest(requestId, "Initialize");
            Task.Run(() => { DoInitialize(requestId); });
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        public SiLAReturnValue Abort(int requestId, string lockId = null)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            // GeneralCommandValidation checks Abort but does not apply it. The state changes only
            // when DoAbort sends its responses.
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.Abort);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            GenerateNewRequest(requestId, "Abort");
            Task.Run(() => DoAbort(requestId));
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        public SiLAReturnValue GetErrors(int requestId, string lockId = null)
        {
            SiLAReturnValue retVal = new SiLAReturnValue(_siLADeviceClass, TimeSpan.MaxValue, string.Empty, 0);
            int? errorCode = GeneralCommandValidation(requestId, lockId, TransitionType.AnyCommand);
            if (errorCode.HasValue)
            {
                retVal.ReturnCode = errorCode.Value;
                return retVal;
            }
            GenerateNewRequest(requestId, "GetErrors");
            Task.Run(() => DoGetErrors(requestId));
            retVal.ReturnCode = SiLAReturnCodes.AsyncCmdAccepted;
            return retVal;
        }

        #endregion

        #region operation methods

        /// <summary>
        /// Stops the engine, or sleeps in simulation mode, and then clears the substates and plate
        /// counters. It then finishes the running execution request, if any, before finishing the
        /// Abort request itself.
        /// </summary>
        private async Task DoAbort(int requestId)
        {
            if (_simulationMode)
            {
                SimulateOperation();
            }
            else
            {
                if (!IsConnected)
                {
                    // With no instrument, Abort is answered with an error and nothing is cleared.
                    UpdateStateError(requestId, "Abort", "No instrument found");
                    return;
                }
                await _aiEngine.Abort();
            }
            _pauseRequestId = 0;
            _requestSubCatalog.Clear();
            _executionSessionPlateCount = 0;
            _executionSessionPlateCounter = 0;

            _stateMachine.ResetSubState();
            // Only the first execution-type entry found is finished. Its response reads, for
            // example, "ExecuteMethod() aborted" and is sent with code 3.
            SiLACommandDescription executionReq = _requestCatalog.Values.Where(v => v.CommandName == COMMANDEXECUTEMETHOD || v.CommandName == COMMANDREADPLATE || v.CommandName == COMMANDREADWELL).FirstOrDefault();
            if (executionReq != null)
                UpdateState(executionReq.RequestId, _requestCatalog.Values
                    .Where(x => x.RequestId == executionReq.RequestId)
                    .Select(x => x.CommandName).First() + "() aborted", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
            // Two OK transitions follow when an execution was running: one for the aborted
            // execution and one for Abort.
            UpdateState(requestId, "Abort(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
        }

        private void DoGetErrors(int requestId)
        {
            if (_simulationMode)
            {
                SimulateOperation();
                UpdateState(requestId, "GetErrors(): Completed", TraceEventType.Information, TransitionType.OK, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
                return;
            }
            if (!IsConnected)
            {
                UpdateStateError(requestId, "GetErrors", "No instrument found");
                return;
            }
            // Outside simulation mode, this method sends no response for the request itself.
            _aiEngine.GetErrors();
        }

        private void DoLock(int requestId, string lockId, string lockTimeout)
        {
            if (_simulationMode)
                SimulateOperation();
            else if (!IsConnected)
            {
                UpdateStateError(requestId, "Lock", "No instrument found");
                return;
            }
            // An existing lock keeps its id, and only a free device takes the new lockId. An empty
            // lockId is refused with code 11, which makes UpdateStateError move the state machine
            // to Error.
            if (!_isLocked)
            {
                if (lockId != string.Empty)
                {
                    _lockId = lockId;
                    _isLocked = true;
                }
                else
                {
                    UpdateStateError(requestId, "Lock", "The lock request not accepted because the given lockId is empty", SiLAReturnCodes.InvalidCmdParameter);
                    return;
                }
            }
            // A null, empty or "0" timeout sets no timer and leaves any earlier timer running. A
            // whole number counts seconds, so "30" gives 30000 ms. Any other text is converted by
            // Statics.TranslateSOAPDurationToTimeSpan.
            int timeOutSeconds = 0;
            if (!String.IsNullOrEmpty(lockTimeout) && lockTimeout != "0")
            {
                System.Timers.Timer lockTimer = new System.Timers.Timer();
                lockTimer.Elapsed += new ElapsedEventHandler(unlockTimer_Elapsed);
                // The timer fires only once. On expiry unlockTimer_Elapsed resets and then unlocks
                // the device.
                lockTimer.AutoReset = false;
                if (int.TryParse(lockTimeout, out timeOutSeconds))
                {
                    lockTimer.Interval = timeOutSeconds * 1000;
                }
                else
                {
                    lockTimer.Interval = Statics.TranslateSOAPDurationToTimeSpan(lockTimeout).TotalMilliseconds;
                }
                lockTimer.Enabled = true;
                // The previous timer is disposed after the new one starts, so only the newest
                // timeout remains pending.
                _lockTimer?.Dispose();
                _lockTimer = lockTimer;
            }
            string msg = string.Format("Lock(): Now locked with ID: {0}", lockId);
            // No returnXML or code is given, so the defaults RETURN_XML and AsyncCmdFinished are
            // sent.
            UpdateState(requestId, msg, TraceEventType.Information, TransitionType.Lock);
        }
        private void DoUnlock(int requestId)
        {
            if (_simulationMode)
                SimulateOperation();
            else if (!IsConnected)
            {
                UpdateStateError(requestId, "Unlock", "No instrument found");
                return;
            }
            _lockId = string.Empty;
            _isLocked = false;
            // Disposing the timer stops a pending timeout from unlocking the device later.
            _lockTimer?.Dispose();
            string msg = string.Format("UnlockDevice(): Now unlocked");
            // requestId 0 comes from the lock timeout and has no catalog entry to answer, so only
            // the state machine moves.
            if (requestId != 0)
                UpdateState(requestId, msg, TraceEventType.Information, TransitionType.Unlock, RETURN_XML, SiLAReturnCodes.AsyncCmdFinished);
            else
                _stateMachine.MoveToNextState(TransitionType.Unlock);
        }

        /// <summary>
        /// Runs on a timer thread when a lock times out. It moves the state machine to Reset and
        /// awaits DoReset with requestId 0 before unlocking, so the unlock comes after the reset
        /// work.
        /// </summary>
        protected async void unlockTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _stateMachine.MoveToNextState(TransitionType.Reset);
            await DoReset(0);
            DoUnlock(0);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns null when the command may run, or the error code to return. The checks run in
        /// order: lock id (5), request id (6), then transition (9). For example, a device locked
        /// with "A" and called with "B" returns 5 even for requestId 0. On success, every type
        /// except Pause and Abort moves the state machine at once.
        /// </summary>
        protected int? GeneralCommandValidation(int requestId, string lockId, TransitionType type)
        {
            //Is it locked and lock_ids match
            if (_isLocked && _lockId != lockId)
                return SiLAReturnCodes.LockIdError;

            //Checking wrong requestId
            if (requestId < 1 || (_requestCatalog.ContainsKey(requestId) && type != TransitionType.Reset))
                return SiLAReturnCodes.RequestIdError;
            if (!_stateMachine.IsValidTransition(type))
                return SiLAReturnCodes.CommandNotAllowed;
            switch (type)
            {
                case TransitionType.Pause:
                case TransitionType.Abort:
                    break;
                default:
                    _stateMachine.MoveToNextState(type);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Throws on a duplicate id. Callers validate first, and Reset drops a reused id before.
        /// </summary>
        protected void GenerateNewRequest(int requestId, string commandName, int queuePos = 1)
        {
            if (_requestCatalog.ContainsKey(requestId))
                throw new Exception("Request already exists with requestId = " + requestId);

            // New entries start as processing, with queue position 1 by default and no waiting
            // data. SendResponseEvent later marks them responseWaiting.
            _requestCatalog.Add(requestId, new SiLACommandDescription()
            {
                CommandName = commandName,
                CurrentState = SiLASubstate.processing,
                QueuePosition = queuePos,
                RequestId = requestId,
                DataWaiting = 0,
                StartedAt = DateTime.Now
            });
        }
        protected void SimulateOperation(int seconds = 1)
        {
            // Blocks the calling thread, which is a background task thread for the operations
            // here.
            System.Threading.Thread.Sleep(seconds * 1000);
        }
        /// <summary>
        /// Returns false when a Delay is refused and true when the substate was added. It throws on
        /// a duplicate id.
        /// </summary>
        protected bool GenerateNewSubRequest(int requestId, SubStateCommandType commandType, SiLASubstate subState, string duration = "")
        {
            if (_requestSubCatalog.ContainsKey(requestId))
                throw new Exception("Request already exists with requestId = " + requestId);
            // A Delay is refused while the substate is asynchPaused or notSpecified.
            if (commandType == SubStateCommandType.Delay && (_stateMachine.GetSubState() == SiLASubstate.asynchPaused || _stateMachine.GetSubState() == SiLASubstate.notSpecified))
                return false;
            // A Pause first removes every Delay substate, which also lowers the queue position the
            // Pause gets below.
            if (commandType == SubStateCommandType.Pause)
            {
                if (_requestSubCatalog.Where(k => k.Value.CommandName.CompareTo(SubStateCommandType.Delay.ToString()) == 0).Count() > 0)
                {
                    // ToList copies the matches, so entries can be removed while looping.
                    foreach (KeyValuePair<int, SiLACommandDescription> item in _requestSubCatalog.Where(k => k.Value.CommandName.CompareTo(SubStateCommandType.Delay.ToString()) == 0).ToList())
                    {
                        _requestSubCatalog.Remove(item.Key);
                    }
                }
            }


            SiLACommandDescription desc = new SiLACommandDescription()
            {
                CommandName = commandType.ToString(),
                CurrentState = subState,
                QueuePosition = _requestSubCatalog.Count(),
                RequestId = requestId,
                DataWaiting = 0,
                StartedAt = null
            };
            int i = 0;
            // A whole number counts seconds, so "45" sets DurationSpan to 45 s. Any other text,
            // including an empty one, is stored as Duration unchanged.
            if (!String.IsNullOrEmpty(duration) && int.TryParse(duration, out i))
            {
                desc.DurationSpan = TimeSpan.FromSeconds(i);
            }
            else
            {
                desc.Duration = duration;
            }
            _requestSubCatalog.Add(requestId, desc);
            return true;
        }

        /// <summary>
        /// Sends the final response of a request. For the "holo" receiver no call is made, and the
        /// entry is marked and removed at once.
        /// </summary>
        protected void SendResponseEvent(int requestId, string message, string duration = DEFAULT_DURATION, string returnXML = RETURN_XML, int code = SiLAReturnCodes.AsyncCmdFinished)
        {
            if (_eventReceiverURI == "holo")
            {
                _requestCatalog[requestId].CurrentState = SiLASubstate.responseWaiting;
                _requestCatalog.Remove(requestId);
                return;
            }
            try
            {
                if (_eventReceiver == null)
                {
                    BasicHttpBinding binding = new BasicHttpBinding();
                    EndpointAddress endPoint = new EndpointAddress(_eventReceiverURI);
                    ChannelFactory<IEventReceiver> channelFactory = new ChannelFactory<IEventReceiver>(binding, endPoint);
                    // The channel is built once and kept. Status and data events reuse it until a
                    // failure sets it back to null.
                    _eventReceiver = channelFactory.CreateChannel();
                }
                SiLAReturnValue sReturn = new SiLAReturnValue()
                {
                    DeviceClass = _siLADeviceClass,
                    Duration = duration,
                    Message = message,
                    ReturnCode = code,
                };
                _requestCatalog[requestId].CurrentState = SiLASubstate.responseWaiting;
                SiLAReturnValue returnValue = _eventReceiver.ResponseEvent(requestId, sReturn, returnXML);
                Console.WriteLine(String.Format("\nEventReceiver answered to ResponseEvent(requestId={0}) with: {1} (={2})", requestId, returnValue.ReturnCode, SiLAReturnCodes.CodeToString(returnValue.ReturnCode)));
                if (_requestCatalog.ContainsKey(requestId))
                {
                    // Only Success or 0 frees the entry. Any other answer, or an exception, leaves
                    // the id in the catalog, so it keeps being rejected with code 6.
                    if (returnValue.ReturnCode == SiLAReturnCodes.Success || returnValue.ReturnCode == 0)
                        _requestCatalog.Remove(requestId);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("\nException: {0}", e.Message));
                // A failed call can leave the channel faulted, so the next event builds a new one.
                _eventReceiver = null;
            }
        }

        protected void SendStatusEvent(string message, string faultCorrectionHints = "")
        {
            // Status events go out only when enabled, and never to the "holo" receiver.
            if (_eventReceiverURI == "holo")
                return;
            if (_statusEventEnabled)
            {
                try
                {
                    if (_eventReceiver == null)
                    {
                        BasicHttpBinding binding = new BasicHttpBinding();
                        EndpointAddress endPoint = new EndpointAddress(_eventReceiverURI);
                        ChannelFactory<IEventReceiver> channelFactory = new ChannelFactory<IEventReceiver>(binding, endPoint);
                        _eventReceiver = channelFactory.CreateChannel();
                    }
                    // The message uses the current state, so it shows whatever the state machine
                    // holds at the moment of sending.
                    string statusMessage = MessageGenerator.GenerateStatusEventMessage(_stateMachine.GetState(), _deviceId, message, _aiServerURI, faultCorrectionHints);
                    SiLAReturnValue retVal = new SiLAReturnValue()
                    {
                        DeviceClass = _siLADeviceClass,
                        Duration = DEFAULT_DURATION,
                        Message = message,
                        ReturnCode = SiLAReturnCodes.Success,
                    };

                    _eventReceiver.StatusEvent(_deviceId, retVal, statusMessage);
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("\nException: {0}", e.Message));
                    _eventReceiver = null;
                }
            }
        }

        protected void SendDataEvent(int requestId, string dataValue)
        {
            if (_eventReceiverURI == "holo")
                return;
            try
            {
                if (_eventReceiver == null)
                {
                    BasicHttpBinding binding = new BasicHttpBinding();
                    EndpointAddress endPoint = new EndpointAddress(_eventReceiverURI);
                    ChannelFactory<IEventReceiver> channelFactory = new ChannelFactory<IEventReceiver>(binding, endPoint);
                    _eventReceiver = channelFactory.CreateChannel();
                }
                // Data events reuse the same lazily built channel, and a failure is only written
                // to the console.
                _eventReceiver.DataEvent(requestId, dataValue);
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("\nException: {0}", e.Message));
                _eventReceiver = null;
            }
        }


        protected void UpdateState(int requestId, string message, TraceEventType eventType = TraceEventType.Information, TransitionType transitionType = TransitionType.OK, string returnXML = RETURN_XML, int code = SiLAReturnCodes.AsyncCmdFinished)
        {
            // Errors go to the log file and the trace and are sent with an empty duration. Other
            // events go only to the trace and are sent with PT0S. The transition is applied after
            // the response is sent.
            if (eventType == TraceEventType.Error)
            {
                WriteLog(message, returnXML);
                SendResponseEvent(requestId, message, string.Empty, returnXML, code);
            }
            else
            {
                _traceSource.TraceData(eventType, 0, message + ". ReturnXML: " + returnXML);
                SendResponseEvent(requestId, message, DEFAULT_DURATION, returnXML, code);
            }
            _stateMachine.MoveToNextState(transitionType);
        }

        protected void UpdateStateError(int requestId, string method, string message, int code = SiLAReturnCodes.ErrorInPreviousCmdExecution)
        {
            string msg = string.Format("{0}() completed with an error: {1}", method, message);
            // Codes 13, 7 and 11 send a full return-value XML and move the state machine to Error.
            // Any other code wraps the raw message in a String element named Error and moves it
            // with OK. For example, DoLock's empty lockId uses 11 and so ends in Error.
            if (code == SiLAReturnCodes.ErrorInPreviousCmdExecution || code == SiLAReturnCodes.DeviceIdError || code == SiLAReturnCodes.InvalidCmdParameter)
            {
                // The message tag takes XML content as it is, so the text is escaped here.
                string errMsg = MessageGenerator.GenerateXMLReturnValue(new SiLAReturnValue()
                {
                    ReturnCode = code,
                    Message = System.Security.SecurityElement.Escape(msg),
                    Duration = DEFAULT_DURATION,
                    DeviceClass = _siLADeviceClass
                }, true);
                UpdateState(requestId, msg, TraceEventType.Error, TransitionType.Error, errMsg, code);
            }
            else
            {
                string errMsg = MessageGenerator.GenerateXMLReturnValue(new List<Tuple<string, string, object>>()
                {
                    new Tuple<string, string, object>( "String","Error",message)
                }, true);
                UpdateState(requestId, msg, TraceEventType.Error, TransitionType.OK, errMsg, code);
            }
        }

        /// <summary>
        /// The counter starts at 0, so the first id handed out is 1.
        /// </summary>
        protected int GetNextRequestId()
        {
            _currentRequestId++;
            return _currentRequestId;
        }


        protected void WriteLog(string message, string returnXML = "")
        {
            string divider = "---------------";
            StringBuilder errorSB = new StringBuilder();

            errorSB.AppendLine();
            // The timestamp is UtcNow written as local time in XML date format.
            errorSB.AppendLine(XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Local));
            errorSB.AppendLine(message);
            errorSB.AppendLine(divider);
            errorSB.AppendLine(returnXML);

            // The file is appended only if its directory exists. The trace entry below is written
            // either way.
            if (Directory.Exists(Path.GetDirectoryName(_logFilePath)))
            {
                using (StreamWriter sw = new StreamWriter(_logFilePath, true))
                {
                    sw.Write(errorSB.ToString());
                }
            }
            string finalMessage = message;
            if (!string.IsNullOrEmpty(returnXML))
                finalMessage = finalMessage + ". ReturnXML: " + returnXML;
            _traceSource.TraceData(TraceEventType.Error, 0, finalMessage);
        }
        /// <summary>
        /// Clears the execution bookkeeping and tells the engine that no execution is running.
        /// </summary>
        protected void ResetVariables()
        {
            _aiEngine.IsExecuting = false;
            _executionStepCounter = 0;
            _executionCurrentIteration = -1;
            _keepCurrentState = false;
            _kineticloopStartTime = DateTime.MinValue;
            _kineticloopDurationGuid = new Guid();
            _executionSessionPlateCount = 0;
            _executionSessionPlateCounter = 0;
        }
        #endregion
    }
}
