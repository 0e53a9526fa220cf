// Stand-in for the SDK's command-line framework: container, action, arguments and target object commands.
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine.Commands.Internal;

namespace OpcLabs.CommandLine.Commands
{
    /// <summary>A command that groups subcommands; given alone, it is entered.</summary>
    public class CommonCommand : CommonCommandBase
    {
        public CommonCommand(CommandLineApplication application, CommandBase? parentCommand,
            IServiceProvider defaultServiceProvider, object? creationContext = null, int? interactiveUsage = null)
            : base(application, parentCommand, defaultServiceProvider)
        {
        }
    }

    /// <summary>A command that performs an action, possibly for an execution time span.</summary>
    public abstract class ActionCommand : CommonCommandBase
    {
        protected ActionCommand(CommandLineApplication application, CommandBase? parentCommand,
            object? creationContext = null, int? interactiveUsage = null)
            : base(application, parentCommand, parentCommand!.ServiceProvider, creationContext, interactiveUsage)
        {
        }

        /// <summary>Set by the "!wait" subcommand.</summary>
        internal TimeSpan? ExecutionTimeSpan { get; set; }

        /// <summary>Set by the "sustain" subcommand: run synchronously even when interactive.</summary>
        internal bool Sustained { get; set; }

        /// <summary>Copies the persistent defaults to the working values, before the handlers run.</summary>
        protected virtual void FromDefault() { }

        /// <summary>Copies the working values back to the persistent defaults, after the handlers ran.</summary>
        protected virtual void ToDefault() { }

        /// <summary>Null means: until the user stops it.</summary>
        protected virtual TimeSpan? GetDefaultNullableExecutionTimeSpan() => null;

        internal override void Prepare()
        {
            ExecutionTimeSpan = null;
            Sustained = false;
            FromDefault();
        }

        internal override void Complete()
        {
            ToDefault();
            base.Complete();
        }

        /// <summary>The "!wait" time span if given, otherwise the default; null means: until the user stops it.</summary>
        private TimeSpan? EffectiveExecutionTimeSpan => ExecutionTimeSpan ?? GetDefaultNullableExecutionTimeSpan();

        internal bool RunsAsynchronously => IsInteractive && ExecutionTimeSpan is null && !Sustained;

        /// <summary>Initiates, waits for the execution time span (or the user), then cancels.</summary>
        protected void ExecuteSynchronously<THandle>(Func<THandle> initiate, Action<THandle> cancel)
        {
            var handle = initiate();
            WaitThenUndo(() => cancel(handle));
        }

        /// <summary>
        /// Interactively (without "!wait" or "sustain"), initiates and keeps the result until it is undone by another
        /// command or at the end of the session; otherwise like <see cref="ExecuteSynchronously{THandle}"/>.
        /// </summary>
        protected void ExecuteSynchronouslyOrAsynchronously<THandle>(Func<THandle> initiate, Action<THandle> undo,
            string resultName)
        {
            var asynchronous = RunsAsynchronously;
            var handle = initiate();
            SetResultObject(handle, resultName);
            if (asynchronous)
            {
                Root!.Session!.AddCleanup(() => undo(handle));
                return;
            }
            WaitThenUndo(() => undo(handle));
        }

        /// <summary>Waits for the execution time span (or the user), then undoes; the undo runs also on a failure.</summary>
        private void WaitThenUndo(Action undo)
        {
            try
            {
                UserInput.Wait(EffectiveExecutionTimeSpan, Root?.Session);
            }
            finally
            {
                undo();
            }
        }

        protected void SubscribePrologMessage(string message)
        {
            GenericInteraction.Information(ServiceProvider, message +
                (EffectiveExecutionTimeSpan is { } t && t != Timeout.InfiniteTimeSpan ? $" for {t}" : "") +
                "... (press Enter or Ctrl+C to stop)");
        }
    }

    /// <summary>An action command with arguments that persist between runs.</summary>
    public abstract class ArgumentsActionCommand<T> : ActionCommand
    {
        protected ArgumentsActionCommand(CommandLineApplication application, CommandBase? parentCommand,
            int? interactiveUsage = null, Func<T>? createArgumentsFunction = null)
            : base(application, parentCommand, null, interactiveUsage)
        {
            Arguments = createArgumentsFunction!();
            CurrentArguments = Clone(Arguments);
        }

        /// <summary>The persistent arguments; a run without an argument reuses the last value.</summary>
        public T Arguments { get; private set; }

        protected T CurrentArguments { get; set; }

        protected override void FromDefault()
        {
            base.FromDefault();
            CurrentArguments = Clone(Arguments);
        }

        protected override void ToDefault()
        {
            Arguments = CurrentArguments;
            base.ToDefault();
        }

        private static T Clone(T value) => value is ICloneable cloneable ? (T)cloneable.Clone() : value;
    }

    /// <summary>A command over a target object, created on first use.</summary>
    public abstract class TargetObjectCommand : CommonCommandBase
    {
        private protected TargetObjectCommand(CommandLineApplication application, CommandBase? parentCommand)
            : base(application, parentCommand, parentCommand!.ServiceProvider)
        {
        }

        public object? Target => GetTargetObject();

        public TService GetTargetService<TService>()
        {
            var service = (Target as IServiceProvider)?.GetService(typeof(TService));
            return service is TService typed
                ? typed
                : throw new InvalidOperationException($"The target object does not provide the {typeof(TService).Name} service.");
        }

        private protected abstract object? GetTargetObject();

        /// <summary>Forgets the target, so that the next access creates it again.</summary>
        internal abstract void ResetTarget();
    }

    public class TargetObjectCommand<T> : TargetObjectCommand
    {
        private readonly Func<CommandBase, T>? _createTargetFunction;
        private bool _created;
        private T _target = default!;

        public TargetObjectCommand(CommandLineApplication application, Func<CommandBase, T>? createTargetFunction,
            CommandBase? parentCommand, object? creationContext = null, int? interactiveUsage = null)
            : base(application, parentCommand)
        {
            _createTargetFunction = createTargetFunction;
        }

        /// <summary>Created by the target function on first access, after the options were parsed.</summary>
        public new T Target
        {
            get
            {
                if (!_created)
                {
                    if (_createTargetFunction is null)
                        throw new InvalidOperationException("The command has no target object.");
                    _target = _createTargetFunction(this);
                    _created = true;
                }
                return _target;
            }
        }

        private protected override object? GetTargetObject() => Target;

        internal override void ResetTarget()
        {
            if (_createTargetFunction is not null)
            {
                _created = false;
                _target = default!;
            }
        }
    }
}
