using System;

namespace Nordetra.Scheduling.Data
{
    public class SchedulingDatabaseFactory
    {
        /// <summary>
        /// Returns a new database handle for the chosen backend, unlike CreateDb, which calls the
        /// backend's static Create and returns nothing.
        /// </summary>
        public static ISchedulingDatabase Create(string dbConnectionString)
        {
            switch (GetType(dbConnectionString))
            {
                case SchedulingDatabaseType.Sql:
                    return new SqlSchedulingDatabase(dbConnectionString);
                case SchedulingDatabaseType.Mongo:
                    return new MongoSchedulingDatabase(dbConnectionString);
                default:
                    // GetType is evaluated a second time here only to put the unmatched value into
                    // the message.
                    throw new Exception(String.Format("Unknown database type '{0}'",GetType(dbConnectionString)));
            }
        }

        /// <summary>
        /// Forwards to the static Create of the chosen backend class with the unchanged connection
        /// string.
        /// </summary>
        public static void CreateDb(string dbConnectionString)
        {
            switch (GetType(dbConnectionString))
            {
                case SchedulingDatabaseType.Sql:
                    SqlSchedulingDatabase.Create(dbConnectionString);
                    break;
                case SchedulingDatabaseType.Mongo:
                    MongoSchedulingDatabase.Create(dbConnectionString);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public static bool Exists(string dbConnectionString)
        {
            switch (GetType(dbConnectionString))
            {
                case SchedulingDatabaseType.Sql:
                    return SqlSchedulingDatabase.Exists(dbConnectionString);
                case SchedulingDatabaseType.Mongo:
                    return MongoSchedulingDatabase.Exists(dbConnectionString);                    
                default:
                    throw new NotSupportedException();
            }
        }

        public static void Delete(string dbConnectionString)
        {
            switch (GetType(dbConnectionString))
            {
                case SchedulingDatabaseType.Sql:
                    SqlSchedulingDatabase.Delete(dbConnectionString);
                    break;
                case SchedulingDatabaseType.Mongo:
                    MongoSchedulingDatabase.Delete(dbConnectionString);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public static SchedulingDatabaseType GetType(string connectionString)
        {
            if (!connectionString.StartsWith("mongodb://"))
                return SchedulingDatabaseType.Sql;
            return SchedulingDatabaseType.Mongo;
        }

        /// <summary>
        /// Forwards to the backend's static Extend with the same connection string.
        /// </summary>
        public static void Extend(string dbConnectionString)
        {
            switch (GetType(dbConnectionString))
            {
                case SchedulingDatabaseType.Sql:
                    SqlSchedulingDatabase.Extend(dbConnectionString);
                    break;
                case SchedulingDatabaseType.Mongo:
                    MongoSchedulingDatabase.Extend(dbConnectionString);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
