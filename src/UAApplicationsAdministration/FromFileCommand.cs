using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Administration.Internal;
using OpcLabs.EasyOpc.UA.Application;
using OpcCmd.Commands.UAClientServerApplication;

namespace OpcCmd.Commands.UAApplicationsAdministration
{
    internal class FromFileCommand : CommandBase
    {
        /// <summary>
        /// Stays empty when --configuration is absent. BeforeRun passes it on unchanged.
        /// </summary>
        private string _configurationFile = "";
        private IEasyUAClientServerApplication _clientApplication;

        public FromFileCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                parentCommand.PassThroughNonNull(nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Manage OPC UA application specified by a file";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("fromFile|ff",
                app => new FromFileCommand(app, parentCommand)
            );
        }

        protected override void BeforeRun()
        {
            base.BeforeRun();

            // The cast holds only under ApplicationsAdministrationCommand, which registers this
            // command. Any other parent throws InvalidCastException.
            var uaApplicationsAdministration = ((ApplicationsAdministrationCommand) ParentCommand).Target;
            // Created in BeforeRun, after the options are parsed, so the final configuration path
            // is used. The chained command reads it later through its lazy getter.
            _clientApplication =
                uaApplicationsAdministration.FromApplicationConfigurationFile(_configurationFile);
        }

        protected override void Initialize()
        {
            base.Initialize();

            ChainedCommand = new UAClientServerApplicationCommand
            (
                Application,
                // This is lazy, so that we don't do a costly operation here, such as accessing a job that doesn't exist
                _ => _clientApplication,
                this
            );
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            #region "configuration" option
            // Per the help text, .Config.xml is the default extension; for example "Server" would
            // become "Server.Config.xml".
            AddOption("--configuration|-c <filePath>",
                "File path of the application configuration (default extension .Config.xml)",
                (_, option) => _configurationFile =
                    PathUtilities.WeakChangeExtension(option.ValueNotNull(), ".Config.xml"));
            #endregion
        }
    }
}
