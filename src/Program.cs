namespace Brimerel.MIP.AI.AIServices
{
  using System;
  using System.IO;
  using System.ServiceModel;
  using System.ServiceModel.Description;
  using System.Threading;
  using Brimerel.MIP.AI.AIEngine;

  /// <summary>
  /// Hosts the reader service: the engine, the service and a SOAP endpoint with ?wsdl.
  /// </summary>
  public static class Program
  {
    public const string DefaultUri = "http://localhost:8080/ReaderAIService";

    /// <summary>
    /// Runs until the process is stopped. args[0] is the service URI.
    /// </summary>
    public static void Main(string[] args)
    {
      string uri = args.Length > 0 ? args[0] : DefaultUri;
      string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIServices.log");
      ReaderAIService service = new ReaderAIService(new AIReaderEngine(), logPath);
      service.SetServerURI(uri);
      ServiceHost host = new ServiceHost(service, new Uri(uri));
      host.AddServiceEndpoint(typeof(IReaderAIService), new BasicHttpBinding(), string.Empty);
      host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
      host.Open();
      Console.WriteLine("ReaderAIService listens on {0}, WSDL at {0}?wsdl", uri);
      new ManualResetEvent(false).WaitOne();
    }
  }
}
