using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.FileTransfer;
using OpcLabs.EasyOpc.UA.FileTransfer.Graphs;

namespace OpcCmd.Commands.UAFileTransferClient
{
    /// <summary>
    /// Command "browseTree".
    /// </summary>
    internal class BrowseTreeCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem";

        public BrowseTreeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => VoidObject.Instance)
        {
            application.Description = "Browse a tree of OPC UA file transfer objects";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("browseTree|bt", (CommandLineApplication app) =>
                {
                    new BrowseTreeCommand(app, parentCommand);
                }
            );
        }

        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand of IEasyUAFileTransferClient; a different
            // parent type throws InvalidCastException.
            BrowseTree(((TargetObjectCommand<IEasyUAFileTransferClient>)ParentCommand).Target, CurrentEndpointDescriptor, CurrentNodeDescriptor, _includeFiles);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            UACommandParts.NodeDescriptor(this, () => CurrentNodeDescriptor, descriptor => CurrentNodeDescriptor = descriptor);
            // SingleOrNoValue lets "--includeFiles" alone mean true, while "--includeFiles:False"
            // turns files off.
            AddOption("--includeFiles|-if <bool>", $"Include file entries in the tree (default {_includeFiles})",
                CommandOptionType.SingleOrNoValue,
                (_, option) => _includeFiles = true,
                (_, option) =>
                    {
                        // Given without a value, the option means true; bool.Parse throws on text
                        // other than true or false, in any letter case.
                        _includeFiles = option.Value() is not { } value || bool.Parse(value);
                    }
            );
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
            AddUsageExample("opc.tcp://localhost:48030 nsu=http://www.unifiedautomation.com/DemoServer/;s=Demo.Files.FileSystem --includeFiles:False");
        }

        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;
        private UANodeDescriptor CurrentNodeDescriptor { get; set; } = UANodeDescriptor.Null;
        /// <summary>
        /// Defaults to true, so files are listed unless the user turns them off.
        /// </summary>
        private bool _includeFiles = true;

        private void BrowseTree(IEasyUAFileTransfer fileTransfer, UAEndpointDescriptor endpointDescriptor,
            UANodeDescriptor directoryNodeDescriptor, bool includeFiles)
        {
            // Only the client is checked; the endpoint and node descriptors go to BrowseTree
            // unchecked.
            Check.RequiresNotNull(fileTransfer, nameof(fileTransfer));

            ITreeTraversable<UAFileTransferNodeTreePosition>? treeTraversable = null;
            if (!TryOperation("Browsing OPC UA file transfer tree...", () =>
                {
                    // The result is a traversable tree rooted at the given directory node.
                    treeTraversable = fileTransfer.BrowseTree(endpointDescriptor, directoryNodeDescriptor, includeFiles);
                }))
                return;
            SetResultObject(treeTraversable);
        }
    }
}
