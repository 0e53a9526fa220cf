// Stand-in for the OPC Classic servers (COM, XML-DA) that the SDK's clients connect to: plain in-process simulated
// servers, found by ProgID, {CLSID} or URL; this part is shared by the DA and A&E stand-ins.
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OpcLabs.EasyOpc.Simulation
{
    /// <summary>The failures a COM client reports: COM exceptions with their HRESULTs.</summary>
    internal static class OpcErrors
    {
        public static COMException Make(uint hresult, string symbol, string text) =>
            new($"{text} (Exception from HRESULT: 0x{hresult:X8} ({symbol}))", unchecked((int)hresult));

        public static COMException InvalidArgument(string detail) =>
            Make(0x80070057, "E_INVALIDARG", "The parameter is incorrect: " + detail + ".");
    }

    /// <summary>A node of a simulated address space: a branch (area) when it has a child list, else a leaf.</summary>
    internal class SimNode
    {
        private readonly List<SimNode>? _children;

        public SimNode(string name, IEnumerable<SimNode>? children)
        {
            Name = name;
            _children = children?.ToList();
        }

        public string Name { get; }

        /// <summary>Item ID (DA) or qualified name (A&amp;E): the parent's ID, the server's separator and the name.</summary>
        public string Id { get; private set; } = "";

        public string BrowsePath { get; private set; } = "/";

        public bool IsBranch => _children is not null;

        public IReadOnlyList<SimNode> Children => (IReadOnlyList<SimNode>?)_children ?? Array.Empty<SimNode>();

        /// <summary>Gives the nodes below this one their IDs and browse paths; returns them all.</summary>
        public IEnumerable<SimNode> Attach(char separator)
        {
            foreach (var child in Children)
            {
                child.Id = Id.Length == 0 ? child.Name : Id + separator + child.Name;
                child.BrowsePath = BrowsePath.TrimEnd('/') + "/" + child.Name;
                yield return child;
                foreach (var node in child.Attach(separator))
                    yield return node;
            }
        }
    }

    /// <summary>A simulated server: its identity and its node tree.</summary>
    internal abstract class SimServer
    {
        private readonly Dictionary<string, SimNode> _nodes;

        protected SimServer(string progId, Guid? clsid, string? url, string description, ServerCategories categories,
            char separator, SimNode root)
        {
            ProgId = progId;
            Clsid = clsid ?? new Guid(MD5.HashData(Encoding.UTF8.GetBytes(progId)));
            Url = url;
            Description = description;
            Categories = categories;
            Root = root;
            _nodes = root.Attach(separator).ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        }

        public string ProgId { get; }
        public Guid Clsid { get; }
        public string? Url { get; }
        public string Description { get; }
        public ServerCategories Categories { get; }
        public SimNode Root { get; }
        protected IEnumerable<SimNode> Nodes => _nodes.Values;

        public string VersionIndependentProgId => Regex.Replace(ProgId, @"\.\d+$", "");

        /// <summary>The node with the ID, else the one at the browse path, else the root; null when unknown.</summary>
        public SimNode? Find(string? id, string? browsePath) =>
            id is { Length: > 0 } ? _nodes.GetValueOrDefault(id)
            : browsePath is { Length: > 0 } ? browsePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Aggregate((SimNode?)Root, (node, name) => node?.Children.FirstOrDefault(child =>
                    string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)))
            : Root;

        public ServerElement ToElement(string machineName) => new()
        {
            MachineName = machineName, ProgId = ProgId, VersionIndependentProgId = VersionIndependentProgId,
            Clsid = Clsid, Description = Description, Vendor = "OpcCmd simulation",
            ServerCategories = (ServerCategories)Categories.Clone(),
        };
    }

    /// <summary>Finds the simulated servers as a COM client finds servers: by machine, then ProgID, CLSID or URL.</summary>
    internal static class SimServers
    {
        private static IEnumerable<SimServer> All => DAServer.All.Append(AEServer.Kit);

        /// <summary>The server that the descriptor names, of the kind the client needs.</summary>
        public static T Connect<T>(ServerDescriptor descriptor) where T : SimServer
        {
            var server = Find(descriptor);
            var wanted = descriptor.ServerCategories.Names().ToList();
            var allowed = wanted.Count == 0 || wanted.Intersect(server.Categories.Names()).Any();
            return server is T typed && allowed
                ? typed
                : throw OpcErrors.Make(0x80004002, "E_NOINTERFACE", "No such interface supported");
        }

        /// <summary>The COM servers of the kind on the machine.</summary>
        public static ServerElementCollection Browse<T>(string location) where T : SimServer
        {
            CheckMachine(location);
            return new(All.OfType<T>().Where(server => server.Url is null).Select(server => server.ToElement(location)));
        }

        private static SimServer Find(ServerDescriptor descriptor)
        {
            var serverClass = descriptor.ServerClass.Trim();
            if (Uri.TryCreate(serverClass, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                return All.FirstOrDefault(server => string.Equals(server.Url, serverClass.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                       ?? throw new HttpRequestException(All.Any(server => server.Url is { } url && new Uri(url).Host == uri.Host)
                           ? "Response status code does not indicate success: 404 (Not Found)."
                           : $"No such host is known. ({uri.Authority})");
            CheckMachine(descriptor.MachineName);
            if (serverClass.Length == 0)
                throw OpcErrors.Make(0x800401F3, "CO_E_CLASSSTRING", "Invalid class string");
            if (Guid.TryParse(serverClass, out var clsid))
                return All.FirstOrDefault(server => server.Url is null && server.Clsid == clsid)
                       ?? throw OpcErrors.Make(0x80040154, "REGDB_E_CLASSNOTREG", "Class not registered");
            return All.FirstOrDefault(server => server.Url is null &&
                       (string.Equals(server.ProgId, serverClass, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(server.VersionIndependentProgId, serverClass, StringComparison.OrdinalIgnoreCase)))
                   ?? throw OpcErrors.Make(0x800401F3, "CO_E_CLASSSTRING", "Invalid class string");
        }

        /// <summary>Only this machine has the simulated servers; another one cannot be reached.</summary>
        private static void CheckMachine(string machineName)
        {
            var name = machineName.Trim().TrimStart('\\');
            if (name.Length != 0 && name is not ("." or "localhost" or "127.0.0.1" or "::1") &&
                !string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                throw OpcErrors.Make(0x800706BA, "RPC_S_SERVER_UNAVAILABLE", "The RPC server is unavailable.");
        }

        /// <summary>OPC wildcards: * any characters, ? one character, # one digit; empty matches all.</summary>
        public static bool MatchesWildcard(string text, string? pattern) =>
            string.IsNullOrEmpty(pattern) || Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace(@"\*", ".*")
                .Replace(@"\?", ".").Replace(@"\#", @"\d") + "$", RegexOptions.IgnoreCase);
    }
}
