// Stand-in for the SDK's OpcLabs.BaseLib root type Info.
namespace OpcLabs.BaseLib
{
    /// <summary>Base of display/information objects; clonable member-wise.</summary>
    public class Info : ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
    }
}
