// Stand-in for the mail server's transport API: only the members that the routing agent calls,
// plus what a host needs to hand it a message and raise its resolved-message event.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public struct RoutingAddress
    {
        private readonly string sAddress;
        public RoutingAddress(string address) { sAddress = address; }
        public string DomainPart
        {
            get
            {
                int n = (sAddress == null) ? -1 : sAddress.LastIndexOf('@');
                return (n > -1) ? sAddress.Substring(n + 1) : null;
            }
        }
        public override string ToString() { return sAddress; }
    }

    public class RoutingDomain
    {
        private readonly string sDomain;
        /// <summary>
        /// Refuses anything but a domain name: dot-separated labels of letters, digits and inner hyphens.
        /// </summary>
        public RoutingDomain(string domain)
        {
            if ((domain == null) || (domain.Length > 255) ||
                !Regex.IsMatch(domain, @"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$"))
            {
                throw new FormatException("Not a domain name: " + domain);
            }
            sDomain = domain;
        }
        public override string ToString() { return sDomain; }
    }

    public class EnvelopeRecipient
    {
        public EnvelopeRecipient(RoutingAddress address) { Address = address; }
        public RoutingAddress Address { get; private set; }
        /// <summary>
        /// Read by the host once the agent has run; null leaves the recipient on its normal route.
        /// </summary>
        public RoutingDomain RoutingOverride { get; private set; }
        public void SetRoutingOverride(RoutingDomain domain) { RoutingOverride = domain; }
    }

    public class EnvelopeRecipientCollection : ReadOnlyCollection<EnvelopeRecipient>
    {
        public EnvelopeRecipientCollection(IList<EnvelopeRecipient> recipients) : base(recipients) { }
    }

    public class MailItem
    {
        public MailItem(RoutingAddress fromAddress, IList<EnvelopeRecipient> recipients, EmailMessage message)
        {
            FromAddress = fromAddress;
            Recipients = new EnvelopeRecipientCollection(recipients);
            Message = message;
        }
        public RoutingAddress FromAddress { get; private set; }
        public EnvelopeRecipientCollection Recipients { get; private set; }
        public EmailMessage Message { get; private set; }
    }

    public class AcceptedDomain
    {
        internal AcceptedDomain(string name, string domainType)
        {
            Name = name;
            DomainType = domainType;
        }
        internal string Name { get; private set; }
        internal string DomainType { get; private set; }
        public bool IsInCorporation
        {
            get { return (DomainType == "Authoritative") || (DomainType == "InternalRelay"); }
        }
    }

    /// <summary>
    /// The organisation's accepted domains, read from the file that STUB_ACCEPTED_DOMAINS names:
    /// one "name type" line each, type Authoritative, InternalRelay or ExternalRelay.
    /// </summary>
    public class AcceptedDomainCollection
    {
        internal const string sSetting = "STUB_ACCEPTED_DOMAINS";
        internal readonly List<AcceptedDomain> Domains = new List<AcceptedDomain>();
        internal AcceptedDomainCollection()
        {
            // With the setting unset, GetEnvironmentVariable gives null and ReadAllLines throws,
            // so in this stub every read of SmtpServer.AcceptedDomains fails until the setting
            // names a file; Exchange takes its accepted domains from its own configuration
            // instead.
            foreach (string sLine in File.ReadAllLines(Environment.GetEnvironmentVariable(sSetting)))
            {
                string[] sParts = sLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (sParts.Length > 0)
                {
                    Domains.Add(new AcceptedDomain(sParts[0], (sParts.Length > 1) ? sParts[1] : ""));
                }
            }
        }
        public AcceptedDomain Find(string domainName)
        {
            return Domains.Find(d => string.Equals(d.Name, domainName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SmtpServer
    {
        public AcceptedDomainCollection AcceptedDomains
        {
            get { return new AcceptedDomainCollection(); }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void ResolvedMessageEventHandler(ResolvedMessageEventSource source, QueuedMessageEventArgs e);

    /// <summary>
    /// This stub's event source has no members, so an agent here can only change the recipients
    /// through the event arguments; Exchange's resolved-message source also offers actions on the
    /// message, such as deferring or deleting it.
    /// </summary>
    public class ResolvedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem) { MailItem = mailItem; }
        public MailItem MailItem { get; private set; }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public abstract class RoutingAgent
    {
        protected event ResolvedMessageEventHandler OnResolvedMessage;
        /// <summary>
        /// The host's part: raised once a message's recipients are resolved.
        /// </summary>
        public void RaiseResolvedMessage(MailItem mailItem)
        {
            if (OnResolvedMessage != null)
            {
                OnResolvedMessage(new ResolvedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        public EmailMessage(MimeDocument document) { MimeDocument = document; }
        public MimeDocument MimeDocument { get; private set; }
        public string Subject
        {
            get
            {
                Header header = MimeDocument.RootPart.Headers.FindFirst("Subject");
                return (header == null) ? "" : header.Value;
            }
            set
            {
                Header header = MimeDocument.RootPart.Headers.FindFirst("Subject");
                if (header == null) MimeDocument.RootPart.Headers.Add(new Header("Subject", value));
                else header.Value = value;
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class Header
    {
        public Header(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; private set; }
        public string Value { get; set; }
    }

    public class HeaderList : List<Header>
    {
        /// <summary>
        /// The first header of that name, ignoring case, or null when there is none.
        /// </summary>
        public Header FindFirst(string name)
        {
            return Find(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class MimePart
    {
        public HeaderList Headers { get; } = new HeaderList();
    }

    public class MimeDocument
    {
        public MimePart RootPart { get; } = new MimePart();
        /// <summary>
        /// Reads the header lines up to the first blank line; a line that starts with white space
        /// continues the header before it. The body is not kept.
        /// </summary>
        public static MimeDocument Load(TextReader reader)
        {
            MimeDocument doc = new MimeDocument();
            Header last = null;
            string sLine;
            while (!string.IsNullOrEmpty(sLine = reader.ReadLine()))
            {
                int n = sLine.IndexOf(':');
                if ((last != null) && char.IsWhiteSpace(sLine[0]))
                {
                    last.Value += " " + sLine.Trim();
                }
                else if (n > 0)
                {
                    last = new Header(sLine.Substring(0, n), sLine.Substring(n + 1).Trim());
                    doc.RootPart.Headers.Add(last);
                }
            }
            return doc;
        }
    }
}
