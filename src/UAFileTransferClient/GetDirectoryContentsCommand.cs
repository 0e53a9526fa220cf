using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.FileProviders;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.FileProvider.DirectoryContents;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.FileTransfer;

namespace OpcCmd.Commands.UAFileTransferClient
{
    /// <summary>
    /// Command "getDirectoryContents": lists a server-side directory through a chained
    /// file-provider command.
    /// </summary>
    internal class GetDirectoryContentsCommand : CommandBase
    {
        public const string BasicUsageExample = "opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem";

        public GetDirectoryContentsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null)
        {
            application.Description = "Get a directory contents on given endpoint and node";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getDirectoryContents|gdc", (CommandLineApplication app) =>
                {
                    new GetDirectoryContentsCommand(app, parentCommand);
                }
            );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The chained command does the argument parsing and output; this lambda only supplies
            // the tree position for the parsed subpath.
            ChainedCommand = new DirectoryContentsCommand(Application, (CommandBase command) =>
                {
                    var subpath = ((DirectoryContentsCommand)command).Subpath;
                    // The parent's target is cast to IEasyUAFileTransferClient; a parent of
                    // another kind throws.
                    var fileTransfer = (IEasyUAFileTransferClient)((TargetObjectCommand)ParentCommand).Target;
                    var writableDirectoryContents = fileTransfer.GetWritableDirectoryContents(CurrentEndpointDescriptor,
                        CurrentNodeDescriptor, subpath);
                    // The position wraps the writable directory contents with its subpath; the
                    // first three arguments are left null.
                    return new FileSystemNodeTreePosition(null, null, null, writableDirectoryContents, subpath);
                }, this, 5, 2);
        }

        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;
        private UANodeDescriptor CurrentNodeDescriptor { get; set; } = UANodeDescriptor.Null;

        protected override void Reset(CommandBase parentCommand)
        {
            // Endpoint and node options are registered before base.Reset so that they come ahead
            // of the options the base adds.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            UACommandParts.NodeDescriptor(this, () => CurrentNodeDescriptor, descriptor => CurrentNodeDescriptor = descriptor);

            base.Reset(parentCommand);

            AddUsageExample(BasicUsageExample);
            // Shows supplying endpoint user credentials as user:password.
            AddUsageExample("opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem --EndpointUser root:secret");
        }
    }
}
