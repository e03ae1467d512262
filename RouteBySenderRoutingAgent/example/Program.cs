/*
 * Turns three command-line arguments into one routed message and writes the outcome to standard
 * output. It returns 0, or 2 with a usage line on standard error when the argument count is wrong.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace RouteBySenderExample
{
    /// <summary>
    /// Does the mail server's part for one message: builds the MailItem, loads the agent through
    /// RouteBySenderRoutingAgentFactory, raises its resolved-message event once and prints the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: RouteBySenderExample.exe sender recipient[,recipient...] message-file");
                return 2;
            }
            List<EnvelopeRecipient> recipients = new List<EnvelopeRecipient>();
            foreach (string sRecipient in args[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                recipients.Add(new EnvelopeRecipient(new RoutingAddress(sRecipient.Trim())));
            }
            EmailMessage message;
            using (StreamReader reader = new StreamReader(args[2]))
            {
                message = new EmailMessage(MimeDocument.Load(reader));
            }
            MailItem mailItem = new MailItem(new RoutingAddress(args[0]), recipients, message);

            RoutingAgent agent = new RouteBySenderRoutingAgent.RouteBySenderRoutingAgentFactory().CreateAgent(new SmtpServer());
            agent.RaiseResolvedMessage(mailItem);

            foreach (EnvelopeRecipient recp in mailItem.Recipients)
            {
                Console.WriteLine(recp.Address + " -> " + ((recp.RoutingOverride == null) ? "(none)" : recp.RoutingOverride.ToString()));
            }
            Console.WriteLine("Subject: " + message.Subject);
            return 0;
        }
    }
}
