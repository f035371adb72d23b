// Plain stand-in for the maker's reader domain types: only what the service and the stand-in engine use.
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Domain
{
    public enum InstrumentAsyncProcedures { GetErrors }

    public enum ReportType { Error }

    /// <summary>Current readings of the instrument.</summary>
    public class InstrumentInfo
    {
        public double? IncubatorTemperature { get; set; }
        public double CuvetteTemperature { get; set; }
        public double? OxygenLevel { get; set; }
        public double? CarbonDioxideLevel { get; set; }
    }

    /// <summary>Targets of the instrument, in tenths (370 is 37 °C, 50 is 5 %); 0 is no target.</summary>
    public class Instrument
    {
        public int IncubatorSetTemperature { get; set; }
        public ExtraInstrumentSettings ExtraSettings { get; set; }

        public ExtraInstrumentSettings GetExtraSettings()
        {
            return ExtraSettings;
        }
    }

    public class ExtraInstrumentSettings
    {
        public int GasControlOxygenLevel { get; set; }
        public int GasControlCarbonDioxideLevel { get; set; }
    }

    public class ErrorLogData
    {
        public uint Id { get; set; }
        public DateTime ErrorDate { get; set; }
        public string Description { get; set; }
    }

    public class ReportSection
    {
        public Dictionary<uint, ErrorLogData> ErrorLogDatas { get; set; } = new Dictionary<uint, ErrorLogData>();
    }

    public class ReportData
    {
        public ReportType ReportType { get; set; }
        public List<ReportSection> Sections { get; set; } = new List<ReportSection>();
    }

    public class InstrumentProcedureEventArgs : EventArgs
    {
        public InstrumentAsyncProcedures Procedure { get; set; }
        public List<ReportData> ReportDatas { get; set; } = new List<ReportData>();
    }
}
