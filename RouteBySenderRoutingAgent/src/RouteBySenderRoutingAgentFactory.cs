using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace RouteBySenderRoutingAgent
{
    /// <summary>
    /// Implements a RoutingAgentFactory that returns a SRoutingAgent.
    /// </summary>
    public class RouteBySenderRoutingAgentFactory : RoutingAgentFactory
    {
        /// <summary>
        /// Creates an instance of SRoutingAgent.
        /// </summary>
        /// <param name="server">
        /// Provides a reference to the SmtpServer instance so you can retrieve agent configuration from the SmtpServer.
        /// </param>
        /// <returns>
        /// An instance of SRoutingAgent.
        /// </returns>
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // A new agent is created for each call, and each one shares the given SmtpServer for
            // its accepted-domain lookups.
            return new SRoutingAgent(server);
        }
    }
}
