namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    using System.Collections.Generic;

    /// <summary>
    /// A command with bound values; ExecuteQuery(tableName) and the deferred forms read rows typed
    /// by that table's declared column types.
    /// </summary>
    public interface ISQLiteCommand
    {
        string CommandText { get; set; }

        int ExecuteNonQuery();

        IEnumerable<T> ExecuteDeferredQuery<T>();

        List<T> ExecuteQuery<T>();

        List<T> ExecuteQuery<T>(ITableMapping map);

        IEnumerable<T> ExecuteDeferredQuery<T>(ITableMapping map);

        T ExecuteScalar<T>();

        void Bind(string name, object val);

        void Bind(object val);

        List<Dictionary<string, object>> ExecuteQuery(string tableName);

        IEnumerable<Dictionary<string, object>> ExecuteDeferredQuery(string tableName);

        IEnumerable<object[]> ExecuteDeferredQueryWithReusableResultCollection(string tableName, object[] reusedCollection);
    }
}
