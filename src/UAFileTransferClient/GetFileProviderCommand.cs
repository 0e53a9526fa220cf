using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.FileProvider;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.FileTransfer;

namespace OpcCmd.Commands.UAFileTransferClient
{
    //-----------------------------------------
    // opcCmd uaftc getFileProvider
    //-----------------------------------------
    internal class GetFileProviderCommand : CommandBase
    {
        public const string BasicUsageExample = "opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem";

        //-----------------------------------------
        // Initialization

        public GetFileProviderCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application), parentCommand, Always.PassThroughNonNull(parentCommand).ServiceProvider)
        {
            application.Description = "Get a file provider on given endpoint and node";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // The text after the bar is the short alias, so "gfp" works like "getFileProvider".
            parentCommand.AddCommand("getFileProvider|gfp", app => new GetFileProviderCommand(app, parentCommand));
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Chains into the generic file provider commands so their subcommands operate on the
            // OPC UA file system node; the depth argument is 2.
            ChainedCommand = new FileProviderCommand(Application,
                command =>
                {
                    // The parent is always a UAFileTransferClientCommand, so its Target is the
                    // file transfer client; the provider is created lazily, only when the chained
                    // command runs, using the endpoint and node parsed by Reset.
                    var fileProvider = ((TargetObjectCommand<IEasyUAFileTransferClient>) ParentCommand).Target.GetWritableFileProvider(CurrentEndpointDescriptor, CurrentNodeDescriptor);
                    // The position starts at the root of the provider, with no parent and no name.
                    return new FileSystemNodeTreePosition(null, null, fileProvider);
                },
                this,
                2
            );
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Registers the endpoint and node arguments; they stay Null until parsed.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            UACommandParts.NodeDescriptor(this, () => CurrentNodeDescriptor, descriptor => CurrentNodeDescriptor = descriptor);
            AddUsageExample(BasicUsageExample);
            AddUsageExample("opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem --EndpointUser root:secret");
        }


        //-----------------------------------------
        // Command line parameters
        
        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;
        /// <summary>
        /// Defaults to Null rather than null, so the getters never hand out a null descriptor
        /// before parsing.
        /// </summary>
        private UANodeDescriptor CurrentNodeDescriptor { get; set; } = UANodeDescriptor.Null;
    }
}
