namespace EvvoBex.Shared;

/// <summary>
/// Simple file logger. Writes to
/// %ProgramData%\EvvoBex\logs\&lt;component&gt;.log.
/// Thread-safe via lock.
/// </summary>
public static class Log
{
    private static string? _logPath;
    private static readonly object _lock = new();
    private const long MaxLogSize = 10 * 1024 * 1024; // 10 MB

    public static string? LogPath => _logPath;

    public static void Init(string component)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvvoBex", "logs");
        // A failure here is swallowed; later writes then fail silently inside Write.
        try { Directory.CreateDirectory(dir); } catch { }
        _logPath = Path.Combine(dir, $"{component}.log");

        // Rotate if too large
        try
        {
            // Rotation is checked only at Init, so a long-running process can grow the file beyond
            // MaxLogSize.
            if (File.Exists(_logPath) && new FileInfo(_logPath).Length > MaxLogSize)
            {
                var old = _logPath + ".old";
                // File.Move throws if the destination exists, so the previous backup is removed
                // first; only one old generation is kept.
                if (File.Exists(old)) File.Delete(old);
                File.Move(_logPath, old);
            }
        }
        catch { }

        // Written after _logPath is set; messages logged before Init are dropped.
        Info($"========== {component} started (PID {Environment.ProcessId}) ==========");
    }

    public static void Info(string msg)  => Write("INF", msg);
    public static void Warn(string msg)  => Write("WRN", msg);
    public static void Error(string msg) => Write("ERR", msg);
    public static void Error(string msg, Exception ex) => Write("ERR", $"{msg}: {ex}");

    private static void Write(string level, string msg)
    {
        // Nothing is logged until Init has run.
        if (_logPath is null) return;
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {msg}";
        // The lock serializes appends within this process only; other processes writing the same
        // file are not coordinated.
        lock (_lock)
        {
            try { File.AppendAllText(_logPath, line + Environment.NewLine); }
            catch { }
        }
    }
}
