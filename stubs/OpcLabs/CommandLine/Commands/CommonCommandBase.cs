// Stand-in for the SDK's command-line framework: commands with results, events, operations and interaction.
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine.Interaction;

namespace OpcLabs.CommandLine.Commands
{
    /// <summary>An event that a command has shown, kept for later commands of the session.</summary>
    public sealed class CommandEventEntry
    {
        public CommandEventEntry(string eventName, object sender, EventArgs eventArgs)
        {
            EventName = eventName;
            Sender = sender;
            EventArgs = eventArgs;
        }

        public string EventName { get; }
        public object Sender { get; }
        public EventArgs EventArgs { get; }

        public override string ToString() => $"{EventName}: {EventArgs}";
    }

    public abstract class CommonCommandBase : CommandBase
    {
        private bool _eventOutputSuppressed;
        private string? _extractPath;
        private string? _viewSpecification;
        private ViewOptions _viewOptions;

        protected CommonCommandBase(CommandLineApplication application, CommandBase? parentCommand,
            IServiceProvider serviceProvider, object? creationContext = null, int? interactiveUsage = null)
            : base(application, parentCommand, serviceProvider, creationContext)
        {
            StringProgress = new Progress<string>(text => GenericInteraction.Information(ServiceProvider, text));
            StringArrayProgress = new Progress<string[]>(parts => GenericInteraction.Information(ServiceProvider, parts));
        }

        public virtual Type? DefaultEventDeclaringType => null;

        public virtual string DefaultEventName => "";

        public virtual bool GeneratesEvents => false;

        public virtual bool GeneratesAmbientEvents => false;

        public CommandStandardFormat Format { get; private set; } = CommandStandardFormat.Basic;

        public IViewSequenceInteraction? ViewSequenceInteraction { get; } = new GenericInteractionTableViewSequenceInteraction();

        /// <summary>The command that the interactive session is in; null outside of an interactive session.</summary>
        public CommonCommandBase? InteractiveCommand => Root?.Session?.Context;

        /// <summary>True when the "-i" option was given.</summary>
        public bool ShouldRunInteractively => Root?.InteractiveOption?.HasValue() ?? false;

        protected IProgress<string> StringProgress { get; }

        protected IProgress<string[]> StringArrayProgress { get; }

        public virtual string GetPromptName() => Application.Name ?? "";

        /// <summary>Invoked by the framework when the user specified the command without a subcommand.</summary>
        protected virtual IEnumerable<string>? GetEnterMessageParts() => new[] { "This is the ", GetPromptName(), " command" };

        /// <summary>Runs the command interactively; returns 0 for success, negative for a failure.</summary>
        public virtual int RunInteractively() => Root!.RunSession(this, null);

        /// <summary>True if the command is to be considered successfully executed.</summary>
        protected virtual bool ExecuteCommand()
        {
            var parts = GetEnterMessageParts();
            if (parts is not null)
                GenericInteraction.Information(ServiceProvider, parts.ToArray());
            if (Root?.Session is { } session)
                session.Context = this;
            else
                Application.ShowHelp();
            return true;
        }

        /// <summary>
        /// A command with its own interactive run takes that run when given none of its options with a value;
        /// otherwise it executes.
        /// </summary>
        protected virtual int RunCommand() =>
            GetType().GetMethod(nameof(RunInteractively), Type.EmptyTypes)!.DeclaringType != typeof(CommonCommandBase) &&
            !Application.Options.Any(option => option.OptionType != CommandOptionType.NoValue && option.HasValue())
                ? RunInteractively()
                : ExecuteCommand() ? 0 : 1;

        internal int RunCommandInternal()
        {
            _eventOutputSuppressed = false;
            if (GeneratesEvents)
                Root?.ClearEvents();
            return RunCommand();
        }

        internal int ExecuteCommandInternal() => ExecuteCommand() ? 0 : 1;

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            if (this is ActionCommand)
            {
                AddOption("--!extract|-!x <memberPath>", "Show only the given member of the result (dotted path)",
                    _ => _extractPath = null, o => _extractPath = o.Value());
                AddOption("--!viewSpecification|-!vs <viewSpec>",
                    "Limit the result rows shown: [<first>]:[<last>]:[N<maximum>]",
                    _ => _viewSpecification = null, o => _viewSpecification = o.Value());
                AddOption("--!outputParameter|-!op <parameter>", "Output parameter as name=typedValue, e.g. View=[ViewOptions]Cls",
                    _ => _viewOptions = ViewOptions.None, o =>
                    {
                        var parts = o.Value()!.Split('=', 2);
                        _viewOptions = parts.Length == 2 && string.Equals(parts[0], "View", ProgramOptions.StringComparison) &&
                                       EvaluateObject(parts[1]) is ViewOptions viewOptions
                            ? viewOptions
                            : throw new FormatException($"'{o.Value()}' is not an output parameter (View=[ViewOptions]<options>).");
                    });
                AddOption("--!format|-!f <format>", $"Output format: {string.Join("|", Enum.GetNames<CommandStandardFormat>())}",
                    _ => Format = CommandStandardFormat.Basic, o => Format = ParseEnum<CommandStandardFormat>(o.Value()!));
            }
        }

        #region Operations

        /// <summary>Shows the message and performs the action; a failure is reported, and false is returned.</summary>
        protected bool TryOperation(string message, Action action) => TryOperation(new[] { message }, action);

        protected bool TryOperation(string[] messageParts, Action action)
        {
            GenericInteraction.Information(ServiceProvider, messageParts);
            try
            {
                action();
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                ReportFailure(exception);
                return false;
            }
        }

        /// <summary>Like <see cref="TryOperation(string, Action)"/>, but Ctrl+C cancels the operation.</summary>
        protected bool TryCancellableOperation(string message, Action<CancellationToken> action)
        {
            using var cancellation = new CancellationTokenSource();
            using var registration = Internal.UserInput.RegisterCancellation(cancellation);
            return TryOperation(message, () => action(cancellation.Token));
        }

        internal void ReportFailure(Exception exception) =>
            GenericInteraction.Warning(ServiceProvider, "Failure", Internal.ResultFormatter.DescribeException(exception));

        #endregion

        #region Results

        protected void SetResultObject(object? value) => Output(value, null);

        protected void SetResultObject(object? value, string name) => Output(value, name);

        /// <summary>Does nothing: the stand-in keeps no session result (and the value is not shown).</summary>
        protected void SetInteractiveResult(object? value) { }

        protected void OutputObject(object? value, string title) => Output(value, title);

        protected void OutputResult(object? value, string title) => Output(value, title);

        private void Output(object? value, string? title)
        {
            if (_extractPath is not null)
                value = Internal.ResultFormatter.Extract(value, _extractPath);
            var keyWidth = (ViewSequenceInteraction as GenericInteractionTableViewSequenceInteraction)?.Parameters
                .MaximumKeyColumnWidth ?? 40;
            var lines = Internal.ResultFormatter.Format(value, title, keyWidth, _viewSpecification);
            lock (InteractionProvider)
            {
                if (_viewOptions.HasFlag(ViewOptions.Cls) && !Console.IsOutputRedirected)
                    Console.Clear();
                foreach (var line in lines)
                    GenericInteraction.Information(ServiceProvider, line);
            }
        }

        /// <summary>Converts text with an optional type prefix, as in "[Int32]100" or "[Byte[]]{1,2}".</summary>
        protected object? EvaluateObject(string text) => Internal.TypedValueParser.Parse(text);

        #endregion

        #region Events

        public bool AddEvent(EventInfo eventInfo, object sender, EventArgs eventArgs) =>
            AddEvent(eventInfo.Name, sender, eventArgs, false);

        public bool AddEvent(EventInfo eventInfo, object sender, EventArgs eventArgs, bool ambient) =>
            AddEvent(eventInfo.Name, sender, eventArgs, ambient);

        public bool AddEvent(EventInfo eventInfo, string eventName, object sender, EventArgs eventArgs) =>
            AddEvent(eventName, sender, eventArgs, false);

        private bool AddEvent(string eventName, object sender, EventArgs eventArgs, bool ambient)
        {
            var entry = new CommandEventEntry(eventName, sender, eventArgs);
            Root?.RecordEvent(entry);
            if (!IsEventOutputAllowed(ambient))
                return false;
            lock (InteractionProvider)
                GenericInteraction.Information(ServiceProvider, entry.ToString());
            return true;
        }

        /// <summary>The events of the session so far, and how many events were recorded in total.</summary>
        public (IReadOnlyList<CommandEventEntry> List, int Count) GetEventListAndCount() =>
            Root?.GetEvents() ?? (Array.Empty<CommandEventEntry>(), 0);

        /// <summary>Events added after this call are recorded but not shown.</summary>
        protected void SuppressEventOutput() => _eventOutputSuppressed = true;

        protected bool IsEventOutputAllowed(bool ambient) => !_eventOutputSuppressed;

        #endregion

        /// <summary>Reports synchronously, so that progress lines keep their order.</summary>
        private sealed class Progress<T> : IProgress<T>
        {
            private readonly Action<T> _report;
            public Progress(Action<T> report) => _report = report;
            /// <summary>
            /// Calls the handler on the reporting thread before returning, unlike
            /// System.Progress&lt;T&gt;, which posts each report to the captured
            /// SynchronizationContext or to the thread pool.
            /// </summary>
            public void Report(T value) => _report(value);
        }
    }
}
