// Stand-in for the SDK's command-line framework: the root command, command execution and interactive sessions.
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Console;
using OpcLabs.CommandLine.Commands.Internal;

namespace OpcLabs.CommandLine.Commands
{
    public class CommonRootCommand : CommonCommandBase
    {
        private static readonly FieldInfo ShowingInformationField =
            typeof(CommandLineApplication).GetField("<IsShowingInformation>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Instance)!;

        private readonly List<CommandEventEntry> _events = new();
        private int _eventCount;

        public CommonRootCommand(CommandLineApplication application, CommandBase? parentCommand,
            IServiceProvider serviceProvider, int usagePrefix)
            : base(application, parentCommand, serviceProvider)
        {
        }

        public int MinimumWindowHeight { get; set; }

        public int MinimumWindowWidth { get; set; }

        internal CommandOption? InteractiveOption { get; private set; }

        internal InteractiveSession? Session { get; private set; }

        /// <summary>Runs a command that the user gave in an interactive session; returns its exit code.</summary>
        public virtual int RunInteractiveCommand(CommonCommandBase interactiveCommand) =>
            interactiveCommand.RunCommandInternal();

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            InteractiveOption = Application.Option("--interactive|-i", "Run the application interactively",
                CommandOptionType.NoValue);
            AddCommand("!execute", app => new ExecuteScriptCommand(app, this));
        }

        protected override void Evaluate()
        {
            base.Evaluate();
            if (ShouldRunInteractively && OperatingSystem.IsWindows())
                try
                {
                    if (Console.WindowHeight < MinimumWindowHeight || Console.WindowWidth < MinimumWindowWidth)
                        Console.SetWindowSize(Math.Max(Console.WindowWidth, MinimumWindowWidth),
                            Math.Max(Console.WindowHeight, MinimumWindowHeight));
                }
                catch (Exception exception) when (exception is IOException or ArgumentException)
                {
                }
        }

        #region Events

        internal void RecordEvent(CommandEventEntry entry)
        {
            lock (_events)
            {
                _events.Add(entry);
                _eventCount++;
            }
        }

        internal void ClearEvents()
        {
            lock (_events)
                _events.Clear();
        }

        internal (IReadOnlyList<CommandEventEntry>, int) GetEvents()
        {
            lock (_events)
                return (_events.ToList(), _eventCount);
        }

        #endregion

        #region Execution

        /// <summary>Builds the command tree, runs the command line and returns the exit code.</summary>
        internal int Run(string[] args)
        {
            Build();
            var leaf = Prepare(this, args);
            if (leaf is null)
                return 0;
            if (ShouldRunInteractively)
                return RunSession(this, null, leaf == this ? null : leaf);
            return leaf.RunCommandInternal();
        }

        internal void Build()
        {
            Initialize();
            ResetApplication();
        }

        /// <summary>
        /// Parses the tokens relative to the context and evaluates the commands on the selected path; returns the
        /// command to run, or null when help was shown.
        /// </summary>
        internal CommonCommandBase? Prepare(CommonCommandBase context, string[] tokens)
        {
            var interactive = Session is not null;
            if (interactive)
                foreach (var application in ScanPath(context.Application, tokens))
                    PrimaryOf(application)!.ResetApplication();
            ClearShowingInformation(Application);
            var selected = context.Application.Parse(tokens).SelectedCommand;
            if (selected.IsShowingInformation)
                return null;
            var applications = new List<CommandLineApplication>();
            for (var application = selected; application != context.Application; application = application.Parent!)
                applications.Insert(0, application);
            if (!interactive || context.Application == selected)
                applications.Insert(0, context.Application);
            foreach (var application in applications)
            {
                var chain = ChainOf(application).ToList();
                foreach (var chained in chain.Skip(1).OfType<TargetObjectCommand>())
                    if (application != context.Application)
                        chained.ResetTarget();
                foreach (var command in chain)
                {
                    command.EvaluateInternal();
                    command.Complete();
                }
            }
            return ChainOf(selected).OfType<CommonCommandBase>().Last();
        }

        /// <summary>Runs the interactive loop; the lines come from the user, or from a script when given.</summary>
        internal int RunSession(CommonCommandBase context, IEnumerable<string>? scriptLines, CommonCommandBase? first = null)
        {
            var outer = Session;
            var session = Session = new InteractiveSession(context);
            try
            {
                if (scriptLines is null)
                    ExecuteInteractively(() =>
                    {
                        // Commands registered depending on the interactive state are registered anew.
                        ResetApplication();
                        return RunInteractiveCommand(first ?? context);
                    });
                using var lines = scriptLines?.GetEnumerator();
                while (true)
                {
                    string? line;
                    if (lines is null)
                    {
                        lock (InteractionProvider)
                        {
                            Console.Out.Write(session.Context.GetPromptName() + "> ");
                            Console.Out.Flush();
                        }
                        line = ConsoleInput.ReadLine();
                    }
                    else
                        line = lines.MoveNext() ? lines.Current : null;
                    if (line is null)
                        break;
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith('#'))
                        continue;
                    if (line is "exit" or "quit")
                        break;
                    if (line == "..")
                    {
                        session.Context = OuterContext(session.Context);
                        continue;
                    }
                    if (line == "/")
                    {
                        session.Context = this;
                        continue;
                    }
                    var tokens = CommandLineTokenizer.Split(line);
                    ExecuteInteractively(() =>
                    {
                        var command = Prepare(session.Context, tokens);
                        return command is null ? 0 : RunInteractiveCommand(command);
                    });
                }
                return 0;
            }
            finally
            {
                session.RunCleanups();
                Session = outer;
            }
        }

        private void ExecuteInteractively(Func<int> action)
        {
            try
            {
                var exitCode = action();
                if (exitCode != 0)
                    GenericInteraction.Information(ServiceProvider, $"(exit code {exitCode})");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                ReportError(exception);
            }
        }

        internal void ReportError(Exception exception)
        {
            if (exception is TargetInvocationException { InnerException: { } inner })
                exception = inner;
            GenericInteraction.Warning(ServiceProvider, ResultFormatter.DescribeException(exception));
        }

        private CommonCommandBase OuterContext(CommonCommandBase context)
        {
            var parent = context.Application.Parent;
            return parent is null ? this : ChainOf(parent).OfType<CommonCommandBase>().LastOrDefault() ?? this;
        }

        /// <summary>The applications that the tokens select, starting with the given one.</summary>
        private static IEnumerable<CommandLineApplication> ScanPath(CommandLineApplication application, string[] tokens)
        {
            yield return application;
            for (var i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i];
                if (token.Length > 1 && token[0] == '-')
                {
                    var name = token.TrimStart('-').Split('=', ':')[0];
                    var option = application.GetOptions().FirstOrDefault(o =>
                        string.Equals(o.LongName, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(o.ShortName, name, StringComparison.OrdinalIgnoreCase));
                    if (option?.OptionType is CommandOptionType.SingleValue or CommandOptionType.MultipleValue &&
                        !token.Contains('=') && !token.Contains(':'))
                        i++;
                    continue;
                }
                var subcommand = application.Commands.FirstOrDefault(c =>
                    c.Names.Any(n => string.Equals(n, token, StringComparison.OrdinalIgnoreCase)));
                if (subcommand is null)
                    continue;
                yield return application = subcommand;
            }
        }

        private static void ClearShowingInformation(CommandLineApplication application)
        {
            ShowingInformationField.SetValue(application, false);
            foreach (var subcommand in application.Commands)
                ClearShowingInformation(subcommand);
        }

        #endregion
    }
}

namespace OpcLabs.CommandLine.Commands.Internal
{
    /// <summary>The state of an interactive session.</summary>
    internal sealed class InteractiveSession
    {
        private readonly List<Action> _cleanups = new();

        public InteractiveSession(CommonCommandBase context) => Context = context;

        public CommonCommandBase Context { get; set; }

        /// <summary>Registers an action that undoes what a command left running.</summary>
        public void AddCleanup(Action cleanup)
        {
            lock (_cleanups)
                _cleanups.Add(cleanup);
        }

        public void RunCleanups()
        {
            List<Action> cleanups;
            lock (_cleanups)
            {
                cleanups = _cleanups.AsEnumerable().Reverse().ToList();
                _cleanups.Clear();
            }
            foreach (var cleanup in cleanups)
                try
                {
                    cleanup();
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // What a later command undid already fails to be undone again; that is not a failure.
                }
        }
    }

    /// <summary>Runs the lines of a command script ("!execute file [arguments]") as an interactive session.</summary>
    internal sealed class ExecuteScriptCommand : CommonCommandBase
    {
        private string? _file;
        private IReadOnlyList<string> _arguments = Array.Empty<string>();

        public ExecuteScriptCommand(CommandLineApplication application, CommonRootCommand parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            application.Description = "Execute the commands in a script file";
        }

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("file", "Script file with one command per line (%1...%9 and %* stand for the arguments)",
                (_, argument) => _file = argument.Value);
            AddArgument("arguments", "Script arguments", true,
                (_, argument) => _arguments = argument.Values.Select(v => v ?? "").ToList());
        }

        protected override void Evaluate()
        {
            _file = null;
            _arguments = Array.Empty<string>();
            base.Evaluate();
        }

        protected override bool ExecuteCommand()
        {
            if (_file is null)
                throw new CommandParsingException(Application, "The script file must be specified.");
            var lines = File.ReadAllLines(_file).Select(line =>
            {
                for (var i = 9; i >= 1; i--)
                    line = line.Replace("%" + i, i <= _arguments.Count ? _arguments[i - 1] : "");
                return line.Replace("%*", string.Join(" ", _arguments));
            }).ToList();
            return Root!.RunSession(Root, lines) == 0;
        }
    }
}
