/*
 * Declares the connection that the example and tests drive. It offers raw SQL through Execute and
 * CreateCommand, typed object queries through Query, Table, Get and Find, and inserts, updates and
 * deletes. It also covers explicit transactions and the IBusinessEntity helpers keyed by an int
 * id. Query arguments are positional params arrays, and the deferred forms return IEnumerable
 * where the others return List.
 */
namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    /// <summary>
    /// A SQLite connection: object mapping, commands, transactions and business entities.
    /// </summary>
    public interface ISQLiteConnection
    {
        string DatabasePath { get; }

        bool TimeExecution { get; set; }

        bool Trace { get; set; }

        int CreateTable<T>();

        int Execute(string query, params object[] args);

        ISQLiteCommand CreateCommand(string cmdText, params object[] ps);

        T ExecuteScalar<T>(string query, params object[] args);

        List<T> Query<T>(string query, params object[] args) where T : new();

        List<object> Query(ITableMapping map, string query, params object[] args);

        IEnumerable<T> DeferredQuery<T>(string query, params object[] args) where T : new();

        IEnumerable<object> DeferredQuery(ITableMapping map, string query, params object[] args);

        ITableQuery<T> Table<T>() where T : new();

        T Get<T>(object pk) where T : new();

        T Get<T>(Expression<Func<T, bool>> predicate) where T : new();

        /// <summary>
        /// The tests expect Find to return null when no row has the key, as after
        /// Delete&lt;Item&gt;(1).
        /// </summary>
        T Find<T>(object pk) where T : new();

        T Find<T>(Expression<Func<T, bool>> predicate) where T : new();

        bool IsInTransaction { get; }

        void BeginTransaction();

        void Rollback();

        void Commit();

        void RunInTransaction(Action action);

        /// <summary>
        /// In the tests, InsertAll with beginTransaction true returns 2 for two objects, the number
        /// of rows added.
        /// </summary>
        int InsertAll(IEnumerable objects, bool beginTransaction);

        int Insert(object obj);

        int Insert(object obj, Type objType);

        int Insert(object obj, string extra);

        int Insert(object obj, string extra, Type objType);

        int Update(object obj);

        int Update(object obj, Type objType);

        int Delete(object objectToDelete);

        int Delete<T>(object primaryKey);

        void Close();

        IEnumerable<T> GetItems<T>() where T : IBusinessEntity, new();

        T GetItem<T>(int id) where T : IBusinessEntity, new();

        /// <summary>
        /// The tests rely on SaveItem filling in the entity's ID: in an empty table a second new
        /// Item is saved with 2, and GetItem&lt;T&gt; returns null once DeleteItem&lt;T&gt; has
        /// removed that id.
        /// </summary>
        int SaveItem<T>(T item) where T : IBusinessEntity;

        int DeleteItem<T>(int id) where T : IBusinessEntity, new();
    }
}
