using System;
using System.Globalization;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcCmd.Commands.UA
{
    /// <summary>
    /// Provides command parts related to OPC UA.
    /// </summary>
    /// <remarks>
    /// The methods are extension methods, so that commands can also call them as <c>this.EndpointDescriptor(...)</c>.
    /// </remarks>
    internal static class UACommandParts
    {
        #region Endpoint Descriptor
        /// <summary>
        /// Adds argument and options to specify the OPC UA endpoint.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getValue">The function to get the endpoint descriptor currently.</param>
        /// <param name="setValue">The action to set the endpoint descriptor.</param>
        public static void EndpointDescriptor(this CommandBase parentCommand,
            Func<UAEndpointDescriptor> getValue, Action<UAEndpointDescriptor> setValue)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getValue, nameof(getValue));
            Check.RequiresNotNull(setValue, nameof(setValue));

            #region Endpoint Descriptor argument
            // The argument is registered before the options, so its handler runs first and the options then modify
            // the descriptor it has set.
            parentCommand.AddArgument("uaEndpointDescriptor", "Endpoint descriptor (URL of the server endpoint)",
                (_, argument) => setValue(new UAEndpointDescriptor(argument.ValueNotNull())));
            #endregion

            #region "EndpointAllowedMessageSecurity" option
            var modesParameter = parentCommand.AddParameter("uaMessageSecurityModes",
                EnumUtilities.MultipleChoiceSyntaxString(
                    $"{parentCommand.AddParameter("uaMessageSecurityMode", EnumUtilities.NameChoiceSyntaxString(typeof(UAMessageSecurityModes)))}"));
            parentCommand.AddOption($"--EndpointAllowedMessageSecurity|-eams {modesParameter}",
                "Message security modes allowed for the endpoint",
                (_, option) => getValue().EndpointSelectionPolicy.AllowedMessageSecurityModes =
                    parentCommand.ParseEnum<UAMessageSecurityModes>(option.ValueNotNull()));
            #endregion

            #region "EndpointUser" option
            // The text is split at the first colon, so the password may contain colons; without a colon the password
            // is empty.
            parentCommand.AddOption("--EndpointUser|-eu <credentials>", "User name and password for the session, as userName:password",
                (_, option) =>
                {
                    var text = option.ValueNotNull();
                    var colonIndex = text.IndexOf(':');
                    getValue().UserName = colonIndex < 0 ? text : text.Substring(0, colonIndex);
                    getValue().Password = colonIndex < 0 ? "" : text.Substring(colonIndex + 1);
                });
            #endregion
        }
        #endregion

        #region Node Descriptor
        /// <summary>
        /// Adds argument and options to specify the OPC UA node.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getNodeDescriptorFunction">The function to get the node descriptor currently.</param>
        /// <param name="setNodeDescriptorAction">The action to set the node descriptor.</param>
        public static void NodeDescriptor(this CommandBase parentCommand,
            Func<UANodeDescriptor> getNodeDescriptorFunction, Action<UANodeDescriptor> setNodeDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getNodeDescriptorFunction, nameof(getNodeDescriptorFunction));
            Check.RequiresNotNull(setNodeDescriptorAction, nameof(setNodeDescriptorAction));

            #region Node Descriptor argument
            // The help text shows the default only when there is one (e.g. the root folder for browsing).
            var defaultNodeDescriptor = getNodeDescriptorFunction();
            parentCommand.AddArgument("uaNodeDescriptor",
                "Node descriptor (node ID)" + (defaultNodeDescriptor.IsNull ? "" : $" (default {defaultNodeDescriptor})"),
                (_, argument) => setNodeDescriptorAction(new UANodeDescriptor(argument.ValueNotNull())));
            #endregion

            #region "NodeStandardName" option
            // Mirrors the method node option of the call command: the standard name replaces the node ID.
            parentCommand.AddOption("--NodeStandardName|-nsn <name>", "Node standard name",
                (_, option) => getNodeDescriptorFunction().NodeId.StandardName = option.ValueNotNull());
            #endregion
        }
        #endregion

        #region Monitored Item Arguments
        /// <summary>
        /// Adds arguments and options to specify an OPC UA monitored item: the endpoint, the node and the sampling interval.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getMonitoredItemArgumentsFunction">The function to get the monitored item arguments currently.</param>
        public static void MonitoredItemArguments(this CommandBase parentCommand,
            Func<UAMonitoredItemArguments> getMonitoredItemArgumentsFunction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getMonitoredItemArgumentsFunction, nameof(getMonitoredItemArgumentsFunction));

            EndpointDescriptor(parentCommand, () => getMonitoredItemArgumentsFunction().EndpointDescriptor,
                descriptor => getMonitoredItemArgumentsFunction().EndpointDescriptor = descriptor);
            NodeDescriptor(parentCommand, () => getMonitoredItemArgumentsFunction().NodeDescriptor,
                descriptor => getMonitoredItemArgumentsFunction().NodeDescriptor = descriptor);

            #region Sampling Interval argument
            // The third positional argument, as in the example "... i=10849 200".
            parentCommand.AddArgument("samplingInterval",
                $"Sampling interval in milliseconds (default {getMonitoredItemArgumentsFunction().MonitoringParameters.SamplingInterval})",
                (_, argument) => getMonitoredItemArgumentsFunction().MonitoringParameters.SamplingInterval =
                    int.Parse(argument.ValueNotNull(), CultureInfo.InvariantCulture));
            #endregion
        }
        #endregion

        #region Node ID
        /// <summary>
        /// Adds options to specify an OPC UA node ID, by its text or by its standard name.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getNodeIdFunction">The function to get the node ID currently.</param>
        /// <param name="setNodeIdAction">The action to set the node ID.</param>
        /// <param name="description">Description of the node ID, for the help.</param>
        /// <param name="longName">The long name of the option.</param>
        /// <param name="shortName">The short name of the option.</param>
        public static void NodeId(this CommandBase parentCommand, Func<UANodeId> getNodeIdFunction, Action<UANodeId> setNodeIdAction,
            string description, string longName, string shortName)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getNodeIdFunction, nameof(getNodeIdFunction));
            Check.RequiresNotNull(setNodeIdAction, nameof(setNodeIdAction));

            #region Node ID option
            parentCommand.AddOption($"--{longName}|-{shortName} <uaNodeId>", description + " (node ID)",
                (_, option) => setNodeIdAction(UANodeId.Parse(option.ValueNotNull(), UANodeId.StandardNamespaceUriString)));
            #endregion

            #region Node ID standard name option
            parentCommand.AddOption($"--{longName}StandardName|-{shortName}sn <name>", description + " (standard name)",
                (_, option) => setNodeIdAction(new UANodeId { StandardName = option.ValueNotNull() }));
            #endregion
        }

        /// <summary>
        /// Adds options to specify the certificate type, by its node ID or its standard name.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getValue">The function to get the certificate type ID currently.</param>
        /// <param name="setValue">The action to set the certificate type ID.</param>
        public static void CertificateTypeId(this CommandBase parentCommand,
            Func<UANodeId> getValue, Action<UANodeId> setValue)
        {
            // A field without an initializer gets the null ID, which stands for every type of the certificate pack.
            if (getValue() is null)
                setValue(UANodeId.Null);
            NodeId(parentCommand, getValue, setValue, "Certificate type", "CertificateType", "ct");
        }
        #endregion

        #region Certificate Arguments
        /// <summary>
        /// Adds options to specify which own certificate: its sub-id and its certificate type.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getCertificateArgumentsFunction">The function to get the certificate arguments currently.</param>
        public static void CertificateArguments(this CommandBase parentCommand,
            Func<UACertificateArguments> getCertificateArgumentsFunction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getCertificateArgumentsFunction, nameof(getCertificateArgumentsFunction));

            #region "certificateSubId" option
            parentCommand.AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.",
                (_, option) => getCertificateArgumentsFunction().CertificateSubId = option.ValueNotNull());
            #endregion

            // Without the option, the certificate type stays the null ID, i.e. every type of the certificate pack.
            CertificateTypeId(parentCommand, () => getCertificateArgumentsFunction().CertificateTypeId,
                id => getCertificateArgumentsFunction().CertificateTypeId = id);
        }

        /// <summary>
        /// Adds options to specify the own certificate to validate, and the generation parameters it is validated against.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getValidateCertificateArgumentsFunction">The function to get the validation arguments currently.</param>
        public static void ValidateCertificateArguments(this CommandBase parentCommand,
            Func<UAValidateCertificateArguments> getValidateCertificateArgumentsFunction)
        {
            CertificateArguments(parentCommand, getValidateCertificateArgumentsFunction);

            // The options change the parameters that FromDefault has taken from the application, so their defaults are
            // the application's.
            #region "keySize" option
            parentCommand.AddOption("--keySize|-ks <int>", "RSA key size in bits, at least (default: the application's)",
                (_, option) => getValidateCertificateArgumentsFunction().Parameters.KeySize =
                    int.Parse(option.ValueNotNull(), CultureInfo.InvariantCulture));
            #endregion

            #region "lifetimeInMonths" option
            parentCommand.AddOption("--lifetimeInMonths|-lim <int>", "Lifetime of a new certificate in months (default: the application's)",
                (_, option) => getValidateCertificateArgumentsFunction().Parameters.LifetimeInMonths =
                    int.Parse(option.ValueNotNull(), CultureInfo.InvariantCulture));
            #endregion
        }

        /// <summary>
        /// Adds options to specify the own certificate to assure, and the generation parameters of a new one.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getAssureCertificateArgumentsFunction">The function to get the assure arguments currently.</param>
        public static void AssureCertificateArguments(this CommandBase parentCommand,
            Func<UAAssureCertificateArguments> getAssureCertificateArgumentsFunction)
        {
            // Assuring validates first, so it takes the same options; the create command adds its own.
            ValidateCertificateArguments(parentCommand, getAssureCertificateArgumentsFunction);
        }

        /// <summary>
        /// Adds options to specify where a certificate from outside (a file, a GDS) is put.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getIngestCertificateArgumentsFunction">The function to get the ingest arguments currently.</param>
        public static void IngestCertificateArguments(this CommandBase parentCommand,
            Func<UAIngestCertificateArguments> getIngestCertificateArgumentsFunction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getIngestCertificateArgumentsFunction, nameof(getIngestCertificateArgumentsFunction));

            // The certificate type comes from the certificate itself, so there is no certificate type option.
            #region "certificateSubId" option
            parentCommand.AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.",
                (_, option) => getIngestCertificateArgumentsFunction().CertificateSubId = option.ValueNotNull());
            #endregion

            #region "newPrivateKeyPassword" option
            parentCommand.AddOption("--newPrivateKeyPassword|-npkp <string>",
                "Password to protect the stored private key with (default: the one kept for the sub-id)",
                (_, option) => getIngestCertificateArgumentsFunction().NewPrivateKeyPassword = option.ValueNotNull());
            #endregion

            #region "updateTrustedPeerCertificates" option
            parentCommand.AddOption("--updateTrustedPeerCertificates|-utpc <bool>",
                "Whether the trusted peers certificate store will also be updated (default: True)",
                (_, option) => getIngestCertificateArgumentsFunction().UpdateTrustedPeerCertificates = bool.Parse(option.ValueNotNull()));
            #endregion
        }
        #endregion
    }
}
