using Nordetra.Scheduling.Data;

namespace Nordetra.Scheduling
{
	/// <summary>
	/// Provides mapping of task types to and from queue names.
	/// </summary>
	public interface ITaskTypeQueueMapping
	{
		/// <summary>
		/// Get all queue names that all workers should be configured to listen on.
		/// </summary>
		string[] GetQueueNames();

		/// <summary>
		/// Get the queue name that a task type should be queued to.
		/// </summary>
		string GetQueueNameFromType(int taskType);
	}
}
