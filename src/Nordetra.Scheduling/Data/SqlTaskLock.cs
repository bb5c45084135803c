/*
 * Bundles a SQL connection, a transaction on it and the lock's name into one disposable task lock.
 */
using System;
using System.Data.SqlClient;

namespace Nordetra.Scheduling.Data
{
    public class SqlTaskLock : IDisposable
    {
        public string LockName { get; private set; }
        public SqlConnection Connection { get; private set; }
        public SqlTransaction Transaction { get; private set; }
        public SqlTaskLock(SqlConnection conn, SqlTransaction tran, string lockName) 
        {
            Connection = conn;
            Transaction = tran;
            LockName = lockName;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Both objects are disposed here, so a caller only needs to dispose the lock.
            Connection.Dispose();
            Transaction.Dispose();
        }

        #endregion
    }
}
