// ReSharper disable CheckNamespace
namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Using Directives

    using McMaster.Extensions.CommandLineUtils;

    using OpcLabs.BaseLib.Diagnostics;
    using OpcLabs.BaseLib.Internal;
    using OpcLabs.CommandLine;
    using OpcLabs.CommandLine.Commands;
    using OpcLabs.EasyOpc.UA.Administration;
    using OpcLabs.EasyOpc.UA.Application;

    #endregion

    /// <summary>
    /// Subcommand that shows the application manifest in effect, as a read-only view.
    /// </summary>
    internal class GetEffectiveApplicationManifestCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Constants
        public const string BasicUsageExample = "";
        #endregion

        #region Construction
        public GetEffectiveApplicationManifestCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default, () => VoidObject.Instance)
        {
            application.Description = "Display information from the effective application manifest";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getEffectiveApplicationManifest|geam",
                (app) => { new GetEffectiveApplicationManifestCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand over IEasyUAClientServerApplication;
            // otherwise the cast throws.
            GetEffectiveApplicationManifest(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddUsageExample(BasicUsageExample);
        }
        #endregion

        #region Auxiliary Methods
        private void GetEffectiveApplicationManifest(IEasyUAClientServerApplication clientApplication)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));

            // Remains null when retrieval fails, so the result object is then null rather than a
            // partial manifest.
            IUAReadOnlyApplicationManifest effectiveApplicationManifest = null;
            TryOperation("Getting effective application manifest...",
                () => { effectiveApplicationManifest = clientApplication.GetEffectiveApplicationManifest(); });
            // The read-only manifest interface is passed directly as the result, with no caption.
            SetResultObject(effectiveApplicationManifest, null);
        }
        #endregion
    }
}
