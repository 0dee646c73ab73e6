/*
 * Stores device-to-application assignments in a local LiteDB file, assets.db, under the common
 * application data folder. The constructor builds the connection string, creates the folder if
 * needed and opens the database once so the file and collection exist. Each query method then
 * opens its own short-lived LiteDatabase on a Task.Run thread and disposes it when done. Failures
 * are logged and turned into neutral results (an empty list, false or -1) instead of being thrown.
 */
using LiteDB;
using System.Configuration;

namespace  Jallatix.WebAgent.Core.Access
{
    internal class AccessDbQueries : IAccessDbQueries
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static  string ASSETS = "assets";
        private readonly string _connectionString;

        public AccessDbQueries()
        {
            try
            {
                // The path is CommonApplicationData, then the appSettings DataFolder, then
                // Data\assets.db; ASSET_DB_VERSION also comes from appSettings.
                var assetDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationManager.AppSettings["DataFolder"], "Data", ASSETS + ".db");
                // Shared mode makes LiteDB open and close the file around each operation, so other
                // processes can use the same file between calls; upgrade=true lets an older file
                // format be converted on open.
                var connectionString = $"filename={assetDb};version={ConfigurationManager.AppSettings["ASSET_DB_VERSION"]};upgrade=true; Connection=Shared;";
                if (!File.Exists(assetDb))
                {
                    var directory = Path.GetDirectoryName(assetDb);
                    if (directory != null && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                }

                // _connectionString is assigned only after the open succeeds, so if opening fails
                // it stays null and the error is only logged.
                using (var db = new LiteDatabase(connectionString))
                {
                    _connectionString = connectionString;
                    db.GetCollection(ASSETS, BsonAutoId.ObjectId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns every stored record, or an empty list if reading throws.
        /// </summary>
        public async Task<IEnumerable<AccessInfo>> All()
        {
            var assetList = new List<AccessInfo>();
            await Task.Run(() =>
            {
                try
                {

                    using (var db = new LiteDatabase(_connectionString))
                    {
                        var collection = db.GetCollection<AccessInfo>(ASSETS, BsonAutoId.ObjectId);
                        assetList = collection.FindAll().ToList();
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error("Cannot access assets.db file because it is being used by another process.");
                }
            });

            return assetList;
        }


        /// <summary>
        /// Inserts each record whose SerialNo is not yet stored and skips the rest, so a device
        /// stays with its first application until released. Returns true once the loop finishes,
        /// even if every record was a duplicate, and false for a null array or any exception.
        /// </summary>
        public async Task<bool> Assign(params AccessInfo[] assets)
        {
            var result = false;
            await Task.Run(() =>
            {
                try
                {
                    if (assets != null)
                    {
                        using (var db = new LiteDatabase(_connectionString))
                        {
                            var collection = db.GetCollection<AccessInfo>(ASSETS, BsonAutoId.ObjectId);
                            foreach (var asset in assets)
                            {
                                if (collection.FindOne(_ => _.SerialNo == asset.SerialNo) == null)
                                {
                                    collection.Insert(asset);
                                    // EnsureIndex creates each index only the first time; later
                                    // calls find it already present.
                                    collection.EnsureIndex(a => a.SerialNo);
                                    collection.EnsureIndex(a => a.Port);
                                    collection.EnsureIndex(a => a.Application);
                                }
                            }
                            result = true;
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                }
            });
            return result;
        }

        /// <summary>
        /// Deletes every record with the device's SerialNo and returns how many were removed. -1
        /// means the collection does not exist yet or the delete threw; 0 means nothing matched.
        /// </summary>
        public async Task<int> Release(AccessInfo device)
        {
            var deletedCount = -1;
            await Task.Run(() =>
            {
                try
                {
                    using (var db = new LiteDatabase(_connectionString))
                    {
                        if (db.CollectionExists(ASSETS))
                        {
                            var collection = db.GetCollection<AccessInfo>(ASSETS, BsonAutoId.ObjectId);

                            deletedCount = collection.DeleteMany(p => p.SerialNo == device.SerialNo);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                }
            });
            return deletedCount;
        }

        /// <summary>
        /// Same contract as the device overload, but matches on Application, so it releases every
        /// device held by that application.
        /// </summary>
        public async Task<int> Release(string applicationName)
        {
            var deletedCount = -1;
            await Task.Run(() =>
            {
                try
                {
                    using (var db = new LiteDatabase(_connectionString))
                    {
                        if (db.CollectionExists(ASSETS))
                        {
                            var collection = db.GetCollection<AccessInfo>(ASSETS, BsonAutoId.ObjectId);

                            deletedCount = collection.DeleteMany(p => p.Application == applicationName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                }
            });
            return deletedCount;
        }
       
              
        /// <summary>
        /// Drops the whole collection. Later Assign calls recreate it, and Release returns -1 until
        /// then.
        /// </summary>
        public async Task ReleaseAll()
        {
            await Task.Run(() => {

                try
                {
                    using (var db = new LiteDatabase(_connectionString))
                    {
                        if (db.CollectionExists(ASSETS))
                        {
                            db.DropCollection(ASSETS);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                }
            });
        }
    }
}
