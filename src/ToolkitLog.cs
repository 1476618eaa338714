using System.Text;

namespace Toolkit720;

/// <summary>
/// The session's diagnostic log: one file per start below the local data folder. Values handed to
/// Protect are masked in every later line. It never throws; a failed write is kept in Failure.
/// </summary>
public sealed class ToolkitLog
{
    private const string Mask = "***";
    private readonly object gate = new();
    private readonly List<string> secrets = [];

    private ToolkitLog(string filePath) => FilePath = filePath;

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit", "Logs");

    public string FilePath { get; }

    /// <summary>The first write failure, or null while every line has been written.</summary>
    public string? Failure { get; private set; }

    /// <summary>Creates the folder and this session's file; on failure gives null and the reason.</summary>
    public static ToolkitLog? Open(string directory, out string? failure)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, $"toolkit-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            File.AppendAllText(path, "", Encoding.UTF8);
            failure = null;
            return new ToolkitLog(path);
        }
        catch (Exception error)
        {
            failure = error.Message;
            return null;
        }
    }

    public void Protect(params string?[] values)
    {
        lock (gate)
        {
            foreach (string? value in values)
                if (!string.IsNullOrEmpty(value) && !secrets.Contains(value!)) secrets.Add(value!);
            // The longest first, so a secret that contains another is masked whole.
            secrets.Sort((a, b) => b.Length.CompareTo(a.Length));
        }
    }

    public void Write(string area, string text)
    {
        lock (gate)
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {text}";
                foreach (string secret in secrets) line = line.Replace(secret, Mask);
                File.AppendAllText(FilePath, line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception error)
            {
                Failure ??= error.Message;
            }
        }
    }
}
