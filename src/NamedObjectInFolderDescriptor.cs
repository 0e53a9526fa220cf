using System.Collections.Generic;

using OpcLabs.BaseLib.Diagnostics;

namespace OpcCmd.Commands
{
    /// <summary>
    /// Describes a named object located at a folder path.
    /// </summary>
    internal class NamedObjectInFolderDescriptor : OpcLabs.BaseLib.Info
    {
        #region Public Fields and Properties

        /// <summary>
        /// Defaults to empty so a parameterless instance never has a null Name.
        /// </summary>
        public string Name { get; set; } = "";
        #endregion

        #region Construction

        public NamedObjectInFolderDescriptor()
        {
        }

        /// <summary>
        /// folderPath is not checked and may be null.
        /// </summary>
        public NamedObjectInFolderDescriptor(string name, IReadOnlyList<string> folderPath)
        {
            Check.RequiresNotNull(name, nameof(name));

            FolderPath = folderPath;
            Name = name;
        }

        /// <summary>
        /// Copies references only: the clone shares the same FolderPath list as the source.
        /// </summary>
        public NamedObjectInFolderDescriptor(NamedObjectInFolderDescriptor namedObjectInFolderDescriptor) :
            this(Always.PassThroughNonNull(namedObjectInFolderDescriptor, nameof(namedObjectInFolderDescriptor)).Name,
                Always.PassThroughNonNull(namedObjectInFolderDescriptor, nameof(namedObjectInFolderDescriptor))
                    .FolderPath)
        {
        }

        #endregion

        #region Properties

        public IReadOnlyList<string> FolderPath { get; set; }
        #endregion

        #region Cloning

        /// <summary>
        /// The folder path list is shared, so mutating it through one instance affects the other.
        /// </summary>
        public override object Clone()
        {
            return ShallowClone();
        }

        private NamedObjectInFolderDescriptor ShallowClone()
        {
            return new NamedObjectInFolderDescriptor(this);
        }

        #endregion
    }
}
