// Stand-in for nopCommerce (the host program): scheduled tasks. Written from the plug-in's callers.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>
/// Work the host runs every ScheduleTask.Seconds; ScheduleTask.Type names the implementing class.
/// </summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task InsertTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
{
    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        type = type.Trim();
        return (await taskRepository.GetAllAsync(query => query.Where(task => task.Type == type).OrderBy(task => task.Id))).FirstOrDefault();
    }

    public virtual async Task InsertTaskAsync(ScheduleTask task) => await taskRepository.InsertAsync(task);

    public virtual async Task DeleteTaskAsync(ScheduleTask task) => await taskRepository.DeleteAsync(task);
}
