// Plain stand-in for the maker's reader engine: door, incubator and gas of the simulated plate reader.
// The plate carrier takes a moment to move, as a real one does.
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Brimerel.MIP.AI.AIEngine
{
    public class AIReaderEngine : AIMipEngine
    {
        private const double MaxIncubatorTemperature = 45;
        private const int CarrierTravelMilliseconds = 300;

        public void OpenDoor(string serialNumber)
        {
            Thread.Sleep(CarrierTravelMilliseconds);
            OnNewStatusEvent("Plate carrier moved out");
        }

        public void CloseDoor(string serialNumber)
        {
            Thread.Sleep(CarrierTravelMilliseconds);
            OnNewStatusEvent("Plate carrier moved in");
        }

        /// <summary>False, and an instrument error, for a target the incubator can't hold.</summary>
        public Task<bool> SetTemperature(double temperature)
        {
            if (temperature > MaxIncubatorTemperature)
            {
                RecordError(string.Format(CultureInfo.InvariantCulture, "Incubator target {0} °C is above the maximum of {1} °C", temperature, MaxIncubatorTemperature));
                return Task.FromResult(false);
            }
            SetIncubatorTarget(temperature);
            return Task.FromResult(true);
        }

        public Task<Dictionary<string, string>> GetTemperature()
        {
            return Task.FromResult(new Dictionary<string, string>
            {
                { "IncubatorTemperature", IncubatorTemperature.ToString(CultureInfo.InvariantCulture) },
                { "IncubatorSetTemperature", (_setTemperature ?? 0).ToString(CultureInfo.InvariantCulture) },
                { "CuvetteTemperature", GetInstrumentInfo().CuvetteTemperature.ToString(CultureInfo.InvariantCulture) }
            });
        }

        public Task<bool> SetGasAtmospheres(double oxygen, double carbonDioxide)
        {
            _oxygenTarget = oxygen;
            _carbonDioxideTarget = carbonDioxide;
            return Task.FromResult(true);
        }

        public Task<bool> SetO2GasAtmosphere(double oxygen)
        {
            _oxygenTarget = oxygen;
            return Task.FromResult(true);
        }

        public Task<bool> SetCO2GasAtmosphere(double carbonDioxide)
        {
            _carbonDioxideTarget = carbonDioxide;
            return Task.FromResult(true);
        }
    }
}
