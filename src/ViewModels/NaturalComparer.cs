namespace AppDashboard.ViewModels;

/// <summary>
/// Case-insensitive alphabetical order in which runs of digits compare as numbers,
/// so "App 2" comes before "App 10".
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>A shared instance rather than a new one per comparison; there is no state.</summary>
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // This also covers two nulls. A null sorts before any string.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            // Digit runs compare as numbers without parsing, so runs of any length cannot
            // overflow. Leading zeros are dropped, a longer run is larger, and equal lengths
            // compare digit by digit. For example, "10" versus "9" is length 2 against 1, so "10"
            // is larger, while "007" equals "7".
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int xStart = i, yStart = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;

                var xDigits = x.AsSpan(xStart, i - xStart).TrimStart('0');
                var yDigits = y.AsSpan(yStart, j - yStart).TrimStart('0');
                if (xDigits.Length != yDigits.Length) return xDigits.Length - yDigits.Length;
                var n = xDigits.SequenceCompareTo(yDigits);
                if (n != 0) return n;
            }
            else
            {
                // Characters compare by invariant upper-case code, not by culture.
                var a = char.ToUpperInvariant(x[i]);
                var b = char.ToUpperInvariant(y[j]);
                if (a != b) return a.CompareTo(b);
                i++;
                j++;
            }
        }

        // When one string runs out, the one with less left sorts first, so "App" comes before "App
        // 2". "a07" and "a7" compare as equal.
        return (x.Length - i) - (y.Length - j);
    }
}
