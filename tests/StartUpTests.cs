/*
 * Checks what the service publishes and how it starts: its WSDL and schemas, its device
 * identification, refusal of unsupported engine setups, and the state path from StartUp through
 * Reset and Initialize. Metadata downloads the main WSDL together with every document and schema
 * it points to, so later checks can search them all as one list. Most tests start the service
 * through the Device helper, while the theory builds a ReaderAIService itself with a prepared
 * engine and reads its console output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using Brimerel.MIP.AI.AIEngine;
using Xunit;

namespace Brimerel.MIP.AI.AIServices.Tests
{
    public class StartUpTests
    {
        private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

        /// <summary>The document at uri and the documents it imports.</summary>
        private static XDocument[] Metadata(string uri)
        {
            using (WebClient client = new WebClient())
            {
                // "?wsdl" on the service URI returns the main WSDL document.
                XDocument main = XDocument.Parse(client.DownloadString(uri + "?wsdl"));
                // Every "location" attribute in the main document is downloaded as a further
                // document.
                XDocument[] imports = main.Descendants().Select(e => (string)e.Attribute("location")).Where(l => l != null).Select(l => XDocument.Parse(client.DownloadString(l))).ToArray();
                // The "schemaLocation" values in the main and imported documents are fetched once
                // each with Distinct; values ending in "=" are left out.
                XDocument[] schemas = main.Descendants().Concat(imports.SelectMany(d => d.Descendants())).Select(e => (string)e.Attribute("schemaLocation")).Where(l => l != null && !l.EndsWith("=")).Distinct().Select(l => XDocument.Parse(client.DownloadString(l))).ToArray();
                return new[] { main }.Concat(imports).Concat(schemas).ToArray();
            }
        }

        [Fact]
        public void Start_WsdlDocumentsEveryOperation()
        {
            using (Device device = new Device())
            {
                // Gathers the operations of every portType across all the documents downloaded.
                XElement[] operations = Metadata(device.Uri).SelectMany(d => d.Descendants(Wsdl + "portType").Elements(Wsdl + "operation")).ToArray();
                // Each method of the service interface must match exactly one operation, with a
                // non-empty Summary and Parameter names in the same order as the method's
                // parameters.
                foreach (MethodInfo method in typeof(IReaderAIService).GetMethods())
                {
                    XElement description = operations.Single(o => (string)o.Attribute("name") == method.Name).Descendants("SiLACommandDescription").Single();
                    Assert.False(string.IsNullOrEmpty((string)description.Element("Summary")), method.Name);
                    Assert.Equal(method.GetParameters().Select(p => p.Name), description.Elements("Parameter").Select(p => (string)p.Attribute("name")));
                }
                // The GetParameters description lists nine Value elements.
                Assert.Equal(9, operations.Single(o => (string)o.Attribute("name") == "GetParameters").Descendants("Value").Count());
                Assert.Equal("runlog and results", (string)operations.Single(o => (string)o.Attribute("name") == "ExecuteMethod").Descendants("TypeName").Single());
            }
        }

        [Fact]
        public void Start_ReceiverSchemaRequiresEveryParameter()
        {
            using (Device device = new Device())
            {
                // Takes the top-level schema elements of the four event types; the elements nested
                // inside them are their parameters.
                XElement[] parameters = Metadata(device.ReceiverUri).SelectMany(d => d.Root.Elements(Xsd + "element"))
                    .Where(e => new[] { "DataEvent", "ErrorEvent", "ResponseEvent", "StatusEvent" }.Contains((string)e.Attribute("name")))
                    .SelectMany(e => e.Descendants(Xsd + "element")).ToArray();
                // The four events have eleven parameters in all, and each must have minOccurs "1".
                Assert.Equal(11, parameters.Length);
                Assert.All(parameters, p => Assert.Equal("1", (string)p.Attribute("minOccurs")));
            }
        }

        [Fact]
        public void GetDeviceIdentification_DescribesTheSimulator()
        {
            using (Device device = new Device())
            {
                SiLADeviceIdentification identification;
                // With request id 1 the call succeeds with code 1 and fills in the identification.
                SiLAReturnValue value = device.Service.GetDeviceIdentification(1, string.Empty, out identification);
                Assert.Equal(1, value.ReturnCode);
                Assert.Equal("SIMULATOR-0001", identification.DeviceSerialNumber);
                Assert.Equal("Simulated plate reader", identification.DeviceName);
                Assert.Equal("1.0.0", identification.DeviceFirmwareVersion);
                Assert.Equal(4, identification.SiLADeviceClass);
                // The Wsdl reported is the service URI with "?singleWsdl" added.
                Assert.Equal(device.Uri + "?singleWsdl", identification.Wsdl);
                // The same call with request id 0 returns 6.
                Assert.Equal(6, device.Service.GetDeviceIdentification(0, string.Empty, out identification).ReturnCode);
                Assert.Contains("Instrument Simulated plate reader is now ready to use", device.Output);
            }
        }

        [Fact]
        public void StartUp_WithoutAiDevice_SaysSoAndHasNoInstrument()
        {
            // Setting aiDevice to null removes it, so the service starts with no instrument.
            using (Device device = new Device(settings => Device.Set(settings, "aiDevice", null)))
            {
                Assert.True(Device.WaitFor(() => device.Output.Contains("No instrument defined in settings_ai.config [aiDevice]")));
                SiLADeviceIdentification identification;
                // With no instrument, the identification call returns 12 with a null
                // identification, and Reset returns 7.
                Assert.Equal(12, device.Service.GetDeviceIdentification(1, string.Empty, out identification).ReturnCode);
                Assert.Null(identification);
                Assert.Equal(7, device.Reset(2).ReturnCode);
            }
        }

        [Theory]
        [InlineData(true, true, "DDE version")]
        [InlineData(false, false, "User authorization is not supported")]
        public void StartUp_UnsupportedEngineSetup_IsRefused(bool isDde, bool isNoAuthorization, string refusal)
        {
            // The two flags are each set to match the refusal named in the InlineData rows.
            AIReaderEngine engine = new AIReaderEngine { IsDde = isDde, IsNoAuthorization = isNoAuthorization };
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The refusal is written to the console, so the output is captured; finally puts the
            // old writer back even if the constructor throws.
            Console.SetOut(output);
            try
            {
                new ReaderAIService(engine, Path.Combine(Path.GetTempPath(), "refused.log"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains(refusal, output.ToString());
            // A refused setup leaves the engine without a connection.
            Assert.False(engine.IsConnectionAvailable);
        }

        [Fact]
        public void GetStatus_FollowsResetAndInitialize()
        {
            using (Device device = new Device())
            {
                // Before any Reset the device reports StartUp.
                Assert.Equal(State.StartUp, device.State());
                Assert.Equal(2, device.Reset(1).ReturnCode);
                device.Finish(1);
                string identity = null;
                // The callback receives the state and the rest of the status; the test checks them
                // joined by "|".
                device.Status(3, (state, rest) => identity = state + "|" + rest);
                Assert.Equal("Standby|reader1|pms1|False", identity);
                Assert.Equal(2, device.Service.Initialize(2, string.Empty).ReturnCode);
                device.Finish(2);
                Assert.Equal(State.Idle, device.State());
            }
        }

        [Fact]
        public void Reset_ReportsCompletionToTheReceiver()
        {
            using (Device device = new Device())
            {
                Assert.Equal(2, device.Reset(1).ReturnCode);
                Event response = device.Finish(1);
                Assert.Equal(3, response.Code);
                Assert.StartsWith("Reset(): Completed", response.Message);
                // A Reset to a receiver on port 1 still reaches Standby, but Status with id 2 then
                // returns 6.
                device.Reset(2, false, "http://localhost:1/EventReceiver");
                Assert.True(Device.WaitFor(() => device.State() == State.Standby));
                Assert.Equal(6, device.Status(2).ReturnCode);
                // A plain Reset with the same id is accepted again, and its event ends with code
                // 3.
                Assert.Equal(2, device.Reset(2).ReturnCode);
                Assert.Equal(3, device.Finish(2).Code);
            }
        }

        [Fact]
        public void Reset_SimulationMode_SwapsTheIdentityAndBack()
        {
            using (Device device = new Device())
            {
                SiLADeviceIdentification identification;
                // A Reset with simulation on changes the identification; the later Reset with
                // false brings back the simulator's own.
                device.Reset(1, true);
                device.Finish(1);
                device.Service.GetDeviceIdentification(2, string.Empty, out identification);
                Assert.Equal("Simulation mode", identification.DeviceName);
                Assert.Equal("0000-0000", identification.DeviceSerialNumber);
                device.Reset(3, true);
                device.Finish(3);
                device.Reset(4, false);
                device.Finish(4);
                device.Service.GetDeviceIdentification(5, string.Empty, out identification);
                Assert.Equal("SIMULATOR-0001", identification.DeviceSerialNumber);
                Assert.Equal("Simulated plate reader", identification.DeviceName);
            }
        }

        [Fact]
        public void Initialize_OnlyAfterReset()
        {
            using (Device device = new Device())
            {
                // Initialize before any Reset returns 9, and succeeds with 2 only after a Reset
                // has finished.
                Assert.Equal(9, device.Service.Initialize(1, string.Empty).ReturnCode);
                device.Reset(2);
                device.Finish(2);
                Assert.Equal(2, device.Service.Initialize(3, string.Empty).ReturnCode);
                Event response = device.Finish(3);
                Assert.Equal("Initialize(): Completed", response.Message);
                Assert.Equal(State.Idle, device.State());
            }
        }
    }
}
