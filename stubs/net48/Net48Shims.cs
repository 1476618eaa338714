// Stand-ins for the .NET 6+ members that the program calls and that neither net48 nor the Polyfill
// package has: C# 14 extension members that do the same work on net48.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Toolkit720;

internal static class Net48Shims
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(RegexOptions)
    {
        /// <summary>net48 has only the backtracking engine; the patterns that ask for the other one run on it.</summary>
        public static RegexOptions NonBacktracking => RegexOptions.None;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(Path)
    {
        /// <summary>A path that names its root fully: a drive and a separator, or a UNC share, on Windows; a leading slash elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            : path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(Volatile)
    {
        public static T Read<T>(in T location) where T : class?
        {
            T value = location;
            Thread.MemoryBarrier();
            return value;
        }

        public static int Read(in int location)
        {
            int value = location;
            Thread.MemoryBarrier();
            return value;
        }
    }

    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new StringBuilder();
        int start = 0, found;
        while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }

    /// <summary>net48's MatchCollection is not a generic sequence.</summary>
    public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
        matches.Cast<Match>().Select(selector);
}
