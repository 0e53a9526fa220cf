using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.FileTransfer;

namespace OpcCmd.Commands.UAFileTransferClient
{
    // -----------------------------------------
    // opcCmd uaftc
    //-----------------------------------------
    internal class UAFileTransferClientCommand : TargetObjectCommand<IEasyUAFileTransferClient>
    {
        //-----------------------------------------
        // Initialization

        public UAFileTransferClientCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application), _ => new EasyUAFileTransferClient() {ClientSelector = {Isolated = true}}, parentCommand, interactiveUsage: 0)
        {
            application.Description = "Provide OPC UA file transfer operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("uaFileTransferClient|uaftc", app => new UAFileTransferClientCommand(app, parentCommand));
        }

        /// <summary>
        /// Subcommands are registered on every reset, so each parse starts from a fresh command
        /// tree.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            BrowseTreeCommand.AddToParent(this);
            GetDirectoryContentsCommand.AddToParent(this);
            GetFileInfoCommand.AddToParent(this);
            // GetFileProviderCommand casts its parent to TargetObjectCommand of the file transfer
            // client, so it must stay under this command.
            GetFileProviderCommand.AddToParent(this);
        }
    }
}
