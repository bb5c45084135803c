/*
 * Lists the states of a task run; InProgress comes first, so it is the default value 0.
 */
namespace Nordetra.Scheduling.Data
{
    public enum TaskRunStatus
    {
		InProgress,
        Succeeded,
        Failed,
		Cancelled,
    }
}
