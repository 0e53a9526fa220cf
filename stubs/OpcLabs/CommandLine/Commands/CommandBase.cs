// Stand-in for the SDK's command-line framework: the command base (registration, life cycle, help).
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Interaction;

namespace OpcLabs.CommandLine.Commands
{
    /// <summary>
    /// A command object bound to a <see cref="CommandLineApplication"/>. The first command created on an application
    /// is its primary command; commands created later on the same application are chained to it.
    /// </summary>
    public abstract class CommandBase
    {
        private sealed class AppState
        {
            public CommandBase? Primary;
            public HashSet<CommandLineApplication>? Kept;
        }

        private sealed class Handler
        {
            public string Key = "";
            public CommandOption? Option;
            public CommandArgument? Argument;
            public Action? Reset;
            public Action? Parse;
        }

        private static readonly ConditionalWeakTable<CommandLineApplication, AppState> States = new();
        private static readonly FieldInfo OptionsField = PrivateField("_options");
        private static readonly FieldInfo ArgumentsField = PrivateField("_arguments");
        private static readonly FieldInfo SubcommandsField = PrivateField("_subcommands");

        private readonly List<Handler> _handlers = new();
        private readonly List<string> _usageExamples = new();
        private readonly List<CommandParameter> _parameters = new();
        private readonly Dictionary<string, Dictionary<FieldInfo, object?>> _fieldDefaults = new();
        private List<FieldInfo>? _ownFields;

        protected CommandBase(CommandLineApplication application, CommandBase? parentCommand,
            IServiceProvider serviceProvider, object? creationContext = null)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            ParentCommand = parentCommand;
            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            States.GetOrCreateValue(application).Primary ??= this;
        }

        public CommandLineApplication Application { get; }

        public CommandBase? ParentCommand { get; }

        public IServiceProvider ServiceProvider { get; }

        public CommandBase? ChainedCommand { get; protected set; }

        public IGenericInteraction GenericInteraction => ConsoleGenericInteraction.Instance;

        /// <summary>The interaction provider; it is also the lock that keeps output lines whole.</summary>
        public IGenericInteraction InteractionProvider => ConsoleGenericInteraction.Instance;

        public bool IsInteractive => Root?.Session is not null;

        /// <summary>The invocation path of this command followed by a space (relative when interactive).</summary>
        public virtual string UsagePrefix
        {
            get
            {
                if (ParentCommand is null)
                    return IsInteractive ? "" : Application.Name + " ";
                var owner = PrimaryOf(Application);
                if (owner != this && owner is not null)
                    return owner.UsagePrefix;
                return ParentCommand.UsagePrefix + Application.Name + " ";
            }
        }

        internal CommonRootCommand? Root
        {
            get
            {
                CommandBase command = this;
                while (command.ParentCommand is not null)
                    command = command.ParentCommand;
                return command as CommonRootCommand;
            }
        }

        /// <summary>The primary command followed by its chained commands.</summary>
        internal static IEnumerable<CommandBase> ChainOf(CommandLineApplication application)
        {
            for (var command = PrimaryOf(application); command is not null; command = command.ChainedCommand)
                yield return command;
        }

        internal static CommandBase? PrimaryOf(CommandLineApplication application) =>
            States.TryGetValue(application, out var state) ? state.Primary : null;

        #region Registration

        public void AddCommand(string names, Action<CommandLineApplication> configuration)
        {
            var parts = names.Split('|');
            var state = States.GetOrCreateValue(Application);
            var existing = Application.Commands.FirstOrDefault(c =>
                string.Equals(c.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // Re-registration upon a reset keeps the existing command object (and its target).
                state.Kept?.Add(existing);
                return;
            }
            var application = Application.Command(parts[0], app =>
            {
                app.OptionsComparison = Application.OptionsComparison;
                foreach (var alias in parts.Skip(1))
                    app.AddName(alias);
                configuration(app);
            });
            state.Kept?.Add(application);
            if (PrimaryOf(application) is { } command)
            {
                command.InitializeChain();
                command.ResetApplication();
            }
        }

        public void AddOption(string template, string description,
            Action<CommandLineApplication, CommandOption> evaluate) =>
            AddOptionHandler(template, description, TypeOf(template), null, o => evaluate(Application, o));

        public void AddOption(string template, string description, CommandOptionType optionType,
            Action<CommandLineApplication, CommandOption> evaluate) =>
            AddOptionHandler(template, description, optionType, null, o => evaluate(Application, o));

        public void AddOption(string template, string description,
            Action<CommandLineApplication, CommandOption> reset, Action<CommandLineApplication, CommandOption> evaluate) =>
            AddOptionHandler(template, description, TypeOf(template), o => reset(Application, o), o => evaluate(Application, o));

        public void AddOption(string template, string description, CommandOptionType optionType,
            Action<CommandLineApplication, CommandOption> reset, Action<CommandLineApplication, CommandOption> evaluate) =>
            AddOptionHandler(template, description, optionType, o => reset(Application, o), o => evaluate(Application, o));

        public void AddOption(string template, string description, Action<CommandOption> reset, Action<CommandOption> evaluate) =>
            AddOptionHandler(template, description, TypeOf(template), reset, evaluate);

        public void AddOption(string template, string description, CommandOptionType optionType,
            Action<CommandOption> reset, Action<CommandOption> evaluate) =>
            AddOptionHandler(template, description, optionType, reset, evaluate);

        public void AddArgument(string name, string description,
            Action<CommandLineApplication, CommandArgument> evaluateFunction) =>
            AddArgument(name, description, false, null, evaluateFunction);

        public void AddArgument(string name, string description,
            Action<CommandLineApplication, CommandArgument> reset,
            Action<CommandLineApplication, CommandArgument> evaluateFunction) =>
            AddArgument(name, description, false, reset, evaluateFunction);

        public void AddArgument(string name, string description, bool multipleValues,
            Action<CommandLineApplication, CommandArgument> evaluateFunction) =>
            AddArgument(name, description, multipleValues, null, evaluateFunction);

        /// <summary>Documents the syntax of a parameter that arguments and options refer to by name.</summary>
        public CommandParameter AddParameter(string name, string syntax)
        {
            var parameter = _parameters.FirstOrDefault(p => p.Name == name);
            if (parameter is null)
                _parameters.Add(parameter = new CommandParameter(name, syntax));
            return parameter;
        }

        public void AddUsageExample(string example) => _usageExamples.Add(example);

        #endregion

        #region Parsing helpers

        public TEnum ParseEnum<TEnum>(string text) where TEnum : struct, Enum
        {
            if (Enum.TryParse<TEnum>(text?.Trim(), !ProgramOptions.CaseSensitive, out var value))
                return value;
            throw new FormatException($"'{text}' is not a valid {typeof(TEnum).Name}; the choices are: " +
                                      string.Join(", ", Enum.GetNames<TEnum>()) + ".");
        }

        /// <summary>Sets the named Boolean members of a flags object to true.</summary>
        public void ParseFlags(string text, object flagsObject)
        {
            foreach (var name in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var property = flagsObject.GetType().GetProperties()
                    .FirstOrDefault(p => p.PropertyType == typeof(bool) && p.CanWrite &&
                                         string.Equals(p.Name, name, ProgramOptions.StringComparison));
                if (property is null)
                    throw new FormatException($"'{name}' is not a valid flag of {flagsObject.GetType().Name}.");
                property.SetValue(flagsObject, true);
            }
        }

        public T FindAncestorCommand<T>() where T : CommandBase
        {
            for (var command = ParentCommand; command is not null; command = command.ParentCommand)
                if (command is T found)
                    return found;
            throw new InvalidOperationException($"The command has no ancestor of type {typeof(T).Name}.");
        }

        #endregion

        #region Life cycle

        /// <summary>Creates chained commands; runs once, before the first reset.</summary>
        protected virtual void Initialize() { }

        /// <summary>Registers arguments, options, parameters, examples and subcommands.</summary>
        protected virtual void Reset(CommandBase? parentCommand) => ChainedCommand?.Reset(this);

        /// <summary>
        /// Runs the argument and option handlers, in registration order. A handler without a reset that is not given
        /// gives the fields of this command that it set back the values they had before, so that each run starts fresh.
        /// </summary>
        protected virtual void Evaluate()
        {
            foreach (var handler in _handlers)
            {
                var present = handler.Option?.HasValue() ?? handler.Argument!.Values.Count > 0;
                if (handler.Reset is not null)
                    (present ? handler.Parse : handler.Reset).Invoke();
                else if (present)
                {
                    var before = OwnFields.Select(field => field.GetValue(this)).ToList();
                    handler.Parse!();
                    if (!_fieldDefaults.TryGetValue(handler.Key, out var defaults))
                        _fieldDefaults[handler.Key] = defaults = new Dictionary<FieldInfo, object?>();
                    for (var i = 0; i < OwnFields.Count; i++)
                        if (!Equals(before[i], OwnFields[i].GetValue(this)))
                            defaults.TryAdd(OwnFields[i], before[i]);
                }
                else if (_fieldDefaults.TryGetValue(handler.Key, out var defaults))
                    foreach (var (field, value) in defaults)
                        field.SetValue(this, value);
            }
        }

        /// <summary>The instance fields that the command's own classes declare (not those of this framework).</summary>
        private List<FieldInfo> OwnFields
        {
            get
            {
                if (_ownFields is null)
                {
                    _ownFields = new List<FieldInfo>();
                    for (var type = GetType(); type.Namespace?.StartsWith("OpcLabs.CommandLine") != true; type = type.BaseType!)
                        _ownFields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                return _ownFields;
            }
        }

        /// <summary>Validation after parsing; may throw <see cref="CommandParsingException"/>.</summary>
        protected virtual void BeforeRun() { }

        protected virtual string MakeExtendedHelpText()
        {
            var text = "";
            if (_parameters.Count != 0)
                text += "\nParameters:\n" + string.Concat(_parameters.Select(p => $"  <{p.Name}>: {p.Syntax}\n"));
            return text + MakeUsageExamples(UsagePrefix);
        }

        protected virtual string MakeUsageExamples(string prefix) =>
            _usageExamples.Count == 0
                ? ""
                : "\nUsage examples:\n" + string.Concat(_usageExamples.Select(e => "  " + prefix + e + "\n"));

        internal virtual void Prepare() { }

        internal void EvaluateInternal()
        {
            Prepare();
            Evaluate();
        }

        internal virtual void Complete() => BeforeRun();

        private void InitializeChain()
        {
            Initialize();
            for (var command = ChainedCommand; command is not null; command = command.ChainedCommand)
                command.Initialize();
        }

        /// <summary>
        /// Clears what the commands of this application registered and resets them again. Subcommands that are
        /// registered again keep their objects; those that are not are removed.
        /// </summary>
        internal void ResetApplication()
        {
            var state = States.GetOrCreateValue(Application);
            var options = (IList)OptionsField.GetValue(Application)!;
            for (var i = options.Count - 1; i >= 0; i--)
                if (options[i] != Application.OptionHelp)
                    options.RemoveAt(i);
            ((IList)ArgumentsField.GetValue(Application)!).Clear();
            foreach (var command in ChainOf(Application))
            {
                command._handlers.Clear();
                command._usageExamples.Clear();
                command._parameters.Clear();
            }
            var before = Application.Commands.ToList();
            state.Kept = new HashSet<CommandLineApplication>();
            Reset(ParentCommand);
            var subcommands = (IList)SubcommandsField.GetValue(Application)!;
            foreach (var removed in before.Where(c => !state.Kept.Contains(c)))
                subcommands.Remove(removed);
            state.Kept = null;
            Application.ExtendedHelpText = string.Concat(ChainOf(Application).Select(c => c.MakeExtendedHelpText()));
        }

        #endregion

        private void AddOptionHandler(string template, string description, CommandOptionType optionType,
            Action<CommandOption>? reset, Action<CommandOption> parse)
        {
            var option = Application.Option(template, description, optionType);
            _handlers.Add(new Handler { Key = template, Option = option, Reset = reset is null ? null : () => reset(option), Parse = () => parse(option) });
        }

        private void AddArgument(string name, string description, bool multipleValues,
            Action<CommandLineApplication, CommandArgument>? reset, Action<CommandLineApplication, CommandArgument> parse)
        {
            var argument = Application.Argument(name, description, multipleValues);
            _handlers.Add(new Handler
            {
                Key = name,
                Argument = argument,
                Reset = reset is null ? null : () => reset(Application, argument),
                Parse = () => parse(Application, argument),
            });
        }

        private static CommandOptionType TypeOf(string template) =>
            template.Contains('<') || template.Contains('{') ? CommandOptionType.SingleValue : CommandOptionType.NoValue;

        private static FieldInfo PrivateField(string name) =>
            typeof(CommandLineApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new MissingFieldException(nameof(CommandLineApplication), name);
    }
}
