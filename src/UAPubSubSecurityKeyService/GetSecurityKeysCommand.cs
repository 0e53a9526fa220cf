using System;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Security.KeyManagement;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;


namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Represents the command to retrieve the security keys for a security group from the PubSub security key service.
    /// </summary>
    internal class GetSecurityKeysCommand :
        ArgumentsActionCommand<UAGetSecurityKeysArguments>
    {
        #region Constructor

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="application">Command-line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public GetSecurityKeysCommand(CommandLineApplication application, CommandBase parentCommand)
            :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, interactiveUsage: -1, createArgumentsFunction: () => new UAGetSecurityKeysArguments())
        {
            application.Description = @"Retrieve the security keys for a security group";
        }

        #endregion

        /// <summary>
        /// Adds this command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getSecurityKeys|gsk", app => { new GetSecurityKeysCommand(app, parentCommand); });
        }

        /// <summary>
        /// Executes the command itself.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            this.GetSecurityKeys(((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)this.ParentCommand).Target, this.CurrentArguments);

            return true;
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            this.AddArgument("securityGroupId", "Id of the security group", (_, argument) => CurrentArguments.SecurityGroupId = argument.ValueNotNull());
            // Parsed with uint.Parse, so a negative or non-numeric value throws FormatException or
            // OverflowException. A value of 0 asks for the current token.
            this.AddArgument("startingTokenId", "Starting token Id (0 for the current token)", (_, argument) => CurrentArguments.StartingTokenId = uint.Parse(argument.ValueNotNull()));
            // Also parsed as a uint, so the count cannot be negative.
            this.AddArgument("requestedKeyCount", "Number of requested keys that should be returned", (_, argument) => CurrentArguments.RequestedKeyCount = uint.Parse(argument.ValueNotNull()));

            RepeatCommand.AddToParent(this);
        }

        private void GetSecurityKeys(IUAReadOnlyPubSubSecurityKeyService pubSubSecurityKeyService, UAGetSecurityKeysArguments getSecurityKeysArguments)
        {
            Check.RequiresNotNull(pubSubSecurityKeyService, nameof(pubSubSecurityKeyService));
            Check.RequiresNotNull(getSecurityKeysArguments, nameof(getSecurityKeysArguments));

            SecurityKeysInfo securityKeysInfo = null;

            if (!TryOperation(@"Getting security keys...", () =>
            {
                securityKeysInfo = pubSubSecurityKeyService.GetSecurityKeys(getSecurityKeysArguments);
            }))
                return;

            // The keys are kept for printing on their own; the copy below has them replaced by an
            // empty array, and the result itself keeps them.
            var keys = securityKeysInfo.Keys;
            // The copy without keys is printed first, so the metadata stays readable, and the keys
            // are printed separately as dense strings.
            var abbreviatedSecurityKeysInfo = new SecurityKeysInfo(securityKeysInfo)
            {
                Keys = Array.Empty<byte[]>()
            };

            // Each of these two Information calls comes just before one of the OutputObject calls
            // below.
            GenericInteraction.Information(this.ServiceProvider);
            this.OutputObject(abbreviatedSecurityKeysInfo, @"Security keys info (keys removed)");
            GenericInteraction.Information(this.ServiceProvider);
            // Each key is formatted in the dense array form, one string per key.
            this.OutputObject(keys.Select(bytes => bytes.ToString(null, ArrayFormattingParameters.Dense)).ToList(), @"Security keys");
            // The interactive result holds the full object, including its keys, not the
            // abbreviated copy.
            this.SetInteractiveResult(securityKeysInfo);
        }
    }
}
