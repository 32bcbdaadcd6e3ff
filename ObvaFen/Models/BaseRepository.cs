/*
 * Gives one SQLite table of T per repository instance. The constructor opens the file at the path
 * supplied by the ISQLite dependency service and creates the table for T. Every read, delete,
 * clear and save holds this instance's lock, so calls on the same repository run one at a time.
 */
namespace ObvaFen.Models
{
    using ObvaFen.Services.Interfaces;
    using SQLite;
    using System.Collections.Generic;
    using Xamarin.Forms;

    public class BaseRepository<T> where T : DataBaseItemModel, new()
    {
        SQLiteConnection database;
        readonly object lockObj = new object();

        public BaseRepository(string filename)
        {
            // An empty filename skips opening, which leaves database null, so any later call on
            // this repository throws.
            if (filename != "")
            {
                string databasePath = DependencyService.Get<ISQLite>().GetDatabasePath(filename);
                database = new SQLiteConnection(databasePath, true);
                database.CreateTable<T>();
            }
        }
        public List<T> GetItems()
        {
            lock (lockObj)
            {
                return database.Table<T>().ToList();
            }
        }
        public T GetItem(int key)
        {
            lock (lockObj)
            {
                return database.Get<T>(key);
            }
        }

        public int DeleteItem(int key)
        {
            lock (lockObj)
            {
                return database.Delete<T>(key);
            }
        }

        public int ClearBase()
        {
            lock (lockObj)
            {
                return database.DeleteAll<T>();
            }
        }

        public int SaveItem(T item)
        {
            lock (lockObj)
            {
                // A nonzero Id marks a row saved before, so it is replaced in place. Id 0 is the
                // unset default, so Insert lets AutoIncrement assign the key.
                if (item.Id != 0)
                {
                    return database.InsertOrReplace(item);
                }
                else
                {
                    return database.Insert(item);
                }
            }
        }
    }
}
