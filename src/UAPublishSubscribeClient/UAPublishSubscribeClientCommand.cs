using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Parent command owning the EasyUAPublishSubscribeClient that all its subcommands use as their
    /// target.
    /// </summary>
    internal class UAPublishSubscribeClientCommand : TargetObjectCommand<EasyUAPublishSubscribeClient>
    {
        public UAPublishSubscribeClientCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), CreateTarget, parentCommand, null, 0)
        {
            application.Description = "Provide OPC UA PubSub information model operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("uaPublishSubscribeClient|uapsc", (CommandLineApplication app) =>
                {
                    new UAPublishSubscribeClientCommand(app, parentCommand);
                }
            );
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Subcommands are attached on every reset so that each run starts with a fresh set.
            AccessConfigurationCommand.AddToParent(this);
            AccessSecurityKeyServiceCommand.AddToParent(this);
            GetPublishSubscribeElementCommand.AddToParent(this);
            HasConfigurationFileNodeCommand.AddToParent(this);
            HasConfigurationModelCommand.AddToParent(this);
            HasSecurityKeyServiceModelCommand.AddToParent(this);
            LoadUABinaryConfigurationCommand.AddToParent(this);
        }

        private static EasyUAPublishSubscribeClient CreateTarget(CommandBase command)
        {
            var target = new EasyUAPublishSubscribeClient();
            // An isolated client keeps its connections apart from other client objects in the
            // process.
            target.ClientSelector.Isolated = true;
            return target;
        }
    }
}
