using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Base for discovery commands that query the LDS on one host, which is localhost unless given.
    /// </summary>
    internal abstract class LdsDiscoveryCommandBase<TArguments> : ArgumentsActionCommand<TArguments>
        where TArguments : ICloneable, new()
    {
        public const string DefaultDiscoveryHost = "localhost";

        protected LdsDiscoveryCommandBase(CommandLineApplication application, CommandBase parentCommand, int? interactiveUsage, Func<TArguments> createArgumentsFunction)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                interactiveUsage, Check.PassThroughNonNull(createArgumentsFunction, nameof(createArgumentsFunction)))
        {
            // Calls the abstract setter from the constructor, so derived setters must work before
            // their own constructor body runs.
            DiscoveryHost = DefaultDiscoveryHost;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // An omitted host resets to localhost; the help text shows the value as it is when
            // Reset runs.
            AddArgument("discoveryHost",
                "Discovery host (machine running the LDS; default " + DiscoveryHost + ")",
                (_, argument) => DiscoveryHost = DefaultDiscoveryHost,
                (_, argument) => DiscoveryHost = argument.ValueNotNull());
            
            AddParameter("discoveryHost", "<string>");
        }

        protected abstract string DiscoveryHost { get; set; }
    }
}
