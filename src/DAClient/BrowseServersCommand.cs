using McMaster.Extensions.CommandLineUtils;

using OpcCmd.Commands.DA;

using OpcLabs.BaseLib.Annotations;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.ValueDomains;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Command that lists the OPC servers on a computer for the technologies the client supports.
    /// </summary>
    internal class BrowseServersCommand: ArgumentsActionCommand<VoidObject>
    {
        public BrowseServersCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display OPC DA servers on a computer";
        }

        /// <summary>
        /// An empty example shows the command run with no arguments, which browses with an empty
        /// location.
        /// </summary>
        public const string BasicUsageExample = "";

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseServers|bs",
                app => { new BrowseServersCommand(app, parentCommand); });
        }

        [ValueDomainAttribute(typeof(UncOrDnsComputerNameValueDomain))]
        public string Location
        {
            get => _location;
            set => _location = Always.PassThroughNonNull(value, nameof(value));
        }

        protected override bool ExecuteCommand()
        {
            EasyDAClient client = ((TargetObjectCommand<EasyDAClient>)ParentCommand).Target;
            // Servers are browsed for every technology in client.SupportedTechnologies, so the
            // listing is not limited to the technology this command's name suggests.
            BrowseServers(client, Location, client.SupportedTechnologies);
            return true;
        }


        protected override void FromDefault()
        {
            base.FromDefault();
            // Copies the applied location back, so a repeated run without the argument reuses the
            // last machine name.
            _currentLocation = Location;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // ValueNotNull rules out a null location, which keeps the non-null setter rule on
            // Location intact.
            AddArgument("location", "Name of the machine",
                (_, argument) => _currentLocation = argument.ValueNotNull());
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        protected override void ToDefault()
        {
            base.ToDefault();
            Location = _currentLocation;
        }

        private void BrowseServers(OpcLabs.EasyOpc.DataAccess.IEasyDAClient client,
            [ValueDomainAttribute(typeof(UncOrDnsComputerNameValueDomain))]
            string location, OpcLabs.EasyOpc.OpcTechnologies technologies)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(location, nameof(location));

            OpcLabs.EasyOpc.ServerElementCollection serverElementCollection = null;
            // When browsing fails, TryOperation returns false and the result object stays unset.
            if (!TryOperation("Browsing OPC DA servers...", delegate
                {
                    serverElementCollection = client.BrowseServers(location, technologies);
                }))
                return;
            Check.AssertNotNull(serverElementCollection);
            SetResultObject(serverElementCollection);
        }

        /// <summary>
        /// Both fields start as empty strings, not null, because Location rejects null and
        /// BrowseServers requires a non-null location.
        /// </summary>
        private string _currentLocation = "";
        private string _location = "";
    }
}
