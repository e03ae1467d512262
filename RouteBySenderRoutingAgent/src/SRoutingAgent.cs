/*
 * Reroutes resolved messages according to who sent them. The handler takes a sender address, from
 * the X-ChooseFrom header when that setting is on and otherwise from the envelope sender. It maps
 * the sender's domain to a send connector address space through two parallel registry lists. If
 * that gives nothing, it maps the sender's directory group membership through a second pair of
 * lists. GetRoutingDomain cuts the chosen entry down to a bare domain, and each recipient not
 * skipped as internal gets a routing override to it. Settings are reread from the registry for
 * every message, and most external calls sit in empty catches, so a failure leaves the message on
 * its normal route.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Win32;
using System.DirectoryServices;

namespace RouteBySenderRoutingAgent
{
    /// <summary>
    /// This class implements a routing agent. It provides an event handler for the
    /// OnResolvedMessage event.
    /// </summary>
    public class SRoutingAgent : RoutingAgent
    {
        // SmtpServe object containing agent configuration.
        private SmtpServer server;

        /// <summary>
        /// Initializes an instance of SRoutingAgent. Sets the value of the private
        /// field that holds a reference to the SmtpServer containing the
        /// agent configuration. Hooks the OnResolvedMessage event.
        /// </summary>
        public SRoutingAgent(SmtpServer server)
        {
            // Store a reference to the SmtpServer for later use.
            this.server = server;

            // Subscribing here sends every resolved message handled by this agent instance through
            // the handler below.
            this.OnResolvedMessage += new ResolvedMessageEventHandler(SRoutingAgent_OnResolvedMessage);
        }

        /// <summary>
        /// Works in fixed steps: choose the sender address and its domain, find a routing domain
        /// (domain lists first, then group lists), override eligible recipients, then tag the
        /// subject. Each step runs only if the one before produced a non-empty value.
        /// </summary>
        private void SRoutingAgent_OnResolvedMessage(ResolvedMessageEventSource source, QueuedMessageEventArgs e)
        {
            MailItem mailItem = null;
            // A failure reading the mail item is treated like a missing item, and the message is
            // left untouched.
            try { mailItem = e.MailItem; } catch { }
            if (mailItem != null)
            {
                EnvelopeRecipientCollection recipients = null;
                int recpCount = 0;
                try
                {
                    recipients = mailItem.Recipients;
                    if (recipients != null) recpCount = recipients.Count;
                }
                catch { }
                
                // With no recipients there is nothing to override, so the registry and directory
                // lookups are skipped entirely.
                if ((recipients != null) && (recpCount > 0))
                {
                    string sFrom = "";
                    string sDomainFrom = "";
                    // A missing, unreadable or unparseable setting reads as false, so the header
                    // is only consulted when the setting is explicitly enabled.
                    bool bChooseFromIsPrioritized = ReadRegBoolean("ChooseFromIsPrioritized");
                    if (bChooseFromIsPrioritized) 
                    { // choose from in x-header is prioritized
                        string s_XChooseFrom = "";
                        try
                        {
                            // Read the 'X-ChooseFrom' value
                            EmailMessage msg = mailItem.Message;
                            if (msg != null)
                            {
                                MimeDocument doc = msg.MimeDocument;
                                if (doc != null)
                                {
                                    MimePart part = doc.RootPart;
                                    if (part != null)
                                    {
                                        HeaderList headers = part.Headers;
                                        if (headers != null)
                                        {
                                            // Any failure along this chain, including a missing
                                            // header, is caught below and leaves s_XChooseFrom
                                            // empty, which falls back to the envelope sender.
                                            s_XChooseFrom = headers.FindFirst("X-ChooseFrom").Value.Trim();
                                            headers = null;
                                        }
                                        part = null;
                                    }
                                    doc = null;
                                }
                                msg = null;
                            }
                            // From: "Name" <emailaddr.@sub.domain.tld>
                            // From: <emailaddr.@sub.domain.tld>
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(s_XChooseFrom))
                        {
                            sFrom = s_XChooseFrom;

                            if (sFrom.EndsWith(">")) // remove ">" at the end (if any)
                                sFrom = sFrom.Substring(0, sFrom.Length - 1);

                            // If "<" is the last character, the text is left as it is, because
                            // nothing would remain after it.
                            int nFirst = sFrom.LastIndexOf("<");
                            if ((nFirst > -1) && (nFirst < sFrom.Length - 1)) // remove all before "<" (if any)
                                sFrom = sFrom.Substring(nFirst + 1);

                            nFirst = sFrom.LastIndexOf("@");
                            if ((nFirst > -1) && (nFirst < sFrom.Length - 1)) // get [sub].domain.tld
                                sDomainFrom = sFrom.Substring(nFirst + 1);
                        }
                    }
                    // The fallback runs only when sFrom is empty. A header value with no "@" sets
                    // sFrom but not sDomainFrom, so there is no fallback and the check below stops
                    // the routing.
                    if (string.IsNullOrEmpty(sFrom))
                    { // X-ChooseFrom was either not present or not prioritized
                        try
                        {
                            RoutingAddress adFrom = mailItem.FromAddress;
                            try { sFrom = adFrom.ToString(); } catch { }
                            try { sDomainFrom = adFrom.DomainPart; } catch { }
                        }
                        catch { }
                    }
                    // Both values are required: sFrom drives the directory group search and
                    // sDomainFrom drives the domain list match.
                    if ((!string.IsNullOrEmpty(sFrom)) && (!string.IsNullOrEmpty(sDomainFrom)))
                    { // we have an email and corresponding domain;
                      // let's proceed with finding the necessary Send Connector
                        string RoutingDomain = "";
                        // EmailDomains[n] pairs with SendConnectorsForDomainsAddressSpace[n]. If
                        // either list is missing or their lengths differ, domain matching is
                        // skipped and only the group lookup can set the route.
                        string[] EmailDomains = ReadRegArr("EmailDomains");
                        string[] SendConnectorsForDomainsAddressSpace = ReadRegArr("SendConnectorsForDomainsAddressSpace");
                        if ((EmailDomains != null) && (SendConnectorsForDomainsAddressSpace != null) &&
                            (EmailDomains.Length == SendConnectorsForDomainsAddressSpace.Length))
                        { // search the SendConnectorsForDomainsAddressSpace 
                            // for the corresponding Send Connector to route with
                            for (int n = 0; n < EmailDomains.Length; n++)
                            {
                                // The domain itself and its subdomains match, so "example.com" also
                                // matches "mail.example.com" but not "badexample.com"; the first listed
                                // entry that yields a non-empty routing domain wins.
                                if ((!string.IsNullOrEmpty(EmailDomains[n])) &&
                                    (sDomainFrom.Equals(EmailDomains[n], StringComparison.OrdinalIgnoreCase) ||
                                     sDomainFrom.EndsWith("." + EmailDomains[n], StringComparison.OrdinalIgnoreCase)))
                                {
                                    // An entry that reduces to an empty string does not stop the
                                    // loop, so a later matching domain can still supply the route.
                                    RoutingDomain = GetRoutingDomain(SendConnectorsForDomainsAddressSpace[n]);
                                    if (!string.IsNullOrEmpty(RoutingDomain)) break;
                                }
                            }
                        }
                        // Group membership is consulted only when no domain entry produced a
                        // routing domain.
                        if (string.IsNullOrEmpty(RoutingDomain))
                        {
                            // no domains were found; 
                            // AND let's try with groupsDN
                            string[] SDG_DNs = ReadRegArr("GroupsDN");
                            // GroupsDN[i] pairs with SendConnectorsForGroupsAddressSpace[i], under
                            // the same length rule as the domain lists.
                            string[] SendConnectorsForGroupsAddressSpace = ReadRegArr("SendConnectorsForGroupsAddressSpace");
                            if ((SDG_DNs != null) && (SendConnectorsForGroupsAddressSpace != null) &&
                                (SDG_DNs.Length == SendConnectorsForGroupsAddressSpace.Length))
                            {
                                // -1 means no match, and it also stays -1 when the directory
                                // lookup throws.
                                int nSDG = -1;
                                // A directory that can't be bound counts as no match.
                                try { nSDG = MemberOfGroupsAddr(sFrom, SDG_DNs); }
                                catch { }
                                // The range check keeps the returned index inside the paired
                                // array.
                                if ((nSDG > -1) && (nSDG < SDG_DNs.Length))
                                {
                                    RoutingDomain = GetRoutingDomain(SendConnectorsForGroupsAddressSpace[nSDG]);
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(RoutingDomain))
                        {
                            // This is set only when at least one SetRoutingOverride call
                            // succeeded. It decides whether the subject is tagged.
                            bool wereOverridden = false;
                            // False, the default when unset, means recipients whose domain is an
                            // accepted in-corporation domain keep their normal routing.
                            bool bHandleInternal = ReadRegBoolean("HandleInternal");
                            // now override the routing
                            for (int i = 0; i < recpCount; i++)
                            {
                                EnvelopeRecipient recp = null;
                                try { recp = recipients[i]; } catch { }
                                if (recp != null)
                                {
                                    bool bSkip = false;
                                    if (!bHandleInternal)
                                    { // the reg setting is 'skip internal'
                                        // If IsInternal cannot resolve the domain it returns
                                        // false, so the recipient is treated as external and gets
                                        // overridden.
                                        bSkip = IsInternal(recp); // so we must not handle internal
                                    }
                                    if (!bSkip)
                                    { // all is fine, let's handle it
                                        try
                                        {
                                            // A routing domain string the constructor rejects
                                            // throws here. The catch skips only this recipient,
                                            // and the loop continues with the rest.
                                            RoutingDomain RtDm = new RoutingDomain(RoutingDomain);
                                            recp.SetRoutingOverride(RtDm);
                                            wereOverridden = true; // so, at least one recp has been overridden
                                        }
                                        catch { }
                                    }
                                }
                            }
                            if (wereOverridden)
                            { // if at least one recp has been handled,
                                // then modify the subject - for debug purposes only
                                EmailMessage msg = null;
                                try { msg = mailItem.Message; } catch { }
                                if (msg != null)
                                {
                                    // The prefix is added once per pass through this handler and
                                    // only after a successful override.
                                    msg.Subject = "[RouteBySender DEMO] " + msg.Subject;
                                    msg = null;
                                }
                            }
                        }
                    }
                    recipients = null;
                }
            }
        }

        /// <summary>
        /// Returns true only when the recipient's domain is found among the server's accepted
        /// domains and flagged IsInCorporation. Every failure or missing value yields false.
        /// </summary>
        private bool IsInternal(EnvelopeRecipient recp)
        {
            bool bInternal = false;
            if (recp != null)
            {
                string s = null;
                try { s = recp.Address.DomainPart; }
                catch { }
                if (!string.IsNullOrEmpty(s))
                {
                    AcceptedDomainCollection domains = null;
                    try { domains = this.server.AcceptedDomains; }
                    catch { }
                    if (domains != null)
                    {
                        AcceptedDomain dom = null;
                        try { dom = domains.Find(s); }
                        catch { }
                        if (dom != null)
                        {
                            bInternal = dom.IsInCorporation;
                            dom = null;
                        }
                        domains = null;
                    }
                }
            }
            return bInternal;
        }

        /// <summary>
        /// Strips the text up to and including ":" and the text from ";" onward. For
        /// "(SMTP:somedomain.com;1)", u is "(SMTP" and w is "1)", so replacing "(SMTP:" and ";1)"
        /// leaves "somedomain.com". With no colon, only the suffix is removed.
        /// </summary>
        static string GetRoutingDomain(string s)
        {
            // ex. s = "(SMTP:somedomain.com;1)" -> "somedomain.com"
            string result = "";
            if (!string.IsNullOrEmpty(s))
            {
                string u = "";
                string v = s;
                string w = "";
                int fpos = s.IndexOf(':');
                // The position must be above 1, so a prefix needs at least two characters before
                // ":" to be removed.
                if (fpos > 1)
                {  // prefix
                    u = s.Substring(0, fpos);
                }
                fpos = s.IndexOf(';');
                if (fpos > 0)
                {  // suffix
                    w = s.Substring(fpos + 1);
                }
                if (!string.IsNullOrEmpty(u))
                    v = v.Replace(u + ":", "");
                if (!string.IsNullOrEmpty(w))
                    v = v.Replace(";" + w, "");
                if (!string.IsNullOrEmpty(v))
                    result = v;
            }
            return result;
        }

        /// <summary>
        /// Returns the index in sDGDNs of the first configured group found while walking the user's
        /// MemberOf values, or -1. Binding errors propagate to the caller.
        /// </summary>
        static int MemberOfGroupsAddr(string email, string[] sDGDNs)
        {
            int n = -1;
            // Reads the global catalog rootDSE to learn which catalog server's host to bind to for
            // the search.
            using (var dse = new DirectoryEntry("GC://rootdse"))
            {
                string sDCHost = dse.Invoke("GET", new object[] { "dnshostname" }).ToString();
                string sDC = "GC://" + sDCHost;
                using (var de = new DirectoryEntry(sDC))
                {
                    using (var searcher = new DirectorySearcher(de))
                    {
                        // The leading wildcard allows any text before the smtp: prefix. Escaping
                        // keeps characters in the address such as * or parentheses from changing
                        // the filter.
                        searcher.Filter = "(proxyAddresses=*smtp:" + EscapeLdapFilterValue(email) + ")";
                        SearchResult result = null;
                        // A search error is treated the same as no user being found; errors from
                        // the rootdse bind are caught where this method is called.
                        try { result = searcher.FindOne(); }
                        catch { }
                        if (result != null)
                        {
                            using (DirectoryEntry user = result.GetDirectoryEntry())
                            {
                                // The outer loop follows the user's MemberOf order, not the
                                // configured order. With MemberOf [B, A] and configured [A, B],
                                // the result is 1, for B.
                                foreach (string sDGDN in user.Properties["MemberOf"])
                                {
                                    for (int i = 0; i < sDGDNs.Length; i++)
                                    {
                                        // The DNs are compared case-insensitively but otherwise
                                        // exactly, so configured group DNs must match the stored
                                        // form character for character.
                                        if (sDGDN.Equals(sDGDNs[i], StringComparison.OrdinalIgnoreCase))
                                        {
                                            n = i;
                                            break;
                                        }
                                    }
                                    if (n != -1) break;
                                }
                            }
                        }
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Escapes filter metacharacters as backslash plus two hex digits. "a*b" becomes "a\2ab"
        /// and "(x)" becomes "\28x\29". Null or empty input is returned unchanged.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both registry readers open this subkey under HKEY_LOCAL_MACHINE on every call, so
        /// changed settings apply to the next message without restarting.
        /// </summary>
        static private string sSubKey = @"SOFTWARE\GarnoVo\RouteBySender";

        /// <summary>
        /// Returns the multi-string value, or null when the key or value is missing, the value is
        /// not a string array, or it holds a single empty entry.
        /// </summary>
        static private string[] ReadRegArr(string KeyName)
        {
            string[] s = null;
            try
            {
                RegistryKey rk = Registry.LocalMachine;  // localmachine
                RegistryKey sk1 = rk.OpenSubKey(sSubKey);  // subkey
                if (sk1 != null)
                { // read
                    s = (string[])sk1.GetValue(KeyName);
                    sk1.Close();
                    // A missing value leaves s null, so s.Length throws. The catch turns that into
                    // a null result after the key is already closed.
                    if ((s.Length == 1) && (string.IsNullOrEmpty(s[0]))) s = null;
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Returns false unless the value converts to true. Convert.ToBoolean accepts
        /// "True"/"False" strings and treats nonzero numbers as true. A null value gives false, and
        /// an unparseable string is caught and also gives false.
        /// </summary>
        static private bool ReadRegBoolean(string KeyName)
        {
            bool b = false;
            RegistryKey sk1 = null;
            try
            {
                RegistryKey rk = Registry.LocalMachine;  // localmachine
                sk1 = rk.OpenSubKey(sSubKey);  // subkey
            }
            catch { }
            if (sk1 != null)
            { // read
                try { b = Convert.ToBoolean(sk1.GetValue(KeyName)); }
                catch { }
                // Closing happens even when the conversion fails, because only the conversion sits
                // inside the inner try.
                sk1.Close();
            }
            return b;
        }
    }
}
