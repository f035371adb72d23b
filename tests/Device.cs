using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MIP.AI.AIServices.Tests
{
    public class Event
    {
        /// <summary>
        /// Code and Message come from the ResponseEvent header line; Xml holds the lines printed
        /// after it.
        /// </summary>
        public int Code;
        public string Message;
        public string Xml;
    }

    /// <summary>
    /// The service started as its README says, from a copy of its exe folder, with the PMS stand-in
    /// receiving its events; both run as processes and their output is collected.
    /// </summary>
    public sealed class Device : IDisposable
    {
        /// <summary>
        /// Walking up from the test output folder until AIServices.sln is found.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The name of the test output folder's parent, used so the service and the receiver are
        /// taken from the build of the same configuration.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "aiservices-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each port is picked when the Device is constructed and is passed to the process on its
        /// command line.
        /// </summary>
        public readonly string Uri = string.Format("http://localhost:{0}/ReaderAIService", FreePort());
        public readonly string ReceiverUri = string.Format("http://localhost:{0}/EventReceiver", FreePort());
        public readonly IReaderAIService Service;
        /// <summary>
        /// Receiver and service output lines, added on the process reader threads while the list is
        /// locked. Readers go through Lines to get a copy.
        /// </summary>
        private readonly List<string> _received = new List<string>();
        private readonly List<string> _output = new List<string>();
        private readonly Process _receiver;
        private readonly Process _service;

        /// <param name="settings">Changes to settings_ai.config before the start.</param>
        public Device(Action<XElement> settings = null)
        {
            // Every Device works on its own copy, so the settings edits and the AIServices.log of
            // one test don't reach another.
            CopyFolder(Path.Combine(Root, "src", "bin", Configuration, "net48"), Folder);
            string settingsPath = Path.Combine(Folder, "settings_ai.config");
            XDocument document = XDocument.Load(settingsPath);
            // The callback gets the root element of the config document, and Set edits its direct
            // "add" children.
            settings?.Invoke(document.Root);
            document.Save(settingsPath);
            _receiver = Start(Path.Combine(Root, "stubs", "EventReceiver", "bin", Configuration, "net48", "EventReceiver.exe"), ReceiverUri, _received);
            _service = Start(Path.Combine(Folder, "AIServices.exe"), Uri, _output);
            // Both the printed line and an accepted connection are required, for up to 30 seconds.
            // On failure the message carries the service's output.
            Assert.True(WaitFor(() => Has(_received, "listens on") && Has(_output, "listens on") && Accepts(Uri) && Accepts(ReceiverUri)), "started: " + Output);
            Service = new ChannelFactory<IReaderAIService>(new BasicHttpBinding(), Uri).CreateChannel();
        }

        public static void Set(XElement settings, string key, string value)
        {
            // Every existing entry with the key is removed first, so the key ends up at most once.
            // A null value only removes it.
            settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
            if (value != null)
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
        }

        public string Output
        {
            get { lock (_output) return string.Join("\n", _output); }
        }

        public SiLAReturnValue Reset(int requestId, bool simulationMode = false, string receiverUri = null)
        {
            // The receiver URI defaults to this Device's own receiver, so the service's events are
            // printed where Finish looks for them.
            return Service.Reset(requestId, string.Empty, "reader1", receiverUri ?? ReceiverUri, "pms1", "PT10S", simulationMode);
        }

        /// <summary>Reset then Initialize, each finished: the device is Idle.</summary>
        public void Ready(bool simulationMode = false)
        {
            // Requests 1 and 2 are used here, which is why tests continue from 3.
            Assert.Equal(2, Reset(1, simulationMode).ReturnCode);
            Finish(1);
            Assert.Equal(2, Service.Initialize(2, string.Empty).ReturnCode);
            Finish(2);
        }

        /// <summary>Waits for the request's ResponseEvent and until the service has taken the request out.</summary>
        public Event Finish(int requestId)
        {
            // The message group takes the rest of the line. The return code may be negative.
            Regex header = new Regex(string.Format(@"^ResponseEvent requestId={0} returnCode=(-?\d+) \([^)]*\) message=(.*)$", requestId));
            int index = -1;
            // The wait also requires a line after the header, because the receiver's single write
            // of header and XML arrives line by line.
            Assert.True(WaitFor(() => (index = Find(header)) >= 0 && Lines(_received).Count > index + 1), "no ResponseEvent for " + requestId + ": " + Received);
            List<string> lines = Lines(_received);
            Match match = header.Match(lines[index]);
            // Then GetStatus is polled with the same request id until it no longer returns 6. This
            // keeps the next command from overlapping a request the service still holds.
            Assert.True(WaitFor(() => Status(requestId).ReturnCode != 6));
            return new Event { Code = int.Parse(match.Groups[1].Value), Message = match.Groups[2].Value, Xml = XmlAfter(lines, index) };
        }

        /// <summary>The XML of the first StatusEvent with this message.</summary>
        public string StatusXml(string message)
        {
            List<string> lines = Lines(_received);
            return XmlAfter(lines, lines.FindIndex(l => l.StartsWith("StatusEvent ") && l.EndsWith(" message=" + message)));
        }

        public SiLAReturnValue Status(int requestId, Action<State, string> read = null)
        {
            string deviceId, pmsId;
            State state;
            SiLACommandDescription[] subStates;
            bool locked;
            DateTime time;
            SiLAReturnValue value = Service.GetStatus(requestId, out deviceId, out state, out subStates, out locked, out pmsId, out time);
            // The callback receives the state and the device id, PMS id and lock flag joined with
            // '|'.
            read?.Invoke(state, string.Join("|", deviceId, pmsId, locked));
            return value;
        }

        public State State()
        {
            State current = 0;
            // A fixed request id is used for every state query.
            Status(99999, (state, rest) => current = state);
            return current;
        }

        public List<string> StatusMessages()
        {
            // The message text after " message=" of each StatusEvent header, in the order the
            // events arrived.
            return Lines(_received).Select(l => Regex.Match(l, "^StatusEvent .* message=(.*)$")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
        }

        public string Received
        {
            get { return string.Join("\n", Lines(_received)); }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked every 50 ms and at least once. Once the deadline has
            // passed, a false check returns false without trying again.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (Process process in new[] { _service, _receiver })
            {
                // Kill throws InvalidOperationException when the process has already exited, which
                // is ignored here.
                try { process.Kill(); } catch (InvalidOperationException) { }
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private static string XmlAfter(List<string> lines, int index)
        {
            // Takes the lines after the header up to the next header of any of the four event
            // kinds.
            return string.Join("\n", lines.Skip(index + 1).TakeWhile(l => !Regex.IsMatch(l, "^(Response|Status|Data|Error)Event ")));
        }

        private int Find(Regex header)
        {
            return Lines(_received).FindIndex(header.IsMatch);
        }

        private static List<string> Lines(List<string> lines)
        {
            // Copies under the same lock the output handler takes, so callers can enumerate while
            // new lines keep arriving.
            lock (lines) return lines.ToList();
        }

        private static bool Accepts(string uri)
        {
            try
            {
                // A successful TCP connect means something is listening on the URI's port.
                using (new TcpClient("localhost", new System.Uri(uri).Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static bool Has(List<string> lines, string text)
        {
            return Lines(lines).Any(l => l.Contains(text));
        }

        private static Process Start(string exe, string uri, List<string> lines)
        {
            // The URI is the exe's only argument, which the receiver's Main reads as args[0].
            // Standard output and standard error both go into the same list.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, uri)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = new Process { StartInfo = info };
            // Data is null when a stream closes; that is not added as a line.
            DataReceivedEventHandler add = (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static readonly Random Ports = new Random();

        /// <summary>A free port below Linux's ephemeral range, so that no client connection takes it before the service binds it.</summary>
        private static int FreePort()
        {
            while (true)
            {
                // Random.Next's upper bound is exclusive, so ports 20000 to 31999 are tried until
                // one binds on loopback. The listener is stopped again before the port is
                // returned.
                TcpListener listener = new TcpListener(IPAddress.Loopback, Ports.Next(20000, 32000));
                try
                {
                    listener.Start();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Only the folder's top-level files are copied, not subfolders. File.Copy would throw
            // on an existing file, but the target folder is new.
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        private static string FindRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Reaching the drive root without finding the solution leaves folder null, and the
            // next check then throws.
            while (!File.Exists(Path.Combine(folder.FullName, "AIServices.sln")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
