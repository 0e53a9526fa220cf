using System.Collections.Generic;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.ListCertificateTypeElements
    /// <summary>
    /// Subcommand that asks a discovery server endpoint for certificate type elements of a chosen
    /// PKI application store kind.
    /// </summary>
    internal class ListCertificateTypeElementsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        public const string BasicUsageExample = "opc.tcp://gds-host.example:58810/GlobalDiscoveryServer";

        /// <summary>
        /// Defaults to ServerTrusted when --applicationStoreKind is not given.
        /// </summary>
        PkiApplicationStoreKind _applicationStoreKind = PkiApplicationStoreKind.ServerTrusted;

        public ListCertificateTypeElementsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, createArgumentsFunction: () => new UAEndpointDescriptor()
            )
        {
            application.Description = "[CM] List the available certificate type elements";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("listCertificateTypeElements|lcte", app => { new ListCertificateTypeElementsCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            ListCertificateTypeElements(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments, _applicationStoreKind);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Part: UAEndpointDescriptor
            UACommandParts.EndpointDescriptor(this,
                getValue: () => CurrentArguments,
                setValue: descriptor => CurrentArguments = descriptor);

            // PkiApplicationStoreKind
            var applicationStoreKindSyntaxString = EnumUtilities.NameChoiceSyntaxString(typeof(PkiApplicationStoreKind));
            // The parameter's syntax string lists the enum's names, so help shows the accepted
            // choices.
            CommandParameter applicationStoreKindParameter = AddParameter("pkiApplicationStoreKind", applicationStoreKindSyntaxString);
            // ParseEnum turns the option text into a PkiApplicationStoreKind; text that names no
            // member cannot be parsed.
            AddOption($"--applicationStoreKind|-ask {applicationStoreKindParameter}", $"The kind of PKI application store (default {_applicationStoreKind})", (_, option) => _applicationStoreKind = ParseEnum<PkiApplicationStoreKind>(option.ValueNotNull()));

            // Registers a repeat subcommand under this one.
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        private void ListCertificateTypeElements(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor, PkiApplicationStoreKind applicationStoreKind)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(gdsEndpointDescriptor, nameof(gdsEndpointDescriptor));

            UACertificateTypeElementCollection certificateTypeElementCollection = null;
            // Returns early when the operation fails, so no result is set from a null collection.
            if (!TryOperation("Listing certificate type elements...", () =>
            {
                certificateTypeElementCollection = clientApplication.ListCertificateTypeElements(gdsEndpointDescriptor, applicationStoreKind);
            })) return;

            SetResultObject(certificateTypeElementCollection);
        }
    }
    #endregion
}
