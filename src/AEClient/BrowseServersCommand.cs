using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Annotations;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.ValueDomains;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.AlarmsAndEvents;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>A command that browses and displays OPC A&amp;E servers.</summary>
    internal class BrowseServersCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Basic usage example.</summary>
        public const string BasicUsageExample = @"";

        /// <summary>Current name of the machine.</summary>
        private string _currentLocation = "";

        /// <summary>Name of the machine, or empty string for local machine.</summary>
        private string _location = "";

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public BrowseServersCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display OPC A&E servers on a computer";
        }

        /// <summary>
        /// Adds an instance of this command to a parent command.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("browseServers|bs", app => { new BrowseServersCommand(app, parentCommand); });
        }

        /// <summary>
        /// Name of the machine, or empty string for local machine.
        /// </summary>
        [ValueDomain(typeof(UncOrDnsComputerNameValueDomain))]
        public string Location
        {
            get { return _location; }
            set { _location = Always.PassThroughNonNull(value, nameof(value)); }
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // Browsing uses the same technologies the client reports as supported, so servers of
            // technologies the client cannot use are not listed.
            BrowseServers(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target, Location,
                ((TargetObjectCommand<EasyAEClient>)ParentCommand).Target.SupportedTechnologies);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // Copies the public location into the working field so an omitted argument keeps the
            // configured value; empty means the local machine.
            _currentLocation = Location;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // The location argument writes only the working field; ToDefault then passes it
            // through the non-null setter.
            AddArgument("location", "Name of the machine",
                (_, argument) => _currentLocation = argument.ValueNotNull());
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Resets the values to values in the parent command.
        /// </summary>
        protected override void ToDefault()
        {
            base.ToDefault();
            Location = _currentLocation;
        }

        /// <summary>
        /// Browses A&amp;E servers on a computer.
        /// </summary>
        private void BrowseServers(IEasyAEClient client, [ValueDomain(typeof(UncOrDnsComputerNameValueDomain))]
            string location, OpcTechnologies technologies)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(location, nameof(location));

            ServerElementCollection serverElementCollection = null;
            // On failure TryOperation returns false and the method returns before any result
            // object is set.
            if (!TryOperation("Browsing OPC A&E servers...",
                () => serverElementCollection = client.BrowseServers(location, technologies))) return;
            // Non-null is guaranteed here because success means the lambda has assigned the
            // collection.
            Check.AssertNotNull(serverElementCollection);
            SetResultObject(serverElementCollection);
        }
    }
}
