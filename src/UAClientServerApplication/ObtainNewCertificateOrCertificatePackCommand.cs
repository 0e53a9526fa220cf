using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;
using System.Linq;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Obtain new certificate or certificate pack from given GDS (Global Discovery Server).
    /// </summary>
    internal class ObtainNewCertificateOrCertificatePackCommand : ArgumentsActionCommand<UAObtainCertificateArguments>
    {
        #region // Usage examples
        public const string BasicUsageExample = @"opc.tcp://opcua.demo.example:58810/GlobalDiscoveryServer -eu <userName>:<password> -eams SecuritySignAndEncrypt";
        #endregion

        #region Constructors
        public ObtainNewCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                -1,
                () => new UAObtainCertificateArguments()
                )
        {
            application.Description = @"[CM Pull] Obtain a new certificate or certificate pack and use it subsequently";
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

            parentCommand.AddCommand("obtainNewCertificateOrCertificatePack|oncocp",
                app => { new ObtainNewCertificateOrCertificatePackCommand(app, parentCommand); }
            );
        }
        #endregion

        #region // Protected methods
        /// <summary>
        /// Same cast assumption as the other commands: the parent must be a TargetObjectCommand
        /// over the client-server application.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            ObtainNewCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>) ParentCommand).Target,
                CurrentArguments
            );
            return true;
        }
        #endregion

        #region // Protected & private methods

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            #region // Options

            // The endpoint options fill the GDS endpoint descriptor inside the parameters, not a
            // general server endpoint.
            UACommandParts.EndpointDescriptor(this, () => CurrentArguments.Parameters.GdsEndpointDescriptor,
                descriptor => CurrentArguments.Parameters.GdsEndpointDescriptor = descriptor
            );

            UACommandParts.IngestCertificateArguments(this, () => CurrentArguments);

            AddOption(@"--filePrivateKeyPassword|-fpkp <string>",
                @"Password needed to access the private key stored in the file",
                (_, option) => CurrentArguments.Parameters.FilePrivateKeyPassword = option.ValueNotNull()
            );
            
            // The default shown in the help text is read from the parameters when Reset runs, so
            // it reflects their default at that moment rather than a fixed string.
            AddOption(@"--privateKeyFileName|-pkfn <string>",
                @"""Name of the file with the own certificate private key (default """ + CurrentArguments.Parameters.PrivateKeyFileName + @""")",
                (_, option) => CurrentArguments.Parameters.PrivateKeyFileName = option.ValueNotNull()
            );
            
            AddOption(@"--privateKeyFormat|-pkf <string>",
                @"The format of the private key (default """ + CurrentArguments.Parameters.PrivateKeyFormat +
                @""")",
                (_, option) => CurrentArguments.Parameters.PrivateKeyFormat = option.ValueNotNull()
            );
            
            // The value is parsed with bool.Parse, so only "true" or "false" (any case) are
            // accepted; anything else throws while the option is handled.
            AddOption(@"--tryReuseExistingPrivateKey|-trepk <bool>",
                $@"Whether a private key will be reused, if possible (default: {CurrentArguments.Parameters.TryReuseExistingPrivateKey}).",
                (_, option) => CurrentArguments.Parameters.TryReuseExistingPrivateKey = bool.Parse(option.ValueNotNull())
                );

            // Adds the repeat sub-command beneath this one, so the obtain operation can be run
            // more than once.
            RepeatCommand.AddToParent(this);

            #endregion

            #region // Usage examples

            AddUsageExample(BasicUsageExample);

            #endregion
        }


        /// <summary>
        /// Obtains the pack with progress reported as string arrays and with cancellation support,
        /// then sets the resulting certificate infos as the result.
        /// </summary>
        private void ObtainNewCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication, UAObtainCertificateArguments obtainCertificateArguments)
        {
            Check.RequiresNotNull(clientApplication, "clientApplication");
            Check.RequiresNotNull(obtainCertificateArguments, "obtainCertificateArguments");

            UANodeIdPkiCertificateDictionary pkiCertificateDictionary = null;
            // A cancelled or failed attempt leaves the dictionary null; returning here keeps the
            // information report and ToDictionary from running.
            if (!TryCancellableOperation(@"Obtaining new certificate or certificate pack...",
                    cancellationToken => pkiCertificateDictionary = clientApplication.ObtainNewCertificateOrCertificatePack(obtainCertificateArguments, StringArrayProgress, cancellationToken)
                    ))
                return;

            GenericInteraction.Information(ServiceProvider);
            // Entries without a certificate keep their key with a null info.
            SetResultObject(pkiCertificateDictionary.ToDictionary(pair => pair.Key, pair => pair.Value == null ? null : new PkiCertificateInfo(pair.Value)), "Certificate infos");
        }
        #endregion
    }
}
