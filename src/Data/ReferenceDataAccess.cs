/*
 * Opens and manages one SQLite connection to zen_reference.sqlite, kept in a folder named after
 * App.Settings.lastcompanyid under the app data directory, so each company has its own file. The
 * connection and its lock are static, so every instance and subclass shares them. Constructing an
 * instance opens the connection only when none is open, ResetConnection replaces it with a new one
 * for the current path, and CloseConnection closes it and sets it to null.
 */
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// The zen_reference connection: the item master with its units and warehouse settings.
    /// Subclasses share the static connection and lock; take locker around every use of
    /// ReferenceConn.
    /// </summary>
    public class ReferenceDataAccess
    {
        protected static object locker = new object();

        protected static SQLiteConnection ReferenceConn;

        public ReferenceDataAccess()
        {
            if (ReferenceConn == null)
            {
                ReferenceConn = new SQLiteConnection(GetDatabasePath());
            }
        }

        /// <summary>
        /// Creates the company folder when it is missing before returning the path; with
        /// lastcompanyid 7 the result is {AppDataDirectory}/7/zen_reference.sqlite.
        /// </summary>
        public static string GetDatabasePath()
        {
            string filename = "zen_reference.sqlite";

            var dir = FileSystem.AppDataDirectory;

            var path = App.Settings.lastcompanyid.ToString();

            Directory.CreateDirectory(Path.Combine(dir, path));

            return Path.Combine(dir, path, filename);
        }

        public static int GetVersion()
        {
            try
            {
                if (ReferenceConn == null)
                {
                    ResetConnection();
                }
                lock (locker)
                {
                    return ReferenceConn.ExecuteScalar<int>("PRAGMA user_version");
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static void ResetConnection()
        {
            lock (locker)
            {
                ReferenceConn = new SQLiteConnection(GetDatabasePath());
            }
        }

        public static void CloseConnection()
        {
            if (ReferenceConn != null)
            {
                lock (locker)
                {
                    ReferenceConn.Close();
                    ReferenceConn = null;
                }
            }
        }
    }
}
