/*
 * Separates a lock that could not be acquired from a failed connection to SQL.
 */
namespace Nordetra.Scheduling.Data
{
	public enum SqlTaskLockResult
	{
		Success,
		FailedToAcquireLock,
		FailedToConnectToSql,
	}
}
