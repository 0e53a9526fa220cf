using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.FileProviders;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.FileProvider.FileInfo;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.FileTransfer;

namespace OpcCmd.Commands.UAFileTransferClient
{
    /// <summary>
    /// Command "getFileInfo": shows details of one server-side file or directory through a chained
    /// file-provider command.
    /// </summary>
    internal class GetFileInfoCommand : CommandBase
    {
        public const string BasicUsageExample = "opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.TextFile";

        public GetFileInfoCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null)
        {
            application.Description = "Get a file info on given endpoint and node";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getFileInfo|gfi", (CommandLineApplication app) =>
                {
                    new GetFileInfoCommand(app, parentCommand);
                }
            );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The chained command parses the subpath and prints the result; this lambda resolves
            // it against the chosen endpoint and node.
            ChainedCommand = new FileInfoCommand(Application, (CommandBase command) =>
                {
                    var subpath = ((FileInfoCommand)command).Subpath;
                    // The parent's target must be an IEasyUAFileTransferClient or the cast throws.
                    var fileTransfer = (IEasyUAFileTransferClient)((TargetObjectCommand)ParentCommand).Target;
                    var writableFileInfo = fileTransfer.GetWritableFileInfo(CurrentEndpointDescriptor, CurrentNodeDescriptor, subpath);
                    // Wraps the writable file info with its subpath; the first three arguments are
                    // left null.
                    return new FileSystemNodeTreePosition(null, null, null, writableFileInfo, subpath);
                }, this, 2);
        }

        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;
        private UANodeDescriptor CurrentNodeDescriptor { get; set; } = UANodeDescriptor.Null;

        protected override void Reset(CommandBase parentCommand)
        {
            // Registered before base.Reset so that these options come ahead of the base options.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            UACommandParts.NodeDescriptor(this, () => CurrentNodeDescriptor, descriptor => CurrentNodeDescriptor = descriptor);

            base.Reset(parentCommand);

            AddUsageExample(BasicUsageExample);
            AddUsageExample("opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.TextFile --EndpointUser root:secret");
        }
    }
}
