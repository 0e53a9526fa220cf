using System;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;

using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands
{
    /// <summary>
    /// Represents a generic base class for command objects allowing the user to specify multiple items.
    /// </summary>
    /// <remarks>
    /// Descendant classes need to provide their own Run method, which should use the Repeat property.
    /// They also need to add command line arguments for the items.
    /// Note that it makes use of parent command object's events and other abstractions.
    /// </remarks>
    public abstract class MultipleCommandBase : ActionCommand
    {
        #region Constants and Fields

        // Constants
        protected const int DefaultRepeat = 10;

        // Fields
        private int _repeat = -1;

        #endregion

        #region Construction

        protected MultipleCommandBase(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        {
            application.Description = "Use multiple items";
        }

        #endregion

        #region Public Overrides

        // Overriders inherit the default event declaring type of the parent
        public override Type? DefaultEventDeclaringType =>
            ((ParentCommand as CommonCommandBase)?.DefaultEventDeclaringType);

        // Overriders inherit the default event name from the parent
        public override string DefaultEventName => ((ParentCommand as CommonCommandBase)?.DefaultEventName) ??
                                                   String.Empty;

        // Inherit the GeneratesAmbientEvents property
        public override bool GeneratesAmbientEvents => ((ParentCommand as ActionCommand)?.GeneratesAmbientEvents) ??
                                                       false;

        // Inherit the GeneratesEvents property
        public override bool GeneratesEvents => ((ParentCommand as ActionCommand)?.GeneratesEvents) ?? false;

        #endregion

        #region Protected and Private Properties

        /// <summary>
        /// -1 means "not specified"; derived classes are expected to fall back to DefaultRepeat
        /// (10) in that case.
        /// </summary>
        protected int Repeat
        {
            get { return _repeat; }
            private set
            {
                // Values below -1 are rejected, so "--repeat -5" throws rather than being stored;
                // 0 is accepted.
                Always.Requires<ArgumentOutOfRangeException>(value >= -1, nameof(value));
                _repeat = value;
            }
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// The option is re-added on every reset, and a non-numeric value makes Int32.Parse throw a
        /// FormatException.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            // Base
            base.Reset(parentCommand);

            // Add options
            AddOption("--repeat|-r <int32>",
                $"How many times the same item(s) will be used (default {DefaultRepeat})",
                (_, option) => Repeat = Int32.Parse(option.ValueNotNull()));
        }

        #endregion
    }
}
