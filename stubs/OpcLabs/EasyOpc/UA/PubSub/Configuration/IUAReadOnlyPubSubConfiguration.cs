// Stand-in for the SDK's read-only PubSub configuration and its browse, get and list operations.
using System.Collections.ObjectModel;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Graphs;

namespace OpcLabs.EasyOpc.UA.PubSub.Configuration
{
    /// <summary>A PubSub configuration that can be read: loaded from a file, or accessed on a server.</summary>
    public interface IUAReadOnlyPubSubConfiguration
    {
        UAPubSubConfigurationElement GetPubSubConfigurationElement();
    }

    /// <summary>A read-only configuration over configuration elements at hand (e.g. decoded from a file).</summary>
    public class UAReadOnlyPubSubConfiguration : IUAReadOnlyPubSubConfiguration
    {
        private readonly UAPubSubConfigurationElement _element;

        public UAReadOnlyPubSubConfiguration(UAPubSubConfigurationElement element) =>
            _element = element ?? throw new ArgumentNullException(nameof(element));

        public UAPubSubConfigurationElement GetPubSubConfigurationElement() => _element;
    }

    /// <summary>The node types of the configuration tree; each a single bit.</summary>
    [Flags]
    public enum UAPubSubConfigurationTreeNodeTypes
    {
        Connection = 1,
        WriterGroup = 2,
        DataSetWriter = 4,
        ReaderGroup = 8,
        DataSetReader = 16,
        DataSetFolder = 32,
        PublishedDataSet = 64,
        /// <summary>A line of text under an element, with its main settings.</summary>
        Comment = 128,
    }

    /// <summary>
    /// The operations on a read-only configuration. A dataset folder is a path of names; the empty path (and, where a
    /// folder path may be null, null) is the root. Folders are those that the published datasets are in.
    /// </summary>
    public static class IUAReadOnlyPubSubConfigurationExtension
    {
        #region Connections, groups and writers

        public static UAPubSubConnectionElement GetConnectionElement(this IUAReadOnlyPubSubConfiguration configuration,
            string connectionName) =>
            configuration.GetPubSubConfigurationElement().Connections.TryGetValue(connectionName, out var connection)
                ? connection
                : throw new KeyNotFoundException($"The PubSub configuration has no connection named \"{connectionName}\".");

        public static UAWriterGroupElement GetWriterGroupElement(this IUAReadOnlyPubSubConfiguration configuration,
            string connectionName, string writerGroupName) =>
            configuration.GetConnectionElement(connectionName).WriterGroups.TryGetValue(writerGroupName, out var group)
                ? group
                : throw new KeyNotFoundException(
                    $"The connection \"{connectionName}\" has no writer group named \"{writerGroupName}\".");

        public static UADataSetWriterElement GetDataSetWriterElement(this IUAReadOnlyPubSubConfiguration configuration,
            string connectionName, string writerGroupName, string dataSetWriterName) =>
            configuration.GetWriterGroupElement(connectionName, writerGroupName).DataSetWriters
                .TryGetValue(dataSetWriterName, out var writer)
                ? writer
                : throw new KeyNotFoundException(
                    $"The writer group \"{writerGroupName}\" has no dataset writer named \"{dataSetWriterName}\".");

        public static KeyedCollection<string, UAPubSubConnectionElement> BrowseConnections(
            this IUAReadOnlyPubSubConfiguration configuration) =>
            configuration.GetPubSubConfigurationElement().Connections;

        public static KeyedCollection<string, UAWriterGroupElement> BrowseWriterGroups(
            this IUAReadOnlyPubSubConfiguration configuration, string connectionName) =>
            configuration.GetConnectionElement(connectionName).WriterGroups;

        public static KeyedCollection<string, UADataSetWriterElement> BrowseDataSetWriters(
            this IUAReadOnlyPubSubConfiguration configuration, string connectionName, string writerGroupName) =>
            configuration.GetWriterGroupElement(connectionName, writerGroupName).DataSetWriters;

        public static StringCollection ListConnectionNames(this IUAReadOnlyPubSubConfiguration configuration) =>
            new(configuration.BrowseConnections().Select(c => c.Name));

        public static StringCollection ListWriterGroupNames(this IUAReadOnlyPubSubConfiguration configuration,
            string connectionName) =>
            new(configuration.BrowseWriterGroups(connectionName).Select(g => g.Name));

        public static StringCollection ListDataSetWriterNames(this IUAReadOnlyPubSubConfiguration configuration,
            string connectionName, string writerGroupName) =>
            new(configuration.BrowseDataSetWriters(connectionName, writerGroupName).Select(w => w.Name));

        #endregion

        #region Published datasets and folders

        public static UAPublishedDataSetElement GetPublishedDataSetElement(this IUAReadOnlyPubSubConfiguration configuration,
            string name, IReadOnlyList<string>? dataSetFolderPath)
        {
            var folder = dataSetFolderPath ?? [];
            var dataSets = configuration.GetPubSubConfigurationElement().PublishedDataSets;
            if (dataSets.TryGetValue(name, out var dataSet) && dataSet.DataSetFolder.SequenceEqual(folder))
                return dataSet;
            throw new KeyNotFoundException($"There is no published dataset named \"{name}\" in the dataset folder " +
                                           $"{BrowsePath.Format(folder)}." +
                                           (dataSet is null ? "" : $" It is in the folder {BrowsePath.Format(dataSet.DataSetFolder)}."));
        }

        public static UAPublishedDataSetSourceElement GetPublishedDataSetSourceElement(
            this IUAReadOnlyPubSubConfiguration configuration, string name, IReadOnlyList<string>? dataSetFolderPath) =>
            configuration.GetPublishedDataSetElement(name, dataSetFolderPath).DataSetSource
            ?? throw new InvalidOperationException($"The published dataset \"{name}\" has no dataset source.");

        public static KeyedCollection<string, UAPublishedDataSetElement> BrowsePublishedDataSets(
            this IUAReadOnlyPubSubConfiguration configuration, IReadOnlyList<string> dataSetFolderPath, bool recursive)
        {
            var result = new UAPublishedDataSetElementCollection();
            foreach (var dataSet in DataSetsUnder(configuration, dataSetFolderPath))
                if (recursive || dataSet.DataSetFolder.Count == dataSetFolderPath.Count)
                    result.Add(dataSet);
            return result;
        }

        public static StringCollection ListPublishedDataSetNames(this IUAReadOnlyPubSubConfiguration configuration,
            IReadOnlyList<string> dataSetFolderPath, bool recursive) =>
            new(configuration.BrowsePublishedDataSets(dataSetFolderPath, recursive).Select(d => d.Name));

        /// <summary>The names of the folders directly in the given folder.</summary>
        public static StringCollection ListDataSetFolderNames(this IUAReadOnlyPubSubConfiguration configuration,
            IReadOnlyList<string> dataSetFolderPath) =>
            new(DataSetsUnder(configuration, dataSetFolderPath)
                .Where(d => d.DataSetFolder.Count > dataSetFolderPath.Count)
                .Select(d => d.DataSetFolder[dataSetFolderPath.Count]).Distinct());

        /// <summary>The dataset writers that publish the given published dataset.</summary>
        public static UADataSetWriterLocator[] ListDataSetWriterLocators(this IUAReadOnlyPubSubConfiguration configuration,
            string publishedDataSetName, IReadOnlyList<string>? dataSetFolderPath)
        {
            var dataSet = configuration.GetPublishedDataSetElement(publishedDataSetName, dataSetFolderPath);
            return (from connection in configuration.BrowseConnections()
                    from writerGroup in connection.WriterGroups
                    from writer in writerGroup.DataSetWriters
                    where writer.DataSetName == dataSet.Name
                    select new UADataSetWriterLocator(connection.Name, writerGroup.Name, writer.Name)).ToArray();
        }

        #endregion

        #region Tree

        /// <summary>
        /// The tree of connections (with their groups, writers and readers), dataset folders and published datasets. A
        /// node of a type not asked for is left out, and its children (but its comments) take its place.
        /// </summary>
        public static ITreeTraversable<UAPubSubConfigurationNodeTreePosition> BrowseTree(
            this IUAReadOnlyPubSubConfiguration configuration, UAPubSubConfigurationTreeNodeTypes treeNodeTypes)
        {
            var element = configuration.GetPubSubConfigurationElement();
            IEnumerable<UAPubSubConfigurationNodeTreePosition> Shown(IEnumerable<UAPubSubConfigurationNodeTreePosition> nodes) =>
                nodes.SelectMany(node => (node.NodeType & treeNodeTypes) != 0 ? new[] { node }
                    : Shown(Children(element, node).Where(child => child.NodeType != UAPubSubConfigurationTreeNodeTypes.Comment)));
            return new DelegatingTreeTraversable<UAPubSubConfigurationNodeTreePosition>(
                Shown(Children(element, null)), node => Shown(Children(element, node)));
        }

        private static IEnumerable<UAPubSubConfigurationNodeTreePosition> Children(UAPubSubConfigurationElement configuration,
            UAPubSubConfigurationNodeTreePosition? node)
        {
            static UAPubSubConfigurationNodeTreePosition Comment(string text) =>
                new(UAPubSubConfigurationTreeNodeTypes.Comment, text, null);

            if (node is null)
            {
                foreach (var connection in configuration.Connections)
                    yield return new(UAPubSubConfigurationTreeNodeTypes.Connection, connection.Name, connection);
                foreach (var child in FolderChildren(configuration, []))
                    yield return child;
                yield break;
            }
            switch (node.Element)
            {
                case UAPubSubConnectionElement connection:
                    yield return Comment($"{connection.Address}, PublisherId {connection.PublisherId}, {connection.TransportProfileUri}");
                    foreach (var group in connection.WriterGroups)
                        yield return new(UAPubSubConfigurationTreeNodeTypes.WriterGroup, group.Name, group);
                    foreach (var group in connection.ReaderGroups)
                        yield return new(UAPubSubConfigurationTreeNodeTypes.ReaderGroup, group.Name, group);
                    break;
                case UAWriterGroupElement group:
                    yield return Comment($"WriterGroupId {group.WriterGroupId}, PublishingInterval {group.PublishingInterval} ms");
                    foreach (var writer in group.DataSetWriters)
                        yield return new(UAPubSubConfigurationTreeNodeTypes.DataSetWriter, writer.Name, writer);
                    break;
                case UAReaderGroupElement group:
                    foreach (var reader in group.DataSetReaders)
                        yield return new(UAPubSubConfigurationTreeNodeTypes.DataSetReader, reader.Name, reader);
                    break;
                case UADataSetWriterElement writer:
                    yield return Comment($"DataSetWriterId {writer.DataSetWriterId}, DataSetName {writer.DataSetName}");
                    break;
                case UADataSetReaderElement reader:
                    yield return Comment($"PublisherId {reader.PublisherId}, WriterGroupId {reader.WriterGroupId}, " +
                                         $"DataSetWriterId {reader.DataSetWriterId}");
                    break;
                case UAPublishedDataSetElement dataSet:
                    yield return Comment(dataSet.DataSetMetaData.ToString());
                    break;
                case IReadOnlyList<string> folder:
                    foreach (var child in FolderChildren(configuration, folder))
                        yield return child;
                    break;
            }
        }

        private static IEnumerable<UAPubSubConfigurationNodeTreePosition> FolderChildren(
            UAPubSubConfigurationElement configuration, IReadOnlyList<string> folder)
        {
            var inFolder = configuration.PublishedDataSets.Where(d => BrowsePath.StartsWith(d.DataSetFolder, folder)).ToList();
            foreach (var name in inFolder.Where(d => d.DataSetFolder.Count > folder.Count)
                         .Select(d => d.DataSetFolder[folder.Count]).Distinct())
                yield return new(UAPubSubConfigurationTreeNodeTypes.DataSetFolder, name, folder.Append(name).ToArray());
            foreach (var dataSet in inFolder.Where(d => d.DataSetFolder.Count == folder.Count))
                yield return new(UAPubSubConfigurationTreeNodeTypes.PublishedDataSet, dataSet.Name, dataSet);
        }

        #endregion

        /// <summary>The published datasets in the folder or below it; a folder that holds none does not exist.</summary>
        private static List<UAPublishedDataSetElement> DataSetsUnder(IUAReadOnlyPubSubConfiguration configuration,
            IReadOnlyList<string> folder)
        {
            var dataSets = configuration.GetPubSubConfigurationElement().PublishedDataSets
                .Where(d => BrowsePath.StartsWith(d.DataSetFolder, folder)).ToList();
            return dataSets.Count != 0 || folder.Count == 0
                ? dataSets
                : throw new KeyNotFoundException($"There is no dataset folder {BrowsePath.Format(folder)}.");
        }
    }
}

namespace OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions
{
    // The operations on configurations are in the Configuration namespace (IUAReadOnlyPubSubConfigurationExtension).
    internal static class NamespaceMarker { }
}
