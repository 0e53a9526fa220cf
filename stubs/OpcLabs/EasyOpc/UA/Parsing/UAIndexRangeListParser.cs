// Stand-in for the SDK's UAIndexRangeListParser (text "n" or "lo:hi", comma-separated, per Part 4 NumericRange).
using System.Globalization;

namespace OpcLabs.EasyOpc.UA.Parsing;

public class UAIndexRangeListParser
{
    public static UAIndexRangeListParser Standard { get; } = new();

    /// <summary>Parses e.g. "0", "2:4", "0:1,3"; null or empty text gives an empty list. Throws FormatException on bad text.</summary>
    public UAIndexRangeList Parse(string? text)
    {
        var list = new UAIndexRangeList();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (string part in text.Split(','))
        {
            int[] b = part.Trim().Split(':').Select(s => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : -1).ToArray();
            if (b.Length > 2 || b.Contains(-1) || (b.Length == 2 && b[1] <= b[0]))
                throw new FormatException($"Invalid index range list \"{text}\": each range is <index> or <low>:<high> (non-negative integers, low < high), ranges separated by commas.");
            list.Add(new UAIndexRange(b[0], b[^1]));
        }
        return list;
    }
}
