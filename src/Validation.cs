namespace Toolkit720;

/// <summary>One row of a group's scan list: a single IPv4 address or an inclusive range "A-B".</summary>
public sealed record ScanRange(bool Active, string Address);

/// <summary>Parses the operator's addresses. Only single RFC 1918 IPv4 addresses and short ranges of them pass.</summary>
public static class Validation
{
    public const int MaxRangeAddresses = 256;

    /// <summary>
    /// Expands "A" or "A-B" into canonical dotted quads, ascending and inclusive; the message of
    /// the ArgumentException it throws is a key of the translation table.
    /// </summary>
    public static IReadOnlyList<string> Expand(string text)
    {
        string[] ends = (text ?? "").Split('-');
        if (ends.Length > 2 || ends.Any(end => end.Trim().Length == 0))
            throw new ArgumentException("Укажите IP или диапазон IP-IP.");
        uint first = Parse(ends[0]), last = ends.Length == 2 ? Parse(ends[1]) : first;
        if (last < first || last - first >= MaxRangeAddresses)
            throw new ArgumentException("Диапазон: максимум 256 адресов, по возрастанию.");
        var addresses = new List<string>((int)(last - first + 1));
        for (uint address = first; ; address++)
        {
            addresses.Add(Format(address));
            if (address == last) break;
        }
        return addresses;
    }

    internal static string Format(uint address) => $"{address >> 24}.{(address >> 16) & 255}.{(address >> 8) & 255}.{address & 255}";

    /// <summary>Reads four decimal parts of 0-255, no more and no less, and keeps the private ranges only.</summary>
    private static uint Parse(string text)
    {
        string[] parts = text.Trim().Split('.');
        uint address = 0;
        if (parts.Length != 4)
            throw new ArgumentException("Укажите IP или диапазон IP-IP.");
        foreach (string part in parts)
        {
            if (part.Length is 0 or > 3 || !part.All(c => c is >= '0' and <= '9') || int.Parse(part) > 255)
                throw new ArgumentException("Укажите IP или диапазон IP-IP.");
            address = address << 8 | uint.Parse(part);
        }
        bool isPrivate = address >> 24 == 10 || address >> 20 == (172u << 4 | 1) || address >> 16 == (192u << 8 | 168);
        if (!isPrivate)
            throw new ArgumentException("Разрешены только RFC1918 IPv4.");
        return address;
    }
}

/// <summary>Turns a group's checked rows into the addresses of one scan.</summary>
public static class ScanPlan
{
    public const int MaxAddresses = 4096;

    public static IReadOnlyList<string> Expand(IEnumerable<ScanRange> ranges)
    {
        ScanRange[] active = ranges.Where(range => range.Active).ToArray();
        if (active.Length == 0)
            throw new ArgumentException("Отметьте хотя бы один диапазон.");
        var addresses = new SortedSet<uint>();
        foreach (ScanRange range in active)
        {
            if (string.IsNullOrWhiteSpace(range.Address))
                throw new ArgumentException("В отмеченной строке не указан IP или диапазон.");
            foreach (string address in Validation.Expand(range.Address))
            {
                addresses.Add(ToNumber(address));
                if (addresses.Count > MaxAddresses)
                    throw new ArgumentException("За один поиск — максимум 4096 уникальных адресов.");
            }
        }
        return addresses.Select(Validation.Format).ToArray();
    }

    private static uint ToNumber(string address) =>
        address.Split('.').Aggregate(0u, (value, part) => value << 8 | uint.Parse(part));
}
