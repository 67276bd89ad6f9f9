// Stand-in for nopCommerce (not its source): scheduled tasks, their store and their runner (Nop.Services.ScheduleTasks).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

/// <summary>Work run on a schedule.</summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

/// <summary>A scheduled task: its class (full type name) and how often it runs.</summary>
public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }

    /// <summary>Run interval in seconds.</summary>
    public int Seconds { get; set; }

    /// <summary>Full name of the class implementing <see cref="IScheduleTask"/> (optionally with ", Assembly").</summary>
    public string Type { get; set; }

    public bool Enabled { get; set; }

    public bool StopOnError { get; set; }

    public DateTime? LastEnabledUtc { get; set; }

    public DateTime? LastStartUtc { get; set; }

    public DateTime? LastEndUtc { get; set; }

    public DateTime? LastSuccessUtc { get; set; }
}

/// <summary>Stored scheduled tasks.</summary>
public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);

    /// <summary>The task of the type name; null when none.</summary>
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    /// <summary>The tasks; disabled ones only with <paramref name="showHidden"/>.</summary>
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

/// <summary><see cref="IScheduleTaskService"/> over the task repository.</summary>
public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public async Task<ScheduleTask> GetTaskByIdAsync(int taskId)
    {
        return taskId <= 0 ? null : await _taskRepository.GetByIdAsync(taskId);
    }

    public Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return Task.FromResult<ScheduleTask>(null);

        type = type.Trim();
        return Task.FromResult(_taskRepository.Table
            .Where(t => string.Equals(t.Type, type, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.Id)
            .FirstOrDefault());
    }

    public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        IList<ScheduleTask> tasks = _taskRepository.Table
            .Where(t => showHidden || t.Enabled)
            .OrderByDescending(t => t.Seconds)
            .ThenBy(t => t.Id)
            .ToList();

        return Task.FromResult(tasks);
    }

    public async Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;

        await _taskRepository.InsertAsync(task);
    }

    public async Task UpdateTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        await _taskRepository.UpdateAsync(task);
    }

    public async Task DeleteTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        await _taskRepository.DeleteAsync(task);
    }
}

/// <summary>Runs a scheduled task.</summary>
public interface IScheduleTaskRunner
{
    /// <summary>Runs the task (a disabled one only when forced) and records its start, end and success.</summary>
    Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false);
}

/// <summary><see cref="IScheduleTaskRunner"/> creating the task class from the (request's) service provider (register per request).</summary>
public class ScheduleTaskRunner : IScheduleTaskRunner
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ILogger _logger;

    public ScheduleTaskRunner(IServiceProvider serviceProvider, IScheduleTaskService scheduleTaskService, ILogger logger)
    {
        _serviceProvider = serviceProvider;
        _scheduleTaskService = scheduleTaskService;
        _logger = logger;
    }

    /// <summary>
    /// This stub runs the task whenever it is enabled or forced. nopCommerce's runner also has a
    /// run-once-per-period check, which skips a task that is already running or was started within
    /// its interval, and it runs the task under a lock; the stub has neither, so two overlapping
    /// calls both run the task.
    /// </summary>
    public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false)
    {
        ArgumentNullException.ThrowIfNull(scheduleTask);

        if (!scheduleTask.Enabled && !forceRun)
            return;

        scheduleTask.LastStartUtc = DateTime.UtcNow;
        await _scheduleTaskService.UpdateTaskAsync(scheduleTask);

        try
        {
            var type = FindType(scheduleTask.Type)
                ?? throw new NopException($"Schedule task ({scheduleTask.Name}) type '{scheduleTask.Type}' is not found.");

            if (ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, type) is not IScheduleTask task)
                throw new NopException($"Type '{scheduleTask.Type}' is not a schedule task.");

            await task.ExecuteAsync();

            scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            scheduleTask.LastEndUtc = DateTime.UtcNow;
            if (scheduleTask.StopOnError)
                scheduleTask.Enabled = false;

            await _logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);

            if (throwException)
                throw;
        }
        finally
        {
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
    }

    private static Type FindType(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
            return null;

        typeName = typeName.Trim();
        return System.Type.GetType(typeName, false)
            ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(typeName.Split(',')[0].Trim(), false))
                .FirstOrDefault(t => t != null);
    }
}
