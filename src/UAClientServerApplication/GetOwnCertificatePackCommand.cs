using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Displays the current application certificate pack.
    /// </summary>
    internal class GetOwnCertificatePackCommand : ArgumentsActionCommand<VoidObject>
    {
        #region // Usage examples
        /// <summary>
        /// Left empty, so the usage example added in Reset carries no example text for this
        /// command.
        /// </summary>
        public const string BasicUsageExample = @"";
        #endregion

        #region Constructors
        public GetOwnCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                null,
                () => VoidObject.Instance
                )
        {
            application.Description = @"Displays the current application certificate pack";
        }

        #endregion

        #region // Parent (static) methods
        /// <summary>
        /// Adds a command as a sub-command to this command.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command as a child to.</param>
        /// <remarks>
        /// This method makes the command shallow, since it creates the instance directly with the 'application' parent only.
        /// In many cases, it is enough for simple commands, needing no initialization - which is done on-demand in
        /// the OnCommandStart method.
        /// </remarks>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getOwnCertificatePack|gocp",
                app => { new GetOwnCertificatePackCommand(app, parentCommand); }
            );
        }
        #endregion

        #region // Protected methods
        /// <summary>
        /// Assumes the parent command is a TargetObjectCommand over the client-server application;
        /// any other parent makes the cast throw. The command always reports success, even when the
        /// operation itself failed and was only reported.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            GetOwnCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>) ParentCommand).Target,
                _certificateSubId,
                _allowIncomplete
                );
            return true;
        }
        #endregion

        #region // Protected & private methods
        /// <summary>
        /// Registers the options anew on each reset; their handlers write into the fields that
        /// ExecuteCommand reads.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            #region // Options

            // An empty sub-id is the normal case, so the field starts as an empty string rather
            // than null and passes the non-null check below.
            AddOption(@"--certificateSubId|-csi <string>", @"The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue,
                (_, option) => _certificateSubId = option.ValueNotNull()
            );

            // A flag without a value: present means true, absent leaves the field false.
            AddOption(@"--allowIncomplete|-ai"
                , @"Determines whether certificates might be missing from the certificate pack.",
                CommandOptionType.NoValue,
                (_, option) => _allowIncomplete = option.HasValue()
            );

            #endregion

            #region // Usage examples

            AddUsageExample(BasicUsageExample);

            #endregion
        }


        /// <summary>
        /// Turns the certificate pack into a dictionary of certificate infos keyed by the same node
        /// ids, and sets it as the command result.
        /// </summary>
        private void GetOwnCertificatePack(IEasyUAClientServerApplication clientApplication, string certificateSubId,
            bool allowIncomplete)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));

            UANodeIdPkiCertificateDictionary pkiCertificateDictionary = null;
            // When TryOperation reports failure the dictionary is still null, so returning here
            // keeps ToDictionary from running on null.
            if (!TryOperation("Getting own certificate pack...",
                () => pkiCertificateDictionary =
                    clientApplication.GetOwnCertificatePack(certificateSubId, allowIncomplete)))
                return;

            SetResultObject(
                pkiCertificateDictionary.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value == null ? null : new PkiCertificateInfo(pair.Value)
                ),
                "Own certificate infos"
            );
        }
        #endregion

        private bool _allowIncomplete;
        private string _certificateSubId = "";
    }
}
