// Stand-in for the SDK's OpcLabs.BaseLib.Security.KeyManagement types (security keys and security groups of a key service).
namespace OpcLabs.BaseLib.Security.KeyManagement
{
    /// <summary>Keys of a security group, as GetSecurityKeys returns them (OPC UA Part 14, 8.4.2).</summary>
    public class SecurityKeysInfo
    {
        public SecurityKeysInfo() { }

        public SecurityKeysInfo(SecurityKeysInfo other)
        {
            SecurityPolicyUri = other.SecurityPolicyUri;
            FirstTokenId = other.FirstTokenId;
            Keys = other.Keys;
            TimeToNextKey = other.TimeToNextKey;
            KeyLifetime = other.KeyLifetime;
        }

        public string SecurityPolicyUri { get; set; } = "";
        public uint FirstTokenId { get; set; }
        public byte[][] Keys { get; set; } = [];
        public TimeSpan TimeToNextKey { get; set; }
        public TimeSpan KeyLifetime { get; set; }
    }
}

namespace OpcLabs.BaseLib.Security.KeyManagement.Configuration
{
    /// <summary>A security group of a key service (OPC UA Part 14 SecurityGroupDataType).</summary>
    public class SecurityGroupElement
    {
        public string Name { get; set; } = "";
        public IReadOnlyList<string> SecurityGroupFolder { get; set; } = [];
        public string SecurityGroupId { get; set; } = "";
        public string SecurityPolicyUri { get; set; } = "";
        public TimeSpan KeyLifetime { get; set; }
        public uint MaxFutureKeyCount { get; set; }
        public uint MaxPastKeyCount { get; set; }
    }
}
