using System;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// The "addMesh" command.
    /// </summary>
    public class AddMeshCommand : ActionCommand
    {
        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample = "PerformanceNodes 20000";

        /// <summary>
        /// Constructor.
        /// </summary>
        public AddMeshCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand)
        {
            // Only the mesh name "PerformanceNodes" is recognized; the parameter is specific to
            // each mesh.
            application.Description = "Adds nodes to the OPC UA server address space mesh.";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("addMesh", app => new AddMeshCommand(app, parentCommand));
        }

        /// <summary>
        /// The UA server.
        /// </summary>
        public EasyUAServer Server => ((UAServerCommand)ParentCommand).Target;

        /// <summary>
        /// The mesh name.
        /// </summary>
        private string _meshName = "";

        /// <summary>
        /// The parameter.
        /// </summary>
        private string _parameter = "";

        /// <inheritdoc />
        protected override bool ExecuteCommand()
        {
            // The command always reports success; an unknown mesh name or a failed parse surfaces
            // as an exception instead.
            ExecuteAddMesh(Server, _meshName, _parameter);
            return true;
        }

        /// <inheritdoc />
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Both arguments default to empty strings, so a missing parameter lets the mesh use
            // its own default.
            AddArgument("meshName", "Mesh name", (application, argument)
                => _meshName = argument.ValueNotNull());
            AddArgument("parameter", "Mesh-specific parameter", (application, argument)
                => _parameter = argument.ValueNotNull());

            AddUsageExample(BasicUsageExample);
        }

        private void ExecuteAddMesh(EasyUAServer server, string meshName, string parameter)
        {
            Check.RequiresNotNull(server, nameof(server));
            Check.RequiresNotNull(meshName, nameof(meshName));
            Check.RequiresNotNull(parameter, nameof(parameter));

            // The mesh name match is exact and case-sensitive.
            switch (meshName)
            {
                case "PerformanceNodes":
                    // The nodes are created under the Objects folder of the server.
                    PerformanceNodes.AddToParent(server.Objects, parameter);
                    break;
                default:
                    throw new ArgumentException("Unknown mesh name.");
            }
        }
    }
}
