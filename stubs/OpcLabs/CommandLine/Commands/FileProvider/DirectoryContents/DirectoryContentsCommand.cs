// Stand-in for the SDK's command-line framework: the command that lists the directory contents of a file system position.
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.CommandLine.Commands.FileProvider.FileInfo;

namespace OpcLabs.CommandLine.Commands.FileProvider.DirectoryContents
{
    /// <summary>
    /// Takes an optional subpath argument, then lists the entries of the directory contents of the position that the
    /// function makes for it (it reads <see cref="Subpath"/>): a row per entry, directories with a trailing '/'.
    /// </summary>
    public class DirectoryContentsCommand : ActionCommand
    {
        private readonly Func<CommandBase, FileSystemNodeTreePosition> _getPositionFunction;

        public DirectoryContentsCommand(CommandLineApplication application,
            Func<CommandBase, FileSystemNodeTreePosition> getPositionFunction, CommandBase parentCommand,
            int? interactiveUsage, int depth)
            : base(application, parentCommand, null, interactiveUsage)
        {
            _getPositionFunction = getPositionFunction ?? throw new ArgumentNullException(nameof(getPositionFunction));
            application.Description ??= "List the contents of a directory";
        }

        /// <summary>The subpath given ("" when none).</summary>
        public string Subpath { get; private set; } = "";

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("subpath", "Subpath of the directory (default: the top one)",
                (_, _) => Subpath = "", (_, argument) => Subpath = argument.ValueNotNull());
        }

        protected override bool ExecuteCommand()
        {
            var position = _getPositionFunction(this);
            if (position.DirectoryContents is not { Exists: true } contents)
                throw new DirectoryNotFoundException($"The directory \"{position.Subpath}\" does not exist.");
            SetResultObject(contents.OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new KeyValuePair<string, string>(f.Name + (f.IsDirectory ? "/" : ""), FileInfoCommand.Describe(f))).ToList());
            return true;
        }
    }
}
