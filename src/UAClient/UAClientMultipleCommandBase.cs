using System;
using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;

namespace OpcCmd.Commands.UAClient
{
    //**********************
    // Class UAClientMultipleCommandBase
    //**********************

    /// <summary>
    /// A multiple command base.
    /// </summary>
    public abstract class UAClientMultipleCommandBase : MultipleCommandBase
    {
        /// <summary>
        /// Gets the attribute identifier list.
        /// </summary>
        /// <value>
        /// The attribute identifier list.
        /// </value>
        protected List<UAAttributeId> AttributeIdList { get; } = new List<UAAttributeId>();

        /// <summary>
        /// Initializes a new instance of the <see cref="UAClientMultipleCommandBase" /> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        protected UAClientMultipleCommandBase(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        {
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">The default parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Attribute Id option and parameter
            AddOption("--attributeId|-ai <uaAttributeIdPattern>", "Attribute Id (*)", CommandOptionType.MultipleValue,
                (_, option) => AttributeIdList.Clear(),
                (_, option) =>
                {
                    // For each value
                    var values = option.ValuesNotNull();
                    // Values accumulate, so giving "*" together with explicit ids, or the same id
                    // twice, produces duplicates in the list.
                    foreach (var value in values)
                    {
                        Check.AssertNotNull(value);
                        // Star?
                        if (value == "*")
                            AttributeIdList.AddRange((Enum.GetValues(typeof(UAAttributeId)).Cast<UAAttributeId>()
                                .Where(id => id != UAAttributeId.Null)
                                .OrderBy(id => id)).ToList());
                        else
                            AttributeIdList.Add(ParseEnum<UAAttributeId>(value));
                    }
                });

            // The parameter name must match the placeholder used in the option template above so
            // that the help text can describe it.
            AddParameter("uaAttributeIdPattern", $"*|{UAStockParameters.UAAttributeId(this)}");
        }
    }
}
