/*
 * Drives the reader service's run commands (ReadPlate, ReadWell, ExecuteMethod, GetReport and
 * Abort) from start to finish through the Device helper, checking response events, status
 * messages, files written and the final state. Each test gets its own temporary folder: the
 * constructor creates it and Dispose deletes it, so sessions, exports and reports from one test
 * never meet another's. A test usually calls Ready, sets OutputSessionPath where the run needs
 * one, sends a command with a request id, then calls Finish with that same id to get the answering
 * event. Readings counts well samples in the result XML, Example prepares a session with edited
 * auto-export settings, and ReceiveMail accepts the mail sent by the export test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Brimerel.MIP.AI.AIServices.Tests
{
    public class RunTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits with no hyphens, so every test instance gets
        /// a distinct folder under the system temp path.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "aiservices-runs-" + Guid.NewGuid().ToString("N"));

        public RunTests()
        {
            // Must exist before any test writes a session or export path inside it.
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive delete also removes subfolders such as the "export" folder the auto-export
            // test writes to.
            Directory.Delete(_folder, true);
        }

        /// <summary>The shipped example session, copied, with changes to its auto-export settings.</summary>
        private string Example(Action<XElement> autoExport = null)
        {
            // Loads the shipped session from the stubs folder under Device.Root, so the file
            // itself is never changed by a test.
            XDocument session = XDocument.Load(Path.Combine(Device.Root, "stubs", "ExampleSession.xml"));
            // The delegate edits the AutoExportSettings element in place before saving; with no
            // delegate the copy is saved unchanged.
            autoExport?.Invoke(session.Root.Element("AutoExportSettings"));
            // Saving as ExampleSession.xml in the test folder is why a run saves its result there
            // as ExampleSession(1).xml.
            string path = Path.Combine(_folder, "ExampleSession.xml");
            session.Save(path);
            return path;
        }

        private void SetOutputSessionPath(Device device, int requestId, string path)
        {
            // Sets the single String parameter OutputSessionPath; Finish then takes the answer to
            // the same request id before the test sends its next command.
            device.Service.SetParameters(requestId, string.Empty, CommandTests.Parameters("String", "OutputSessionPath", path));
            device.Finish(requestId);
        }

        private static XElement[] Readings(string responseXml)
        {
            // Only "S" values under a Series named "Well" in the AnIML core namespace are counted,
            // one per well, so a full plate gives 96 and a single well gives one.
            XNamespace animl = "urn:org:astm:animl:schema:core:draft:0.90";
            return XDocument.Parse(responseXml).Descendants(animl + "Series").Where(s => (string)s.Attribute("name") == "Well").Descendants(animl + "S").ToArray();
        }

        [Fact]
        public void ReadPlate_ReturnsRunLogAndAnimlResult()
        {
            using (Device device = new Device())
            {
                device.Ready();
                string session = Path.Combine(_folder, "plate.xml");
                SetOutputSessionPath(device, 3, session);
                // ReadPlate returns 2 at once; the real outcome comes later as the event that
                // Finish(4) collects.
                Assert.Equal(2, device.Service.ReadPlate(4, string.Empty, 1).ReturnCode);
                Event response = device.Finish(4);
                Assert.Equal("ReadPlate() completed", response.Message);
                // The run log is the text of the first ParameterSet in the response XML.
                Assert.Contains("Run started", XDocument.Parse(response.Xml).Root.Elements("ParameterSet").Select(s => s.Value).First());
                // One plate at one wavelength yields 96 well readings.
                Assert.Equal(96, Readings(response.Xml).Length);
                Assert.Contains("Step Absorbance started, executing protocol 1/1", device.StatusMessages());
                Assert.True(File.Exists(session));
                Assert.Equal(State.Idle, device.State());
            }
        }

        [Fact]
        public void ReadPlate_WithoutOutputSessionPath_FinishesWithError()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // No OutputSessionPath was set, so the run is refused and the event carries code
                // 13 rather than a result.
                device.Service.ReadPlate(3, string.Empty, 1);
                Event response = device.Finish(3);
                Assert.Equal(13, response.Code);
                Assert.Contains("OutputSessionPath has to be set", response.Message);
            }
        }

        [Fact]
        public void ReadPlate_WavelengthOutOfRange_FinishesWithTheEnginesError()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // Both parameters go in one call and the output path is valid, so the only failure
                // left is the 1200 nm wavelength, which the engine rejects when the run starts.
                device.Service.SetParameters(3, string.Empty, CommandTests.Parameters("unsignedInt", "Wavelength1", "1200", "String", "OutputSessionPath", Path.Combine(_folder, "far.xml")));
                device.Finish(3);
                device.Service.ReadPlate(4, string.Empty, 1);
                Event response = device.Finish(4);
                Assert.Equal(13, response.Code);
                Assert.Contains("wavelength 1200 nm is outside the instrument's range", response.Message);
            }
        }

        [Fact]
        public void ReadWell_ReadsTheWellAtTheIndex()
        {
            using (Device device = new Device())
            {
                device.Ready();
                SetOutputSessionPath(device, 3, Path.Combine(_folder, "well.xml"));
                // The test expects index 13 to read well B1, the first well after the twelve of
                // row A.
                Assert.Equal(2, device.Service.ReadWell(4, string.Empty, 13).ReturnCode);
                Event response = device.Finish(4);
                Assert.Equal("ReadWell() completed", response.Message);
                Assert.Equal(new[] { "B1" }, Readings(response.Xml).Select(s => s.Value));
            }
        }

        [Fact]
        public void ExecuteMethod_RunsTheExampleAndSavesTheResultBesideIt()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // Example() with no delegate runs the shipped session exactly as stored.
                Assert.Equal(2, device.Service.ExecuteMethod(3, Example(), string.Empty, 1).ReturnCode);
                Event response = device.Finish(3);
                Assert.Equal("ExecuteMethod() completed", response.Message);
                // Two plates times 96 wells times three protocols gives 576 readings.
                Assert.Equal(2 * 96 * 3, Readings(response.Xml).Length);
                Assert.Contains("Step Absorbance 450 started, executing protocol 1/3. Executing plate 1/2.", device.StatusMessages());
                Assert.Contains("Loop Kinetic loop started, executing protocol 2/3. Executing plate 2/2.", device.StatusMessages());
                Assert.Contains("Step Fluorescence 485/535 started, executing protocol 2/3, iteration count 2, iteration interval 1 seconds. Executing plate 2/2.", device.StatusMessages());
                // The trailing space belongs to the expected status message text.
                Assert.Contains("Kinetic loop execution, current iteration 2/2 ", device.StatusMessages());
                // The result is saved next to the session file, with "(1)" added to its name.
                Assert.True(File.Exists(Path.Combine(_folder, "ExampleSession(1).xml")));
                Assert.Equal(State.Idle, device.State());
            }
        }

        [Fact]
        public void ExecuteMethod_MissingSession_FinishesWithError()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // The "&" in the path checks that the error text is escaped in the response XML,
                // which must parse and give back the raw name.
                device.Service.ExecuteMethod(3, Path.Combine(_folder, "missing & gone.xml"), string.Empty, 1);
                Event response = device.Finish(3);
                Assert.Equal(13, response.Code);
                Assert.Contains("cannot be opened", response.Message);
                Assert.Contains("missing & gone.xml cannot be opened", XDocument.Parse(response.Xml).Descendants("message").Single().Value);
            }
        }

        [Fact]
        public void ExecuteMethod_NamesWithMarkup_KeepTheEventsWellFormed()
        {
            using (Device device = new Device())
            {
                device.Ready();
                string path = Path.Combine(_folder, "markup.xml");
                // The attributes hold escaped "&" and "<", which become "R&D" and "A < B" once
                // parsed and must be escaped again when they go into events.
                File.WriteAllText(path, "<Session Name=\"R&amp;D\"><PlateLayout><Plate Name=\"Plate 1\" /></PlateLayout><Protocol><Measurement Name=\"A &lt; B\" Kind=\"1\" Wavelength1=\"450\" /></Protocol></Session>");
                device.Service.ExecuteMethod(3, path, string.Empty, 1);
                Event response = device.Finish(3);
                Assert.Contains("R&D", XDocument.Parse(response.Xml).Root.Elements("ParameterSet").Select(s => s.Value).First());
                string started = "Step A < B started, executing protocol 1/1";
                Assert.Contains(started, device.StatusMessages());
                // The status event for the step must parse as XML and return the unescaped step
                // name.
                Assert.Equal(started, XDocument.Parse(device.StatusXml(started)).Root.Element("StatusMessage").Value);
            }
        }

        [Fact]
        public void ExecuteMethod_SessionWithoutMeasurement_ReturnsThePreExecutionCheck()
        {
            using (Device device = new Device())
            {
                device.Ready();
                string path = Path.Combine(_folder, "empty.xml");
                // The session has a plate but no Protocol element, so the pre-execution check
                // fails before any step runs.
                File.WriteAllText(path, "<Session Name=\"Empty\"><PlateLayout><Plate Name=\"Plate 1\" /></PlateLayout></Session>");
                device.Service.ExecuteMethod(3, path, string.Empty, 1);
                Event response = device.Finish(3);
                Assert.StartsWith("ExecuteMethod(): PreExecution error(s)", response.Message);
                Assert.Contains("The session has no measurement step", response.Xml);
                // A failed pre-execution check leaves the device Idle, not InError.
                Assert.Equal(State.Idle, device.State());
            }
        }

        [Fact]
        public void ExecuteMethod_AutoExport_SavesPrintsAndMails()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the server setting is written.
            TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            // The listener waits on a background task so the service can connect while the run
            // goes on.
            Task<string> mail = Task.Run(() => ReceiveMail(smtp));
            // The test expects the "{SessionName}" placeholder to be replaced by the session's
            // name, giving Example.txt.
            string export = Path.Combine(_folder, "export", "{SessionName}.txt");
            using (Device device = new Device(settings =>
            {
                // These settings are applied when the Device is built, before the service starts.
                Device.Set(settings, "emailAddress", "reader@lab.example");
                Device.Set(settings, "emailServer", "localhost:" + ((IPEndPoint)smtp.LocalEndpoint).Port);
            }))
            {
                device.Ready();
                device.Service.ExecuteMethod(3, Example(settings =>
                {
                    settings.SetAttributeValue("IsSaveFileChecked", "true");
                    settings.SetAttributeValue("ExportFile", export);
                    settings.SetAttributeValue("IsPrintChecked", "true");
                    settings.SetAttributeValue("IsSendEmailChecked", "true");
                    settings.SetAttributeValue("SendToEmailAddress", "pms@lab.example");
                }), string.Empty, 1);
                Assert.Equal("ExecuteMethod() completed", device.Finish(3).Message);
                // One tab-separated line of the export for the last well of the second plate.
                Assert.Contains("Plate 2\tFluorescence 485/535\t2\tH12", File.ReadAllText(Path.Combine(_folder, "export", "Example.txt")));
                Assert.Contains("Printer stand-in: a report of", device.Output);
                // Waits at most ten seconds for ReceiveMail to see QUIT and return the message
                // text.
                Assert.True(mail.Wait(10000));
                Assert.Contains("Subject: AI Report: Example", mail.Result);
                Assert.Contains("pms@lab.example", mail.Result);
            }
            // Stopped only after the device is disposed, so no mail connection is still open.
            smtp.Stop();
        }

        [Fact]
        public void ExecuteMethod_AutoExportMailWithoutServer_FinishesWith12()
        {
            // The default Device has no email server settings, so the mail step of the export
            // cannot be sent.
            using (Device device = new Device())
            {
                device.Ready();
                device.Service.ExecuteMethod(3, Example(settings =>
                {
                    settings.SetAttributeValue("IsSendEmailChecked", "true");
                    settings.SetAttributeValue("SendToEmailAddress", "pms@lab.example");
                    settings.SetAttributeValue("ExportFile", Path.Combine(_folder, "mail.txt"));
                }), string.Empty, 1);
                Event response = device.Finish(3);
                // The run still finishes, but with code 12 and the report error text.
                Assert.Equal(12, response.Code);
                Assert.Contains("Error when sending the report. Make sure that you have successfully defined email server, sender and receiver email address.", response.Message);
            }
        }

        [Fact]
        public void GetReport_SavesTheRunsReadingsInTheFormatOfTheExtension()
        {
            using (Device device = new Device())
            {
                device.Ready();
                // GetReport before any run is refused with code 13 and leaves the device InError.
                device.Service.GetReport(3, string.Empty, Path.Combine(_folder, "early.txt"));
                Event early = device.Finish(3);
                Assert.Equal(13, early.Code);
                Assert.Contains("Session have not been executed", early.Message);
                Assert.Equal(State.InError, device.State());
                // Ready is needed again to leave InError before the run.
                device.Ready();
                SetOutputSessionPath(device, 4, Path.Combine(_folder, "plate.xml"));
                device.Service.ReadPlate(5, string.Empty, 1);
                device.Finish(5);
                device.Service.GetReport(6, string.Empty, Path.Combine(_folder, "report.txt"));
                Assert.Equal("GetReport(): Completed", device.Finish(6).Message);
                // The ".txt" extension gives tab-separated text, one line per reading.
                Assert.Contains("Plate 1\tAbsorbance\t1\tB1\t260\t0.15", File.ReadAllText(Path.Combine(_folder, "report.txt")));
                // The ".xml" extension gives XML with one Reading element per well, 96 for one
                // plate.
                device.Service.GetReport(7, string.Empty, Path.Combine(_folder, "report.xml"));
                device.Finish(7);
                Assert.Equal(96, XDocument.Load(Path.Combine(_folder, "report.xml")).Root.Elements("Reading").Count());
            }
        }

        [Fact]
        public void Abort_StopsTheRunAndAnswersIt()
        {
            using (Device device = new Device())
            {
                device.Ready();
                device.Service.ExecuteMethod(3, Example(), string.Empty, 1);
                // Waits until a step has started, so the abort arrives while the run is going.
                Assert.True(Device.WaitFor(() => device.StatusMessages().Any(m => m.StartsWith("Step "))));
                // Abort is sent again until it returns 2.
                Assert.True(Device.WaitFor(() => device.Service.Abort(4, string.Empty).ReturnCode == 2));
                // Both requests get answers: the run reports it was aborted, and Abort reports it
                // completed.
                Assert.Equal("ExecuteMethod() aborted", device.Finish(3).Message);
                Assert.Equal("Abort(): Completed", device.Finish(4).Message);
                Assert.Equal(State.Idle, device.State());
                // The aborted run still writes the session file, but it holds no readings.
                Assert.DoesNotContain("<Reading ", File.ReadAllText(Path.Combine(_folder, "ExampleSession(1).xml")));
            }
        }

        [Fact]
        public void HoloReceiver_GetStatusGivesTheResultOnce()
        {
            using (Device device = new Device())
            {
                // This test polls State and Status instead of calling Finish.
                device.Reset(1, false, "holo");
                Assert.True(Device.WaitFor(() => device.State() == State.Standby));
                device.Service.Initialize(2, string.Empty);
                Assert.True(Device.WaitFor(() => device.State() == State.Idle));
                device.Service.SetParameters(3, string.Empty, CommandTests.Parameters("String", "OutputSessionPath", Path.Combine(_folder, "holo.xml")));
                // Waits until Status for request 3 returns 1.
                Assert.True(Device.WaitFor(() => device.Status(3).ReturnCode == 1));
                device.Service.ReadPlate(4, string.Empty, 1);
                string result = string.Empty;
                // Each poll stores the message in result, and stops once a Status call returns a
                // non-empty one.
                Assert.True(Device.WaitFor(() => (result = device.Status(5).Message) != string.Empty));
                Assert.Equal(96, Readings(result).Length);
                // A second Status gives an empty message, so the result is handed over only once.
                Assert.Equal(string.Empty, device.Status(6).Message);
            }
        }

        [Fact]
        public void SimulationMode_RunsFinishWithoutTheEngine()
        {
            using (Device device = new Device())
            {
                // Ready(true) starts the device in simulation mode.
                device.Ready(true);
                device.Service.ReadPlate(3, string.Empty, 1);
                Assert.Equal("ReadPlate() completed", device.Finish(3).Message);
                // In simulation mode even a missing session file completes, with no readings and
                // no step messages.
                device.Service.ExecuteMethod(4, Path.Combine(_folder, "missing.xml"), string.Empty, 1);
                Event response = device.Finish(4);
                Assert.Equal("ExecuteMethod() completed", response.Message);
                Assert.Empty(Readings(response.Xml));
                Assert.DoesNotContain(device.StatusMessages(), m => m.StartsWith("Step "));
            }
        }

        /// <summary>A minimal SMTP server: takes one message and gives its text.</summary>
        private static string ReceiveMail(TcpListener listener)
        {
            // Takes one connection only; the call blocks until the service connects.
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                StringBuilder text = new StringBuilder();
                // Sends the greeting before reading, and then replies 250 to each command line.
                writer.WriteLine("220 localhost");
                // The loop ends on QUIT or when the client closes the stream.
                for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                {
                    if (line.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        // After "354", body lines are kept until a line holding only "." ends the
                        // message, and then the 250 follows.
                        for (string data = reader.ReadLine(); data != "."; data = reader.ReadLine())
                            text.AppendLine(data);
                    }
                    writer.WriteLine("250 ok");
                }
                // The text kept is the body, including header lines such as Subject.
                writer.WriteLine("221 bye");
                return text.ToString();
            }
        }
    }
}
