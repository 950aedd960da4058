/*
 * Exposes a sqlite-net SQLiteConnection through the ISQLiteConnection interface, mostly with
 * explicit members that forward straight to the base class. CreateCommand returns a
 * SQLiteCommandWrapper so that bound values are recorded. Table returns a TableQueryWrappery, and
 * the map-taking queries unwrap a TableMappingWrapper back to the sqlite-net TableMapping. The
 * business-entity helpers at the end serialize their reads and writes through the static locker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using SQLite;
using System.Linq.Expressions;
using System.Collections;
using SQLitePCL;

namespace Cirrious.MvvmCross.Plugins.Sqlite.Droid
{
	/// <summary>
	/// The business-entity methods below all lock on one object shared by every instance in the
	/// process, not one lock per connection.
	/// </summary>
	public class SQLiteConnectionWrapper : SQLiteConnection, IDisposable, ISQLiteConnection
    {
        private static readonly object locker = new object();

        /// <summary>
        /// storeDateTimeAsTicks becomes the connection's StoreDateTimeAsTicks, which
        /// SQLiteCommandWrapper reads both when binding and when reading DateTime values. The
        /// default of true stores ticks as Int64; false stores whole-second text.
        /// </summary>
        public SQLiteConnectionWrapper(string databasePath, bool storeDateTimeAsTicks = true, object key = null) 
            : base(new SQLiteConnectionString(databasePath, storeDateTimeAsTicks, key))
        {
        }
        
        /// <summary>
        /// Same as the first constructor, but passes openFlags to the connection string.
        /// </summary>
        public SQLiteConnectionWrapper(string databasePath, SQLiteOpenFlags openFlags, bool storeDateTimeAsTicks = true, object key = null)
            : base(new SQLiteConnectionString(databasePath, openFlags, storeDateTimeAsTicks, key))
        {
        }

        /// <summary>
        /// These explicit members only expose the base properties through the interface; setting
        /// Trace or TimeExecution here changes the base connection itself.
        /// </summary>
        string ISQLiteConnection.DatabasePath { get { return this.DatabasePath; } }
        bool ISQLiteConnection.TimeExecution { get { return this.TimeExecution; } set { this.TimeExecution = value; } }
        bool ISQLiteConnection.Trace { get { return this.Trace; } set { this.Trace = value; } }

		/// <summary>
		/// Hides the base generic method, and casts its result to int so callers of the wrapper get
		/// a plain number.
		/// </summary>
		public int CreateTable<T>()
		{
			return (int) base.CreateTable<T>();
		}

        int ISQLiteConnection.Execute(string query, object[] args)
        {
            return base.Execute(query, args);
        }

        /// <summary>
        /// Wraps the base command so values bound through the wrapper, ps included, can be bound
        /// again for the column-typed reads.
        /// </summary>
        public ISQLiteCommand CreateCommand(string cmdText, params object[] ps)
        {
            // The base command is created with no arguments. Each ps value is then bound through
            // the wrapper, so it is recorded as an unnamed binding numbered in order. E.g.
            // CreateCommand("... where a = ? and b = ?", 5, "x") binds 5 at index 1 and "x" at
            // index 2.
            var command = new SQLiteCommandWrapper(this, base.CreateCommand(cmdText));
            foreach (var p in ps)
                command.Bind(p);
            return command;
        }

        T ISQLiteConnection.ExecuteScalar<T>(string query, object[] args)
        {
            return base.ExecuteScalar<T>(query, args);
        }
        
        List<T> ISQLiteConnection.Query<T>(string query, object[] args)
        {
            return base.Query<T>(query, args);
        }

        public System.Collections.Generic.List<object> Query(ITableMapping map, string query, params object[] args)
        {
            // map must be a TableMappingWrapper; any other implementation throws
            // InvalidCastException.
            return base.Query(((TableMappingWrapper)map).TableMapping, query, args);
        }

        IEnumerable<T> ISQLiteConnection.DeferredQuery<T>(string query, object[] args)
        {
            return base.DeferredQuery<T>(query, args);
        }

        /// <summary>
        /// Has the same TableMappingWrapper requirement as Query, but returns the base deferred
        /// query, so the SQL runs as the result is enumerated.
        /// </summary>
        public IEnumerable<object> DeferredQuery(ITableMapping map, string query, params object[] args)
        {
            return base.DeferredQuery(((TableMappingWrapper)map).TableMapping, query, args);
        }

        public ITableQuery<T> Table<T>() where T : new()
        {
            // No SQL runs here; the wrapped TableQuery executes when it is enumerated.
            return new TableQueryWrappery<T>(base.Table<T>());
        }

        T ISQLiteConnection.Get<T>(object pk)
        {
            return base.Get<T>(pk);
        }

        T ISQLiteConnection.Get<T>(Expression<Func<T, bool>> predicate)
        {
            return base.Get<T>(predicate);
        }

        T ISQLiteConnection.Find<T>(object pk)
        {
            return base.Find<T>(pk);
        }

        T ISQLiteConnection.Find<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return base.Find<T>(predicate);
        }

        bool ISQLiteConnection.IsInTransaction { get { return base.IsInTransaction; } }

        void ISQLiteConnection.BeginTransaction()
        {
            base.BeginTransaction();
        }

        void ISQLiteConnection.Rollback()
        {
            base.Rollback();
        }

        void ISQLiteConnection.Commit()
        {
            base.Commit();
        }

        void ISQLiteConnection.RunInTransaction(System.Action action)
        {
            base.RunInTransaction(action);
        }

        int ISQLiteConnection.InsertAll(System.Collections.IEnumerable objects, bool beginTransaction)
        {
            // When beginTransaction is true, the base method wraps all the inserts in one
            // transaction.
            return base.InsertAll(objects, beginTransaction);
        }

        int ISQLiteConnection.Insert(object obj)
        {
            return base.Insert(obj);
        }

        int ISQLiteConnection.Insert(object obj, System.Type objType)
        {
            return base.Insert(obj, objType);
        }

        int ISQLiteConnection.Insert(object obj, string extra)
        {
            return base.Insert(obj, extra);
        }

        int ISQLiteConnection.Insert(object obj, string extra, System.Type objType)
        {
            return base.Insert(obj, extra, objType);
        }


        int ISQLiteConnection.Update(object obj)
        {
            return base.Update(obj);
        }

        int ISQLiteConnection.Update(object obj, System.Type objType)
        {
            return base.Update(obj, objType);
        }

        int ISQLiteConnection.Delete(object objectToDelete)
        {
            return base.Delete(objectToDelete);
        }

        int ISQLiteConnection.Delete<T>(object primaryKey)
        {
            return base.Delete<T>(primaryKey);
        }

        void ISQLiteConnection.Close()
        {
            base.Close();
        }

        #region Business Entity

        public IEnumerable<T> GetItems<T>() where T : IBusinessEntity, new()
        {
            lock (SQLiteConnectionWrapper.locker)
            {
                // ToList runs the query while the lock is held. Returning the lazy query would run
                // it after the lock is released.
                return this.Table<T>().ToList();
            }
        }

        public T GetItem<T>(int id) where T : IBusinessEntity, new() 
        {
            lock (SQLiteConnectionWrapper.locker) 
            {
                // Returns default(T), which is null for reference types, when no row has this ID.
                return this.Table<T>().FirstOrDefault (x => x.ID == id);
            }
        }

        public int SaveItem<T> (T item) where T : IBusinessEntity
        {
            lock (SQLiteConnectionWrapper.locker) 
            {
                // ID 0 marks a new item. Any other value, including a negative one, goes to
                // Update. If no row has that ID, nothing is written and the ID is still returned.
                if (item.ID != 0) 
                {
                    this.Update (item);
                    return item.ID;
                }
                else 
                {
                    // Insert sets the new ID on an AutoIncrement key, so both paths return the ID.
                    this.Insert (item);
                    return item.ID;
                }
            }
        }

        public int DeleteItem<T>(int id) where T : IBusinessEntity, new()
        {
            lock (SQLiteConnectionWrapper.locker)
            {
                // Returns the base Delete count, which is 0 when no row has this ID.
                return this.Delete<T>(id);
            }
        }

        #endregion
    }

    /// <summary>
    /// Lets a sqlite-net TableMapping travel through the ITableMapping interface. Query,
    /// DeferredQuery and the command's ExecuteQuery overloads cast the interface back to this type
    /// to reach the mapping.
    /// </summary>
    public class TableMappingWrapper
        : ITableMapping
    {
        public TableMappingWrapper(TableMapping tableMapping)
        {
            this.TableMapping = tableMapping;
        }

        public TableMapping TableMapping { get; set; }
    }

    /// <summary>
    /// Each enumeration runs the wrapped query again.
    /// </summary>
    public class TableQueryWrappery<T> : ITableQuery<T> where T : new()
    {
        public TableQueryWrappery(TableQuery<T> tableQuery)
        {
            this.TableQuery = tableQuery;
        }

        public TableQuery<T> TableQuery { get; set; }

        #region IEnumerable implementation

        /// <summary>
        /// Forwards to the wrapped query, so each call to GetEnumerator executes the SQL afresh.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return this.TableQuery.GetEnumerator();
        }

        #endregion

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator delegates to the generic one, so foreach over either
            // interface runs the same query.
            return this.GetEnumerator();
        }
        #endregion
    }
}
