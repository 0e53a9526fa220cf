// Stand-in for the SDK's OpcLabs.BaseLib.Extensions.FileProviders: writable file provider interfaces and file system tree positions.
using Microsoft.Extensions.FileProviders;

namespace OpcLabs.BaseLib.Extensions.FileProviders
{
    /// <summary>A file provider whose files can be changed (the program only reads through it).</summary>
    public interface IWritableFileProvider : IFileProvider { }

    public interface IWritableDirectoryContents : IDirectoryContents { }

    public interface IWritableFileInfo : IFileInfo { }

    /// <summary>
    /// A position in a file system: a file provider (at its root), or what was found at a subpath of one (directory contents
    /// or file info).
    /// </summary>
    public class FileSystemNodeTreePosition
    {
        public FileSystemNodeTreePosition(FileSystemNodeTreePosition? parent, string? name, IFileProvider fileProvider)
            : this(parent, name, fileProvider, null, null, "") { }

        public FileSystemNodeTreePosition(FileSystemNodeTreePosition? parent, string? name, IFileProvider? fileProvider,
            IDirectoryContents directoryContents, string subpath)
            : this(parent, name, fileProvider, directoryContents, null, subpath) { }

        public FileSystemNodeTreePosition(FileSystemNodeTreePosition? parent, string? name, IFileProvider? fileProvider,
            IFileInfo fileInfo, string subpath)
            : this(parent, name, fileProvider, null, fileInfo, subpath) { }

        private FileSystemNodeTreePosition(FileSystemNodeTreePosition? parent, string? name, IFileProvider? fileProvider,
            IDirectoryContents? directoryContents, IFileInfo? fileInfo, string? subpath) =>
            (Parent, Name, FileProvider, DirectoryContents, FileInfo, Subpath) =
            (parent, name, fileProvider, directoryContents, fileInfo, subpath ?? "");

        public FileSystemNodeTreePosition? Parent { get; }
        public string? Name { get; }
        public IFileProvider? FileProvider { get; }
        public IDirectoryContents? DirectoryContents { get; }
        public IFileInfo? FileInfo { get; }

        /// <summary>The subpath in the file provider ("" for its root).</summary>
        public string Subpath { get; }

        /// <summary>The subpath of <paramref name="relativeSubpath"/> below this position's subpath.</summary>
        public string Combine(string? relativeSubpath) =>
            string.IsNullOrEmpty(relativeSubpath) ? Subpath : Subpath == "" ? relativeSubpath : Subpath.TrimEnd('/') + "/" + relativeSubpath;

        public override string ToString() => Name ?? (Subpath == "" ? "/" : Subpath);
    }
}
