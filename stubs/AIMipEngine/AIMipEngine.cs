// Plain stand-in for the maker's engine and its instrument, not the real engine: a simulated plate
// reader that the service drives. Only the members that the service calls, by name or by reflection.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.AI.AIEngine
{
    public class AIMipEngine : IAIEngine
    {
        private const int PlateRows = 8;
        private const int PlateColumns = 12;
        private const int MinWavelength = 200;
        private const int MaxWavelength = 1000;
        private const int WellReadMilliseconds = 5;
        private const double AmbientTemperature = 22;
        private const double TemperatureRatePerSecond = 1;
        private static readonly string[] KindNames = { "Measurement", "Absorbance", "Fluorescence", "Luminescence", "AlphaScreen" };
        private static readonly XNamespace AnimlNamespace = "urn:org:astm:animl:schema:core:draft:0.90";

        private readonly List<AIInstrumentInfo> _connected = new List<AIInstrumentInfo>();
        private readonly List<ErrorLogData> _errors = new List<ErrorLogData>();
        private readonly object _runStart = new object();
        private System.Timers.Timer _statusTimer;
        private CancellationTokenSource _run = new CancellationTokenSource();
        private Task _runTask = Task.CompletedTask;
        private Session _lastRun;
        private double _startTemperature = AmbientTemperature;
        private DateTime _temperatureSetAt;
        protected double? _setTemperature;
        protected double? _oxygenTarget;
        protected double? _carbonDioxideTarget;

        public event EventHandler<string> InstrumentChanged;
        public event EventHandler<Tuple<string, ResponseEventArgs>> NewResponse;
        public event EventHandler<Tuple<IList<ExecutionLog>, Session>> AllDataSaved;
        public event EventHandler<StepStartedEventArgs> StepStarted;
        public event EventHandler<StepEndedEventArgs> StepEnded;
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;
        public event EventHandler LoginReady;
        public event EventHandler<string> ExecutionError;
        public event EventHandler<Tuple<InstrumentInfo, Instrument>> InstrumentInfoUpdate;
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedureUpdated;
        public event EventHandler<string> NewStatusEvent;
        public event EventHandler<string> LogEntry;

        public bool IsDde { get; set; }
        public bool IsNoAuthorization { get; set; } = true;
        public bool IsConnectionAvailable { get; private set; }
        public bool IsInstrumentConnectionOk { get { return _connected.Count > 0; } }
        public bool IsExecuting { get; set; }

        // Run parameters, as SetParameters gives them; ReadPlate and ReadWell build their session from them.
        public int UserActionDelay { get; set; }
        public int StepTypeId { get; set; } = 1;
        public int Wavelength1 { get; set; } = 260;
        public int Wavelength2 { get; set; }
        public int FilterPosition { get; set; } = 1;
        public string OutputSessionPath { get; set; }
        public string ExportFormat { get; set; }

        #region connection
        public void DoLogin()
        {
            IsConnectionAvailable = true;
            LoginReady?.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> ConnectToSimulator(string serialNumber)
        {
            if (!IsInstrumentSerialNumberValid(serialNumber))
                _connected.Add(new AIInstrumentInfo { SerialNumber = serialNumber, Name = "Simulated plate reader", FirmwareVersion = "1.0.0", InstrumentProductId = 1 });
            InstrumentChanged?.Invoke(this, "Simulated plate reader");
            return Task.FromResult(true);
        }

        public Task<IList<AIInstrumentInfo>> GetKnownInstruments()
        {
            return Task.FromResult<IList<AIInstrumentInfo>>(_connected.ToList());
        }

        public Task<IEnumerable<AIInstrumentInfo>> GetConnectedInstrumentsAsync(string serialNumber)
        {
            return Task.FromResult<IEnumerable<AIInstrumentInfo>>(_connected.ToList());
        }

        public bool IsInstrumentSerialNumberValid(string serialNumber)
        {
            return _connected.Any(i => i.SerialNumber == serialNumber);
        }

        /// <summary>The simulated instrument stays connected, so there is nothing to reconnect.</summary>
        public Task ReconnectInstrument(string serialNumber, bool isSimulator)
        {
            return Task.CompletedTask;
        }

        public void InstrumentConnectionReady()
        {
        }

        public void DisposeEventHandlers()
        {
        }

        public void InitializeEventHandlers()
        {
        }
        #endregion

        #region instrument state
        /// <summary>Raises InstrumentInfoUpdate every given number of seconds while an instrument is connected.</summary>
        public void InitializeStatusEventTimer(int seconds)
        {
            _statusTimer?.Dispose();
            if (seconds <= 0)
                return;
            _statusTimer = new System.Timers.Timer(seconds * 1000);
            _statusTimer.Elapsed += (sender, e) =>
            {
                if (IsInstrumentConnectionOk)
                    InstrumentInfoUpdate?.Invoke(this, Tuple.Create(GetInstrumentInfo(), GetInstrument()));
            };
            _statusTimer.Start();
        }

        /// <summary>The incubator moves from where it was towards the target at a fixed rate.</summary>
        protected double IncubatorTemperature
        {
            get
            {
                if (_setTemperature == null)
                    return _startTemperature;
                double change = (DateTime.Now - _temperatureSetAt).TotalSeconds * TemperatureRatePerSecond;
                double difference = _setTemperature.Value - _startTemperature;
                return Math.Round(Math.Abs(difference) <= change ? _setTemperature.Value : _startTemperature + Math.Sign(difference) * change, 1);
            }
        }

        protected void SetIncubatorTarget(double temperature)
        {
            _startTemperature = IncubatorTemperature;
            _temperatureSetAt = DateTime.Now;
            _setTemperature = temperature;
        }

        protected InstrumentInfo GetInstrumentInfo()
        {
            return new InstrumentInfo
            {
                IncubatorTemperature = IncubatorTemperature,
                CuvetteTemperature = IncubatorTemperature,
                OxygenLevel = _oxygenTarget ?? 21,
                CarbonDioxideLevel = _carbonDioxideTarget ?? 0
            };
        }

        protected Instrument GetInstrument()
        {
            return new Instrument
            {
                IncubatorSetTemperature = (int)Math.Round((_setTemperature ?? 0) * 10),
                ExtraSettings = new ExtraInstrumentSettings
                {
                    GasControlOxygenLevel = (int)Math.Round((_oxygenTarget ?? 0) * 10),
                    GasControlCarbonDioxideLevel = (int)Math.Round((_carbonDioxideTarget ?? 0) * 10)
                }
            };
        }

        protected void OnNewStatusEvent(string message)
        {
            NewStatusEvent?.Invoke(this, message);
        }

        /// <summary>Adds the error to the instrument's error log and raises it as a log entry.</summary>
        protected void RecordError(string description)
        {
            ErrorLogData error;
            lock (_errors)
            {
                error = new ErrorLogData { Id = (uint)_errors.Count + 1, ErrorDate = DateTime.Now, Description = description };
                _errors.Add(error);
            }
            LogEntry?.Invoke(this, string.Format("Instrument error {0}: {1}", error.Id, description));
        }

        public void GetErrors()
        {
            ReportSection section = new ReportSection();
            lock (_errors)
            {
                foreach (ErrorLogData error in _errors)
                    section.ErrorLogDatas.Add(error.Id, error);
            }
            ReportData report = new ReportData { ReportType = ReportType.Error, Sections = { section } };
            InstrumentProcedureUpdated?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = InstrumentAsyncProcedures.GetErrors, ReportDatas = { report } });
        }
        #endregion

        #region sessions and runs
        public Task<RetValBoolString> CreateSession(bool wholePlate, int wellIndex)
        {
            if (string.IsNullOrEmpty(OutputSessionPath))
                return Task.FromResult(new RetValBoolString { Message = "OutputSessionPath has to be set with SetParameters before the plate is read" });
            if (!wholePlate && (wellIndex < 1 || wellIndex > PlateRows * PlateColumns))
                return Task.FromResult(new RetValBoolString { Message = string.Format("Well index {0} is not on a 96-well plate", wellIndex) });
            SessionXmlData data = new SessionXmlData { Name = Path.GetFileNameWithoutExtension(OutputSessionPath) };
            data.PlateLayout.Plates.Add(new Plate { Name = "Plate 1" });
            data.Protocol.Add(new MeasurementStep
            {
                Name = KindNames[StepTypeId],
                Kind = StepTypeId,
                Wavelength1 = Wavelength1,
                Wavelength2 = Wavelength2,
                FilterPosition = FilterPosition,
                Wells = wholePlate ? string.Empty : WellName(wellIndex - 1)
            });
            Session session = new Session(data, OutputSessionPath);
            try
            {
                session.Save();
            }
            catch (Exception e)
            {
                return Task.FromResult(new RetValBoolString { Message = e.Message });
            }
            return Task.FromResult(new RetValBoolString { Success = true, Message = session.Path });
        }

        /// <summary>Loads a session file. With saveNewSession the result session is saved at
        /// OutputSessionPath, else beside the source with (1), (2)… appended.</summary>
        public Task<RetValSessionBoolString> ExecuteSessionPrepare(string path, string serialNumber, int instrumentProductId, bool saveNewSession)
        {
            try
            {
                Session session = Session.Load(path);
                if (saveNewSession)
                {
                    if (!string.IsNullOrEmpty(OutputSessionPath))
                    {
                        session.Path = OutputSessionPath;
                    }
                    else
                    {
                        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                        string extension = Path.GetExtension(path);
                        List<string> names = Directory.GetFiles(folder, "*" + extension).Select(Path.GetFileNameWithoutExtension).ToList();
                        session.Path = Path.Combine(folder, Helpers.GetName(Path.GetFileNameWithoutExtension(path), names) + extension);
                    }
                    session.Save();
                }
                return Task.FromResult(new RetValSessionBoolString { Success = true, Message = session.Path, Session = session });
            }
            catch (Exception e)
            {
                return Task.FromResult(new RetValSessionBoolString { Message = string.Format("Session {0} cannot be opened: {1}", path, e.Message) });
            }
        }

        public Task<IList<PreExecutionInformation>> ExecuteRunPreExecutionCheck(Session session)
        {
            IList<PreExecutionInformation> information = new List<PreExecutionInformation>();
            if (session.PlateLayout.Plates.Count == 0)
                information.Add(new PreExecutionInformation { Type = 1, Message = "The session has no plate" });
            if (!session.AllSteps().OfType<MeasurementStep>().Any())
                information.Add(new PreExecutionInformation { Type = 1, Message = "The session has no measurement step" });
            return Task.FromResult(information);
        }

        /// <summary>Starts the run in the background; false while another run goes on.</summary>
        public Task<bool> ExecuteSession(Session session)
        {
            lock (_runStart)
            {
                if (IsExecuting)
                    return Task.FromResult(false);
                IsExecuting = true;
            }
            _run = new CancellationTokenSource();
            CancellationToken token = _run.Token;
            _runTask = Task.Run(() => RunAsync(session, token));
            return Task.FromResult(true);
        }

        public void ReleaseEngine()
        {
            IsExecuting = false;
        }

        /// <summary>Stops a run and waits until it has stopped.</summary>
        public async Task Abort()
        {
            _run.Cancel();
            await _runTask;
        }

        private async Task RunAsync(Session session, CancellationToken token)
        {
            List<ExecutionLog> log = new List<ExecutionLog>();
            try
            {
                AddLog(log, "Run started", session.Name);
                session.Data.Results.Clear();
                NewResponse?.Invoke(this, Tuple.Create(session.Name, new ResponseEventArgs { Response = new Response { CommandType = CommandType.Session } }));
                List<Plate> plates = session.PlateLayout.Plates;
                for (int plate = 0; plate < plates.Count; plate++)
                {
                    if (plate > 0 && UserActionDelay > 0)
                    {
                        AddLog(log, "Waiting for user action", string.Format("{0} seconds before {1}", UserActionDelay, plates[plate].Name));
                        await Task.Delay(UserActionDelay * 1000, token);
                    }
                    AddLog(log, "Plate started", plates[plate].Name);
                    foreach (ProtocolStep step in session.Data.Protocol)
                        await RunStepAsync(session, plates[plate].Name, step, 0, token);
                    NewResponse?.Invoke(this, Tuple.Create(session.Name, new ResponseEventArgs { Response = new Response { CommandType = CommandType.SessionRun } }));
                }
                session.State |= SessionState.Executed;
                session.Save();
                OutputSessionPath = null;
                _lastRun = session;
                AddLog(log, "Run finished", session.Path);
                AllDataSaved?.Invoke(this, Tuple.Create<IList<ExecutionLog>, Session>(log, session));
            }
            catch (OperationCanceledException)
            {
                LogEntry?.Invoke(this, "Run aborted: " + session.Name);
            }
            catch (Exception e)
            {
                ExecutionError?.Invoke(this, e.Message);
            }
            finally
            {
                IsExecuting = false;
            }
        }

        private async Task RunStepAsync(Session session, string plate, ProtocolStep step, int iteration, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            StepStarted?.Invoke(this, new StepStartedEventArgs { DomainStepId = step.Id });
            KineticLoopStep loop = step as KineticLoopStep;
            if (loop != null)
            {
                bool timeLimited = loop.TotalDuration > TimeSpan.Zero;
                DateTime loopStart = DateTime.Now;
                for (int i = 0; timeLimited ? DateTime.Now - loopStart < loop.TotalDuration : i < loop.LoopCount; i++)
                {
                    DateTime iterationStart = DateTime.Now;
                    CurrentLoopIteration?.Invoke(this, new StepIterationChangedEventArgs { DomainStepId = loop.Id, IsKineticIterationChanged = true, IsKineticLoopTimeLimited = timeLimited, Iteration = i, KineticLoopCount = loop.LoopCount });
                    foreach (ProtocolStep child in loop.Steps)
                        await RunStepAsync(session, plate, child, i, token);
                    TimeSpan rest = (loop.IterationInterval ?? TimeSpan.Zero) - (DateTime.Now - iterationStart);
                    if (rest > TimeSpan.Zero && (timeLimited || i < loop.LoopCount - 1))
                        await Task.Delay(rest, token);
                }
            }
            else if (step is MeasurementStep)
            {
                await MeasureAsync(session, plate, (MeasurementStep)step, iteration, token);
            }
            else
            {
                foreach (ProtocolStep child in step.Steps)
                    await RunStepAsync(session, plate, child, iteration, token);
            }
            StepEnded?.Invoke(this, new StepEndedEventArgs { DomainStepId = step.Id });
        }

        private async Task MeasureAsync(Session session, string plate, MeasurementStep step, int iteration, CancellationToken token)
        {
            // Absorbance reads at Wavelength1; fluorescence excites at Wavelength1 and reads at Wavelength2.
            List<int> wavelengths = step.Kind == 1 ? new List<int> { step.Wavelength1 } : step.Kind == 2 ? new List<int> { step.Wavelength1, step.Wavelength2 } : new List<int>();
            foreach (int wavelength in wavelengths)
            {
                if (wavelength < MinWavelength || wavelength > MaxWavelength)
                    throw new InvalidOperationException(string.Format("Step {0}: wavelength {1} nm is outside the instrument's range {2}-{3} nm", step.Name, wavelength, MinWavelength, MaxWavelength));
            }
            List<int> wells = string.IsNullOrEmpty(step.Wells)
                ? Enumerable.Range(0, PlateRows * PlateColumns).ToList()
                : step.Wells.Split(',').Select(w => w.Trim()).Select(w => (w[0] - 'A') * PlateColumns + int.Parse(w.Substring(1)) - 1).ToList();
            await Task.Delay(wells.Count * WellReadMilliseconds, token);
            foreach (int well in wells)
            {
                session.Data.Results.Add(new Reading { Plate = plate, Step = step.Name, Iteration = iteration, Well = WellName(well), Wavelength = wavelengths.LastOrDefault(), Value = SimulatedValue(step, well) });
            }
        }

        /// <summary>A gradient over the plate, scaled by the kind of measurement and its wavelengths.</summary>
        private static double SimulatedValue(MeasurementStep step, int well)
        {
            double signal = 0.1 + 0.01 * (well % PlateColumns) + 0.05 * (well / PlateColumns);
            switch (step.Kind)
            {
                case 1:
                    return Math.Round(signal * 260.0 / step.Wavelength1, 4);
                case 2:
                    return Math.Round(signal * 1000.0 * step.Wavelength1 / step.Wavelength2, 2);
                case 3:
                    return Math.Round(signal * 10000.0, 1);
                default:
                    return Math.Round(signal * 50000.0 / Math.Max(1, step.FilterPosition));
            }
        }

        private static string WellName(int well)
        {
            return string.Format("{0}{1}", (char)('A' + well / PlateColumns), well % PlateColumns + 1);
        }

        private static void AddLog(List<ExecutionLog> log, string name, string information)
        {
            log.Add(new ExecutionLog { EntryTime = DateTime.Now, Event = name, Info = information });
        }
        #endregion

        #region reports
        /// <summary>The last run's readings as an AnIML document, without an XML declaration.</summary>
        public Task<string> GetReportAniML()
        {
            XNamespace ns = AnimlNamespace;
            Session run = _lastRun;
            IEnumerable<Reading> readings = run == null ? Enumerable.Empty<Reading>() : run.Data.Results;
            XElement animl = new XElement(ns + "AnIML", new XAttribute("version", "0.90"),
                new XElement(ns + "SampleSet", new XElement(ns + "Sample", new XAttribute("name", run == null ? string.Empty : run.Name), new XAttribute("sampleID", "S1"))),
                new XElement(ns + "ExperimentStepSet", readings.GroupBy(r => new { r.Plate, r.Step, r.Iteration }).Select((g, i) =>
                    new XElement(ns + "ExperimentStep", new XAttribute("name", g.Key.Step), new XAttribute("experimentStepID", "E" + (i + 1)),
                        new XElement(ns + "Result", new XAttribute("name", string.Format("{0}, iteration {1}", g.Key.Plate, g.Key.Iteration + 1)),
                            new XElement(ns + "SeriesSet", new XAttribute("name", "Wells"), new XAttribute("length", g.Count()),
                                new XElement(ns + "Series", new XAttribute("name", "Well"), new XAttribute("seriesID", "Well"), new XAttribute("dependency", "independent"), new XAttribute("seriesType", "String"),
                                    new XElement(ns + "IndividualValueSet", g.Select(r => new XElement(ns + "S", r.Well)))),
                                new XElement(ns + "Series", new XAttribute("name", "Value"), new XAttribute("seriesID", "Value"), new XAttribute("dependency", "dependent"), new XAttribute("seriesType", "Float64"),
                                    new XElement(ns + "IndividualValueSet", g.Select(r => new XElement(ns + "F", r.Value.ToString(CultureInfo.InvariantCulture)))))))))));
            return Task.FromResult(animl.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }

        /// <summary>The session's readings: XML for XML, else a tab-separated text table (PDF and XLSX
        /// renderers are not rebuilt here; they get the text table too).</summary>
        public Task<byte[]> GetReport(Session session, bool includeHeader, ExportCommand format)
        {
            if (format == ExportCommand.XML)
            {
                XElement report = new XElement("Report", new XAttribute("session", session.Name), session.Data.Results.Select(r =>
                    new XElement("Reading", new XAttribute("plate", r.Plate), new XAttribute("step", r.Step), new XAttribute("iteration", r.Iteration + 1),
                        new XAttribute("well", r.Well), new XAttribute("wavelength", r.Wavelength), new XAttribute("value", r.Value))));
                return Task.FromResult(Encoding.UTF8.GetBytes(report.ToString()));
            }
            StringBuilder text = new StringBuilder();
            if (includeHeader)
                text.AppendLine("Session: " + session.Name).AppendLine("Plate\tStep\tIteration\tWell\tWavelength\tValue");
            foreach (Reading r in session.Data.Results)
                text.AppendLine(string.Join("\t", r.Plate, r.Step, r.Iteration + 1, r.Well, r.Wavelength, r.Value.ToString(CultureInfo.InvariantCulture)));
            return Task.FromResult(Encoding.UTF8.GetBytes(text.ToString()));
        }

        /// <summary>The e-mail sender and server, from emailAddress and emailServer (host or host:port) in the exe's settings.</summary>
        public Task<ApplicationSettings> GetApplicationSettings()
        {
            NameValueCollection settings = ConfigurationManager.GetSection("applicationSettings") as NameValueCollection;
            return Task.FromResult(new ApplicationSettings { EmailAddress = settings?["emailAddress"], EmailServer = settings?["emailServer"] });
        }
        #endregion
    }
}
