using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.RemoveOwnCertificatesOrCertificatePack
    /// <summary>
    /// Subcommand that deletes the application's own certificates matching a sub-id pattern and
    /// certificate type, after a confirmation prompt unless --yes is given.
    /// </summary>
    internal class RemoveOwnCertificatesOrCertificatePackCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";
        private UANodeId _certificateTypeId;

        private bool _yes;

        public RemoveOwnCertificatesOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Remove the current application own certificates or certificate pack";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("removeOwnCertificatesOrCertificatePack|rococp", app => { new RemoveOwnCertificatesOrCertificatePackCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // The parent command must be a TargetObjectCommand of IEasyUAClientServerApplication,
            // or this cast throws.
            RemoveOwnCertificatesOrCertificatePack(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubIdPattern,_certificateTypeId,_mustExist,_updateTrustedPeerCertificates);
            return true;
        }

        /// <summary>
        /// Defaults to true, so by default the removal is required to find a matching certificate.
        /// </summary>
        private bool _mustExist = true;
        /// <summary>
        /// Empty by default; the pattern is passed through unchanged to the removal call and shown
        /// in the prompt.
        /// </summary>
        private string _certificateSubIdPattern = "";

        /// <summary>
        /// Defaults to true, so removal also updates the trusted peers certificate store unless
        /// turned off.
        /// </summary>
        private bool _updateTrustedPeerCertificates = true;

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // bool.Parse accepts only "true" or "false" (any case); other text throws while
            // parsing the option.
            AddOption("--mustExist|-me <bool>", $"Whether the certificate must be present (default: {_mustExist})", CommandOptionType.SingleValue,
                evaluate: (_, option) => _mustExist = bool.Parse(option.ValueNotNull()));

            AddOption("--updateTrustedPeerCertificates|-utpc <bool>",
                $"Whether the trusted peers certificate store will also be updated (default: {_updateTrustedPeerCertificates})", CommandOptionType.SingleValue,
                evaluate: (_, option) => _updateTrustedPeerCertificates = bool.Parse(option.ValueNotNull()));

            AddOption("--certificateSubIdPattern|-csip <string>", "The sub-id pattern of the certificate. Normally an empty string.", CommandOptionType.SingleValue,
                evaluate: (_, option) => _certificateSubIdPattern = option.ValueNotNull());

            // Part: CertificateTypeId
            UACommandParts.CertificateTypeId(this,
                getValue: () => _certificateTypeId,
                setValue: id => _certificateTypeId = id);

            AddOption("--yes|-y", "Suppress prompting for confirmation", CommandOptionType.NoValue,
                evaluate: (_, option) => _yes = option.HasValue());

            AddUsageExample("");
        }

        private void RemoveOwnCertificatesOrCertificatePack(IEasyUAClientServerApplication clientApplication, string certificateSubIdPattern, UANodeId certificateTypeId,
            bool mustExist, bool updateTrustedPeerCertificates)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(certificateSubIdPattern, nameof(certificateSubIdPattern));
            // Without --yes the user must confirm; answering no ends the command before anything
            // is removed and leaves the result count unset.
            if (!_yes)
            {
                if (!GenericInteraction.AskYesNo(ServiceProvider, "",
                    $@"This will remove the application own certificates with sub-id pattern ""{certificateSubIdPattern}"". Are you sure?",
                    "OpcLabs.{46EE4C20}", false, -1).Result)
                {
                    GenericInteraction.Information(ServiceProvider, "Operation cancelled by the user.");
                    return;
                }
            }
            var countRemoved = 0;
            // countRemoved stays 0 if the operation fails, so the reported count is 0 rather than
            // missing.
            TryOperation("Removing own certificates or certificate pack...", () =>
            {
                countRemoved = clientApplication.RemoveOwnCertificatesOrCertificatePack(certificateSubIdPattern,certificateTypeId,mustExist, updateTrustedPeerCertificates);
            });
            SetResultObject(countRemoved, "Count removed");
        }
    }
    #endregion
}
