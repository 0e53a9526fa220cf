// Stand-in for the SDK's PubSub security key service (Part 14, 8.3): the key ring of a security group on the server.
using System.Security.Cryptography;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;

namespace OpcLabs.EasyOpc.UA.PubSub.Server
{
    /// <summary>
    /// The keys of one security group. Token ids count the key lifetimes since the server made the group (the first key
    /// has token id 1); the ring keeps MaxPastKeyCount past keys, the current key and MaxFutureKeyCount future keys, each
    /// made (random, of the length the security policy needs) the first time it is in the ring, and kept while it is.
    /// </summary>
    internal sealed class UASecurityKeyRing
    {
        public const uint DefaultMaxFutureKeyCount = 3, DefaultMaxPastKeyCount = 2;

        private readonly SortedDictionary<uint, byte[]> _keys = new();
        private readonly DateTime _startTime;

        public UASecurityKeyRing(SecurityGroupElement group, DateTime startTime)
        {
            Group = group;
            _startTime = startTime;
        }

        public SecurityGroupElement Group { get; }

        /// <summary>
        /// Parses the groups of the setting: comma-separated, each "[folder/...]id[=policy]", the policy "Aes128-CTR"
        /// (the default), "Aes256-CTR" or the whole security policy URI.
        /// </summary>
        public static IReadOnlyList<UASecurityKeyRing> ParseGroups(string text, TimeSpan keyLifetime)
        {
            var now = DateTime.UtcNow;
            var rings = new List<UASecurityKeyRing>();
            foreach (var entry in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var (path, policy) = entry.IndexOf('=') is var i and >= 0 ? (entry[..i].Trim(), entry[(i + 1)..].Trim()) : (entry, "Aes128-CTR");
                var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (names.Length == 0)
                    throw new ArgumentException($"The security group \"{entry}\" (setting {UAPubSubModel.SecurityGroupsSetting}) has no id.");
                var policyUri = policy.Contains(':') ? policy : UAPubSubModel.PolicyUriPrefix + policy;
                UAPubSubModel.KeyLength(policyUri);
                if (rings.Any(r => r.Group.SecurityGroupId == names[^1]))
                    throw new ArgumentException($"The security group id \"{names[^1]}\" is given twice (setting {UAPubSubModel.SecurityGroupsSetting}).");
                rings.Add(new UASecurityKeyRing(new SecurityGroupElement
                {
                    Name = names[^1], SecurityGroupId = names[^1], SecurityGroupFolder = names[..^1], SecurityPolicyUri = policyUri,
                    KeyLifetime = keyLifetime, MaxFutureKeyCount = DefaultMaxFutureKeyCount, MaxPastKeyCount = DefaultMaxPastKeyCount,
                }, now));
            }
            return rings;
        }

        /// <summary>
        /// GetSecurityKeys: the keys from the starting token (0, or a token no longer or not yet in the ring: the current
        /// one), at most the requested count (0: all the ring has from there), and the time until the current key ends.
        /// </summary>
        public (uint FirstTokenId, byte[][] Keys, TimeSpan TimeToNextKey) GetKeys(uint startingTokenId, uint requestedKeyCount, DateTime now)
        {
            var elapsed = now - _startTime;
            var lifetime = Group.KeyLifetime;
            var current = 1 + (uint)(elapsed.Ticks / lifetime.Ticks);
            var timeToNextKey = TimeSpan.FromTicks(lifetime.Ticks - elapsed.Ticks % lifetime.Ticks);
            lock (_keys)
            {
                var first = current > Group.MaxPastKeyCount ? current - Group.MaxPastKeyCount : 1;
                var last = current + Group.MaxFutureKeyCount;
                foreach (var old in _keys.Keys.Where(t => t < first).ToList())
                    _keys.Remove(old);
                for (var tokenId = first; tokenId <= last; tokenId++)
                    if (!_keys.ContainsKey(tokenId))
                        _keys[tokenId] = RandomNumberGenerator.GetBytes(UAPubSubModel.KeyLength(Group.SecurityPolicyUri));
                var start = startingTokenId >= first && startingTokenId <= last ? startingTokenId : current;
                var count = Math.Min(requestedKeyCount == 0 ? uint.MaxValue : requestedKeyCount, last - start + 1);
                return (start, Enumerable.Range(0, (int)count).Select(k => _keys[start + (uint)k]).ToArray(), timeToNextKey);
            }
        }
    }
}
