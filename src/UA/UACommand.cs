using OpcLabs.BaseLib.Diagnostics;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UA.NodeId;
using OpcCmd.Commands.UA.QualifiedName;

namespace OpcCmd.Commands.UA
{
    /// <summary>
    /// Command to work with OPC UA-specific information.
    /// </summary>
    internal class UACommand : CommonCommand
    {
        #region Static parts

        /// <summary>
        /// Usage examples.
        /// </summary>
        public static readonly string UsageExamples = @"
Decode a status code from its hexadecimal numerical value:
  OpcCmd ua statusCode 0x80010000
";

        /// <summary>
        /// Adds this command to the given <paramref name="parentCommand" />.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // A null parent would have nowhere to register the command, so it is rejected before
            // any registration happens.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // The factory runs later, when the command line selects "ua"; the parent captured here
            // becomes the new command's parent.
            parentCommand.AddCommand(
                "ua",
                app => new UACommand(app, parentCommand));
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// The Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public UACommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                  Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null, 0)
        {
            // This text is what the help output shows for the "ua" command.
            application.Description = "Provide static OPC UA information";
        }

        #endregion

        #region Abstract Implementation

        /// <summary>
        /// Makes usage examples part of the help.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        protected override string MakeUsageExamples(string prefix)
        {
            Always.RequiresNotNull(prefix, nameof(prefix));

            // The command's own examples are appended after whatever the base help produces, under
            // a fixed "Usage examples:" heading.
            return base.MakeUsageExamples(prefix) + "\nUsage examples:\n" + UsageExamples;
        }

        #endregion

        #region Overridden Implementation

        /// <summary>
        /// Resets the command to as it was at the construction.
        /// </summary>
        /// <param name="parentCommand"></param>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first so the subcommands below are added to a freshly reset
            // command.
            base.Reset(parentCommand);

            // Subcommands are added again on every reset, so a reset rebuilds the whole "ua"
            // subtree.
            NodeIdCommand.AddToParent(this);
            QualifiedNameCommand.AddToParent(this);
            StatusCodeCommand.AddToParent(this);
        }

        #endregion
    }
}
