/*
 * Runs the example host's Main in-process against registry values and stub files set through
 * Setup, captures its console output, and compares the override and subject lines it prints. Each
 * test sets its configuration before calling Route. The expected arrays pin both the routing
 * domain taken from a connector address space and the "[RouteBySender DEMO]" subject prefix.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The routing agent as the example host loads it: through RouteBySenderRoutingAgentFactory and
    /// one resolved-message event.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// Its routing domain, relay.example.net, is the override that Routed expects.
        /// </summary>
        private const string sDomainRoute = "SMTP:relay.example.net;1";

        public AgentTests()
        {
            Setup.File("STUB_ACCEPTED_DOMAINS", null);
            Setup.File("STUB_DIRECTORY_LDIF", null);
            // example.com sits in the second row, so a lookup must go past the first; the two
            // lists pair up by index.
            Setup.Registry("EmailDomains", new[] { "other.org", "example.com" },
                "SendConnectorsForDomainsAddressSpace", new[] { "SMTP:other.example.net;1", sDomainRoute });
        }

        /// <summary>
        /// Routes example.com and its subdomains through one connector address space.
        /// </summary>
        private static void Configure(string sAddressSpace, params object[] namesAndValues)
        {
            // Replaces the table with one row and appends any further name/value pairs, e.g.
            // "HandleInternal", "True", to the same Setup.Registry call.
            Setup.Registry(new object[] { "EmailDomains", new[] { "example.com" }, "SendConnectorsForDomainsAddressSpace", new[] { sAddressSpace } }
                .Concat(namesAndValues).ToArray());
        }

        /// <summary>
        /// The example's output: a "recipient -> override" line each, then the subject.
        /// </summary>
        private static string[] Route(string sSender, string sRecipients, params string[] sHeaders)
        {
            // Caller headers come before the fixed Subject line; the empty string ends the header
            // block before the body.
            string sMessage = Setup.Write("message.txt", sHeaders.Concat(new[] { "Subject: Hello", "", "Body" }).ToArray());
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Console output is restored in finally even when Main throws or the assert fails, so
            // later tests don't write into this StringWriter.
            try { Assert.Equal(0, RouteBySenderExample.Program.Main(new[] { sSender, sRecipients, sMessage })); }
            finally { Console.SetOut(console); }
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static readonly string[] Routed = { "a@x.net -> relay.example.net", "Subject: [RouteBySender DEMO] Hello" };
        private static readonly string[] NotRouted = { "a@x.net -> (none)", "Subject: Hello" };

        [Fact]
        public void SenderDomainRoutesEveryRecipientAndPrefixesTheSubjectOnce()
        {
            Assert.Equal(new[] { "a@x.net -> relay.example.net", "b@y.net -> relay.example.net", "Subject: [RouteBySender DEMO] Hello" },
                Route("joe@mail.example.com", "a@x.net,b@y.net"));
        }

        [Fact]
        public void DomainTableMatchesTheDomainAndItsSubdomainsOnly()
        {
            Assert.Equal(Routed, Route("joe@EXAMPLE.com", "a@x.net"));
            // badexample.com ends in "example.com" but is not a subdomain of it, so a plain suffix
            // match would wrongly route it.
            Assert.Equal(NotRouted, Route("joe@badexample.com", "a@x.net"));
            Assert.Equal(NotRouted, Route("joe@unlisted.net", "a@x.net"));
        }

        [Fact]
        public void DomainListsOfUnequalLengthAreIgnored()
        {
            Setup.Registry("EmailDomains", new[] { "example.com" }, "SendConnectorsForDomainsAddressSpace", new[] { sDomainRoute, sDomainRoute });
            Assert.Equal(NotRouted, Route("joe@example.com", "a@x.net"));
        }

        [Theory]
        [InlineData("SMTP:relay.example.net;1")]
        [InlineData("smtp:relay.example.net")]
        [InlineData("relay.example.net;1")]
        [InlineData("relay.example.net")]
        public void ConnectorAddressFormsGiveTheRoutingDomain(string sAddressSpace)
        {
            Configure(sAddressSpace);
            Assert.Equal(Routed, Route("joe@example.com", "a@x.net"));
        }

        [Fact]
        public void RefusedRoutingDomainOverridesNothingAndLeavesTheSubject()
        {
            // A wildcard address space gives no usable routing domain, and the subject is expected
            // unchanged too, so the prefix comes only with a route.
            Configure("SMTP:*.example.net;1");
            Assert.Equal(NotRouted, Route("joe@example.com", "a@x.net"));
        }

        [Fact]
        public void PrioritizedXChooseFromDecidesInsteadOfTheEnvelopeSender()
        {
            Configure(sDomainRoute, "ChooseFromIsPrioritized", "True");
            Assert.Equal(Routed, Route("joe@unlisted.net", "a@x.net", "X-ChooseFrom: \"Boss\" <boss@example.com>"));
            Assert.Equal(Routed, Route("joe@unlisted.net", "a@x.net", "x-choosefrom: <boss@example.com>"));
            // The prioritized header wins even over a sender in the table: the envelope domain
            // would match, but the header's domain doesn't, so nothing is routed.
            Assert.Equal(NotRouted, Route("joe@example.com", "a@x.net", "X-ChooseFrom: <boss@unlisted.net>"));
            Assert.Equal(Routed, Route("joe@example.com", "a@x.net"));

            Configure(sDomainRoute, "ChooseFromIsPrioritized", "False");
            Assert.Equal(NotRouted, Route("joe@unlisted.net", "a@x.net", "X-ChooseFrom: <boss@example.com>"));
        }

        [Fact]
        public void InCorporationRecipientsKeepTheirRouteUnlessHandleInternal()
        {
            Setup.File("STUB_ACCEPTED_DOMAINS", "corp.example Authoritative", "relay.example InternalRelay", "partner.example ExternalRelay");
            Assert.Equal(new[] { "a@corp.example -> (none)", "b@relay.example -> (none)", "c@partner.example -> relay.example.net",
                "d@x.net -> relay.example.net", "Subject: [RouteBySender DEMO] Hello" },
                Route("joe@example.com", "a@corp.example,b@relay.example,c@partner.example,d@x.net"));
            // With only an Authoritative-domain recipient nothing is routed and the subject keeps
            // no prefix; InternalRelay recipients are kept as well, and ExternalRelay recipients
            // are routed.
            Assert.Equal(new[] { "a@corp.example -> (none)", "Subject: Hello" }, Route("joe@example.com", "a@corp.example"));

            Configure(sDomainRoute, "HandleInternal", "True");
            Assert.Equal(new[] { "a@corp.example -> relay.example.net", "Subject: [RouteBySender DEMO] Hello" },
                Route("joe@example.com", "a@corp.example"));
        }

        [Fact]
        public void SenderOutsideTheDomainTableIsRoutedByItsGroup()
        {
            Setup.File("STUB_DIRECTORY_LDIF", Setup.Ldif);
            Setup.Registry("GroupsDN", new[] { "CN=Parent,OU=Groups,DC=corp,DC=example", "cn=static,ou=groups,dc=corp,dc=example" },
                "SendConnectorsForGroupsAddressSpace", new[] { "SMTP:parent.example.net;1", sDomainRoute });
            // The expected route is that of the second address space, whose group DN is written in
            // lower case.
            Assert.Equal(Routed, Route("a.smith@corp.example", "a@x.net"));
            Assert.Equal(NotRouted, Route("carol@corp.example", "a@x.net"));
            // Expected unrouted, so the * is not taken as a directory wildcard.
            Assert.Equal(NotRouted, Route("a*@corp.example", "a@x.net"));

            Setup.File("STUB_DIRECTORY_LDIF", null);
            // Without the directory file the sender passes unrouted and Main still returns 0.
            Assert.Equal(NotRouted, Route("alice@corp.example", "a@x.net"));
        }
    }
}
