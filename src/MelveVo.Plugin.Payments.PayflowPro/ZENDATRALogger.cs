namespace ZENDATRALogger;

/// <summary>
/// Writes the plugin's debug log to one file
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private readonly bool _debug;

    public ZENDATRALogger(bool debug)
    {
        _debug = debug;
    }

    public string GetLogFilePath() => Path.Combine(AppContext.BaseDirectory, "App_Data", "PayflowPro.log");

    /// <summary>
    /// Appends a timed entry when debugging is on
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        if (!_debug)
            return;

        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetLogFilePath()));
            await File.AppendAllTextAsync(GetLogFilePath(), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    public void ClearLogFile()
    {
        if (File.Exists(GetLogFilePath()))
            File.Delete(GetLogFilePath());
    }

    /// <summary>
    /// Reads the log; null when there is none
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        return File.Exists(GetLogFilePath()) ? await File.ReadAllBytesAsync(GetLogFilePath()) : null;
    }
}
