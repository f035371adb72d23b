// Plain stand-in for the lab scheduler's (PMS) event receiver: hosts the project's IEventReceiver
// contract, prints every event it gets and answers each with code 1.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Brimerel.MIP.AI.AIServices;

namespace Brimerel.MIP.AI.EventReceiver
{
    [ServiceBehavior(Namespace = "http://sila-standard.org", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PrintingEventReceiver : IEventReceiver
    {
        public SiLAReturnValue DataEvent(int requestId, string dataValue)
        {
            return Print(string.Format("DataEvent requestId={0}", requestId), dataValue);
        }

        public SiLAReturnValue ErrorEvent(int requestId, SiLAReturnValue returnValue, ref string continuationTask)
        {
            return Print(string.Format("ErrorEvent requestId={0} {1}", requestId, Describe(returnValue)), continuationTask);
        }

        public SiLAReturnValue ResponseEvent(int requestId, SiLAReturnValue returnValue, string responseData)
        {
            return Print(string.Format("ResponseEvent requestId={0} {1}", requestId, Describe(returnValue)), responseData);
        }

        public SiLAReturnValue StatusEvent(string deviceId, SiLAReturnValue returnValue, string eventDescription)
        {
            return Print(string.Format("StatusEvent deviceId={0} {1}", deviceId, Describe(returnValue)), eventDescription);
        }

        private static string Describe(SiLAReturnValue value)
        {
            return string.Format("returnCode={0} ({1}) message={2}", value.ReturnCode, SiLAReturnCodes.CodeToString(value.ReturnCode), value.Message);
        }

        /// <summary>One write per event, so that events arriving together don't mix.</summary>
        private static SiLAReturnValue Print(string header, string xml)
        {
            Console.WriteLine(header + Environment.NewLine + xml);
            return new SiLAReturnValue(0, TimeSpan.Zero, string.Empty, SiLAReturnCodes.Success);
        }
    }

    public static class Program
    {
        public const string DefaultUri = "http://localhost:8090/EventReceiver";

        /// <summary>
        /// Runs until the process is stopped. args[0] is the receiver URI.
        /// </summary>
        public static void Main(string[] args)
        {
            string uri = args.Length > 0 ? args[0] : DefaultUri;
            ServiceHost host = new ServiceHost(new PrintingEventReceiver(), new Uri(uri));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IEventReceiver), new BasicHttpBinding(), string.Empty);
            // Mono's WCF leaves out the behavior attributes of a contract interface, which .NET adds itself.
            foreach (IContractBehavior behavior in typeof(IEventReceiver).GetCustomAttributes(typeof(IContractBehavior), true))
            {
                if (!endpoint.Contract.Behaviors.Contains(behavior.GetType()))
                    endpoint.Contract.Behaviors.Add(behavior);
            }
            host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
            host.Open();
            Console.WriteLine("EventReceiver listens on {0}", uri);
            new ManualResetEvent(false).WaitOne();
        }
    }
}
