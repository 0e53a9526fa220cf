// Stand-in for the SDK's command-line framework: the stream loader command and the base of commands that provide a value.
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.IO;

namespace OpcLabs.CommandLine.Commands.StreamLoader
{
    /// <summary>A command that provides a value to the command chained to it.</summary>
    public abstract class SubCommandBase<T> : CommonCommandBase
    {
        protected SubCommandBase(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
        }

        public abstract T Value { get; }
    }

    /// <summary>
    /// "&lt;command&gt; &lt;file&gt; [&lt;subcommand&gt; ...]": loads the file with the stream loader that the target function
    /// gives, and chains the command that works on the loaded value (its subcommands follow the file). Interactively,
    /// the loaded value stays until another file is given.
    /// </summary>
    public class StreamLoaderCommand<T> : SubCommandBase<T>
    {
        private readonly Func<CommandBase, StreamLoader<T>> _createTargetFunction;
        private readonly Func<CommandLineApplication, CommandBase, CommandBase> _createChainedCommand;
        private string? _filePath;
        private bool _loadPending;
        private bool _loaded;
        private T _value = default!;

        public StreamLoaderCommand(CommandLineApplication application, Func<CommandBase, StreamLoader<T>> createTargetFunction,
            Func<CommandLineApplication, CommandBase, CommandBase> createChainedCommand, CommandBase parentCommand)
            : base(application, parentCommand)
        {
            _createTargetFunction = createTargetFunction ?? throw new ArgumentNullException(nameof(createTargetFunction));
            _createChainedCommand = createChainedCommand ?? throw new ArgumentNullException(nameof(createChainedCommand));
        }

        /// <summary>The value loaded from the file last given.</summary>
        public override T Value => _loaded
            ? _value
            : throw new InvalidOperationException($"Nothing has been loaded; give the file to load after \"{Application.Name}\".");

        protected override void Initialize()
        {
            base.Initialize();
            ChainedCommand = _createChainedCommand(Application, this);
        }

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("fileName", "Path of the file to load",
                (_, _) => _loadPending = false,
                (_, argument) =>
                {
                    _filePath = argument.ValueNotNull();
                    _loadPending = true;
                });
        }

        /// <summary>Loads the file when one was given, so that a file that cannot be loaded fails at once.</summary>
        protected override void BeforeRun()
        {
            base.BeforeRun();
            if (!_loadPending)
                return;
            _loadPending = false;
            _loaded = false;
            try
            {
                _value = _createTargetFunction(this).LoadFromFile(_filePath!);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                throw new InvalidOperationException($"The file \"{_filePath}\" could not be loaded.", exception);
            }
            _loaded = true;
        }
    }
}
