/*
 * Generic store for one SQLite table of rows derived from AddressBookModel, opened at a path the
 * platform ISQLite service resolves. Every read and write goes through the one connection under a
 * shared lock.
 */
using SQLite;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObvaFen.Models
{
    using ObvaFen.Services.Interfaces;
    using ObvaFen.Services.Messages;

    /// <summary>
    /// The new() constraint lets sqlite-net create instances of T when it reads rows back.
    /// </summary>
    public class ContactsRepository<T> where T : AddressBookModel, new()
    {
        SQLiteConnection database;
        private readonly object lockObj = new object();

        public ContactsRepository(string filename)
        {
            // With an empty filename no connection is opened and database stays null.
            if (filename != "")
            {
                string databasePath = DependencyService.Get<ISQLite>().GetDatabasePath(filename);

                // The second argument tells sqlite-net to store DateTime values as ticks.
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
                // sqlite-net's Get throws when no row has this primary key, rather than returning
                // null.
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
                // Inserts the row, or replaces the row with the same primary key, and returns the
                // affected row count.
                return database.InsertOrReplace(item);
            }
        }
    }
}
