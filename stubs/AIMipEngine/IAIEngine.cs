// Plain stand-in for the maker's engine interface and its small value types: only what the service uses.
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIEngine
{
    public interface IAIEngine
    {
        bool IsConnectionAvailable { get; }
        bool IsInstrumentConnectionOk { get; }
        bool IsExecuting { get; set; }
        bool IsInstrumentSerialNumberValid(string serialNumber);
        Task<IEnumerable<AIInstrumentInfo>> GetConnectedInstrumentsAsync(string serialNumber);
        Task ReconnectInstrument(string serialNumber, bool isSimulator);
        void DisposeEventHandlers();
        void InitializeEventHandlers();
        Task Abort();
        void GetErrors();
    }

    public class AIInstrumentInfo
    {
        public string SerialNumber { get; set; }
        public string Name { get; set; }
        public string FirmwareVersion { get; set; }
        public int InstrumentProductId { get; set; }
    }

    public class RetValBoolString
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class RetValSessionBoolString : RetValBoolString
    {
        public Session Session { get; set; }
    }
}
