// Plain stand-in for the maker's engine helpers. The printer is a stand-in that only logs; e-mail
// goes through System.Net.Mail to the given server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIEngine
{
    public static class Helpers
    {
        /// <summary>The name itself when it is free, else the name with the first free (n) appended.</summary>
        public static string GetName(string name, IEnumerable<string> existingNames)
        {
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name))
                return name;
            int number = 1;
            while (names.Contains(string.Format("{0}({1})", name, number)))
                number++;
            return string.Format("{0}({1})", name, number);
        }

        /// <summary>Fills {SessionName}, {Date} (yyyyMMdd) and {Time} (HHmmss).</summary>
        public static string ExtractFileNamePlaceholders(Session session, string fileName)
        {
            DateTime now = DateTime.Now;
            return fileName.Replace("{SessionName}", session.Name).Replace("{Date}", now.ToString("yyyyMMdd")).Replace("{Time}", now.ToString("HHmmss"));
        }

        public static bool SaveReport(string fileName, ExportCommand format, byte[] report, SaveOptions option)
        {
            try
            {
                File.WriteAllBytes(fileName, report);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void PrintExportNow(byte[] report)
        {
            Console.WriteLine("Printer stand-in: a report of {0} bytes was sent to the printer", report.Length);
        }

        /// <summary>Sends the file as an attachment; server is host or host:port. False when sending fails.</summary>
        public static bool SendMailAsync(string server, string to, string from, string subject, string body, string attachmentPath)
        {
            try
            {
                string[] hostAndPort = server.Split(':');
                using (SmtpClient client = new SmtpClient(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 25))
                using (MailMessage message = new MailMessage(from, to, subject, body))
                {
                    message.Attachments.Add(new Attachment(attachmentPath));
                    client.Send(message);
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("E-mail not sent: " + e.Message);
                return false;
            }
        }

        /// <summary>The steps of a plate as the service counts them in "protocol x/y".</summary>
        public static int CalculateProtocolStepAmount(Session session, int plateNumber)
        {
            return session.Data.Protocol.Sum(CountSteps);
        }

        // A step outside loops counts once; a loop with a total duration once; a loop run by count
        // twice, at its start and at its end; steps inside loops don't count.
        private static int CountSteps(ProtocolStep step)
        {
            switch (step.Type)
            {
                case StepType.KineticLoop:
                    return ((IKineticLoopStep)step).TotalDuration > TimeSpan.Zero ? 1 : 2;
                case StepType.Sequence:
                case StepType.Parallel:
                    return step.Steps.Sum(CountSteps);
                default:
                    return 1;
            }
        }
    }
}
