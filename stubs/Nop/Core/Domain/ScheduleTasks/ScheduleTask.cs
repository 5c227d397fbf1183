// Stand-in for nopCommerce (the host program): the entity ScheduleTask. Written from the plug-in's callers.
namespace Nop.Core.Domain.ScheduleTasks;

public partial class ScheduleTask : BaseEntity
{
    public string Name { get; set; }
    public int Seconds { get; set; }
    public string Type { get; set; }
    public bool Enabled { get; set; }
    public bool StopOnError { get; set; }
}
