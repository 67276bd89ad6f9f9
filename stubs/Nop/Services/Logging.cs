// Stand-in for nopCommerce (not its source): the store log (Nop.Services.Logging), kept in memory for the host to show.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>Level of a log entry.</summary>
public enum LogLevel
{
    /// <summary>
    /// Only three levels exist here; nopCommerce's LogLevel also has Debug (10) and Fatal (50).
    /// </summary>
    Information = 20,
    Warning = 30,
    Error = 40
}

/// <summary>One log entry.</summary>
public class Log : BaseEntity
{
    public int LogLevelId { get; set; }

    public string ShortMessage { get; set; }

    /// <summary>The exception's full text, when there was one.</summary>
    public string FullMessage { get; set; }

    public int? CustomerId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public LogLevel LogLevel
    {
        get => (LogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}

/// <summary>The store log.</summary>
public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);

    /// <summary>All entries, newest first.</summary>
    Task<IList<Log>> GetAllLogsAsync();
}

/// <summary><see cref="ILogger"/> over the log repository.</summary>
public class Logger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public Logger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    public Task InformationAsync(string message, Exception exception = null, Customer customer = null)
        => InsertAsync(LogLevel.Information, message, exception, customer);

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
        => InsertAsync(LogLevel.Warning, message, exception, customer);

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        => InsertAsync(LogLevel.Error, message, exception, customer);

    public Task<IList<Log>> GetAllLogsAsync()
    {
        IList<Log> logs = _logRepository.Table.OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id).ToList();
        return Task.FromResult(logs);
    }

    private async Task InsertAsync(LogLevel level, string message, Exception exception, Customer customer)
    {
        // Unlike nopCommerce's logger, this records no IP address, page URL or referrer from the
        // request.
        await _logRepository.InsertAsync(new Log
        {
            LogLevel = level,
            ShortMessage = message ?? exception?.Message ?? string.Empty,
            FullMessage = exception?.ToString() ?? string.Empty,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}
