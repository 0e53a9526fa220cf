using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClient.Read
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that implements the OPC-UA read operation.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class ReadCommand : ArgumentsActionCommand<UAReadArguments>
    {
        /// <summary>
        /// Given without a scheme, this example relies on the endpoint descriptor parser to supply
        /// one; the later usage examples show explicit opc.tcp and https forms for comparison.
        /// </summary>
        public const string BasicUsageExample = @"//sample-host.example:51210/UA/SampleServer i=2255";

        /// ----------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        /// 
        /// <param name="application">
        /// Command-line application model.
        /// </param>
        /// <param name="parentCommand">
        /// Parent command.
        /// </param>
        /// ----------------------------------------------------------------
        public ReadCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new UAReadArguments())
        {
            application.Description = "Read node and display the result";
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Adds this command object to the parent command.
        /// </summary>
        /// 
        /// <param name="parentCommand">
        /// The parent command to add the object to.
        /// </param>
        /// ----------------------------------------------------------------
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("read|r", app => { new ReadCommand(app, parentCommand); });
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Gets the corresponding EasyUAClient object.
        /// </summary>
        /// ----------------------------------------------------------------
        public IEasyUAClient Client => ((UAClientCommand) ParentCommand).Target;

        /// ----------------------------------------------------------------
        /// <summary>
        /// Indicates whether to only return value.
        /// </summary>
        /// ----------------------------------------------------------------
        public bool ValueOnly { get; private set; }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the command's action.
        /// </summary>
        /// 
        /// <returns>
        /// Returns <c>true</c> if the action was successful, <c>false</c> otherwise.
        /// </returns>
        /// ----------------------------------------------------------------
        protected override bool ExecuteCommand()
        {
            // The client comes straight from the parent command's target, so this command only
            // works when nested under a UAClientCommand; the cast throws otherwise.
            Read(((UAClientCommand) ParentCommand).Target, CurrentArguments, ValueOnly);
            // Returns true even when the read failed, because TryOperation has already reported
            // the failure and Read just returns without setting a result.
            return true;
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA read operation.
        /// </summary>
        /// 
        /// <param name="client">
        /// Corresponding client.
        /// </param>
        /// <param name="readArguments">
        /// Arguments that go into reading.
        /// </param>
        /// <param name="valueOnly">
        /// <c>true</c> to return only value.
        /// </param>
        /// ----------------------------------------------------------------
        protected virtual void Read(IEasyUAClient client, UAReadArguments readArguments,
            bool valueOnly)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(readArguments, nameof(readArguments));

            // The value-only path calls ReadValue and yields a bare object, while the full path
            // yields UAAttributeData that carries status and timestamps as well.
            if (valueOnly)
            {
                object value = null;
                // The lambda captures the local so the result can be handed out of TryOperation,
                // which only reports success or failure.
                if (!TryOperation("Reading value...", () => { value = client.ReadValue(readArguments); }))
                    return;
                SetResultObject(value);
            }
            else
            {
                UAAttributeData attributeData = null;

                // When TryOperation returns false the result object is left unset, so no partial
                // or null attribute data is shown.
                if (!TryOperation("Reading...", () => { attributeData = client.Read(readArguments); }))
                    return;

                SetResultObject(attributeData);
            }
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The endpoint and node descriptors are added before the positional arguments, so they
            // take the first two positions; attribute id and index range follow them, as in the
            // example "i=2255 Value 0:1".
            UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments.EndpointDescriptor,
                descriptor => CurrentArguments.EndpointDescriptor = descriptor);

            UACommandParts.NodeDescriptor(this,
                () => CurrentArguments.NodeDescriptor,
                descriptor => CurrentArguments.NodeDescriptor = descriptor);


            // The attribute id is parsed as an enum name, so a name that does not match fails at
            // parse time instead of reaching the server.
            AddArgument(UAStockParameters.UAAttributeId(this).Name, "Attribute Id",
                (_, argument) =>
                    CurrentArguments.AttributeId =
                        ParseEnum<UAAttributeId>(argument.ValueNotNull()));

            // The index range text goes through the standard parser, for example "0" for a single
            // element or "0:1" for the first two.
            AddArgument(UAStockParameters.UAIndexRangeList(this).Name, "Index range list",
                (_, argument) =>
                    CurrentArguments.IndexRangeList =
                        OpcLabs.EasyOpc.UA.Parsing.UAIndexRangeListParser.Standard.Parse(argument.Value));

            // The age is stored in milliseconds: "Cache" maps to int.MaxValue, so any cached value
            // is accepted; "Device" maps to 0, so the value is read fresh; any other text is
            // parsed as a duration, e.g. 5 seconds becomes 5000.
            AddOption("--MaximumAge|-ma <uaMaximumAge>", "Maximum age of the value to be read (default Cache)",
                (_, option) =>
                {
                    var value = option.ValueNotNull();
                    // The keywords are trimmed and matched without regard to case before any
                    // duration parsing, so " cache " is still treated as the Cache keyword.
                    if (value.Trim().Equals("Cache", StringComparison.InvariantCultureIgnoreCase))
                        CurrentArguments.ReadParameters.MaximumAge = int.MaxValue;
                    else if (value.Trim().Equals("Device", StringComparison.InvariantCultureIgnoreCase))
                        CurrentArguments.ReadParameters.MaximumAge = 0;
                    else
                        CurrentArguments.ReadParameters.MaximumAge = OpcLabs.BaseLib.Utilities.Internal.TimeSpanUtilities
                            .ParseDuration(value, System.Globalization.CultureInfo.InvariantCulture,
                                !ProgramOptions.CaseSensitive).TotalMilliseconds;
                });

            // With NoValue, the flag is true whenever --value appears on the command line; its
            // value is read later in ExecuteCommand.
            AddOption("--value|-v", "Return value only", CommandOptionType.NoValue,
                (_, option) => ValueOnly = option.HasValue());

            // The repeat and multiple subcommands are attached to the read command so that they
            // can reuse its arguments, as in the "multiple --attributeId *" example.
            RepeatCommand.AddToParent(this);
            MultipleCommand.AddToParent(this);

            AddParameter("uaMaximumAge", @"<duration>|Cache|Device");

            AddUsageExample(BasicUsageExample);
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer i=2255 --EndpointAllowedMessageSecurity SecurityNone");
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer i=2255 --value");
            AddUsageExample(@"opc.tcp://sample-host.example:51210/UA/SampleServer ns=2;i=10854 multiple --attributeId *");
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer i=2255 Description");
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer i=2255 Value 0");
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer i=2255 Value 0:1");
            AddUsageExample(@"//sample-host.example:51210/UA/SampleServer --NodeStandardName Server_ServerCapabilities_MaxArrayLength");
            AddUsageExample(@"https://sample-host.example:51212/UA/SampleServer ns=2;i=10854");
        }
    }
}
