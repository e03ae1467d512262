// Stand-in for the mail server's management shell (System.Management.Automation) with its snap-in:
// only the members that Form11 calls. Get-AcceptedDomain reads the transport stand-in's accepted-domains
// file; without STUB_ACCEPTED_DOMAINS the snap-in can't be loaded, as on a machine without the tools.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Exchange.Data.Transport;

namespace System.Management.Automation
{
    public class PSSnapInInfo
    {
        internal PSSnapInInfo() { }
    }

    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class PSObject
    {
        public Dictionary<string, PSPropertyInfo> Properties { get; } = new Dictionary<string, PSPropertyInfo>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        internal bool bSnapInLoaded;

        public static RunspaceConfiguration Create() { return new RunspaceConfiguration(); }

        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(AcceptedDomainCollection.sSetting)))
            {
                throw new PSSnapInException("The snap-in " + name + " is not installed: " + AcceptedDomainCollection.sSetting + " is not set.");
            }
            bSnapInLoaded = true;
            return new PSSnapInInfo();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) { return new Runspace(runspaceConfiguration); }
    }

    public class Runspace
    {
        private readonly RunspaceConfiguration config;
        internal Runspace(RunspaceConfiguration config) { this.config = config; }
        /// <summary>
        /// Open and Close do nothing, so a pipeline runs whether or not its runspace was opened; in
        /// PowerShell, invoking on an unopened runspace throws.
        /// </summary>
        public void Open() { }
        public void Close() { }
        public Pipeline CreatePipeline() { return new Pipeline(config); }
    }

    public class Command
    {
        public Command(string command) { CommandText = command; }
        internal string CommandText { get; private set; }
    }

    public class CommandCollection : Collection<Command>
    {
    }

    public class Pipeline
    {
        private readonly RunspaceConfiguration config;
        internal Pipeline(RunspaceConfiguration config) { this.config = config; }
        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>
        /// Knows one command, Get-AcceptedDomain, once a snap-in is loaded: an object a line of the
        /// accepted-domains file, with DomainName and DomainType.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> results = new Collection<PSObject>();
            foreach (Command command in Commands)
            {
                // Each command runs on its own and their results are appended, whereas PowerShell
                // pipes each command's output into the next.
                if (!config.bSnapInLoaded || !command.CommandText.Equals("Get-AcceptedDomain", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The term '" + command.CommandText + "' is not recognized as a command.");
                }
                foreach (AcceptedDomain domain in new AcceptedDomainCollection().Domains)
                {
                    PSObject result = new PSObject();
                    result.Properties["DomainName"] = new PSPropertyInfo(domain.Name);
                    result.Properties["DomainType"] = new PSPropertyInfo(domain.DomainType);
                    results.Add(result);
                }
            }
            return results;
        }
    }
}
