/*
 * Keeps the local SQLite databases in step with a server in both directions. ForceSync gets a
 * database descriptor from RestManager and runs DownloadDatabases on a thread-pool task. For
 * reference, inventory and core, in that order, DownloadDatabases closes the matching data-access
 * connection, has SaveDatabase download a gzip file, check its MD5, decompress it into a
 * per-customer folder and copy it over the live file, then reopens the connection.
 * ProcessInventoryData goes the other way: it gzips a slim copy of the inventory database and
 * uploads it with its checksum. Every outcome is broadcast as a MessagingCenter string key through
 * the one shared SyncMessager.
 */
using Core.Data;
using Core.Helpers;
using Core.Rest;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Core.ZenLocalization;

namespace Core
{
    public static class SyncManager
    {
        #region members

        static string DocumentsPath;
        /// <summary>
        /// Localized error texts, read once by the static constructor and used only as IOException
        /// messages inside DownloadDatabases, where the catch blocks turn them into failure
        /// messages.
        /// </summary>
        static string mErrorDownloadRefernceDatabase;
        static string mErrorDownloadCoreDatabase;
        static string mErrorDownloadInventoryDatabase;
        static string mErrorProcessInventoryData;
        static string mConnectionError;
        #endregion

        /// <summary>
        /// Single sender for every sync message, so subscribers register against the SyncMessager
        /// type and a string key.
        /// </summary>
        static SyncMessager Messager;


        /// <summary>
        /// Runs once before the class is first used, so the error strings keep the language that is
        /// active at that moment.
        /// </summary>
        static SyncManager()
        {
            mErrorDownloadRefernceDatabase = ZenLocalization.ZenStrings.ErrorDownloadRefernceDatabase;
            mErrorDownloadCoreDatabase = ZenLocalization.ZenStrings.ErrorDownloadCoreDatabase;
            mErrorDownloadInventoryDatabase = ZenLocalization.ZenStrings.ErrorDownloadInventoryDatabase;
            mErrorProcessInventoryData = ZenLocalization.ZenStrings.ErrorProcessInventoryData;
            mConnectionError = ZenLocalization.ZenStrings.ConnectionError;
            Messager = new SyncMessager();
        }
        /// <summary>
        /// Completes only after DownloadDatabases has returned, because the Task.Run task is
        /// awaited. Passing fromReconnect through makes DownloadDatabases skip replaying saved
        /// requests.
        /// </summary>
        public static async Task ForceSync(bool fromReconnect = false)
        {
            ZenDatabases dbs = await RestManager.GetZenDatabases();
            // The body runs on the thread pool, which keeps the blocking WebClient downloads off
            // the caller's thread.
            await Task.Run(async () =>
                {
                    SyncManager.DownloadDatabases(dbs,fromReconnect);
                }
            ); // stop hanging when pull to refresh

        }
        /// <summary>
        /// Declared async void, so callers get no Task: they cannot await completion or catch
        /// exceptions from GetInventoryAsync.
        /// </summary>
        public static async void DownloadInventory()
        {
            await RestManager.GetInventoryAsync();
        }

        /// <summary>
        /// Downloads zen_core, zen_inventory, and zen_reference databases from the server. These databases are compressed, and must be decompressed by same session user.id
        /// </summary>
        /// <param name="dbs"></param>
        /// <returns></returns>
        public static string DownloadDatabases(ZenDatabases dbs, bool fromReconnect=false)
        {
            // Collects failures across all three databases. One failed database does not stop the
            // others, but it makes the final message DownloadDatabasesFailure.
            bool downloadError = false;
            // Saved requests are replayed only when a user is logged in and the call did not come
            // from a reconnect. Any exception from the replay is swallowed so the downloads still
            // run.
            if (App.LoggedInUser != null && fromReconnect == false)
            {
                try
                {
                    RestRecoveryManager.ProcessSavedRequests();
                }
                catch (Exception ex)
                {
                }
            }
            //zen_reference
            if (StringHelper.StringContainsText(dbs.ReferenceData.Database))
            {
                try
                {
                    // The connection is closed before the file is replaced and is reset before the
                    // saved flag is checked. It is therefore reopened even when SaveDatabase
                    // returned false, and only then does the IOException turn into the failure
                    // message.
                    ReferenceDataAccess.CloseConnection();
                    bool saved = SaveDatabase(dbs.ReferenceData.Database, dbs.ReferenceData.MD5, "zen_reference");
                    ReferenceDataAccess.ResetConnection();
                    if (!saved)
                    {
                        throw new IOException(mErrorDownloadRefernceDatabase);
                    }
                    Messager.SendMessage(SyncMessager.DownloadReferenceSuccess);
                }
                catch (Exception ex)
                {
                    // A failure is reported and counted only when a URI was actually given.
                    if (!string.IsNullOrEmpty(dbs.ReferenceData.Database))
                    {
                        Messager.SendMessage(SyncMessager.DownloadReferenceFailure);
                        downloadError = true;
                    }
                }
            }
            else
            {
                // When there is no URI, the local copy is kept and success is still sent, so
                // subscribers get exactly one outcome message for each database.
                Messager.SendMessage(SyncMessager.DownloadReferenceSuccess);
            }

            //zen_inventory
            if (StringHelper.StringContainsText(dbs.InvData.Database))
            {
                try
                {
                    // Same close, save, reset and report steps as for the reference database, but
                    // for the file named zen_inventory.
                    InventoryDataAccess.CloseConnection();
                    bool saved = SaveDatabase(dbs.InvData.Database, dbs.InvData.MD5, "zen_inventory");
                    InventoryDataAccess.ResetConnection();
                    if (!saved)
                    {
                        throw new IOException(mErrorDownloadInventoryDatabase);
                    }
                    Messager.SendMessage(SyncMessager.DownloadInventorySuccess);
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(dbs.InvData.Database))
                    {
                        Messager.SendMessage(SyncMessager.DownloadInventoryFailure);
                        downloadError = true;
                    }
                }
            }
            else
            {
                Messager.SendMessage(SyncMessager.DownloadInventorySuccess);
            }

            //zen_core
            if(StringHelper.StringContainsText(dbs.CoreData.Database))
            {
                try
                {
                    // Same steps again for the file named zen_core, which is processed last.
                    CoreDataAccess.CloseConnection();
                    bool saved = SaveDatabase(dbs.CoreData.Database, dbs.CoreData.MD5, "zen_core");
                    CoreDataAccess.ResetConnection();
                    if (!saved)
                    {
                        throw new IOException(mErrorDownloadCoreDatabase);
                    }
                    Messager.SendMessage(SyncMessager.DownloadCoreSuccess);
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(dbs.CoreData.Database))
                    {
                        Messager.SendMessage(SyncMessager.DownloadCoreFailure);
                        downloadError = true;
                    }
                }
            }
            else
            {
                Messager.SendMessage(SyncMessager.DownloadCoreSuccess);
            }
            // Sent after all three per-database messages, so a subscriber can treat it as the end
            // of the sequence.
            if (downloadError == true)
            {
                Messager.SendMessage(SyncMessager.DownloadDatabasesFailure);
            }
            else
            {
                Messager.SendMessage(SyncMessager.DownloadDatabasesSuccess);
            }
            // The sync time is stamped in UTC even when one or more downloads failed.
            App.Settings.lastsync = DateTime.UtcNow;
            // The lexicon is rebuilt after the database files have been replaced, whatever the
            // outcome.
            Lang.Lexicon.Build();
            // Always returns an empty string; results reach callers only through the messages.
            return "";
        }

        public static async Task ProcessInventoryData(bool fromReconnect = false)
        {
            // The upload happens only when local changes are pending. With none, success is still
            // sent so listeners see the same message.
            if(InventoryDataAccess.GetChangesCount() > 0)
            {
                InventoryDataAccess.CreateSlimDatabase();
                
                // CompressData reads the file at GetDatabasePath(true), after CreateSlimDatabase
                // has run, and returns the gzip bytes.
                byte[] b = CompressData(InventoryDataAccess.GetDatabasePath(true));
                // The checksum is lowercase hex of the compressed bytes, not of the raw file. This
                // is the same format SaveDatabase compares against.
                string checksum = GetCheckSum(b).ToLower();
                await RestManager.ProcessInvDb(Convert.ToBase64String(b), checksum);
                // Changes are purged only after ProcessInvDb has returned. If it throws, the
                // changes stay pending, no success message is sent, and the exception reaches the
                // caller.
                InventoryDataAccess.PurgeChanges();
                Messager.SendMessage(SyncMessager.ProcessInventorySuccess);
            }
            else
            {
                Messager.SendMessage(SyncMessager.ProcessInventorySuccess);
            }
            // On reconnect, a full download follows the upload. ForceSync(true) skips the
            // saved-request replay, and ConfigureAwait(false) lets the continuation run without
            // the captured context.
            if(fromReconnect == true)
            {
                 await SyncManager.ForceSync(fromReconnect).ConfigureAwait(false);
            }
        }

        #region private methods

        /// <summary>
        /// Creates and uncompresses the incoming zen_ db. Finally, it makes a copy of that decompressed database, 'zen_core.sqlite', which becomes the destroyable SQLite database
        /// </summary>
        /// <param name="databaseUri"></param>
        /// <param name="databaseMD5"></param>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        private static bool SaveDatabase(string databaseUri, string databaseMD5, string databaseName)
        {
            // An empty URI counts as success, with nothing downloaded and no files touched.
            if (string.IsNullOrEmpty(databaseUri))
                return true;

            // For databaseName "zen_core", the files are zen_core_new.gz, zen_core_new.sqlite and
            // zen_core.sqlite, all in AppDataDirectory/<customerid>.
            string zipfile = databaseName + "_new.gz";

            try
            {
                Uri uri = new Uri(databaseUri);
                WebClient webClient = new WebClient();
                // Each customer id gets its own subfolder, so data from different customers never
                // overwrites each other's files.
                String subfolder = App.restfulSession.user.customerid.ToString();
                string filepath = string.Empty;
                string path = Path.Combine(FileSystem.AppDataDirectory, subfolder);
                // CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(path);
                filepath = Path.Combine(path, zipfile);
                // A blocking download that overwrites any earlier gz file at the same path.
                webClient.DownloadFile(uri, filepath);

                // GetCheckSum returns uppercase hex, lowered here and then compared exactly. The
                // server hash must therefore be 32 lowercase hex characters. On a mismatch the
                // method returns before decompressing, so the live .sqlite file is left untouched.
                if (GetCheckSum(filepath).ToLower() != databaseMD5)
                    return false;

                //this file combines db name with _new and file extension
                string newfile = databaseName + "_new.sqlite";
                string targetpath = string.Empty;
                targetpath = Path.Combine(path, newfile);


                // Decompression goes to the _new.sqlite file first. Only a complete decompression
                // reaches the copy step, so a corrupt archive throws inside the try and leaves the
                // live file as it was.
                FileInfo fileToDecompress = new FileInfo(filepath);
                using (FileStream originalFileStream = fileToDecompress.OpenRead())
                {
                    using (FileStream decompressedFileStream = File.Create(targetpath))
                    {
                        using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                        {
                            decompressionStream.CopyTo(decompressedFileStream);
                        }
                    }
                    //copy db to an intermediary version, this will be what is used by zen app.
                    string destinationfile = databaseName + ".sqlite";
                    string destinationpath = string.Empty;
                    destinationpath = Path.Combine(path, destinationfile);
                    // Overwrites the live database file. The caller has already closed that
                    // database's connection so the file can be replaced.
                    File.Copy(targetpath, destinationpath, true);

                }
            }
            catch (Exception ex)
            {
                // Every failure returns false rather than throwing; DownloadDatabases reports it
                // as that database's failure.
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Method used to determine SQLite database alteration. Guarantee transactions uncompress and compress using the same target object
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static string GetCheckSum(string filename)
        {
            // BitConverter gives hyphenated pairs: bytes 0A FF become "0A-FF", and removing the
            // hyphens gives "0AFF". A full MD5 hash becomes 32 uppercase hex characters.
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }
        
        /// <summary>
        /// Gives the same format as the file overload. Each byte becomes two uppercase digits
        /// through "X2", so 0x0A becomes "0A", and equal content hashes to equal strings.
        /// </summary>
        private static string GetCheckSum(Byte[] input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            Byte[] hash = md5.ComputeHash(input); // create md5 hash
            StringBuilder sb = new StringBuilder(); // SB to catch md5 hash
            for (int i = 0; i < hash.Length; i++) // iterate through string
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Generates a compressed, static size, copy of the SQLite db
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static byte[] CompressData(string filename)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream zipper = new GZipStream(ms, CompressionMode.Compress))
                    {
                        using (FileStream fs = new FileStream(filename, FileMode.Open))
                        {
                            // bufferSize doubles as the count from the last read, and the loop
                            // stops when Read returns 0. For a 5000-byte file the reads return
                            // 2048, 2048, 904 and then 0. Each read asks for at most the previous
                            // count.
                            int bufferSize = 2048;
                            byte[] buffer = new byte[bufferSize];
                            while (bufferSize > 0)
                            {
                                bufferSize = fs.Read(buffer, 0, bufferSize);

                                if (bufferSize > 0)
                                {
                                    zipper.Write(buffer, 0, bufferSize);
                                }
                            }

                            zipper.Flush();
                            // The GZipStream must be closed before ToArray, because closing writes
                            // the gzip trailer. Without it the archive would be truncated. ToArray
                            // still works on the MemoryStream after it has been closed.
                            zipper.Close();
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace, so callers such as
                // ProcessInventoryData see the real I/O error.
                throw;
            }
        }

        #endregion

    }

    /// <summary>
    /// Message keys end in 1 for success and 0 for failure. Subscribers match on the exact string.
    /// </summary>
    public class SyncMessager
    {
        public const string GetSessionSuccess = "getsession1";
        public const string GetSessionFailure = "getsession0";
        public const string DownloadDatabasesSuccess = "downloaddatabases1";
        public const string DownloadDatabasesFailure = "downloaddatabases0";
        public const string DownloadReferenceSuccess = "downloadreference1";
        public const string DownloadReferenceFailure = "downloadreference0";
        public const string DownloadCoreSuccess = "downloadcore1";
        public const string DownloadCoreFailure = "downloadcore0";
        public const string DownloadInventorySuccess = "downloadinventory1";
        public const string DownloadInventoryFailure = "downloadinventory0";
        public const string ProcessInventorySuccess = "processinventory1";
        public const string ProcessInventoryFailure = "processinventory0";
        /// <summary>
        /// Always returns true. The message carries no payload, so only subscribers registered for
        /// SyncMessager alone receive it.
        /// </summary>
        public bool SendMessage(string messageType)
        {
            MessagingCenter.Send<SyncMessager>(this, messageType);
            return true;
        }

        /// <summary>
        /// Carries a string payload, so only subscribers registered for SyncMessager with a string
        /// argument receive it.
        /// </summary>
        public bool SendMessage(string messageType, string message)
        {
            MessagingCenter.Send<SyncMessager, string>(this, messageType, message);
            return true;
        }
    }
}
