using System.Diagnostics.CodeAnalysis;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Takes no arguments; the only input is the target application taken from the parent command.
    /// </summary>
    internal class GetApplicationElementCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Public methods

        public const string BasicUsageExample = "";

        public GetApplicationElementCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: null,
                () => VoidObject.Instance)
        {
            application.Description = "Display application registration information";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("getApplicationElement|gae", app => { new GetApplicationElementCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            // The cast assumes this command is registered only under a parent targeting
            // IEasyUAClientServerApplication.
            GetApplicationElement(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void GetApplicationElement(IEasyUAClientServerApplication clientApplication)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));

            UAApplicationElement applicationElement = null;
            // If the call fails, applicationElement stays null and null is still passed to
            // SetResultObject below.
            _ = TryOperation("Getting application element...", delegate
            {
                applicationElement = clientApplication.GetApplicationElement();
            });

            SetResultObject(applicationElement, null);
        }

        #endregion
    }
}
