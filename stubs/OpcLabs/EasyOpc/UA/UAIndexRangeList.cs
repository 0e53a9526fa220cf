// Stand-in for the SDK's UAIndexRange/UAIndexRangeList (OPC UA NumericRange, Part 4 7.27) with slice/splice helpers.
using System.Collections.ObjectModel;

namespace OpcLabs.EasyOpc.UA;

/// <summary>One dimension of an index range: a single index (Minimum == Maximum) or Minimum..Maximum inclusive.</summary>
public class UAIndexRange(int minimum, int maximum)
{
    public int Minimum { get; } = minimum >= 0 && maximum >= minimum ? minimum : throw new ArgumentOutOfRangeException(nameof(minimum), $"An index range needs 0 <= minimum <= maximum (got {minimum}:{maximum}).");
    public int Maximum { get; } = maximum;
    public int Count => Maximum - Minimum + 1;
    public override bool Equals(object? obj) => obj is UAIndexRange r && r.Minimum == Minimum && r.Maximum == Maximum;
    public override int GetHashCode() => HashCode.Combine(Minimum, Maximum);
    public override string ToString() => Minimum == Maximum ? $"{Minimum}" : $"{Minimum}:{Maximum}";
}

/// <summary>Index ranges, one per array dimension (text "r1,r2,..."); empty means the whole value.</summary>
public class UAIndexRangeList : Collection<UAIndexRange>, ICloneable
{
    public UAIndexRangeList() { }
    public UAIndexRangeList(IEnumerable<UAIndexRange> ranges) : base(ranges.ToList()) { }
    public object Clone() => new UAIndexRangeList(this);
    public override string ToString() => string.Join(",", this);

    /// <summary>Selects the ranged part of a value (one range per level of arrays, nested arrays and strings; a range past the end is cut).
    /// Returns Good, BadIndexRangeNoData (range starts past the end) or BadIndexRangeInvalid (more ranges than levels).</summary>
    public UAStatusCode TryApply(object? value, out object? result)
    {
        string? error = null;
        result = Count == 0 ? value : Slice(value, 0, ref error);
        return Status(error);
    }

    /// <summary>Writes <paramref name="value"/> into the ranged part of <paramref name="target"/> (one range; 1-D array or string) giving the
    /// new whole value. Returns Good, BadIndexRangeNoData, BadIndexRangeDataMismatch, BadTypeMismatch or BadIndexRangeInvalid.</summary>
    public UAStatusCode TrySplice(object? target, object? value, out object? result)
    {
        result = target;
        if (Count == 0) { result = value; return new UAStatusCode(); }
        var r = this[0];
        string? error = Count != 1 || target is not (string or Array { Rank: 1 }) ? "BadIndexRangeInvalid"
            : target.GetType() != value?.GetType() ? "BadTypeMismatch"
            : r.Maximum >= Length(target) ? "BadIndexRangeNoData"
            : Length(value) != r.Count ? "BadIndexRangeDataMismatch" : null;
        if (error is null && target is string t) result = string.Concat(t.AsSpan(0, r.Minimum), (string)value!, t.AsSpan(r.Maximum + 1));
        else if (error is null) { var copy = (Array)((Array)target!).Clone(); Array.Copy((Array)value!, 0, copy, r.Minimum, r.Count); result = copy; }
        return Status(error);
    }

    private object? Slice(object? value, int level, ref string? error)
    {
        if (level == Count || error is not null) return value;
        var r = this[level];
        if (value is not (string or Array { Rank: 1 }) || (value is string && level != Count - 1)) { error = "BadIndexRangeInvalid"; return null; }
        int length = Length(value);
        if (r.Minimum >= length) { error = "BadIndexRangeNoData"; return null; }
        int n = Math.Min(r.Maximum, length - 1) - r.Minimum + 1;
        if (value is string s) return s.Substring(r.Minimum, n);
        var a = (Array)value;
        Array result = Array.CreateInstance(a.GetType().GetElementType()!, n);
        for (int i = 0; i < n; i++) result.SetValue(Slice(a.GetValue(r.Minimum + i), level + 1, ref error), i);
        return error is null ? result : null;
    }

    private static int Length(object? value) => value is string s ? s.Length : value is Array a ? a.Length : 0;
    private static UAStatusCode Status(string? error) => error is null ? new UAStatusCode() : new UAStatusCode { CodeBitsSymbol = error };
}
