/*
 * Holds one SQLite connection in the static CoreConn field, which every subclass shares and guards
 * with the static locker object that their queries take. The database file lives in a per-company
 * subfolder of the app data directory, so its path depends on App.Settings.lastcompanyid at the
 * moment a connection opens. ResetConnection reopens against the current company path.
 * CloseConnection sets the field to null, and GetVersion reopens it on demand when it is null.
 */
using SQLite;

namespace Core.Data
{
    public class CoreDataAccess
    {
        #region constructors

        /// <summary>
        /// An instance opens the shared connection only if none exists; later instances reuse it,
        /// so a company switch needs ResetConnection rather than a new instance.
        /// </summary>
        public CoreDataAccess()
        {
            //open the connection if it isn't already open
            if (CoreConn == null)
            {
                CoreConn = new SQLiteConnection(GetDatabasePath());
            }
        }

        #endregion

        #region instance variables
        protected static object locker = new object();

        protected static SQLiteConnection CoreConn;

        #endregion

        #region public static methods

        /// <summary>
        /// Gets the path to the database
        /// </summary>
        /// <returns></returns>
        public static string GetDatabasePath()
        {
            string filename = "zen_core.sqlite";

            //get the parent folder
            var dir = FileSystem.AppDataDirectory;

            // Example: a lastcompanyid of 7 gives the folder AppDataDirectory/7 and the file
            // AppDataDirectory/7/zen_core.sqlite.
            var path = App.Settings.lastcompanyid.ToString();

            //build the company subfolder
            Directory.CreateDirectory(Path.Combine(dir, path));

            //return the final path
            return Path.Combine(dir, path, filename);
        }

        public static void CreateTables()
        {
            // Uses CoreConn as it stands, so a connection must already be open before this is
            // called.
            CoreConn.CreateTable<Category>();
            CoreConn.CreateTable<InvLocation>();
            CoreConn.CreateTable<Roles>();
            CoreConn.CreateTable<UnitOfMeasurement>();
            CoreConn.CreateTable<User>();
            CoreConn.CreateTable<Warehouse>();
        }

        public static int GetVersion()
        {
            // Any exception, including one from reopening the connection, yields 0, the same value
            // SQLite reports for a database whose user_version was never set.
            try
            {
                if (CoreConn == null)
                {
                    ResetConnection();
                }
                lock (locker)
                {
                    //run this because it ignores a database lock even if one exists
                    return CoreConn.ExecuteScalar<int>("PRAGMA user_version");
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
                // Calls GetDatabasePath again, so a changed lastcompanyid takes effect here.
                CoreConn = new SQLiteConnection(GetDatabasePath());
            }
        }

        public static void CloseConnection()
        {
            if (CoreConn != null)
            {
                lock (locker)
                {
                    CoreConn.Close();
                    // Setting the field to null lets the constructor or GetVersion open a fresh
                    // connection later.
                    CoreConn = null;
                }
            }
        }

        #endregion
    }
}
