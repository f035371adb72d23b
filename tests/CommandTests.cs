/*
 * Tests that drive the reader AI service over its web service contract through the Device harness,
 * which runs the service and a printing event receiver as separate processes. Most tests bring the
 * device to Idle with Ready, which uses request ids 1 and 2, and then issue commands numbered from
 * 3. The synchronous return code of each call is checked first. Finish then reads the outcome from
 * that request's ResponseEvent: its code, its message and the XML after it. Side results are
 * checked as well: the lock flag from GetStatus, StatusEvent messages, the session file the engine
 * writes and the service log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Brimerel.MIP.AI.AIServices.Tests
{
    public class CommandTests
    {
        /// <summary>A ParameterSet in the form GetParameters answers with.</summary>
        public static string Parameters(params string[] typeNameValue)
        {
            XElement set = new XElement("ParameterSet");
            // The arguments are read in triples of type, name and value, so Parameters("Float64",
            // "GasAtmosphereO2", "5") gives one Parameter with parameterType="Float64" and
            // name="GasAtmosphereO2", holding <Float64>5</Float64>. A count that is not a multiple
            // of three throws IndexOutOfRangeException on the last, partial triple.
            for (int i = 0; i < typeNameValue.Length; i += 3)
                set.Add(new XElement("Parameter", new XAttribute("parameterType", typeNameValue[i]), new XAttribute("name", typeNameValue[i + 1]), new XElement(typeNameValue[i], typeNameValue[i + 2])));
            return set.ToString();
        }

        private static string Value(Event response, string name)
        {
            // Single throws when the response has no Parameter of that name, or more than one, so
            // the test fails here rather than comparing against a wrong value.
            return XDocument.Parse(response.Xml).Descendants("Parameter").Single(p => (string)p.Attribute("name") == name).Value;
        }

        private static string Locked(Device device)
        {
            string rest = null;
            // Status hands the callback "deviceId|pmsId|locked". Request id 90 is used only for
            // this query.
            device.Status(90, (state, r) => rest = r);
            // Field 2 is the lock flag as bool.ToString, so "True" or "False".
            return rest.Split('|')[2];
        }

        [Fact]
        public void CommandsInARow_AreEachAccepted()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // The call returns 2 and the ResponseEvent later ends with 3. The State check
                // between the two commands shows the device back at Idle before the second one,
                // which is then taken the same way.
                Assert.Equal(2, device.Service.GetTemperature(3, string.Empty).ReturnCode);
                Assert.Equal(3, device.Finish(3).Code);
                Assert.Equal(State.Idle, device.State());
                Assert.Equal(2, device.Service.GetTemperature(4, string.Empty).ReturnCode);
                Assert.Equal(3, device.Finish(4).Code);
            }
        }

        [Fact]
        public void LockDevice_KeepsOtherLockIdsOut()
        {
            using (Device device = new Device())
            {
                // Only Reset is finished, not Initialize, so locking is shown to work before the
                // device is initialized.
                device.Reset(1);
                device.Finish(1);
                Assert.Equal(2, device.Service.LockDevice(2, "pms-lock", string.Empty, device.ReceiverUri, "pms1").ReturnCode);
                Assert.Equal("Lock(): Now locked with ID: pms-lock", device.Finish(2).Message);
                Assert.Equal("True", Locked(device));
                // A command under a different lock id is refused at once with 5, so no
                // ResponseEvent is awaited for request 3.
                Assert.Equal(5, device.Service.Initialize(3, "another").ReturnCode);
                Assert.Equal(2, device.Service.UnlockDevice(4, "pms-lock").ReturnCode);
                device.Finish(4);
                Assert.Equal("False", Locked(device));
            }
        }

        [Fact]
        public void LockDevice_EmptyLockId_FinishesWith11()
        {
            using (Device device = new Device())
            {
                device.Reset(1);
                device.Finish(1);
                // The synchronous return code is not asserted here. The refusal arrives as
                // ResponseEvent code 11, and the lock stays off.
                device.Service.LockDevice(2, string.Empty, string.Empty, device.ReceiverUri, "pms1");
                Event response = device.Finish(2);
                Assert.Equal(11, response.Code);
                Assert.Contains("The lock request not accepted because the given lockId is empty", response.Message);
                Assert.Equal("False", Locked(device));
            }
        }

        [Fact]
        public void UnlockDevice_StopsTheLockTimeout()
        {
            using (Device device = new Device())
            {
                device.Reset(1);
                device.Finish(1);
                // The first lock times out after 4 seconds. It is unlocked and then locked again
                // with no timeout.
                device.Service.LockDevice(2, "pms-lock", "4", device.ReceiverUri, "pms1");
                device.Finish(2);
                device.Service.UnlockDevice(3, "pms-lock");
                device.Finish(3);
                device.Service.LockDevice(4, "pms-lock", string.Empty, device.ReceiverUri, "pms1");
                device.Finish(4);
                // The sleep runs past the first lock's 4 seconds, so the lock still holding shows
                // that its timer did not act on the second lock.
                Thread.Sleep(5000);
                Assert.Equal("True", Locked(device));
            }
        }

        [Theory]
        [InlineData("2")]
        [InlineData("PT2S")]
        public void LockDevice_Timeout_ResetsAndUnlocks(string timeout)
        {
            using (Device device = new Device())
            {
                device.Reset(1);
                device.Finish(1);
                device.Service.LockDevice(2, "pms-lock", timeout, device.ReceiverUri, "pms1");
                device.Finish(2);
                Assert.Equal("True", Locked(device));
                Assert.True(Device.WaitFor(() => Locked(device) == "False", 10));
                // Expiry releases the lock and also resets the device, which leaves it in Standby
                // rather than Idle.
                Assert.Equal(State.Standby, device.State());
            }
        }

        [Fact]
        public void Doors_FinishAndMoveTheCarrier()
        {
            using (Device device = new Device())
            {
                device.Ready();
                Assert.Equal(2, device.Service.OpenDoor(3, string.Empty).ReturnCode);
                Assert.Equal("OpenDoor()", device.Finish(3).Message);
                // InRange from 0 up to the index of the ResponseEvent header shows two things: the
                // carrier status event arrived, and it arrived before the response to OpenDoor.
                Assert.InRange(device.Received.IndexOf("message=Plate carrier moved out"), 0, device.Received.IndexOf("ResponseEvent requestId=3 "));
                Assert.Equal(2, device.Service.PrepareForOutput(4, string.Empty, 1).ReturnCode);
                Assert.Equal("PrepareForOutput()", device.Finish(4).Message);
                // For PrepareForOutput, only a second carrier-out message is required, not its
                // order against the response, so this waits instead of comparing indexes.
                Assert.True(Device.WaitFor(() => device.StatusMessages().Count(m => m == "Plate carrier moved out") == 2));
                Assert.Equal(2, device.Service.CloseDoor(5, string.Empty).ReturnCode);
                Assert.Equal("CloseDoor()", device.Finish(5).Message);
                // The same ordering check as for OpenDoor, for the carrier moving back in before
                // CloseDoor's response.
                Assert.InRange(device.Received.IndexOf("message=Plate carrier moved in"), 0, device.Received.IndexOf("ResponseEvent requestId=5 "));
                Assert.Equal(2, device.Service.PrepareForInput(6, string.Empty, 1).ReturnCode);
                Event response = device.Finish(6);
                Assert.Equal("PrepareForInput()", response.Message);
                Assert.Equal(3, response.Code);
                Assert.True(Device.WaitFor(() => device.StatusMessages().Count(m => m == "Plate carrier moved in") == 2));
            }
        }

        [Fact]
        public void SetTemperature_ThenGetTemperature_CarriesTheTarget()
        {
            using (Device device = new Device())
            {
                device.Ready();
                Assert.Equal(2, device.Service.SetTemperature(3, string.Empty, 37).ReturnCode);
                // 37 is accepted. The same command with 60 is refused in
                // GetErrors_ListsTheRefusedSetTemperature.
                Assert.Equal("SetTemperature(): Completed", device.Finish(3).Message);
                device.Service.GetTemperature(4, string.Empty);
                Event response = device.Finish(4);
                Assert.Equal("37", Value(response, "IncubatorSetTemperature"));
                // The reading is parsed with the invariant culture, because the XML uses a dot. It
                // must lie between the 22 reported at start and the 37 target.
                Assert.InRange(double.Parse(Value(response, "IncubatorTemperature"), System.Globalization.CultureInfo.InvariantCulture), 22, 37);
            }
        }

        [Fact]
        public void GetErrors_ListsTheRefusedSetTemperature()
        {
            using (Device device = new Device())
            {
                device.Ready();
                device.Service.SetTemperature(3, string.Empty, 60);
                Event refused = device.Finish(3);
                // The refused target still gives a ResponseEvent, with code 9 instead of 3.
                Assert.Equal(9, refused.Code);
                Assert.Contains("Cannot execute the set command", refused.Message);
                Assert.Equal(2, device.Service.GetErrors(4, string.Empty).ReturnCode);
                Event errors = device.Finish(4);
                Assert.Equal("GetErrors(): Completed", errors.Message);
                // The refusal is kept as error 1. GetErrors returns it with its Id and a
                // description that names the refused value, and the service also writes it to
                // AIServices.log in the copied exe folder.
                Assert.Equal("1", Value(errors, "Id"));
                Assert.Contains("60", Value(errors, "Description"));
                Assert.Contains("Instrument error 1", File.ReadAllText(Path.Combine(device.Folder, "AIServices.log")));
            }
        }

        [Fact]
        public void GetParameters_ListsTheNineParameters()
        {
            using (Device device = new Device())
            {
                device.Ready();
                device.Service.GetParameters(3, string.Empty);
                Event response = device.Finish(3);
                // Assert.Equal compares the sequences element by element, so the order of the nine
                // names is fixed too. ExportFormat, which SetParameters accepts, is not among
                // them.
                Assert.Equal(new[] { "UserActionTime", "EnableStatusEvent", "GasAtmosphereO2", "GasAtmosphereCO2", "MeasurementStep", "Wavelength1", "Wavelength2", "FilterPosition", "OutputSessionPath" },
                    XDocument.Parse(response.Xml).Descendants("Parameter").Select(p => (string)p.Attribute("name")));
            }
        }

        [Fact]
        public void SetParameters_ReachTheEngine()
        {
            // The session path lies in a new temp folder that does not exist yet, so writing the
            // session must create it.
            string session = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "fluorescence.xml");
            // A status event timer of 1 makes the gas targets show up in status messages soon
            // after they are set.
            using (Device device = new Device(settings => Device.Set(settings, "statusEventTimer", "1")))
            {
                device.Ready();
                // MeasurementStep 2 with wavelengths 485 and 535 and filter position 2 should
                // reappear as the Kind, Wavelength1, Wavelength2 and FilterPosition attributes of
                // the Measurement step that ReadPlate saves.
                device.Service.SetParameters(3, string.Empty, Parameters("String", "UserActionTime", "0", "Boolean", "EnableStatusEvent", "true",
                    "Float64", "GasAtmosphereO2", "5", "Float64", "GasAtmosphereCO2", "6", "unsignedInt", "MeasurementStep", "2", "unsignedInt", "Wavelength1", "485",
                    "unsignedInt", "Wavelength2", "535", "unsignedInt", "FilterPosition", "2", "String", "OutputSessionPath", session, "String", "ExportFormat", "AniML"));
                Assert.Equal("SetParameters(): Completed", device.Finish(3).Message);
                // The received text is passed as the failure message, so a timeout shows every
                // event that did arrive.
                Assert.True(Device.WaitFor(() => device.StatusMessages().Any(m => m.Contains("oxygen target level: 5%, carbon dioxide level: 6%, carbon dioxide target level: 6%"))), device.Received);
                device.Service.ReadPlate(4, string.Empty, 1);
                Assert.Equal(3, device.Finish(4).Code);
                XElement step = XDocument.Load(session).Descendants("Measurement").Single();
                Assert.Equal(new[] { "2", "485", "535", "2" }, new[] { "Kind", "Wavelength1", "Wavelength2", "FilterPosition" }.Select(a => (string)step.Attribute(a)));
                // The second set holds oxygen alone, a Parameter whose name attribute is removed
                // and an XML comment at the start. It still completes without error, so the
                // unnamed entry and the comment are passed over.
                device.Service.SetParameters(5, string.Empty, Parameters("Float64", "GasAtmosphereO2", "7", "String", string.Empty, "unnamed").Replace(" name=\"\"", string.Empty).Replace("<ParameterSet>", "<ParameterSet><!-- oxygen alone -->"));
                Assert.Equal("SetParameters(): Completed", device.Finish(5).Message);
                device.Service.SetParameters(6, string.Empty, Parameters("Float64", "GasAtmosphereCO2", "8"));
                device.Finish(6);
                // Carbon dioxide is set on its own afterwards, and the status shows oxygen still
                // at 7. A set that carries one gas keeps the other gas's last target.
                Assert.True(Device.WaitFor(() => device.StatusMessages().Any(m => m.Contains("oxygen target level: 7%, carbon dioxide level: 8%"))), device.Received);
            }
        }

        [Fact]
        public void SetParameters_InvalidValues_FinishWithTheirMessage()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // Each case is type, name, value and the expected text after "SetParameters()
                // completed with an error: ".
                string[][] cases =
                {
                    new[] { "String", "UserActionTime", "-1", "UserActionTime cannot be negative" },
                    new[] { "unsignedInt", "MeasurementStep", "5", "MeasurementStep value not valid" },
                    new[] { "String", "ExportFormat", "pdf", "ExportFormat value not valid. Allowed values 'Normal' and 'AniML'." },
                    new[] { "Float64", "GasAtmosphereO2", "30", "GasAtmosphereO2 value not valid" },
                };
                int requestId = 3;
                foreach (string[] c in cases)
                {
                    device.Service.SetParameters(requestId, string.Empty, Parameters(c[0], c[1], c[2]));
                    // The request id is advanced after each Finish, so the ids 3, 4, 5 and 6 never
                    // repeat within this device.
                    Event response = device.Finish(requestId++);
                    Assert.Equal(9, response.Code);
                    Assert.Equal("SetParameters() completed with an error: " + c[3], response.Message);
                }
                // Well-formed XML with a root other than ParameterSet is named as missing the set.
                device.Service.SetParameters(requestId, string.Empty, "<Parameters />");
                Assert.Equal("SetParameters() completed with an error: ParameterSet not found", device.Finish(requestId++).Message);
                device.Service.SetParameters(requestId, string.Empty, "<ParameterSet>");
                // XML that does not parse at all ends with code 13. Its message is not checked.
                Assert.Equal(13, device.Finish(requestId).Code);
            }
        }

        [Fact]
        public void StatusEvents_ComeOnTheTimerUntilDisabled()
        {
            using (Device device = new Device(settings => Device.Set(settings, "statusEventTimer", "1")))
            {
                device.Ready();
                Assert.True(Device.WaitFor(() => device.StatusMessages().Any(m => m.StartsWith("Incubator temperature: 22°C"))), device.Received);
                device.Service.SetParameters(3, string.Empty, Parameters("Boolean", "EnableStatusEvent", "false"));
                device.Finish(3);
                // Finish has returned, so the count is taken after the disable took effect. The
                // 2.5-second sleep spans more than two timer periods, during which no new status
                // message may arrive.
                int count = device.StatusMessages().Count;
                Thread.Sleep(2500);
                Assert.Equal(count, device.StatusMessages().Count);
            }
        }

        [Fact]
        public void SimulationMode_CommandsDoNotReachTheEngine()
        {
            using (Device device = new Device())
            {
                // In simulation mode the commands below end as if they had succeeded. The 60
                // target ends with 3, where it is refused with 9 otherwise, and the unclosed
                // ParameterSet ends with 3, where it gives 13 otherwise.
                device.Ready(true);
                device.Service.OpenDoor(3, string.Empty);
                Assert.Equal("OpenDoor()", device.Finish(3).Message);
                device.Service.SetTemperature(4, string.Empty, 60);
                Assert.Equal(3, device.Finish(4).Code);
                device.Service.GetErrors(5, string.Empty);
                Assert.Equal("GetErrors(): Completed", device.Finish(5).Message);
                device.Service.SetParameters(6, string.Empty, "<ParameterSet>");
                Assert.Equal(3, device.Finish(6).Code);
                // No carrier status event is sent, so the door command never reached the engine.
                Assert.DoesNotContain("Plate carrier moved out", device.StatusMessages());
            }
        }
    }
}
