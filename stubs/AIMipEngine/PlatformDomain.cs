// Plain stand-in for the maker's platform domain types: only what the service and the stand-in engine use.
// A session file is this stand-in's own plain XML, the serialized SessionXmlData below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    [Flags]
    public enum SessionState { None = 0, Executed = 1, Exported = 2 }

    public enum ExportCommand { XLSX, PDF, XML, TXT }

    public enum SaveOptions { DoNotSaveXml, AutoRenameIfFileExists }

    public enum CommandType { Session, SessionRun }

    public enum StepType { Measurement, KineticLoop, Sequence, Parallel }

    public class Response
    {
        public CommandType CommandType { get; set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public Response Response { get; set; }
    }

    public class StepStartedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }
    }

    public class StepEndedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }
    }

    public class StepIterationChangedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }
        public bool IsKineticIterationChanged { get; set; }
        public bool IsKineticLoopTimeLimited { get; set; }
        /// <summary>0-based.</summary>
        public int Iteration { get; set; }
        public int? KineticLoopCount { get; set; }
    }

    public class ExecutionLog
    {
        public DateTime EntryTime { get; set; }
        public string Event { get; set; }
        public string Info { get; set; }
    }

    public class PreExecutionInformation
    {
        /// <summary>0 is None; any other value stops the run.</summary>
        public int Type { get; set; }
        public string Message { get; set; }
    }

    public class ApplicationSettings
    {
        public string EmailAddress { get; set; }
        public string EmailServer { get; set; }
    }

    public interface IKineticLoopStep
    {
        Guid Id { get; }
        int LoopCount { get; }
        TimeSpan? IterationInterval { get; }
        TimeSpan? TotalDuration { get; }
    }

    public class ProtocolStep
    {
        [XmlAttribute] public Guid Id { get; set; } = Guid.NewGuid();
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public StepType Type { get; set; }

        [XmlElement("Measurement", typeof(MeasurementStep))]
        [XmlElement("KineticLoop", typeof(KineticLoopStep))]
        [XmlElement("Step", typeof(ProtocolStep))]
        public List<ProtocolStep> Steps { get; set; } = new List<ProtocolStep>();

        [XmlIgnore] public ProtocolStep Parent { get; set; }

        /// <summary>The nearest step of that type, this one included; null when there is none.</summary>
        public ProtocolStep GetAncestor(StepType type)
        {
            for (ProtocolStep step = this; step != null; step = step.Parent)
                if (step.Type == type)
                    return step;
            return null;
        }

        public IEnumerable<ProtocolStep> SelfAndDescendants()
        {
            return new[] { this }.Concat(Steps.SelectMany(s => s.SelfAndDescendants()));
        }
    }

    /// <summary>Kind is the MeasurementStep parameter: 1 absorbance, 2 fluorescence, 3 luminescence, 4 AlphaScreen.
    /// Wells lists well names (A1, B1 …); empty means the whole plate.</summary>
    public class MeasurementStep : ProtocolStep
    {
        public MeasurementStep() { Type = StepType.Measurement; }
        [XmlAttribute] public int Kind { get; set; } = 1;
        [XmlAttribute] public int Wavelength1 { get; set; }
        [XmlAttribute] public int Wavelength2 { get; set; }
        [XmlAttribute] public int FilterPosition { get; set; } = 1;
        [XmlAttribute] public string Wells { get; set; } = string.Empty;
    }

    /// <summary>Runs its steps LoopCount times, or, with a TotalDuration, until that time is spent.
    /// Durations are xsd:duration text, e.g. PT2S.</summary>
    public class KineticLoopStep : ProtocolStep, IKineticLoopStep
    {
        public KineticLoopStep() { Type = StepType.KineticLoop; }
        [XmlAttribute] public int LoopCount { get; set; } = 1;
        [XmlAttribute("IterationInterval")] public string IterationIntervalText { get; set; }
        [XmlAttribute("TotalDuration")] public string TotalDurationText { get; set; }
        [XmlIgnore] public TimeSpan? IterationInterval { get { return ToTimeSpan(IterationIntervalText); } }
        [XmlIgnore] public TimeSpan? TotalDuration { get { return ToTimeSpan(TotalDurationText); } }

        private static TimeSpan? ToTimeSpan(string text)
        {
            return string.IsNullOrEmpty(text) ? (TimeSpan?)null : XmlConvert.ToTimeSpan(text);
        }
    }

    public class Plate
    {
        [XmlAttribute] public string Name { get; set; }
    }

    public class PlateLayout
    {
        [XmlElement("Plate")] public List<Plate> Plates { get; set; } = new List<Plate>();
    }

    public class AutoExportSettings
    {
        [XmlAttribute] public bool IsSaveFileChecked { get; set; }
        /// <summary>May hold the placeholders {SessionName}, {Date} and {Time}.</summary>
        [XmlAttribute] public string ExportFile { get; set; }
        [XmlAttribute] public SaveOptions FileWriteOption { get; set; }
        [XmlAttribute] public bool IsPrintChecked { get; set; }
        [XmlAttribute] public bool IsSendEmailChecked { get; set; }
        [XmlAttribute] public string SendToEmailAddress { get; set; }
    }

    public class Reading
    {
        [XmlAttribute] public string Plate { get; set; }
        [XmlAttribute] public string Step { get; set; }
        [XmlAttribute] public int Iteration { get; set; }
        [XmlAttribute] public string Well { get; set; }
        [XmlAttribute] public int Wavelength { get; set; }
        [XmlAttribute] public double Value { get; set; }
    }

    /// <summary>What a session file holds.</summary>
    [XmlRoot("Session")]
    public class SessionXmlData
    {
        [XmlAttribute] public string Name { get; set; }
        public PlateLayout PlateLayout { get; set; } = new PlateLayout();
        [XmlArrayItem("Measurement", typeof(MeasurementStep))]
        [XmlArrayItem("KineticLoop", typeof(KineticLoopStep))]
        [XmlArrayItem("Step", typeof(ProtocolStep))]
        public List<ProtocolStep> Protocol { get; set; } = new List<ProtocolStep>();
        public AutoExportSettings AutoExportSettings { get; set; } = new AutoExportSettings();
        [XmlArrayItem("Reading")] public List<Reading> Results { get; set; } = new List<Reading>();
    }

    public class Session
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SessionXmlData));

        public Session(SessionXmlData data, string path)
        {
            Data = data;
            Path = path;
            foreach (ProtocolStep step in data.Protocol)
                SetParents(step, null);
        }

        public SessionXmlData Data { get; }
        public string Path { get; set; }
        public SessionState State { get; set; }
        public string Name { get { return Data.Name; } }
        public PlateLayout PlateLayout { get { return Data.PlateLayout; } }

        public SessionXmlData GetXmlData()
        {
            return Data;
        }

        public IEnumerable<ProtocolStep> AllSteps()
        {
            return Data.Protocol.SelectMany(s => s.SelfAndDescendants());
        }

        public ProtocolStep GetProtocolStep(Guid id)
        {
            return AllSteps().FirstOrDefault(s => s.Id == id);
        }

        public static Session Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return new Session((SessionXmlData)Serializer.Deserialize(stream), path);
        }

        public void Save()
        {
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
            Directory.CreateDirectory(folder);
            using (FileStream stream = File.Create(Path))
                Serializer.Serialize(stream, Data);
        }

        private static void SetParents(ProtocolStep step, ProtocolStep parent)
        {
            step.Parent = parent;
            foreach (ProtocolStep child in step.Steps)
                SetParents(child, step);
        }
    }
}
