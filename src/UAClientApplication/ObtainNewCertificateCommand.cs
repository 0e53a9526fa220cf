using System;
using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{

    /// <summary>
    /// Obtain a required certificate.
    /// </summary>
    internal class ObtainNewCertificateCommand : ActionCommand
    {

        public const string BasicUsageExample =
            "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";


        /// <summary>
        /// Committed option values. ToDefault stores the current parameters here, and FromDefault
        /// builds the next set of current values as a new instance from them.
        /// </summary>
        [NotNull]
        public UAObtainNewCertificateParameters Parameters { get; private set; } = UAObtainNewCertificateParameters.Default;


        // Current values of command options

        [NotNull]
        private UAEndpointDescriptor _currentEndpointDescriptor = new UAEndpointDescriptor();

        /// <summary>
        /// These are the values the option callbacks edit. ExecuteCommand passes these to the
        /// operation, not Parameters.
        /// </summary>
        [NotNull]
        private UAObtainNewCertificateParameters _currentParameters = UAObtainNewCertificateParameters.Default;

        [NotNull]
        private UAEndpointDescriptor _endpointDescriptor = new UAEndpointDescriptor();


        public ObtainNewCertificateCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand
            )
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, null, -1)
        {
            application.Description = "[CM Pull] Obtain a new certificate and use it subsequently";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("obtainNewCertificate|onc",
                app => new ObtainNewCertificateCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Endpoint descriptor.
        /// </summary>
        [NotNull]
        // ReSharper disable once MemberCanBePrivate.Global
        public UAEndpointDescriptor EndpointDescriptor
        {
            get { return _endpointDescriptor; }
            private set { _endpointDescriptor = value.PassThroughNonNull(nameof(value)); }
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            // The cast holds only while this command is registered under a
            // TargetObjectCommand<IEasyUAClientApplication>; any other parent throws
            // InvalidCastException. True is returned even when TryOperation fails.
            ObtainNewCertificate(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target, EndpointDescriptor, _currentParameters);
            return true;
        }


        protected override void FromDefault()
        {
            base.FromDefault();
            // Get values of command options
            _currentParameters = new UAObtainNewCertificateParameters(Parameters);
            // New instances are created so the option callbacks change them, and the objects held
            // by Parameters and EndpointDescriptor stay as they are until ToDefault.
            _currentEndpointDescriptor = new UAEndpointDescriptor(EndpointDescriptor);
        }


        protected override void Reset()
        {
            base.Reset();

            // Configure options
            UACommandParts.EndpointDescriptor(this, () => _currentEndpointDescriptor, descriptor => _currentEndpointDescriptor = descriptor);

            // The default shown in the help text is read from _currentParameters when Reset runs.
            AddOption("--privateKeyFormat|-pkf <string>",
                $"The format of the private key (default \"{_currentParameters.PrivateKeyFormat}\")",
                (application, option) => _currentParameters.PrivateKeyFormat = option.ValueNotNull()
                );

            // Boolean.Parse accepts only "true" or "false" in any case, with surrounding
            // whitespace. Anything else, such as "yes" or "1", throws FormatException.
            AddOption("--reuseExistingPrivateKey|-repk <bool>",
                $"Whether a private key will be reused, if possible " + $"(default: {_currentParameters.ReuseExistingPrivateKey}).",
                (application, option) => _currentParameters.ReuseExistingPrivateKey = Boolean.Parse(option.ValueNotNull())
                );

            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }


        protected override void ToDefault()
        {
            base.ToDefault();
            // Set command properties from option values
            EndpointDescriptor = _currentEndpointDescriptor;
            // After this, Parameters and _currentParameters refer to the same instance until
            // FromDefault replaces the latter.
            Parameters = _currentParameters;
        }


        private void ObtainNewCertificate([NotNull] IEasyUAClientApplication clientApplication,
            [NotNull] UAEndpointDescriptor gdsEndpointDescriptor,
            [NotNull] UAObtainNewCertificateParameters obtainNewCertificateParameters)
        {
            // Stays null if the operation fails. The early return keeps the null-forgiving use
            // below to the success path.
            IPkiCertificate? certificate = null;
            if (!TryOperation("Obtaining new certificate...", ()
                => certificate = clientApplication.ObtainNewCertificate(gdsEndpointDescriptor, obtainNewCertificateParameters,
                    StringArrayProgress)))
            {
                return;
            }

            GenericInteraction!.Information(ServiceProvider!);
            SetResultObject(certificate!, "Certificate");
        }
    }
}
