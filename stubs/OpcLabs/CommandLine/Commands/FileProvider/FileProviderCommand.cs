// Stand-in for the SDK's command-line framework: the commands over a file provider (directory contents, file info, file text).
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.CommandLine.Commands.FileProvider.DirectoryContents;
using OpcLabs.CommandLine.Commands.FileProvider.FileInfo;

namespace OpcLabs.CommandLine.Commands.FileProvider
{
    /// <summary>
    /// A command over the file provider of a file system tree position (its target, made by the target function). Its
    /// subcommands take subpaths relative to the position: "getDirectoryContents [subpath]", "getFileInfo [subpath]",
    /// "readFile &lt;subpath&gt;".
    /// </summary>
    public class FileProviderCommand : TargetObjectCommand<FileSystemNodeTreePosition>
    {
        public FileProviderCommand(CommandLineApplication application,
            Func<CommandBase, FileSystemNodeTreePosition> createTargetFunction, CommandBase parentCommand, int depth)
            : base(application, createTargetFunction, parentCommand)
        {
            application.Description ??= "Work with files of a file provider";
        }

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddCommand("getDirectoryContents|gdc", app => new DirectoryContentsCommand(app, command =>
                {
                    var subpath = Target.Combine(((DirectoryContentsCommand)command).Subpath);
                    return new FileSystemNodeTreePosition(Target, null, FileProvider, FileProvider.GetDirectoryContents(subpath), subpath);
                }, this, null, 1));
            AddCommand("getFileInfo|gfi", app => new FileInfoCommand(app, command =>
                {
                    var subpath = Target.Combine(((FileInfoCommand)command).Subpath);
                    return new FileSystemNodeTreePosition(Target, null, FileProvider, FileProvider.GetFileInfo(subpath), subpath);
                }, this, 1));
            AddCommand("readFile|rf", app => new ReadFileCommand(app, this));
        }

        private Microsoft.Extensions.FileProviders.IFileProvider FileProvider =>
            Target.FileProvider ?? throw new InvalidOperationException("The position has no file provider.");

        /// <summary>"readFile &lt;subpath&gt;": shows the content of a file as (UTF-8) text.</summary>
        private sealed class ReadFileCommand : ActionCommand
        {
            private string _subpath = "";

            public ReadFileCommand(CommandLineApplication application, FileProviderCommand parentCommand)
                : base(application, parentCommand)
            {
                application.Description = "Show the content of a file as text";
            }

            protected override void Reset(CommandBase? parentCommand)
            {
                base.Reset(parentCommand);
                AddArgument("subpath", "Subpath of the file",
                    (_, _) => throw new FormatException("The subpath of the file must be given."),
                    (_, argument) => _subpath = argument.ValueNotNull());
            }

            protected override bool ExecuteCommand()
            {
                var parent = (FileProviderCommand)ParentCommand!;
                var subpath = parent.Target.Combine(_subpath);
                var fileInfo = parent.FileProvider.GetFileInfo(subpath);
                if (!fileInfo.Exists || fileInfo.IsDirectory)
                    throw new FileNotFoundException($"The file \"{subpath}\" does not exist.");
                using var reader = new StreamReader(fileInfo.CreateReadStream());
                SetResultObject(reader.ReadToEnd().TrimEnd('\r', '\n'));
                return true;
            }
        }
    }
}
