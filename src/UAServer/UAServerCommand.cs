using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UAServer.GetService;
using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Engine;
using UAServerDemoLibrary;


namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// Command that builds and owns an EasyUAServer as its target object; the subcommands
    /// registered in Reset act on that server.
    /// </summary>
    internal class UAServerCommand :
        TargetObjectCommand<EasyUAServer>
    {

        public UAServerCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), CreateServer, parentCommand, interactiveUsage: 1)
        {
            application.Description = @"Acts as OPC UA server";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("uaServer", app => { new UAServerCommand(app, parentCommand); });
        }

        /// <summary>
        /// Factory passed to the base constructor; the server is configured from the IConfiguration
        /// service, so the command's service provider must supply one or GetRequiredServiceNonNull
        /// fails.
        /// </summary>
        private static EasyUAServer CreateServer(CommandBase command)
        {
            Check.RequiresNotNull(command, nameof(command));

            var server = new EasyUAServer(command.ServiceProvider.GetRequiredServiceNonNull<Microsoft.Extensions.Configuration.IConfiguration>());

            // Clears any nodes the server starts with, so the address space holds only the
            // console, data and demo nodes added below.
            server.Objects.Clear();

            // Add the console nodes
            ConsoleNodes.AddToParent(server.Objects);

            // Add the Data nodes.
            DataNodes.AddToParent(server.Objects);

            // Add the Demo nodes.
            DemoNodes.AddToParent(server.Objects);

            return server;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The first positional argument sets the single endpoint URL; the constructor requires
            // at least one argument.
            AddArgument("endpointUrlString", "Server endpoint URL", (a, argument) => Target.EndpointUrlString = argument.ValueNotNull());

            // Each --EndpointUrlStrings value is appended, so repeating the option adds more
            // endpoints instead of replacing earlier ones.
            AddOption("--EndpointUrlStrings|-eus <url>", @"Endpoint URL strings", CommandOptionType.MultipleValue, (a, option) => Target.EndpointUrlStrings.AddRange(option.ValuesNotNull()));
            // Parsed as a UAMessageSecurityModes value; the two parameters below only describe its
            // syntax in help text.
            AddOption("--MessageSecurityModes|-msm <uaMsml>", @"Message security modes", (a, option) => Target.MessageSecurityModes = ParseEnum<UAMessageSecurityModes>(option.ValueNotNull()));
            AddParameter("uaMessageSecurityMode", EnumUtilities.NameChoiceSyntaxString(typeof(UAMessageSecurityModes)));
            AddParameter("uaMsml", EnumUtilities.MultipleChoiceSyntaxString("<uaMessageSecurityMode>"));

            GetServiceCommand.AddToParent(this);
            ManageCommand.AddToParent(this);
            AddMeshCommand.AddToParent(this);
            StartCommand.AddToParent(this);
            StopCommand.AddToParent(this);

            // An empty example shows that the command can be run with no subcommand.
            AddUsageExample("");
            AddUsageExample("start");
            AddUsageExample("--MessageSecurityModes SecuritySignAndEncrypt start");
        }
    }
}
