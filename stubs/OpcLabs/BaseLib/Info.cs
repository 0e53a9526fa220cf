// Stand-in for the SDK's OpcLabs.BaseLib root types (Info base, RedundantQualifierMethods).
namespace OpcLabs.BaseLib
{
    /// <summary>Base of display/information objects; clonable member-wise.</summary>
    public class Info : ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
    }

    /// <summary>Target of <c>using static</c> in the program; no members are needed.</summary>
    public static class RedundantQualifierMethods
    {
    }
}
