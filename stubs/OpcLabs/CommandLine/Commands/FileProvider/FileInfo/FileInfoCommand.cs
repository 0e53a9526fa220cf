// Stand-in for the SDK's command-line framework: the command that shows the file info of a file system position.
using System.Globalization;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.FileProviders;
using OpcLabs.BaseLib.Extensions.FileProviders;

namespace OpcLabs.CommandLine.Commands.FileProvider.FileInfo
{
    /// <summary>
    /// Takes an optional subpath argument, then shows the file info of the position that the function makes for it (it
    /// reads <see cref="Subpath"/>): name, kind, length and time of last modification.
    /// </summary>
    public class FileInfoCommand : ActionCommand
    {
        private readonly Func<CommandBase, FileSystemNodeTreePosition> _getPositionFunction;

        public FileInfoCommand(CommandLineApplication application,
            Func<CommandBase, FileSystemNodeTreePosition> getPositionFunction, CommandBase parentCommand, int depth)
            : base(application, parentCommand)
        {
            _getPositionFunction = getPositionFunction ?? throw new ArgumentNullException(nameof(getPositionFunction));
            application.Description ??= "Show information about a file or directory";
        }

        /// <summary>The subpath given ("" when none).</summary>
        public string Subpath { get; private set; } = "";

        /// <summary>Kind, length and last modification of a file or directory, in one line.</summary>
        internal static string Describe(IFileInfo fileInfo) => fileInfo.IsDirectory
            ? "directory"
            : string.Create(CultureInfo.InvariantCulture, $"{fileInfo.Length} bytes, modified {fileInfo.LastModified:u}");

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("subpath", "Subpath of the file or directory (default: the top one)",
                (_, _) => Subpath = "", (_, argument) => Subpath = argument.ValueNotNull());
        }

        protected override bool ExecuteCommand()
        {
            var position = _getPositionFunction(this);
            if (position.FileInfo is not { Exists: true } fileInfo)
                throw new FileNotFoundException($"The file or directory \"{position.Subpath}\" does not exist.");
            SetResultObject(new KeyValuePair<string, object?>[]
            {
                new("Name", fileInfo.Name),
                new("IsDirectory", fileInfo.IsDirectory),
                new("Length", fileInfo.Length),
                new("LastModified", fileInfo.LastModified.ToString("u", CultureInfo.InvariantCulture)),
                new("PhysicalPath", fileInfo.PhysicalPath ?? ""),
            });
            return true;
        }
    }
}
