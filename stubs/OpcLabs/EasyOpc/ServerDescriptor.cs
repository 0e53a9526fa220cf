// Stand-in for the SDK's OpcLabs.EasyOpc server descriptor of OPC Classic (COM and XML) servers.
namespace OpcLabs.EasyOpc
{
    /// <summary>The OPC specifications that a server may implement; each true member allows one of them.</summary>
    public sealed class ServerCategories : ICloneable
    {
        public bool OpcDA10 { get; set; }
        public bool OpcDA20 { get; set; }
        public bool OpcDA30 { get; set; }
        public bool XmlDA10 { get; set; }
        public bool OpcAE10 { get; set; }

        public object Clone() => MemberwiseClone();

        public override string ToString()
        {
            var names = Names().ToList();
            return names.Count == 0 ? "(any)" : string.Join(",", names);
        }

        /// <summary>The names of the true members.</summary>
        internal IEnumerable<string> Names() => typeof(ServerCategories).GetProperties().Where(p => (bool)p.GetValue(this)!).Select(p => p.Name);
    }

    /// <summary>
    /// Identifies an OPC Classic server: by ProgID or {CLSID} on a machine, or by URL
    /// (opcda://host/ProgID, opcae://host/ProgID, http(s):// for XML-DA).
    /// </summary>
    public sealed class ServerDescriptor : ICloneable
    {
        public ServerDescriptor() { }

        public ServerDescriptor(string serverDescriptorString)
        {
            if (string.IsNullOrWhiteSpace(serverDescriptorString))
                throw new ArgumentException("The server descriptor must not be empty.", nameof(serverDescriptorString));
            if (Uri.TryCreate(serverDescriptorString, UriKind.Absolute, out var uri) && serverDescriptorString.Contains("://"))
            {
                UrlString = serverDescriptorString;
                if (uri.Scheme is "http" or "https")
                    ServerClass = serverDescriptorString;
                else
                {
                    MachineName = uri.Host;
                    ServerClass = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
                }
            }
            else
                ServerClass = serverDescriptorString;
        }

        public string MachineName { get; set; } = "";

        /// <summary>ProgID, {CLSID}, or the URL of an XML-DA server.</summary>
        public string ServerClass { get; set; } = "";

        public string UrlString { get; set; } = "";

        public ServerCategories ServerCategories { get; private set; } = new();

        public object Clone()
        {
            var clone = (ServerDescriptor)MemberwiseClone();
            clone.ServerCategories = (ServerCategories)ServerCategories.Clone();
            return clone;
        }

        public override string ToString() =>
            UrlString.Length != 0 ? UrlString : MachineName.Length == 0 ? ServerClass : $"{MachineName}/{ServerClass}";
    }
}
