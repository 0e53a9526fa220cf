// ReSharper disable CheckNamespace
namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Using Directives

    using McMaster.Extensions.CommandLineUtils;

    using OpcLabs.BaseLib.Collections.Specialized;
    using OpcLabs.BaseLib.Diagnostics;
    using OpcLabs.BaseLib.Internal;
    using OpcLabs.CommandLine;
    using OpcLabs.CommandLine.Commands;
    using OpcLabs.EasyOpc.UA.Application;

    #endregion

    /// <summary>
    /// Subcommand that shows the host names the application actually uses.
    /// </summary>
    internal class GetEffectiveHostNamesCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Constants
        public const string BasicUsageExample = "";
        #endregion

        #region Construction
        public GetEffectiveHostNamesCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default, () => VoidObject.Instance)
        {
            application.Description = "Display the effective host named determined by the application";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getEffectiveHostNames|gehn",
                (app) => { new GetEffectiveHostNamesCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand over IEasyUAClientServerApplication;
            // otherwise the cast throws.
            GetEffectiveHostNames(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddUsageExample(BasicUsageExample);
        }
        #endregion

        #region Auxiliary Methods
        private void GetEffectiveHostNames(IEasyUAClientServerApplication clientApplication)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));

            // Stays null if the operation fails, and the null is then passed on as the result.
            StringCollection effectiveHostNames = null;
            TryOperation("Getting effective host names...",
                () => { effectiveHostNames = clientApplication.GetEffectiveHostNames(null); });
            // No result caption is given, unlike the assure command's "Was created".
            SetResultObject(effectiveHostNames, null);
        }
        #endregion
    }
}
