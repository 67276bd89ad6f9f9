using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// The plugin's own debug log file under the store's App_Data folder.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly INopFileProvider _fileProvider;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _fileProvider = fileProvider;
    }

    public string GetLogFilePath() => _fileProvider.MapPath($"~/App_Data/{PluginLog.SystemName}.log");

    /// <summary>Appends one time-stamped line to the log file.</summary>
    public async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public Task LogInformation(string message) => LogMessageAsync(message);

    /// <summary>Empties the log file.</summary>
    public void ClearLogFile()
    {
        var path = GetLogFilePath();
        _fileLock.Wait();
        try
        {
            if (File.Exists(path))
                File.WriteAllText(path, string.Empty);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>The log file's contents, or null when there is no log file.</summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }
}
